/*
 * Builds and runs CombatMeter's in-game damage display, made of three windows: a compact meter
 * under the game's HUD, a review window with encounter history and settings, and a damage-sources
 * detail window. Font, tooltip, bar and window art are taken from the game's own UI. Refresh reads
 * encounter snapshots and settings from the ClientRuntime and redraws pooled rows, labels and
 * buttons. UpdateDrag runs each frame and polls the mouse and keyboard itself: it tests which
 * control is under the pointer, fires the action stored with each button, and handles scrolling,
 * dragging, tooltips and dismissal. Only the frontmost open window takes input: details first,
 * then review, then the meter.
 */
using CombatMeter.Core;
using CombatMeter.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CombatMeter.Client;

/// <summary>
/// Owns every GameObject, sprite and material it creates, and Dispose destroys them. Unity's
/// onClick events are not used: every clickable control is stored with its action in _buttons, and
/// UpdateControls fires that action when the pointer is released over the same control.
/// </summary>
internal sealed class NativeHud : IDisposable
{
    private const float HudWidth = 320f;
    private const float HudHeight = 136f;
    private const float HudListWidth = 308f;
    /// <summary>
    /// Vertical spacing of the meter's compact rows. It equals the compact row height, so these
    /// rows touch.
    /// </summary>
    private const float HudRowPitch = 24f;
    private const float ReviewWidth = 830f;
    private const float ReviewHeight = 760f;
    private const float HistoryWidth = 204f;
    private const float ReviewListWidth = 474f;
    private const float DetailWidth = 650f;
    private const float DetailHeight = 560f;
    private const float SourceListWidth = 538f;
    /// <summary>
    /// Left margin for window content. Panel also uses it as the height of the copied window
    /// header.
    /// </summary>
    private const float WindowInset = 48f;
    /// <summary>
    /// Extra width added to a scroll root so the 12 px track, placed 4 px right of the list, fits
    /// beside it. RenderRows also takes it off the width of a row's name.
    /// </summary>
    private const float ScrollbarGutter = 16f;
    /// <summary>
    /// Every Text size is multiplied by this, so a requested size of 12 renders at 14.4.
    /// </summary>
    private const float TextScale = 1.2f;
    /// <summary>
    /// Spacing of full-size rows and history entries, and the height of most buttons. Rows are 28
    /// tall, which leaves a 2 px gap.
    /// </summary>
    private const float RowPitch = 30f;

    private readonly ClientRuntime _runtime;
    private readonly GameObject _meter;
    private readonly GameObject _review;
    private readonly GameObject _details;
    private readonly RectTransform _detailRect;
    private readonly RectTransform _detailHeader;
    private readonly RectTransform _detailContent;
    private readonly TextMeshProUGUI _detailTitle;
    private readonly TextMeshProUGUI _detailSubtitle;
    private readonly TextMeshProUGUI _detailMessage;
    /// <summary>
    /// Boss-target toggle in the detail window. It is shown only for player actors in boss
    /// encounters.
    /// </summary>
    private readonly (Button Button, TextMeshProUGUI Label) _detailFilter;
    private readonly HudIcons _icons;
    private readonly List<Row> _sourceRows = new();
    private readonly SourceVisuals _sourceVisuals = new();
    /// <summary>
    /// Selection shown in the detail window. A non-null value is what makes DetailsOpen true.
    /// </summary>
    private DetailSelection? _pinned;
    /// <summary>
    /// Row data captured when the pointer goes down on a meter or review row, so the release opens
    /// that actor even if the row is redrawn in between.
    /// </summary>
    private (DetailSelection Selection, string ActorName, string EncounterLabel)? _pressedActor;
    private bool _detailDragging;
    /// <summary>
    /// Set when a click outside the detail window closes it. All mouse input is then ignored until
    /// both buttons are up and one more frame has passed.
    /// </summary>
    private bool _dismissPointerClick;
    /// <summary>
    /// Frame on which both buttons were first seen released during dismissal, or -1 while not yet
    /// released.
    /// </summary>
    private int _dismissReleasedFrame = -1;
    private Vector2 _detailDragStart;
    private Vector2 _detailInitial;
    /// <summary>
    /// Key of the row under the pointer plus the time hovering began. A row's tooltip waits 0.25 s
    /// from that time.
    /// </summary>
    private string? _hoverKey;
    private double _hoverStart;
    /// <summary>
    /// Last text sent to the tooltip and the mouse position it was sent at. ShowTooltip uses them
    /// to skip repeat calls.
    /// </summary>
    private string? _tooltipText;
    private Vector3 _tooltipPosition;
    /// <summary>
    /// Outlined copies of font materials, keyed by the instance id of the source material, so each
    /// source gets one copy. Dispose destroys them.
    /// </summary>
    private readonly Dictionary<int, Material> _outlinedFonts = new();
    public bool ReviewOpen { get; private set; }
    public bool DetailsOpen => _pinned != null;
    private readonly RectTransform _meterRect;
    private readonly RectTransform _header;
    private readonly RectTransform _meterContent;
    private readonly RectTransform _reviewContent;
    private readonly RectTransform _historyContent;
    private readonly Image _meterBackground;
    private readonly TMP_FontAsset _font;
    private readonly Material _fontMaterial;
    private readonly Image? _windowTemplate;
    private readonly Image? _windowHeaderTemplate;
    private readonly Sprite? _trimmedWindowSprite;
    private readonly Sprite? _barSprite;
    private readonly List<Row> _meterRows = new();
    private readonly List<Row> _reviewRows = new();
    /// <summary>
    /// Pool of history entry buttons. It only grows; entries beyond the current encounter count are
    /// hidden.
    /// </summary>
    private readonly List<(Button Button, TextMeshProUGUI Label)> _historyButtons = new();
    private readonly List<(Button Button, TextMeshProUGUI Label, EncounterKind Mode)> _modeButtons = new();
    /// <summary>
    /// Every clickable control with its action, in creation order. Pointer presses pick the last
    /// matching entry, and Tab order follows this list.
    /// </summary>
    private readonly List<(Button button, Action action)> _buttons = new();
    /// <summary>
    /// Every list made by Scroll. UpdateControls applies the wheel, paging and thumb dragging to
    /// these by hand because each ScrollRect is disabled.
    /// </summary>
    private readonly List<ScrollView> _scrolls = new();
    /// <summary>
    /// List whose scrollbar thumb is being dragged, or null.
    /// </summary>
    private ScrollView? _draggedScroll;
    /// <summary>
    /// Distance from the thumb's top edge to the pointer, kept constant while dragging.
    /// </summary>
    private float _scrollGrab;
    /// <summary>
    /// Index into the buttons available this frame for Tab navigation, or -1 when nothing is
    /// focused.
    /// </summary>
    private int _keyboardButton = -1;
    /// <summary>
    /// Control under the pointer at left-button press. Its action fires only if release happens
    /// over it too.
    /// </summary>
    private Button? _pressedButton;
    private readonly TextMeshProUGUI _meterDetail;
    private readonly TextMeshProUGUI _reviewTitle;
    private readonly TextMeshProUGUI _reviewDetail;
    private readonly TextMeshProUGUI _enemyLabel;
    private readonly TextMeshProUGUI _filterLabel;
    private readonly TextMeshProUGUI _lockLabel;
    private readonly TextMeshProUGUI _visibleLabel;
    private readonly RectTransform _openButton;
    private readonly RectTransform _lockButton;
    private readonly Image _lockIcon;
    private readonly Image _cogIcon;
    /// <summary>
    /// Copy of the game's tooltip. It stays null when no template exists, and every tooltip path
    /// then returns early.
    /// </summary>
    private readonly ProjectM.UI.FakeTooltip? _tooltip;
    /// <summary>
    /// Fixed help text for settings controls, shown when no meter row is hovered.
    /// </summary>
    private readonly List<(RectTransform Rect, string Title, string Text)> _tooltips = new();
    private RectTransform? _hovered;
    /// <summary>
    /// Id of the encounter picked in the history list. When null or no longer listed, Refresh falls
    /// back to the newest encounter.
    /// </summary>
    private string? _selectedEncounter;
    /// <summary>
    /// Meter drag state: the pointer position and meter position recorded at press.
    /// </summary>
    private bool _dragging;
    private Vector2 _dragStart;
    private Vector2 _initialPosition;

