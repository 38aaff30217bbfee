/*
 * Turns raw key, cursor and pointer input into decisions for the combat details overlay, and maps
 * pointer positions on its fixed 1420×1000 layout to score rows, section tabs and the enemy list.
 * DetailsPhysicalHold and DetailsHold decide visibility. DetailsOwnership captures the cursor
 * state before enabling overlay input and hands that snapshot back on close. While the overlay
 * owns input, DetailsInputPolicy masks conflicting game buttons and the wheel. DetailsViewport
 * resets and clamps scroll offsets whenever the view model changes, and Wheel scrolls whichever
 * list is under the pointer.
 */
using System;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.UI
{
    internal static class DetailsHold
    {
        internal static bool Visible(bool ready, bool held, bool blocked) { return ready && held && !blocked; }
    }

    internal sealed class DetailsPhysicalHold
    {
        private bool _down;
        internal void Reset() { _down = false; }
        /// <summary>
        /// Losing focus clears the down state, so a key released while unfocused cannot stay
        /// latched. If pressed and released arrive in the same update, the release is applied last
        /// and the result is false.
        /// </summary>
        internal bool Update(bool pressed, bool released, bool modifiersHeld, bool focused)
        {
            if (!focused) { Reset(); return false; }
            if (pressed) _down = true; if (released) _down = false;
            return _down && modifiersHeld;
        }
    }
    internal readonly struct DetailsCursorSnapshot
    {
        internal readonly int Lock; internal readonly bool Requested; internal readonly bool Visible;
        internal DetailsCursorSnapshot(int cursorLock, bool requested, bool visible) { Lock = cursorLock; Requested = requested; Visible = visible; }
    }
    internal sealed class DetailsOwnership
    {
        private DetailsCursorSnapshot _previous;
        internal bool OwnsInput { get; private set; }
        /// <summary>
        /// A second Open while owning returns false without recapturing, so the first snapshot is
        /// kept. If enable throws, ownership is dropped and the captured state is restored before
        /// the exception is rethrown.
        /// </summary>
        internal bool Open(Func<DetailsCursorSnapshot> capture, Action enable, Action<DetailsCursorSnapshot> restore)
        {
            if (OwnsInput) return false; _previous = capture(); OwnsInput = true;
            try { enable(); return true; }
            catch { Close(restore); throw; }
        }
        /// <summary>
        /// Only the first Close after a successful Open restores the snapshot; later calls return
        /// false.
        /// </summary>
        internal bool Close(Action<DetailsCursorSnapshot> restore) { if (!OwnsInput) return false; OwnsInput = false; restore(_previous); return true; }
    }
    internal static class DetailsCursorRestorePolicy
    {
        internal static bool Previous(bool sameSession, bool anotherUi, bool sameCamera, bool focused) { return sameSession && !anotherUi && sameCamera && focused; }
    }

    internal static class DetailsInputPolicy
    {
        internal static bool OverlayOwnsPresentation(bool details, bool statistics) { return details || statistics; }
        internal static bool Conflicts(string name)
        {
            return name == "Attack" || name == "SecondaryAttack" || name == "Block" || name == "Use" || name == "Remove" || name == "BuildMenu";
        }
        internal static bool Button(string name, bool vanilla, bool owned)
        {
            // While owned, the six conflicting buttons read as released; all other buttons pass
            // the game's value through.
            return owned && Conflicts(name) ? false : vanilla;
        }
        internal static float Wheel(float vanilla, bool owned)
        {
            return owned ? 0 : vanilla;
        }
        internal static bool InventoryGate(bool vanilla, bool owned) { return vanilla || owned; }
    }
    internal static class DetailsPointer
    {
        /// <summary>
        /// The 154–370 band is exactly six rows of 36, so results run 0–5: y = 200 gives (200 −
        /// 154) / 36 = 1. Outside the band the result is -1.
        /// </summary>
        internal static int ScoreSlot(float x, float y)
        {
            return x >= 40 && x < 1372 && y >= DetailsLayout.ScoreTop && y < DetailsLayout.ScoreBottom ? (int)((y - DetailsLayout.ScoreTop) / DetailsLayout.ScoreRowHeight) : -1;
        }
        internal static int Section(float x, float y)
        {
            // The negated comparisons also reject NaN coordinates. The 1332-wide band splits into
            // three 444-wide tabs: x = 500 gives 1 + 460 / 444 = 2.
            if (!(x >= 40) || !(x < 1372) || !(y >= DetailsLayout.TabTop) || !(y < DetailsLayout.TabTop + DetailsLayout.TabHeight)) return 0;
            return Math.Min(3, 1 + (int)((x - 40) / 444));
        }
        /// <summary>
        /// The 576–950 band is 11 rows of 34, matching EnemyRows.
        /// </summary>
        internal static bool EnemyArea(float x, float y) { return x >= 40 && x < 1372 && y >= DetailsLayout.EnemyTop && y < DetailsLayout.EnemyBottom; }
        internal static int Highlight(bool selected, bool hovered) { return selected ? 2 : hovered ? 1 : 0; }
    }

    internal static class DetailsLayout
    {
        internal const float Width = 1420, Height = 1000;
        internal const int ScoreRows = 6, EnemyRows = 11;
        internal const float ScoreTop = 154, ScoreRowHeight = 36, ScoreBottom = 370;
        internal const float TabTop = 424, TabHeight = 48;
        internal const float ContentTop = 536;
        internal const float EnemyTop = 576, EnemyRowHeight = 34, EnemyBottom = 950;
        internal static float MetricY(System.Collections.Generic.IReadOnlyList<DetailsMetricRow> rows, int index) { return ContentTop + DetailsMetricSections.Offset(rows, index); }
        /// <summary>
        /// NaN or infinite requests become 1. The request is clamped to 0.5–2 and then capped by
        /// the fit-to-canvas scale with a 16-unit margin per side. For 1920×1080, the fit is
        /// min(1888/1420, 1048/1000) ≈ 1.048, so a request of 1.5 yields 1.048.
        /// </summary>
        internal static float Scale(float canvasWidth, float canvasHeight, float requested)
        {
            if (float.IsNaN(requested) || float.IsInfinity(requested)) requested = 1;
            float automatic = Math.Min(Math.Max(1, canvasWidth - 32) / Width, Math.Max(1, canvasHeight - 32) / Height);
            return Math.Max(0.01f, Math.Min(Math.Max(.5f, Math.Min(2, requested)), automatic));
        }
    }

    /// <summary>
    /// Each fraction set sums to 1, and Start adds the fractions of the preceding columns. For
    /// width 1000, score column 1 starts at 12 + 440 = 452 and is 140 − 24 = 116 wide.
    /// </summary>
    internal static class UiColumnLayout
    {
        internal const float Inset = 12;
        private static readonly float[] ScoreWidths = { 0.44f, 0.14f, 0.14f, 0.14f, 0.14f };
        private static readonly float[] HistoryWidths = { 0.18f, 0.18f, 0.28f, 0.36f };

        internal static float Start(int column) { return Start(column, false); }
        internal static float Width(int column) { return Width(column, false); }
        internal static float Start(int column, bool history)
        {
            float value = 0;
            float[] widths = history ? HistoryWidths : ScoreWidths;
            for (int i = 0; i < column; ++i) value += widths[i];
            return value;
        }
        internal static float Width(int column, bool history) { return (history ? HistoryWidths : ScoreWidths)[column]; }
        internal static float CellStart(float width, int column, bool history = false) { return Inset + width * Start(column, history); }
        internal static float CellWidth(float width, int column, bool history = false) { return width * Width(column, history) - (Inset * 2); }
    }
    internal sealed class DetailsViewport
    {
        private Guid _epoch; private long _encounter, _selected; private DetailsSection _section; private bool _initialized;
        internal int PlayerOffset { get; private set; }
        internal int EnemyOffset { get; private set; }
        internal void Reset() { PlayerOffset = EnemyOffset = 0; _initialized = false; }
        /// <summary>
        /// Offsets reset when the host epoch or encounter id changes. A selection change resets the
        /// enemy offset and scrolls just far enough to show the selected row: with six rows, index
        /// 8 at offset 0 gives 8 − 6 + 1 = 3. Both offsets are then clamped.
        /// </summary>
        internal void Sync(CombatDetailsViewModel model)
        {
            Guid epoch = model.Encounter?.HostEpoch ?? Guid.Empty; long encounter = model.Encounter?.EncounterId ?? 0;
            bool changedIdentity = !_initialized || _epoch != epoch || _encounter != encounter;
            if (changedIdentity) PlayerOffset = EnemyOffset = 0;
            if (changedIdentity || _selected != model.SelectedPlayerId)
            {
                EnemyOffset = 0;
                int selectedIndex = -1;
                for (int i = 0; i < model.Players.Count; ++i) if (model.Players[i].PlayerId == model.SelectedPlayerId) { selectedIndex = i; break; }
                if (selectedIndex >= 0 && selectedIndex < PlayerOffset) PlayerOffset = selectedIndex;
                else if (selectedIndex >= PlayerOffset + DetailsLayout.ScoreRows) PlayerOffset = selectedIndex - DetailsLayout.ScoreRows + 1;
            }
            if (_initialized && _section != model.Section) EnemyOffset = 0;
            PlayerOffset = Clamp(PlayerOffset, model.Players.Count, DetailsLayout.ScoreRows);
            EnemyOffset = Clamp(EnemyOffset, model.Enemies.Count, DetailsLayout.EnemyRows);
            _epoch = epoch; _encounter = encounter; _selected = model.SelectedPlayerId; _section = model.Section; _initialized = true;
        }
        /// <summary>
        /// Returns whether either offset moved. The enemy list scrolls only in the Enemies section.
        /// </summary>
        internal bool Wheel(CombatDetailsViewModel model, float x, float y, float delta)
        {
            int oldPlayers = PlayerOffset, oldEnemies = EnemyOffset;
            if (DetailsPointer.ScoreSlot(x, y) >= 0) PlayerOffset = Scroll(PlayerOffset, model.Players.Count, DetailsLayout.ScoreRows, delta);
            else if (model.Section == DetailsSection.Enemies && DetailsPointer.EnemyArea(x, y)) EnemyOffset = Scroll(EnemyOffset, model.Enemies.Count, DetailsLayout.EnemyRows, delta);
            return oldPlayers != PlayerOffset || oldEnemies != EnemyOffset;
        }
        internal static int Clamp(int offset, int count, int visible) { return Math.Max(0, Math.Min(Math.Max(0, count - visible), offset)); }
        /// <summary>
        /// Each step moves three rows, fractions round away from zero, and positive deltas scroll
        /// up: delta 0.2 takes offset 5 to 2, and −1.5 takes it to 11 before clamping.
        /// </summary>
        internal static int Scroll(int offset, int count, int visible, float delta)
        {
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta == 0) return Clamp(offset, count, visible);
            double rows = Math.Sign(delta) * Math.Ceiling(Math.Abs(delta)) * 3;
            return (int)Math.Max(0, Math.Min(Math.Max(0, count - visible), offset - rows));
        }
        internal static float ThumbFraction(int count, int visible) { return count > visible ? (float)visible / count : 1f; }
        internal static float Position(int offset, int count, int visible) { return count > visible ? (float)Clamp(offset, count, visible) / (count - visible) : 0f; }
    }
}