    /// <summary>
    /// Builds all three windows at once and leaves review and details hidden. It throws unless some
    /// TextMeshPro text with a font already exists under HUDParent, so it can only run once the
    /// game HUD has loaded.
    /// </summary>
    public NativeHud(ClientRuntime runtime, ProjectM.UI.UICanvasBase canvas)
    {
        _runtime = runtime;
        // The first text found, inactive ones included, supplies the font. Its material is then
        // copied with an outline added.
        var fontSource = canvas.HUDParent.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(x => x.font != null)
            ?? throw new InvalidOperationException("Native HUD font is not available yet");
        _font = fontSource.font;
        _fontMaterial = OutlinedFont(fontSource.fontSharedMaterial);
        runtime.LogStyle($"Text outline: {_fontMaterial.shader.name}; supported={_fontMaterial.HasProperty("_OutlineWidth")}");
        // The tooltip is a copy of the game's own, parented to the tooltip layer and kept inside
        // the canvas bounds.
        if (canvas.TooltipsParent.GetComponentInChildren<ProjectM.UI.FakeTooltip>(true) is { } template)
        {
            _tooltip = UnityEngine.Object.Instantiate(template, canvas.TooltipsParent, false);
            _tooltip.name = "CombatMeter Tooltip";
            _tooltip.UseAdditionalTooltip = false;
            _tooltip.ClampWithinRect = canvas.transform.Cast<RectTransform>();
            // Raycasts are turned off so the tooltip cannot intercept pointer events while it
            // follows the cursor.
            foreach (var graphic in _tooltip.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            foreach (var text in _tooltip.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Rich text stays on because row tooltips colour source names with color tags.
                // Names are escaped by TooltipText so they cannot add tags.
                text.richText = true;
                if (text.font != null && text.fontSharedMaterial != null)
                {
                    text.fontSharedMaterial = OutlinedFont(text.fontSharedMaterial);
                    text.UpdateMeshPadding();
                }
            }
            // The tooltip starts hidden; UpdateTooltip shows it on hover.
            _tooltip.DisableTooltip();
        }
        // The bar sprite comes from the first image named with "Fill", searched in the arena
        // summary prefab if present, else the live HUD. If none is found the sprite is null and
        // bars render as plain coloured rectangles.
        var sprites = (canvas.ArenaSummaryParentPrefab != null
            ? canvas.ArenaSummaryParentPrefab.GetComponentsInChildren<Image>(true)
            : canvas.HUDParent.GetComponentsInChildren<Image>(true));
        _barSprite = sprites.FirstOrDefault(x => x.sprite != null && x.name.Contains("Fill", StringComparison.OrdinalIgnoreCase))?.sprite;
        var windowImages = new List<Image>();
        // Window art is found by exact sprite name among the images of every HUD menu prefab.
        // Either template may be null, in which case Panel keeps a solid colour.
        foreach (var menu in canvas.HUDMenus)
        {
            if (menu.Prefab != null) windowImages.AddRange(menu.Prefab.GetComponentsInChildren<Image>(true));
        }
        _windowTemplate = windowImages.FirstOrDefault(x => x.sprite != null && x.sprite.name == "Window_Background");
        _windowHeaderTemplate = windowImages.FirstOrDefault(x => x.sprite != null && x.sprite.name == "Window_Background_Header");
        runtime.LogStyle($"Native window: {_windowTemplate?.sprite?.name ?? "solid fallback"}; header: {_windowHeaderTemplate?.sprite?.name ?? "none"}");
        // A shortened copy of the window sprite is made, but only for the one known sprite size.
        if (_windowTemplate != null && _windowTemplate.sprite is { } sourceWindow)
        {
            var rect = sourceWindow.textureRect;
            var border = sourceWindow.border;
            var padding = UnityEngine.Sprites.DataUtility.GetPadding(sourceWindow);
            // Only apply to the known 241px RUI window; do not change other client atlases.
            if (Mathf.Approximately(rect.height, 241f) && Mathf.Approximately(border.y, 100f))
            {
                // Sprite rects count y from the bottom, so raising y and lowering height by 52
                // cuts the bottom 52 px. For example, a height of 241 becomes 189. The bottom
                // border (border.y) shrinks by the same amount, 100 to 48. Left, right and top
                // borders lose the sprite's padding, clamped at 0.
                rect.y += 52f;
                rect.height -= 52f;
                border = new Vector4(
                    Math.Max(0f, border.x - padding.x),
                    border.y - 52f,
                    Math.Max(0f, border.z - padding.z),
                    Math.Max(0f, border.w - padding.w));
                // The new sprite uses a centre pivot, no extrusion and a full-rect mesh, so the
                // reduced borders can be nine-slice scaled.
                _trimmedWindowSprite = Sprite.Create(sourceWindow.texture, rect, new Vector2(0.5f, 0.5f),
                    sourceWindow.pixelsPerUnit, 0, SpriteMeshType.FullRect, border);
                _trimmedWindowSprite.name = "CombatMeter Native Window (trimmed)";
            }
        }
        _icons = new HudIcons();
        // The meter is undecorated and starts fully transparent. Refresh sets the alpha from
        // BackgroundOpacity.
        _meter = Panel("CombatMeter HUD", canvas.HUDParent, HudWidth, HudHeight, new(0.055f, 0.045f, 0.055f, 0f), false);
        _meterRect = _meter.GetComponent<RectTransform>();
        // Anchor and pivot are at the canvas top-right corner, so the saved offsets are measured
        // from that corner. UpdateDrag keeps them at or below 0.
        _meterRect.anchorMin = _meterRect.anchorMax = _meterRect.pivot = new(1, 1);
        _meterBackground = _meter.GetComponent<Image>();
        // The drag strip covers x 32–288, between the cog button (6–26) and the lock button
        // (294–314).
        _header = Box("Drag strip", _meter.transform, 32, 2, 256, 26);
        var dragHandle = _header.gameObject.AddComponent<Image>();
        dragHandle.color = Color.clear;
        // Raycasts are off here because whether the pointer is over the header is found by
        // ContainsPointer, not by Unity raycasts.
        dragHandle.raycastTarget = false;
        _meterDetail = Text(_header, "Waiting for a fight", 2, 0, 252, 26, 12);
        // The meter list has no scrollbar. It is 96 tall, which fits four compact rows of 24.
        _meterContent = Scroll(_meter.transform, 6, 32, HudListWidth, 96, false);
        var (openButton, _) = Button(_meter.transform, "", 6, 5, 20, 20, ToggleReview, false);
        _openButton = openButton.GetComponent<RectTransform>();
        _cogIcon = AddIcon(_openButton, _icons.Cog);
        var (lockButton, _) = Button(_meter.transform, "", 294, 5, 20, 20, ToggleLock, false);
        _lockButton = lockButton.GetComponent<RectTransform>();
        _lockIcon = AddIcon(_lockButton, _icons.Unlocked);
        // Both buttons start hidden. RefreshHudControls shows them only while the pointer is over
        // the meter.
        _openButton.gameObject.SetActive(false);
        _lockButton.gameObject.SetActive(false);
        _tooltips.Add((_openButton, "CombatMeter", "Review this fight, recent encounters, and display settings. The shortcut is configurable in the client config."));
        _tooltips.Add((_lockButton, "Lock meter position", "Click to lock or unlock dragging. A closed padlock means the meter position is locked."));
        _tooltips.Add((_header, "Move CombatMeter", "Drag this header to move the meter. Position is saved when you release the mouse. Lock the position in Review / settings."));
        // The review window is centred on the canvas. Refresh scales it down when the canvas is
        // small.
        _review = Panel("CombatMeter Review", canvas.HUDParent, ReviewWidth, ReviewHeight, new(0.05f, 0.04f, 0.055f, 0.98f), true);
        var reviewRect = _review.GetComponent<RectTransform>();
        reviewRect.pivot = new(0.5f, 0.5f);
        reviewRect.anchorMin = reviewRect.anchorMax = new(0.5f, 0.5f);
        reviewRect.anchoredPosition = Vector2.zero;
        _reviewTitle = Text(_review.transform, "CombatMeter", WindowInset, 64, 632, 34, 24);
        // The Close button sits at x 698 (830 − 132), lined up with the title row.
        Button(_review.transform, "Close", ReviewWidth - 132, 64, 84, 28, CloseReview);
        _reviewDetail = Text(_review.transform, "", WindowInset, 110, ReviewWidth - 96, 24, 14);
        // Flips enemy rows on or off for both lists, then redraws.
        var (enemyButton, enemyLabel) = Button(_review.transform, "", WindowInset, 148, 170, 30, () =>
        {
            _runtime.ShowEnemies.Value = !_runtime.ShowEnemies.Value;
            Refresh();
        });
        _enemyLabel = enemyLabel;
        var (filterButton, filterLabel) = Button(_review.transform, "", 228, 148, 210, 30, CycleFilter);
        _filterLabel = filterLabel;
        _tooltips.Add((enemyButton.GetComponent<RectTransform>(), "Enemy damage", "Show damage dealt by monsters, bosses, and boss summons to players. Enemy totals are separate from player damage and shares."));
        _tooltips.Add((filterButton.GetComponent<RectTransform>(), "Boss targets", "Switch between damage to the boss alone and damage to the boss plus its owned summons. Unrelated nearby enemies are excluded."));
        Text(_review.transform, "ENCOUNTERS", WindowInset, 194, HistoryWidth, 22, 14);
        Text(_review.transform, "DAMAGE · DPS", 292, 194, ReviewListWidth, 22, 14);
        // The history list reserves the scrollbar gutter, so its root is 220 wide.
        var historyRoot = Scroll(_review.transform, WindowInset, 220, HistoryWidth, 252);
        _historyContent = historyRoot;
        // Creates 21 history buttons 36 px apart ahead of time. Each closure copies the loop index
        // into capture because a C# for variable is shared across iterations; without the copy
        // every button would select index 21.
        for (var index = 0; index < 21; index++)
        {
            var capture = index;
            _historyButtons.Add(Button(historyRoot, "", 0, index * 36, HistoryWidth, RowPitch, () => SelectHistory(capture)));
        }
        // Content height is 21 × 36 = 756. Refresh later resizes it to the real entry count.
        historyRoot.sizeDelta = new(HistoryWidth, 21 * 36);
        _reviewContent = Scroll(_review.transform, 292, 220, ReviewListWidth, 252);
        Text(_review.transform, "DISPLAY SETTINGS", WindowInset, 500, ReviewWidth - 96, 24, 14);
        var (visibleButton, visibleLabel) = Button(_review.transform, "", WindowInset, 536, 122, RowPitch, () =>
        {
            _runtime.Visible.Value = !_runtime.Visible.Value;
            Refresh();
        });
        _visibleLabel = visibleLabel;
        var (_, lockLabel) = Button(_review.transform, "", 178, 536, 124, RowPitch, ToggleLock);
        _lockLabel = lockLabel;
        // Scale changes in steps of 0.1 and is clamped to 0.6–2. Refresh applies it to the meter's
        // localScale.
        Button(_review.transform, "Scale −", 310, 536, 96, RowPitch, () =>
        {
            _runtime.Scale.Value = Math.Max(0.6f, _runtime.Scale.Value - 0.1f);
            Refresh();
        });
        Button(_review.transform, "Scale +", 414, 536, 96, RowPitch, () =>
        {
            _runtime.Scale.Value = Math.Min(2, _runtime.Scale.Value + 0.1f);
            Refresh();
        });
        // Opacity changes in steps of 0.1 and is clamped to 0–1. It only sets the alpha of the
        // meter background.
        var (backgroundDown, _) = Button(_review.transform, "BG opacity −", 518, 536, 128, RowPitch, () =>
        {
            _runtime.BackgroundOpacity.Value = Math.Max(0, _runtime.BackgroundOpacity.Value - 0.1f);
            Refresh();
        });
        var (backgroundUp, _) = Button(_review.transform, "BG opacity +", 654, 536, 128, RowPitch, () =>
        {
            _runtime.BackgroundOpacity.Value = Math.Min(1, _runtime.BackgroundOpacity.Value + 0.1f);
            Refresh();
        });
        _tooltips.Add((backgroundDown.GetComponent<RectTransform>(), "DPS list background", "Reduce background opacity. At zero the background is fully transparent; text, bars and icons remain visible."));
        _tooltips.Add((backgroundUp.GetComponent<RectTransform>(), "DPS list background", "Increase background opacity. This only affects the DPS list background."));
        // One toggle per EncounterKind value, placed 148 px apart from x 48, so the third one sits
        // at x 344. Refresh disables a toggle when the server policy does not enable that mode.
        var modes = Enum.GetValues<EncounterKind>();
        for (var column = 0; column < modes.Length; column++)
        {
            var mode = modes[column];
            var (button, label) = Button(_review.transform, "", WindowInset + column * 148, 582, 140, 32, () =>
            {
                _runtime.Modes[mode].Value = !_runtime.Modes[mode].Value;
                Refresh();
            });
            _modeButtons.Add((button, label, mode));
            _tooltips.Add((button.GetComponent<RectTransform>(), $"{mode} visibility", "Controls display only. If the label says 'server off', tracking is disabled in the server's CombatMeter config. Enable that mode under [Tracking] and restart the server. 'Waiting' means server policy has not arrived yet."));
        }
        Text(_review.transform, "Session history · Drag the unlocked HUD to move it.", WindowInset, 654, ReviewWidth - 96, 24, 13);
        _review.SetActive(false);
        // The detail window is built like the review window and is made the last sibling when
        // opened, so it draws above the review window.
        _details = Panel("CombatMeter Damage Sources", canvas.HUDParent, DetailWidth, DetailHeight, new(0.05f, 0.04f, 0.055f, 0.98f), true);
        _detailRect = _details.GetComponent<RectTransform>();
        _detailRect.pivot = new(0.5f, 0.5f);
        _detailRect.anchorMin = _detailRect.anchorMax = new(0.5f, 0.5f);
        _detailRect.anchoredPosition = Vector2.zero;
        // The drag strip is 460 wide (650 − 190), ending before the Close button so a press on
        // Close does not start a drag.
        _detailHeader = Box("Detail drag strip", _details.transform, WindowInset, 60, DetailWidth - 190, 46);
        _detailTitle = Text(_detailHeader, "Damage sources", 0, 4, DetailWidth - 200, 34, 22);
        Button(_details.transform, "Close", DetailWidth - 126, 64, 78, 28, CloseDetails);
        _detailSubtitle = Text(_details.transform, "", WindowInset, 110, DetailWidth - 96, 24, 14);
        // This filter toggle shares CycleFilter with the review window, so both always show the
        // same setting.
        _detailFilter = Button(_details.transform, "", WindowInset, 146, 210, 28, CycleFilter);
        Text(_details.transform, "DAMAGE · SHARE", 428, 148, 150, 24, 13).alignment = TextAlignmentOptions.MidlineRight;
        _detailContent = Scroll(_details.transform, WindowInset, 192, SourceListWidth, 270);
        // The message overlays the top of the source list. RefreshDetails shows it only when there
        // are no rows.
        _detailMessage = Text(_details.transform, "", 56, 208, DetailWidth - 120, 54, ScrollbarGutter);
        _details.SetActive(false);
        // Fills in labels, positions and row lists from the current runtime state before the first
        // frame.
        Refresh();
    }

    /// <summary>
    /// Creates a child rect whose pivot and anchors are at the parent's top-left. Every layout
    /// helper builds on it, so x, y is measured from the parent's top-left corner with y growing
    /// downward, which is why y is stored negated.
    /// </summary>
    private RectTransform Box(string name, Transform parent, float x, float y, float width, float height)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new(0, 1);
        rect.anchoredPosition = new(x, -y);
        rect.sizeDelta = new(width, height);
        return rect;
    }

    private static readonly Color ButtonRed = new(0.36f, 0.09f, 0.12f, 1f);
    private static readonly Color SelectedButtonRed = new(0.55f, 0.13f, 0.17f, 1f);

    private Image AddIcon(RectTransform button, Sprite sprite)
    {
        // The icon is 16×16 and inset 2 px inside the 20×20 button. Raycasts are off so the button
        // stays the hit target.
        var image = Box(sprite.name, button, 2, 2, 16, 16).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.color = new(0.9f, .86f, .79f);
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Creates a window root. With decoration and a window template, the root turns transparent and
    /// gets three layers: a dark backing inset 20 px, a copy of the frame inset 8 px, and an
    /// optional header strip WindowInset tall. Without a template, the solid colour stays.
    /// </summary>
    private GameObject Panel(string name, Transform parent, float width, float height, Color color, bool decorate = true)
    {
        var rect = Box(name, parent, 0, 0, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        if (decorate && _windowTemplate != null)
        {
            image.color = Color.clear;
            var backing = Box("Window backing", rect, 20, 20, width - 40, height - 40)
                .gameObject.AddComponent<Image>();
            backing.color = new(0.025f, 0.028f, 0.032f, 0.98f);
            backing.raycastTarget = false;
            // Keep the game's stock window edges in their native colour; the
            // borrowed RUI frame art reads too dark/purple against this HUD.
            CopyWindowImage(_windowTemplate, rect, "Native window frame",
                8, 8, width - 16, height - 16);
            if (_windowHeaderTemplate != null)
            {
                CopyWindowImage(_windowHeaderTemplate, rect, "Native window header",
                    20, 12, width - 40, WindowInset);
            }
        }
        return rect.gameObject;
    }

    /// <summary>
    /// Copies the template's sliced look onto a new image. The trimmed sprite replaces the sprite
    /// only when the template is the main window background.
    /// </summary>
    private void CopyWindowImage(Image template, Transform parent, string name, float x, float y, float width, float height)
    {
        var image = Box(name, parent, x, y, width, height).gameObject.AddComponent<Image>();
        image.sprite = template == _windowTemplate && _trimmedWindowSprite != null
            ? _trimmedWindowSprite : template.sprite;
        image.material = template.material;
        image.type = template.type;
        image.color = template.color;
        image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
        image.fillCenter = template.fillCenter;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Returns one outlined copy per source material. The copy is cached before its properties are
    /// changed, and a second call returns the cached copy. If the shader lacks the outline
    /// properties, the copy is returned unchanged.
    /// </summary>
    private Material OutlinedFont(Material source)
    {
        var id = source.GetInstanceID();
        if (_outlinedFonts.TryGetValue(id, out var existing)) return existing;
        var material = new Material(source) { name = source.name + " (CombatMeter outline)" };
        _outlinedFonts[id] = material;
        if (material.HasProperty("_OutlineColor") && material.HasProperty("_OutlineWidth"))
        {
            material.SetColor("_OutlineColor", new(0.008f, 0.006f, 0.009f, 1f));
            material.SetFloat("_OutlineWidth", 0.16f);
            if (material.HasProperty("_OutlineSoftness")) material.SetFloat("_OutlineSoftness", 0.06f);
            if (material.HasProperty("_Sharpness")) material.SetFloat("_Sharpness", 0f);
            material.EnableKeyword("OUTLINE_ON");
            // Recomputes the shader's padding ratios after the outline width changes. Callers then
            // run UpdateMeshPadding so the outline is not clipped.
            ShaderUtilities.UpdateShaderRatios(material);
        }
        return material;
    }

    /// <summary>
    /// Creates a single-line label: scaled size, no raycasts, and overflow cut with an ellipsis.
    /// Rich text is off so actor names containing tags display literally.
    /// </summary>
    private TextMeshProUGUI Text(Transform parent, string value, float x, float y, float width, float height, float size)
    {
        var text = Box("Text", parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = _font;
        text.fontSharedMaterial = _fontMaterial;
        text.fontSize = size * TextScale;
        text.color = new(0.97f, 0.94f, 0.88f);
        text.richText = false;
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.text = value;
        text.UpdateMeshPadding();
        return text;
    }

    /// <summary>
    /// Creates a button with a centred label and registers its action in _buttons. The action runs
    /// only from UpdateControls. The label auto-sizes between 14 and 15.6, where 15.6 is the
    /// requested 13 × TextScale.
    /// </summary>
    private (Button Button, TextMeshProUGUI Label) Button(Transform parent, string label, float x, float y, float width, float height, Action action, bool showBackground = true)
    {
        var rect = Box("Button", parent, x, y, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = showBackground ? ButtonRed : Color.clear;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        if (!showBackground)
        {
            // Transparent controls sit over decorated HUD surfaces such as the
            // cog. The stock green Unity tint makes them look like cards, so
            // keep the transparent styling during hover, press and disabled
            // states as well as at rest.
            button.transition = Selectable.Transition.None;
        }
        _buttons.Add((button, action));
        var text = Text(rect, label, 4, 2, width - 8, height - 4, 13);
        text.alignment = TextAlignmentOptions.Center;
        text.enableAutoSizing = true;
        text.fontSizeMin = 14;
        text.fontSizeMax = 15.6f;
        return (button, text);
    }

    /// <summary>
    /// Creates a clipped vertical list and returns its content rect, which callers fill and resize.
    /// The ScrollRect is disabled and only its scrollSensitivity (22) is read, as the wheel step.
    /// The RectMask2D on the viewport is what PointerVisible checks to reject clipped rows.
    /// </summary>
    private RectTransform Scroll(Transform parent, float x, float y, float width, float height, bool showScrollbar = true)
    {
        var root = Box("Scroll view", parent, x, y,
            width + (showScrollbar ? ScrollbarGutter : 0), height);
        var viewport = Box("Viewport", root, 0, 0, width, height);
        var viewportImage = viewport.gameObject.AddComponent<Image>();
        viewportImage.color = Color.white;
        viewportImage.raycastTarget = false;
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = Box("Content", viewport, 0, 0, width, height);
        var scroll = root.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 22;
        scroll.enabled = false;
        RectTransform? track = null, thumb = null;
        // The track sits 4 px right of the list, with an 8 px thumb inset 2 px inside it. It stays
        // hidden until RefreshScrollbars finds content taller than the viewport.
        if (showScrollbar)
        {
            track = Box("Scrollbar track", root, width + 4, 0, 12, height);
            var trackImage = track.gameObject.AddComponent<Image>();
            trackImage.color = new(0.15f, 0.14f, 0.15f, 1);
            trackImage.raycastTarget = false;
            thumb = Box("Scrollbar thumb", track, 2, 0, 8, height);
            var thumbImage = thumb.gameObject.AddComponent<Image>();
            thumbImage.color = new(.64f, .59f, .49f, 1);
            thumbImage.raycastTarget = false;
            track.gameObject.SetActive(false);
        }
        _scrolls.Add(new(viewport, content, scroll, track, thumb));
        return content;
    }

    /// <summary>
    /// Measures a list from its content height, viewport height and current offset. Content offset
    /// y runs downward from 0 at the top to Range.
    /// </summary>
    private static ScrollGeometry Geometry(ScrollView view) =>
        ScrollGeometry.Calculate(view.Content.rect.height, view.Viewport.rect.height, view.Content.anchoredPosition.y);

    /// <summary>
    /// Clamps every list offset into 0..Range, which pulls a list back up after its rows shrink. It
    /// then sizes and places each thumb, and brightens a thumb while it is dragged or the pointer
    /// is over its track.
    /// </summary>
    private void RefreshScrollbars()
    {
        foreach (var view in _scrolls)
        {
            var geometry = Geometry(view);
            var position = view.Content.anchoredPosition;
            position.y = Mathf.Clamp(position.y, 0, geometry.Range);
            view.Content.anchoredPosition = position;
            if (view.Track == null || view.Thumb == null) continue;
            view.Track.gameObject.SetActive(geometry.CanScroll);
            view.Thumb.sizeDelta = new(8, geometry.ThumbHeight);
            view.Thumb.anchoredPosition = new(2, -geometry.ThumbTop);
            view.Thumb.GetComponent<Image>().color = view == _draggedScroll || PointerVisible(view.Track)
                ? new Color(.94f, .85f, .65f, 1)
                : new Color(.64f, .59f, .49f, 1);
        }
    }

    /// <summary>
    /// Converts the mouse to the track's local space. The track's pivot is top-left, so the negated
    /// y is the distance below the track's top edge. A null camera is what Unity expects for
    /// overlay canvases.
    /// </summary>
    private static float TrackPointer(RectTransform track)
    {
        var canvas = track.GetComponentInParent<Canvas>();
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(track, Input.mousePosition, camera, out var local);
        return -local.y;
    }

    /// <summary>
    /// Creates one pooled list row. Compact rows are 24 tall with 22 px bars; full rows are 28 with
    /// 26 px bars. An interactive row's action reads row.Selection when it runs, so a reused row
    /// opens whichever actor it shows at that moment.
    /// </summary>
    private Row CreateRow(Transform parent, float width, bool interactive = true, bool compact = false)
    {
        var root = Box("Player", parent, 0, 0, width, compact ? 24 : 28);
        var bar = Box("Damage bar", root, 0, 1, width, compact ? 22 : 26).gameObject.AddComponent<Image>();
        bar.sprite = _barSprite;
        bar.type = Image.Type.Sliced;
        bar.raycastTarget = false;
        var name = Text(root, "", 6, compact ? 1 : 2, width * 0.6f, compact ? 22 : 25, compact ? 12 : 13);
        var value = Text(root, "", width * 0.62f, compact ? 1 : 2, width * 0.36f, compact ? 22 : 25, compact ? 12 : 13);
        value.alignment = TextAlignmentOptions.MidlineRight;
        var row = new Row(root.gameObject, bar, name, value);
        if (interactive)
        {
            var button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = bar;
            button.transition = Selectable.Transition.None;
            _buttons.Add((button, () =>
            {
                if (row.Selection is { } selection) OpenDetails(selection, row.ActorName, row.EncounterLabel);
            }));
        }
        return row;
    }

    /// <summary>
    /// Shows players, then enemies when enabled, in pooled rows. The pool only grows; extra rows
    /// are hidden. Bars are scaled to the largest damage value: width 308, damage 500 and maximum
    /// 2000 give a 77 px bar.
    /// </summary>
    private void RenderRows(List<Row> rows, RectTransform content, EncounterSnapshot? fight, float width, bool compact = false)
    {
        var players = fight == null ? Array.Empty<MeterRow>() : MeterPresentation.Players(fight, _runtime.Filter.Value);
        var enemies = fight == null || !_runtime.ShowEnemies.Value ? Array.Empty<MeterRow>() : MeterPresentation.Enemies(fight);
        var count = players.Length + enemies.Length;
        while (rows.Count < count) rows.Add(CreateRow(content, width, true, compact));
        var pitch = compact ? HudRowPitch : RowPitch;
        var maximum = DamagePresentation.BarMaximum(players, enemies);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            row.Root.SetActive(index < count);
            if (index >= count) continue;
            row.Root.GetComponent<RectTransform>().anchoredPosition = new(0, -index * pitch);
            var enemy = index >= players.Length;
            var rank = enemy ? index - players.Length : index;
            var entry = enemy ? enemies[rank] : players[rank];
            // A row becomes clickable only when its entry has a non-zero player id or a non-empty
            // creature id. The selection records whether it came from the enemy block.
            row.Selection = fight != null && (entry.PlayerId != 0 || entry.CreatureId.Length != 0)
                ? new DetailSelection(fight.Id, enemy ? DetailActorKind.Creature : DetailActorKind.Player, entry.PlayerId, entry.CreatureId)
                : null;
            row.ActorName = entry.Name;
            row.EncounterLabel = fight?.Label ?? "";
            row.Root.GetComponent<Button>().interactable = row.Selection != null;
            row.Bar.rectTransform.sizeDelta = new(maximum > 0 ? width * (float)(entry.Damage / maximum) : 0, compact ? 22 : 26);
            // Enemy bars use one amber colour. Player bars are coloured by team 1–4, with a
            // default for any other team.
            row.Bar.color = enemy ? new Color(0.49f, 0.33f, 0.12f, 0.8f) : entry.Team switch
            {
                1 => new Color(0.55f, 0.18f, 0.22f, 0.8f),
                2 => new Color(0.16f, 0.33f, 0.52f, 0.8f),
                3 => new Color(0.2f, 0.42f, 0.3f, 0.8f),
                4 => new Color(0.44f, 0.24f, 0.5f, 0.8f),
                _ => new Color(0.48f, 0.2f, 0.23f, 0.8f),
            };
            // Ranks restart at 1 for enemies. A team above 0 is shown as a prefix, e.g. "2. [3]
            // Name".
            row.Name.text = $"{rank + 1}. {(entry.Team > 0 ? $"[{entry.Team}] " : "")}{entry.Name}";
            row.Value.text = MeterPresentation.Values(entry);
            // The value column is its text width plus 8, clamped between 90 and 55% of the row.
            // The name gets what is left minus the gutter, so at width 308 a 100 px value leaves
            // 192 px for the name.
            var valueWidth = Mathf.Clamp(row.Value.GetPreferredValues(row.Value.text).x + 8, 90, width * 0.55f);
            row.Value.rectTransform.anchoredPosition = new(width - valueWidth - 4, compact ? -1 : -2);
            row.Value.rectTransform.sizeDelta = new(valueWidth, compact ? 22 : 25);
            row.Name.rectTransform.sizeDelta = new(width - valueWidth - ScrollbarGutter, compact ? 22 : 25);
        }
        // Content is at least 1 tall so an empty list still has a valid rect for the scroll
        // geometry.
        content.sizeDelta = new(width, Math.Max(1, count * pitch));
        RefreshScrollbars();
    }

    private static bool ContainsPointer(RectTransform rect)
    {
        var canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera; other render modes use the canvas's own world
        // camera.
        Camera? camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        // Unity uses screen coordinates here; do not substitute MainCamera.
        return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, camera);
    }

    /// <summary>Whether a rectangle is under the cursor and not clipped away
    /// by any RectMask2D ancestor. Content inside a scroll list must not
    /// receive clicks once scrolled out of its viewport.</summary>
    private static bool PointerVisible(RectTransform rect)
    {
        // Inactive objects never count. Each ancestor that carries a RectMask2D must also contain
        // the pointer.
        if (!rect.gameObject.activeInHierarchy || !ContainsPointer(rect)) return false;
        for (var parent = rect.parent; parent != null; parent = parent.parent)
        {
            if (parent.GetComponent<RectMask2D>() != null &&
                !ContainsPointer(parent.Cast<RectTransform>())) return false;
        }
        return true;
    }

    /// <summary>
    /// Unity's overloaded null check treats destroyed objects as null, so this becomes false once
    /// the game tears down the HUD under these windows.
    /// </summary>
    public bool IsAlive => _meter != null && _review != null && _details != null;

    /// <summary>Whether the pointer is over a scrollable HUD surface, whose
    /// wheel motion belongs to the mod rather than the game camera.</summary>
    public bool CapturesWheel => _draggedScroll != null ||
        _scrolls.Any(x => x.Viewport.gameObject.activeInHierarchy && InActiveLayer(x.Viewport)
            && (PointerVisible(x.Viewport) || (x.Track != null && PointerVisible(x.Track))));

    /// <summary>
    /// Tells the caller whether the pointer or keyboard belongs to the HUD this frame. It does
    /// while a window is open, a dismissal is pending, or a drag or press is in progress. Otherwise
    /// it does only while the wheel turns over a visible list, or while the left button is held
    /// over the meter's controls, its header when unlocked, or a clickable meter row.
    /// </summary>
    public bool WantsInputFocus
    {
        get
        {
            if (ReviewOpen || DetailsOpen || _dismissPointerClick || _dragging ||
                _pressedButton != null || _draggedScroll != null) return true;
            if (Input.mouseScrollDelta.y != 0 && _scrolls.Any(x =>
                x.Viewport.gameObject.activeInHierarchy && ContainsPointer(x.Viewport))) return true;
            if (!Input.GetMouseButton(0) || !_meter.activeInHierarchy) return false;
            if (ContainsPointer(_openButton) || ContainsPointer(_lockButton)) return true;
            if (!_runtime.Locked.Value && ContainsPointer(_header)) return true;
            return _meterRows.Any(x => x.Selection != null && PointerVisible(x.Root.GetComponent<RectTransform>()));
        }
    }

    /// <summary>
    /// Lists active encounters newest first, then history in the runtime's order, keeping only
    /// modes the player shows. Index 0 is the current encounter, and history button indices point
    /// into this array.
    /// </summary>
    private EncounterSnapshot[] Encounters() => _runtime.State.Active.OrderByDescending(x => x.StartedAt)
        .Concat(_runtime.State.History).Where(x => _runtime.Modes[x.Kind].Value).ToArray();

    /// <summary>
    /// Redraws from runtime state in a fixed order: meter visibility, hover controls, background
    /// alpha, scale, position, header, meter rows, then details. The review window is updated only
    /// while open. Skipping the position while dragging keeps the meter under the cursor instead of
    /// snapping back to the saved offset.
    /// </summary>
    public void Refresh()
    {
        if (!IsAlive) return;
        var all = Encounters();
        var current = all.FirstOrDefault();
        _meter.SetActive(_runtime.Visible.Value);
        RefreshHudControls();
        var background = _meterBackground.color;
        background.a = _runtime.BackgroundOpacity.Value;
        _meterBackground.color = background;
        _meterRect.localScale = Vector3.one * _runtime.Scale.Value;
        if (!_dragging) _meterRect.anchoredPosition = new(_runtime.OffsetX.Value, _runtime.OffsetY.Value);
        // Duration is shown as minutes and seconds, so 75 s shows as 01:15.
        _meterDetail.text = current == null ? _runtime.State.StatusMessage : $"{current.Label} · {TimeSpan.FromSeconds(current.DurationSeconds):mm\\:ss}";
        RenderRows(_meterRows, _meterContent, current, HudListWidth, true);
        RefreshDetails();
        if (!ReviewOpen) return;
        var canvasRect = _review.transform.parent.Cast<RectTransform>();
        // Fits the window into the canvas with 16 px spare on each side and never scales above 1.
        // A 700-wide canvas gives 700 / 862 ≈ 0.81.
        _review.transform.localScale = Vector3.one * Math.Min(1, Math.Min(canvasRect.rect.width / (ReviewWidth + 32), canvasRect.rect.height / (ReviewHeight + 32)));
        var selected = all.FirstOrDefault(x => x.Id == _selectedEncounter) ?? current;
        _reviewTitle.text = "CombatMeter";
        _reviewDetail.text = selected == null
            ? _runtime.State.StatusMessage
            : $"{selected.Label} · {selected.Players.Length} {(selected.Players.Length == 1 ? "player" : "players")} · {selected.DurationSeconds:N1}s";
        RenderRows(_reviewRows, _reviewContent, selected, ReviewListWidth);
        _enemyLabel.text = _runtime.ShowEnemies.Value ? "Enemies: shown" : "Enemies: hidden";
        // The filter toggle is hidden unless the selected encounter is a boss fight.
        _filterLabel.transform.parent.gameObject.SetActive(selected?.Kind == EncounterKind.Boss);
        _filterLabel.text = _runtime.Filter.Value == BossTargetFilter.BossOnly ? "Targets: boss only" : "Targets: boss + summons";
        _visibleLabel.text = _runtime.Visible.Value ? "HUD: shown" : "HUD: hidden";
        _lockLabel.text = _runtime.Locked.Value ? "Position: locked" : "Position: unlocked";
        // Grows the history pool when there are more encounters than buttons. index is declared
        // inside the loop, so each closure keeps its own value.
        while (_historyButtons.Count < all.Length)
        {
            var index = _historyButtons.Count;
            _historyButtons.Add(Button(_historyContent, "", 0, index * 36, HistoryWidth, RowPitch, () => SelectHistory(index)));
        }
        // Entries are 36 apart but 30 tall, so the trailing 6 px gap is dropped: five entries give
        // 174.
        _historyContent.sizeDelta = new(HistoryWidth, Math.Max(1, all.Length * 36 - 6));
        for (var index = 0; index < _historyButtons.Count; index++)
        {
            var (button, label) = _historyButtons[index];
            button.gameObject.SetActive(index < all.Length);
            if (index >= all.Length) continue;
            label.text = $"{all[index].Label} · {all[index].DurationSeconds:N0}s";
            button.targetGraphic.color = all[index].Id == selected?.Id ? SelectedButtonRed : ButtonRed;
        }
        foreach (var (button, label, mode) in _modeButtons)
        {
            // Policy null shows "waiting". A mode the server does not enable shows "server off"
            // and cannot be clicked. OpenWorld is labelled "World".
            var enabled = _runtime.State.Policy?.EnabledModes.Contains(mode) == true;
            button.interactable = enabled;
            var name = mode == EncounterKind.OpenWorld ? "World" : mode.ToString();
            label.text = _runtime.State.Policy == null ? $"{name}: waiting"
                : enabled ? $"{name}: {(_runtime.Modes[mode].Value ? "shown" : "hidden")}"
                : $"{name}: server off";
        }
        RefreshScrollbars();
    }

    /// <summary>
    /// Rebuilds the list so the index matches the buttons drawn by the last Refresh. An index past
    /// the end keeps the current selection.
    /// </summary>
    private void SelectHistory(int index)
    {
        var all = Encounters();
        if (index < all.Length) _selectedEncounter = all[index].Id;
        Refresh();
    }

    private void CycleFilter()
    {
        _runtime.Filter.Value = _runtime.Filter.Value == BossTargetFilter.BossOnly ? BossTargetFilter.BossAndSummons : BossTargetFilter.BossOnly;
        Refresh();
    }

    /// <summary>
    /// Cancels any drag in progress. Because the drag is dropped before release, its position is
    /// not saved, and Refresh moves the meter back to the saved offset.
    /// </summary>
    private void ToggleLock()
    {
        _runtime.Locked.Value = !_runtime.Locked.Value;
        _dragging = false;
        Refresh();
    }

    /// <summary>
    /// Shows the cog and lock only while the pointer is over the visible meter and no window is
    /// open. When they are hidden, the header text moves left 24 px to x 8 and widens to 304.
    /// </summary>
    private void RefreshHudControls()
    {
        var controlsVisible = _meter.activeInHierarchy && !ReviewOpen && !DetailsOpen
            && ContainsPointer(_meterRect);
        _openButton.gameObject.SetActive(controlsVisible);
        _lockButton.gameObject.SetActive(controlsVisible);
        _meterDetail.rectTransform.anchoredPosition = new(controlsVisible ? 2 : -24, 0);
        _meterDetail.rectTransform.sizeDelta = new(controlsVisible ? 252 : HudListWidth - 4, 26);
        _lockIcon.sprite = _runtime.Locked.Value ? _icons.Locked : _icons.Unlocked;
        var idle = new Color(.82f, .79f, .72f);
        var hover = new Color(1, .9f, .66f);
        _cogIcon.color = controlsVisible && ContainsPointer(_openButton) ? hover : idle;
        // A locked padlock stays highlighted even when the pointer is not over it.
        _lockIcon.color = _runtime.Locked.Value || (controlsVisible && ContainsPointer(_lockButton)) ? hover : idle;
    }

    /// <summary>
    /// Pins the selection and shows the row's name and label until the runtime's response replaces
    /// them. The source list is scrolled to the top, keyboard focus and meter drag are cleared, and
    /// the runtime is asked to inspect this actor.
    /// </summary>
    private void OpenDetails(DetailSelection selection, string name, string label)
    {
        _pinned = selection;
        _detailTitle.text = name;
        _detailSubtitle.text = label;
        _details.SetActive(true);
        _details.transform.SetAsLastSibling();   // above the review layer
        _detailContent.anchoredPosition = Vector2.zero;
        _keyboardButton = -1;
        _dragging = false;
        _tooltip?.DisableTooltip();
        _tooltipText = null;
        _runtime.Inspect(selection);
        RefreshDetails();
    }

    /// <summary>
    /// Resets every piece of input state that could refer to the detail window, so nothing carries
    /// over to the layer behind. The null check covers the window having already been destroyed.
    /// </summary>
    public void CloseDetails()
    {
        _pinned = null;
        _detailDragging = false;
        _pressedButton = null;
        _pressedActor = null;
        _draggedScroll = null;
        if (_details != null) _details.SetActive(false);
        _runtime.Inspect(null);
        _hoverKey = null;
        _keyboardButton = -1;
        _tooltipText = null;
    }

    /// <summary>
    /// Redraws the open detail window from the runtime's current response. Rows come only from an
    /// available response. The message shows only when there are no rows: it reads "no damage" when
    /// the response is available but empty, and otherwise shows the runtime's own message.
    /// </summary>
    public void RefreshDetails()
    {
        if (!DetailsOpen) return;
        var canvasRect = _detailRect.parent.Cast<RectTransform>();
        _detailRect.localScale = Vector3.one * Math.Min(1, Math.Min(canvasRect.rect.width / (DetailWidth + 32), canvasRect.rect.height / (DetailHeight + 32)));
        ClampDetailPosition();
        var response = _runtime.Details.Current;
        var rows = response is { Available: true } ? DamagePresentation.Sources(response, _runtime.Filter.Value) : Array.Empty<SourceRow>();
        _detailMessage.text = response is { Available: true } && rows.Length == 0
            ? "No damage recorded for these targets" : _runtime.Details.Message;
        _detailMessage.gameObject.SetActive(rows.Length == 0);
        if (response is { Available: true })
        {
            _detailTitle.text = response.ActorName;
            _detailSubtitle.text = $"{response.EncounterLabel} · {response.DurationSeconds:N1}s";
        }
        _detailFilter.Button.gameObject.SetActive(response is { Available: true, ActorKind: DetailActorKind.Player, Kind: EncounterKind.Boss });
        _detailFilter.Label.text = _runtime.Filter.Value == BossTargetFilter.BossOnly ? "Targets: boss only" : "Targets: boss + summons";
        // Source rows are created without a Button and get a 3 px colour marker plus a 22 px icon.
        // With the icon, the name runs from x 35 to 370; the value sits at 380, 150 wide.
        while (_sourceRows.Count < rows.Length)
        {
            var row = CreateRow(_detailContent, SourceListWidth, false);
            var marker = Box("Source color", row.Root.transform, 0, 2, 3, 22).gameObject.AddComponent<Image>();
            marker.raycastTarget = false;
            row.SourceMarker = marker;
            var icon = Box("Source icon", row.Root.transform, 7, 2, 22, 22).gameObject.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            row.Icon = icon;
            row.Name.rectTransform.anchoredPosition = new(35, -2);
            row.Name.rectTransform.sizeDelta = new(SourceListWidth - 203, 25);
            row.Value.rectTransform.anchoredPosition = new(SourceListWidth - 158, -2);
            row.Value.rectTransform.sizeDelta = new(150, 25);
            _sourceRows.Add(row);
        }
        // DefaultIfEmpty makes the maximum 0 for an empty list, and the bar code then draws
        // zero-width bars.
        var maximum = rows.Select(x => x.Damage).DefaultIfEmpty().Max();
        for (var index = 0; index < _sourceRows.Count; index++)
        {
            var row = _sourceRows[index];
            row.Root.SetActive(index < rows.Length);
            if (index >= rows.Length) continue;
            var source = rows[index];
            var visual = _sourceVisuals.Get(source);
            row.Root.GetComponent<RectTransform>().anchoredPosition = new(0, -index * RowPitch);
            row.Bar.rectTransform.sizeDelta = new(maximum > 0 ? SourceListWidth * (float)(source.Damage / maximum) : 0, 26);
            row.Bar.color = new(visual.Color.r, visual.Color.g, visual.Color.b, .55f);
            row.SourceMarker.color = visual.Color;
            row.Name.color = Color.Lerp(visual.Color, Color.white, .55f);
            row.Name.text = visual.Name;
            row.Icon.sprite = visual.Icon;
            row.Icon.gameObject.SetActive(visual.Icon != null);
            // Without an icon, the name starts at 9 and widens by 26, so it still ends at 370.
            row.Name.rectTransform.anchoredPosition = new(visual.Icon != null ? 35 : 9, -2);
            row.Name.rectTransform.sizeDelta = new(SourceListWidth - (visual.Icon != null ? 203 : 177), 25);
            // The share is formatted as a percentage with one decimal, so 0.1234 shows as about
            // 12.3%.
            row.Value.text = $"{source.Damage:N0} · {source.Share:P1}";
        }
        _detailContent.sizeDelta = new(SourceListWidth, Math.Max(1, rows.Length * RowPitch));
        RefreshScrollbars();
    }

    /// <summary>
    /// Keeps the centred window inside the canvas, using its size times its scale. On a 1920-wide
    /// canvas a 650-wide window at scale 1 has a limit of 635 either side. If the window is larger
    /// than the canvas, the limit is 0 and the window stays centred.
    /// </summary>
    private void ClampDetailPosition()
    {
        var canvasRect = _detailRect.parent.Cast<RectTransform>();
        var half = _detailRect.rect.size * (_detailRect.localScale.x / 2f);
        var limit = new Vector2(
            Math.Max(0, canvasRect.rect.width / 2 - half.x),
            Math.Max(0, canvasRect.rect.height / 2 - half.y));
        var position = _detailRect.anchoredPosition;
        _detailRect.anchoredPosition = new(Mathf.Clamp(position.x, -limit.x, limit.x), Mathf.Clamp(position.y, -limit.y, limit.y));
    }

    /// <summary>
    /// Opening asks the runtime for encounter history and resets keyboard focus before the first
    /// redraw.
    /// </summary>
    public void ToggleReview()
    {
        if (ReviewOpen) { CloseReview(); return; }
        ReviewOpen = true;
        _review.SetActive(true);
        _review.transform.SetAsLastSibling(); // above the meter so hidden buttons cannot win hit tests
        _keyboardButton = -1;
        _runtime.RequestHistory();
        Refresh();
    }

    public void CloseReview()
    {
        // Closes details first, because the detail window sits above the review window and cannot
        // stay open on its own here.
        CloseDetails();
        ReviewOpen = false;
        _dragging = false;
        if (_review != null) _review.SetActive(false);
        _tooltip?.DisableTooltip();
        _hovered = null;
        _hoverKey = null;
    }

    /// <summary>
    /// Per-frame input entry point. Controls run before tooltips so a dismissing click can suppress
    /// them. The detail window takes all dragging while open. The meter moves only when no window
    /// is open, the position is unlocked and the meter is visible.
    /// </summary>
    public void UpdateDrag()
    {
        RefreshHudControls();
        UpdateControls();
        if (_dismissPointerClick)
        {
            _tooltip?.DisableTooltip();
            return;
        }
        UpdateTooltip();
        if (DetailsOpen)
        {
            if (Input.GetMouseButtonDown(0) && ContainsPointer(_detailHeader))
            {
                _detailDragging = true;
                _detailDragStart = Input.mousePosition;
                _detailInitial = _detailRect.anchoredPosition;
            }
            if (_detailDragging && Input.GetMouseButton(0))
            {
                var canvas = _details.GetComponentInParent<Canvas>();
                // Screen-pixel movement is divided by the canvas scale factor. The 0.01 floor
                // prevents division by zero.
                _detailRect.anchoredPosition = _detailInitial + ((Vector2)Input.mousePosition - _detailDragStart) / Math.Max(canvas.scaleFactor, .01f);
                ClampDetailPosition();
            }
            if (Input.GetMouseButtonUp(0)) _detailDragging = false;
            return;
        }
        if (ReviewOpen) { _dragging = false; return; }
        if (_runtime.Locked.Value || !_meter.activeInHierarchy) { _dragging = false; return; }
        if (Input.GetMouseButtonDown(0) && ContainsPointer(_header))
        {
            _dragging = true;
            _dragStart = Input.mousePosition;
            _initialPosition = _meterRect.anchoredPosition;
        }
        if (_dragging && Input.GetMouseButton(0))
        {
            var canvas = _meter.GetComponentInParent<Canvas>();
            // Delta is in screen pixels. With a Screen Space canvas its local
            // coordinates are those pixels divided by the canvas scale factor.
            var scale = canvas != null ? Math.Max(canvas.scaleFactor, .01f) : 1f;
            var desired = _initialPosition + ((Vector2)Input.mousePosition - _dragStart) / scale;
            var canvasRect = _meterRect.parent.Cast<RectTransform>();
            // The anchor is top-right, so x stays between −(canvas width − meter width × scale)
            // and 0. A 1920 canvas with a 320 meter at scale 1.5 allows x from −1440 to 0.
            desired.x = Mathf.Clamp(desired.x, -canvasRect.rect.width + _meterRect.rect.width * _runtime.Scale.Value, 0);
            desired.y = Mathf.Clamp(desired.y, -canvasRect.rect.height + _meterRect.rect.height * _runtime.Scale.Value, 0);
            _meterRect.anchoredPosition = desired;
        }
        // The offsets are saved only on release, not on every frame of the drag.
        if (_dragging && Input.GetMouseButtonUp(0))
        {
            _dragging = false;
            _runtime.OffsetX.Value = _meterRect.anchoredPosition.x;
            _runtime.OffsetY.Value = _meterRect.anchoredPosition.y;
        }
    }

    /// <summary>
    /// The frontmost layer alone takes input: detail contents when details are open, else review
    /// contents, else anything.
    /// </summary>
    private bool InActiveLayer(Transform target) => DetailsOpen
        ? target.IsChildOf(_details.transform) : !ReviewOpen || target.IsChildOf(_review.transform);

    private bool ButtonAvailable(Button? button) => button != null && button.gameObject.activeInHierarchy && button.interactable && InActiveLayer(button.transform);

    /// <summary>
    /// Handles input in priority order. Each earlier stage returns so later ones do not also act on
    /// the same press: dismissal wait, closing details from an outside click, thumb drag, track
    /// press, wheel, paging keys, button press and release, then Tab and Return.
    /// </summary>
    private void UpdateControls()
    {
        RefreshScrollbars();
        if (_dismissPointerClick)
        {
            // Completely ignore mouse input until both buttons have been
            // released. This stops a double-click from activating another
            // control or being forwarded to the world camera.
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
            {
                _dismissReleasedFrame = -1;
                return;
            }
            // If the buttons are released on frame 100, 100 is recorded and input resumes on frame
            // 101, so the release frame itself is never treated as a click.
            if (_dismissReleasedFrame < 0)
            {
                _dismissReleasedFrame = Time.frameCount;
                return;
            }
            if (Time.frameCount > _dismissReleasedFrame) _dismissPointerClick = false;
            return;
        }
        // A pointer-down anywhere outside the frontmost window dismisses it
        // rather than acting on whatever HUD control happens to be behind.
        if (DetailsOpen && !_detailDragging && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) &&
            !ContainsPointer(_detailRect))
        {
            CloseDetails();
            _dismissPointerClick = true;
            _dismissReleasedFrame = -1;
            return;
        }
        // The thumb drag continues while the left button is held and the track is still shown in
        // the active layer; otherwise it ends.
        if (_draggedScroll != null)
        {
            if (Input.GetMouseButton(0) && _draggedScroll.Track != null &&
                _draggedScroll.Track.gameObject.activeInHierarchy &&
                InActiveLayer(_draggedScroll.Track))
            {
                var position = _draggedScroll.Content.anchoredPosition;
                position.y = Geometry(_draggedScroll).OffsetAt(
                    TrackPointer(_draggedScroll.Track), _scrollGrab);
                _draggedScroll.Content.anchoredPosition = position;
            }
            else _draggedScroll = null;
            RefreshScrollbars();
            return;
        }
        if (Input.GetMouseButtonDown(0))
        {
            // The last registered list wins. The detail list is created after the review lists, so
            // it is checked first when they overlap.
            var view = _scrolls.LastOrDefault(x => x.Track != null &&
                x.Track.gameObject.activeInHierarchy && InActiveLayer(x.Track) &&
                PointerVisible(x.Track));
            if (view?.Track != null && view.Thumb != null)
            {
                // A track press clears any pressed control so the same click cannot also fire a
                // button.
                _pressedButton = null;
                _pressedActor = null;
                _draggedScroll = view;
                var geometry = Geometry(view);
                var pointer = TrackPointer(view.Track);
                // Pressing the thumb keeps the grab offset. Pressing elsewhere on the track
                // centres the thumb on the pointer and jumps there.
                _scrollGrab = ContainsPointer(view.Thumb) ? pointer - geometry.ThumbTop : geometry.ThumbHeight / 2;
                var position = view.Content.anchoredPosition;
                position.y = geometry.OffsetAt(pointer, _scrollGrab);
                view.Content.anchoredPosition = position;
                RefreshScrollbars();
                return;
            }
        }
        ScrollView? scrolled = null;
        foreach (var view in _scrolls)
        {
            if (!view.Viewport.gameObject.activeInHierarchy || !InActiveLayer(view.Viewport)) continue;
            if (!ContainsPointer(view.Viewport) && (view.Track == null || !PointerVisible(view.Track))) continue;
            scrolled = view;
            var position = view.Content.anchoredPosition;
            // Every list under the pointer in the active layer scrolls. Positive wheel y moves the
            // offset toward 0, the top, by 22 px per wheel step.
            position.y = Mathf.Clamp(position.y - Input.mouseScrollDelta.y * view.Scroll.scrollSensitivity, 0, Geometry(view).Range);
            view.Content.anchoredPosition = position;
        }
        if (ReviewOpen || DetailsOpen)
        {
            // Keys act on the list under the pointer, or else the detail list when details are
            // open and the history list otherwise. Page keys move by one viewport height, and the
            // result is clamped to 0..Range.
            var target = scrolled ?? _scrolls.FirstOrDefault(x => x.Content == (DetailsOpen ? _detailContent : _historyContent));
            if (target != null)
            {
                var position = target.Content.anchoredPosition;
                if (Input.GetKeyDown(KeyCode.PageDown)) position.y += target.Viewport.rect.height;
                if (Input.GetKeyDown(KeyCode.PageUp)) position.y -= target.Viewport.rect.height;
                if (Input.GetKeyDown(KeyCode.Home)) position.y = 0;
                if (Input.GetKeyDown(KeyCode.End)) position.y = Geometry(target).Range;
                position.y = Mathf.Clamp(position.y, 0, Geometry(target).Range);
                target.Content.anchoredPosition = position;
            }
        }
        RefreshScrollbars();
        if (Input.GetMouseButtonDown(0))
        {
            // Choose and remember the actual visible control under the pointer.
            // This avoids relying on Unity's raycaster/hovered.Count, which is
            // not reliably populated when this mod supplies the pointer state.
            _pressedButton = _buttons.LastOrDefault(x => ButtonAvailable(x.button) &&
                PointerVisible(x.button.GetComponent<RectTransform>())).button;
            var pressedRow = _meterRows.Concat(_reviewRows).FirstOrDefault(x => _pressedButton != null && x.Root == _pressedButton.gameObject);
            // A row press stores its actor so the release can open details without running the
            // row's stored action.
            _pressedActor = pressedRow?.Selection is { } selection ? (selection, pressedRow.ActorName, pressedRow.EncounterLabel) : null;
        }
        if (Input.GetMouseButtonUp(0))
        {
            var pressed = _pressedButton;
            _pressedButton = null;
            var pressedActor = _pressedActor;
            _pressedActor = null;
            // The action fires only if the pressed control is still available and under the
            // pointer on release, so dragging off a button cancels it.
            if (pressed != null && ButtonAvailable(pressed) &&
                PointerVisible(pressed.GetComponent<RectTransform>()))
            {
                if (pressedActor is { } actor) OpenDetails(actor.Selection, actor.ActorName, actor.EncounterLabel);
                else _buttons.First(x => x.button == pressed).action();
            }
        }
        if (!ReviewOpen && !DetailsOpen) return;
        // The available set is rebuilt every frame, so _keyboardButton is rechecked against its
        // length before Return uses it.
        var available = _buttons.Where(x => ButtonAvailable(x.button)).ToArray();
        if (available.Length == 0) return;
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            var reverse = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Adding length − 1 before taking the modulus steps backwards without going negative:
            // with 5 available and focus 0, Shift+Tab moves to 4.
            _keyboardButton = _keyboardButton < 0 ? (reverse ? available.Length - 1 : 0)
                : (_keyboardButton + (reverse ? available.Length - 1 : 1)) % available.Length;
            available[_keyboardButton].button.Select();
        }
        if (_keyboardButton >= 0 && _keyboardButton < available.Length && Input.GetKeyDown(KeyCode.Return))
            available[_keyboardButton].action();
    }

    private void UpdateTooltip()
    {
        // While details are open, tooltips stay hidden and the pinned selection is re-requested
        // every frame.
        if (DetailsOpen) { _tooltip?.DisableTooltip(); _runtime.Inspect(_pinned); return; }
        var rowHover = _meterRows.Concat(_reviewRows).FirstOrDefault(x =>
            x.Selection != null && InActiveLayer(x.Root.transform) &&
            PointerVisible(x.Root.GetComponent<RectTransform>()));
        // A row tooltip needs a clickable row under the pointer in the active layer and no meter
        // drag.
        if (rowHover?.Selection is { } selection && !_dragging)
        {
            var key = selection.ToString();
            // Moving to a different row restarts the 0.25 s delay and clears the previous tooltip
            // and inspection.
            if (_hoverKey != key)
            {
                _hoverKey = key; _hoverStart = Time.realtimeSinceStartupAsDouble;
                _tooltip?.DisableTooltip(); _tooltipText = null;
                _runtime.Inspect(null);
            }
            if (Time.realtimeSinceStartupAsDouble - _hoverStart < .25) return;
            _runtime.Inspect(selection);
            var response = _runtime.Details.Current;
            var sources = _runtime.Details.Message;
            if (response is { Available: true })
            {
                // Shows up to five sources, each coloured and escaped. With 8 sources the tooltip
                // ends with "+ 3 more sources".
                var rows = DamagePresentation.Sources(response, _runtime.Filter.Value);
                sources = rows.Length == 0 ? "No damage recorded for these targets"
                    : string.Join("\n", rows.Take(5).Select(x =>
                    {
                        var visual = _sourceVisuals.Get(x);
                        return $"<color=#{ColorUtility.ToHtmlStringRGB(visual.Color)}>{TooltipText(visual.Name)}</color>: {x.Damage:N0} · {x.Share:P1}";
                    }));
                if (rows.Length > 5) sources += $"\n+ {rows.Length - 5} more sources";
            }
            ShowTooltip(rowHover.ActorName, rowHover.EncounterLabel,
                sources + "\nClick for full breakdown.");
            return;
        }
        // With no row hovered, inspection is cleared before the fixed help tooltips are checked.
        _hoverKey = null;
        _runtime.Inspect(null);
        if (_tooltip == null) return;
        // The first visible registered help area wins. With no match, the default tuple has a null
        // Rect, which hides the tooltip.
        var hover = _tooltips.FirstOrDefault(x => x.Rect.gameObject.activeInHierarchy &&
            InActiveLayer(x.Rect) && PointerVisible(x.Rect));
        _hovered = hover.Rect;
        if (_hovered == null) { _tooltip.DisableTooltip(); _tooltipText = null; return; }
        ShowTooltip(hover.Title, "CombatMeter", hover.Text);
    }

    /// <summary>
    /// The signature check skips SetTooltip when the text is unchanged and the mouse has moved less
    /// than 1 px (squared distance under 1). This keeps the tooltip from being rebuilt every frame.
    /// </summary>
    private void ShowTooltip(string title, string subtitle, string text)
    {
        if (_tooltip == null) return;
        var signature = title + "|" + subtitle + "|" + text;
        if (_tooltipText == signature && (_tooltipPosition - Input.mousePosition).sqrMagnitude < 1) return;
        _tooltipText = signature;
        _tooltipPosition = Input.mousePosition;
        _tooltip.SetTooltip(Input.mousePosition, TooltipText(title), TooltipText(subtitle),
            text, null);
    }

    // RUI tooltips are storyboard-rendered rich text; profile names must not
    // be able to open their own tags. Replace both tag delimiters visually.
    private static string TooltipText(string text) => text.Replace("<", "‹").Replace(">", "›");

    /// <summary>
    /// Closes windows first so inspection and tooltips are cleared. It then destroys the windows,
    /// the cloned tooltip's GameObject, the icons, the trimmed sprite and every outlined material
    /// copy.
    /// </summary>
    public void Dispose()
    {
        CloseReview();
        if (_meter != null) UnityEngine.Object.Destroy(_meter);
        if (_review != null) UnityEngine.Object.Destroy(_review);
        if (_details != null) UnityEngine.Object.Destroy(_details);
        if (_tooltip != null) UnityEngine.Object.Destroy(_tooltip.gameObject);
        _icons.Dispose();
        if (_trimmedWindowSprite != null) UnityEngine.Object.Destroy(_trimmedWindowSprite);
        foreach (var material in _outlinedFonts.Values)
            if (material != null) UnityEngine.Object.Destroy(material);
        _outlinedFonts.Clear();
    }

    /// <summary>
    /// Track and Thumb are null for lists made without a scrollbar, such as the meter list. Every
    /// scrollbar path checks them first.
    /// </summary>
    private sealed record ScrollView(RectTransform Viewport, RectTransform Content, ScrollRect Scroll, RectTransform? Track, RectTransform? Thumb);

    /// <summary>
    /// Holds a pooled row's widgets plus the actor it currently shows. These fields are rewritten
    /// on each render. Icon and SourceMarker are set only for detail rows built in RefreshDetails.
    /// </summary>
    private sealed record Row(GameObject Root, Image Bar, TextMeshProUGUI Name, TextMeshProUGUI Value)
    {
        public DetailSelection? Selection;
        public string ActorName = "";
        public string EncounterLabel = "";
        public Image Icon = null!;
        public Image SourceMarker = null!;
    }
}
