/*
 * Builds and drives an on-screen combat details panel, recreating its Unity object graph whenever
 * it is needed. Tick is called each frame and wraps TickCore, which creates the canvas lazily the
 * first time the panel should show, switches visibility and cursor ownership, and drops cached
 * enemy names when language, localization or scene change. It then maps the mouse into panel
 * coordinates for clicks, wheel and hover, asks the presenter for a new view model, and rebinds
 * the widgets only when the model changed or the lists scrolled. Any failure destroys the graph
 * and blocks recreation for five seconds of unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DiagnosticDamageProbe.UI;

internal sealed class CombatDetailsUiController
{
    /// <summary>
    /// Fallback localization tokens for EnemyName when the scene prefab gives no usable name.
    /// Comparison is ordinal, so ids must match exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KnownEnemyTokens =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Draugr"] = "$enemy_draugr",
            ["Draugr_Elite"] = "$enemy_draugrelite",
            ["Skeleton"] = "$enemy_skeleton",
            ["Blob"] = "$enemy_blob",
            ["Troll"] = "$enemy_troll",
            ["Greydwarf"] = "$enemy_greydwarf",
            ["Boar"] = "$enemy_boar"
        };
    private readonly CombatDetailsPresenter _presenter = new();
    /// <summary>
    /// The delegates are built once in the constructor, so every Tick hands the same instances to
    /// the presenter and to the ownership tracker.
    /// </summary>
    private readonly Func<string, string> _translate;
    private readonly Func<string, string> _enemyName;
    private readonly Func<DetailsCursorSnapshot> _capture;
    private readonly Action _enableCursor;
    private readonly Action<DetailsCursorSnapshot> _restore;
    /// <summary>
    /// Per-id cache of resolved enemy names. It is cleared on a language, localization or scene
    /// change, on Destroy, and wholesale once it holds 1024 entries.
    /// </summary>
    private readonly Dictionary<string, string> _enemyNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Widget lists are indexed by visible slot, not by model row. Create fills them and Destroy
    /// clears them together with the root.
    /// </summary>
    private readonly List<Text[]> _score = new();
    private readonly List<Text[]> _metrics = new();
    private readonly List<Text[]> _enemies = new();
    private readonly List<Image> _metricBackgrounds = new();
    private readonly List<Image> _enemyBackgrounds = new();
    private readonly List<Image> _highlights = new();
    private readonly List<Image> _tabImages = new();
    private readonly List<Text> _tabTexts = new();
    private readonly DetailsOwnership _ownership = new();
    private readonly DetailsViewport _viewport = new();
    /// <summary>
    /// A null root means no object graph exists, and TickCore creates one on the next visible
    /// frame.
    /// </summary>
    private GameObject _root;
    private GameObject _panel;
    private RectTransform _canvasRect;
    private RectTransform _panelRect;
    private Text _title;
    private Text _subtitle;
    private Text _noData;
    private Text _defeated;
    private Text _personal;
    private Text _missing;
    private Image _playerTrack;
    private Image _playerThumb;
    private Image _enemyTrack;
    private Image _enemyThumb;
    private Text[] _enemyHeader;
    private Text[] _scoreHeader;
    private Font _font;
    /// <summary>
    /// The last seen language, localization instance and scene. A difference from the current ones
    /// triggers the cache reset in TickCore.
    /// </summary>
    private string _language;
    private Localization _localization;
    private ZNetScene _scene;
    private bool _visible;
    /// <summary>
    /// Unscaled time before which creation is not attempted again after a failure.
    /// </summary>
    private float _retryAt;
    /// <summary>
    /// Camera recorded when the cursor snapshot is taken, so restore acts on the same camera.
    /// </summary>
    private GameCamera _cursorCamera;
    /// <summary>
    /// Last key label seen. A change counts as a model change and forces a full Bind.
    /// </summary>
    private string _keyLabel;

    internal CombatDetailsUiController()
    {
        _translate = Translate;
        _enemyName = EnemyName;
        // Capture runs when ownership opens. It records the camera first, then the lock state,
        // request flag and visibility of the cursor.
        _capture = () =>
        {
            _cursorCamera = GameCamera.instance;
            return new DetailsCursorSnapshot(
                (int)ZCursor.LockState,
                ZCursor.IsRequested,
                Cursor.visible);
        };
        _enableCursor = Plugin.EnableDetailsCursor;
        _restore = snapshot => Plugin.RestoreDetailsCursor(snapshot, _cursorCamera);
    }

    internal bool Visible => _visible;
    internal bool OwnsCursor => _ownership.OwnsInput;

    /// <summary>
    /// Outer guard for each frame. Any exception tears the UI down without resetting the presenter
    /// session, then schedules a retry.
    /// </summary>
    internal void Tick(
        DiagnosticDamageProbe.Snapshot.CombatDetailsStore store,
        bool ready,
        bool held,
        bool blocked,
        long localId,
        float scale,
        string keyLabel)
    {
        try { TickCore(store, ready, held, blocked, localId, scale, keyLabel); }
        catch (Exception exception)
        {
            // Passing false keeps the presenter's session data and only invalidates its
            // presentation.
            Destroy(false);
            // Keep one bounded retry path for transient Unity initialization failures.
            _retryAt = Time.unscaledTime + 5f;
            Plugin.Warn("CombatDetailsUiFailure reason=" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Per-frame logic. It creates or hides the panel, refreshes localization state, reads the
    /// pointer, updates the model and rebinds only as much as is needed.
    /// </summary>
    private void TickCore(
        DiagnosticDamageProbe.Snapshot.CombatDetailsStore store,
        bool ready,
        bool held,
        bool blocked,
        long localId,
        float scale,
        string keyLabel)
    {
        // When not ready, the graph is removed but the presenter session is kept.
        if (!ready)
        {
            Destroy(false);
            return;
        }

        var visible = DetailsHold.Visible(ready, held, blocked);
        if (_root == null)
        {
            // Cursor ownership with no graph is released here. Nothing else would restore the
            // cursor while the root is null.
            if (_ownership.OwnsInput) Destroy(false);
            // Nothing is built while the panel is hidden or the retry delay is still running.
            if (!visible || Time.unscaledTime < _retryAt) return;
            try
            {
                Create();
            }
            catch (Exception exception)
            {
                // Never cache a partial Unity object graph.
                Destroy(true);
                _retryAt = Time.unscaledTime + 5f;
                Plugin.Warn("CombatDetailsUiCreateFailed reason=" + exception.GetType().Name);
                return;
            }
        }

        // SetVisible can throw if cursor ownership cannot be taken; the throw lands in Tick's
        // handler.
        SetVisible(visible);
        if (!visible) return;

        var localization = Localization.instance;
        // Falls back to English when no localization instance exists.
        var language = localization?.GetSelectedLanguage() ?? "English";
        // A new language, localization object or scene makes cached enemy names stale, so the
        // cache is cleared and the presentation invalidated.
        if (_language != language || !ReferenceEquals(_localization, localization) ||
            _scene != ZNetScene.instance)
        {
            _language = language;
            _localization = localization;
            _scene = ZNetScene.instance;
            _enemyNames.Clear();
            _presenter.InvalidatePresentation();
        }

        // The canvas uses constant pixel size, so all scaling comes from this factor, applied as
        // the panel's local scale.
        var scaleFactor = DetailsLayout.Scale(_canvasRect.rect.width, _canvasRect.rect.height, scale);
        _panelRect.localScale = new Vector3(scaleFactor, scaleFactor, 1f);

        long selection = 0;
        var section = 0;
        // The result is in panel-local space with its origin at the centre pivot. Because local
        // space already includes the panel's scale, the logical coordinates below do not depend on
        // scaleFactor.
        var inside = RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _panelRect, Input.mousePosition, null, out var local);
        // Shifts the origin to the panel's top-left and makes y grow downward. For example, local
        // (0, 0) becomes (710, 500) and local (-710, 500) becomes (0, 0).
        var logicalX = local.x + 710f;
        var topY = 500f - local.y;
        // Left-button clicks count only on the frame they are pressed.
        if (inside && Input.GetMouseButtonDown(0))
        {
            // Clicks are ignored without an encounter. A score row click maps the slot through the
            // scroll offset: with PlayerOffset 3 and slot 1 the selection is Players[4]. A
            // selection of 0 means no click.
            if (_presenter.Model?.Encounter != null)
            {
                var slot = DetailsPointer.ScoreSlot(logicalX, topY);
                if (slot >= 0 && _viewport.PlayerOffset + slot < _presenter.Model.Players.Count)
                    selection = _presenter.Model.Players[_viewport.PlayerOffset + slot].PlayerId;
                section = DetailsPointer.Section(logicalX, topY);
            }
        }

        // The previous model is kept only to log which properties changed.
        var previous = _presenter.Model;
        var changed = _presenter.Update(
            store,
            localId,
            held,
            blocked,
            section,
            language,
            _translate,
            _enemyName,
            selection);
        // Not part of the presenter's state, so it is compared here.
        if (_keyLabel != keyLabel)
        {
            _keyLabel = keyLabel;
            changed = true;
        }
        var model = _presenter.Model;
        // Sync runs before Wheel so scrolling works from the current model's counts.
        _viewport.Sync(model);
        // Short-circuit means the wheel is read only when inside is true.
        var scrolled = inside && _viewport.Wheel(model, logicalX, topY, Input.mouseScrollDelta.y);
        if (changed)
        {
            // Encounter changes are logged when the host epoch, encounter id or state differ. Null
            // on either side counts as a difference.
            var previousEpoch = previous?.Encounter?.HostEpoch;
            var currentEpoch = model.Encounter?.HostEpoch;
            if (previousEpoch != currentEpoch || previous?.Encounter?.EncounterId != model.Encounter?.EncounterId ||
                previous?.Encounter?.State != model.Encounter?.State)
            {
                Plugin.UiLog("CombatDetailsUiEncounterChanged encounterId=" +
                    (model.Encounter?.EncounterId ?? 0) + " state=" + model.Encounter?.State +
                    " players=" + model.Players.Count + " enemyTypes=" + model.Enemies.Count);
            }

            if (previous?.SelectedPlayerId != model.SelectedPlayerId)
                Plugin.UiLog("CombatDetailsUiPlayerSelected playerId=" + model.SelectedPlayerId);
            if (previous?.Section != model.Section)
                Plugin.UiLog("CombatDetailsUiSectionChanged section=" + model.Section);
        }
        // A change rebinds everything. A scroll alone rebinds only the scrolling rows and their
        // indicators, leaving titles, headers and metrics untouched.
        if (changed) Bind(model);
        else if (scrolled)
        {
            BindPlayerRows(model);
            BindEnemyRows(model);
            BindIndicators(model);
        }
        // Hover colours are refreshed every frame, whether or not the model changed. A row of -1
        // and a section of 0 mean nothing is hovered.
        UpdateHover(model, inside ? DetailsPointer.ScoreSlot(logicalX, topY) : -1,
            inside ? DetailsPointer.Section(logicalX, topY) : 0);
    }

    /// <summary>
    /// Uses _language, which TickCore updates before it calls the presenter.
    /// </summary>
    private string Translate(string token) => DetailsStrings.Resolve(token, _language);
    private string T(string key) => Translate(DetailsStrings.Token(key));

    /// <summary>
    /// Resolution order is the cache, then the scene prefab's Character name, then the known token
    /// table, then DetailsFormat.PrefabFallback. The result is passed through DetailsFormat.Name
    /// with limit 36 and cached.
    /// </summary>
    private string EnemyName(string id)
    {
        if (_enemyNames.TryGetValue(id, out var value)) return value;
        string resolved = null;
        // Unity's implicit bool conversion also rejects a scene, prefab or component that has been
        // destroyed.
        if (_scene && _scene.GetPrefab(id) is var prefab && prefab &&
            prefab.GetComponent<Character>() is var character && character &&
            !string.IsNullOrWhiteSpace(character.m_name))
        {
            resolved = LocalizeEnemy(character.m_name);
        }

        if (string.IsNullOrWhiteSpace(resolved) && KnownEnemyTokens.TryGetValue(id, out var knownToken))
            resolved = LocalizeEnemy(knownToken);
        if (string.IsNullOrWhiteSpace(resolved))
            resolved = DetailsFormat.PrefabFallback(id);
        // The cache is emptied before insertion, so it never holds more than 1024 entries.
        if (_enemyNames.Count >= 1024) _enemyNames.Clear();
        resolved = DetailsFormat.Name(resolved, 36);
        _enemyNames[id] = resolved;
        return resolved;
    }

    /// <summary>
    /// Text without a leading "$" is returned as it is. For a token, an empty result, an unchanged
    /// token or a result starting with "[" counts as untranslated and returns null, so EnemyName
    /// moves on to its next source.
    /// </summary>
    private string LocalizeEnemy(string token)
    {
        if (!token.StartsWith("$", StringComparison.Ordinal)) return token;
        var localized = _localization?.Localize(token);
        if (string.IsNullOrWhiteSpace(localized) || localized == token ||
            localized.StartsWith("[", StringComparison.Ordinal))
            return null;
        return localized;
    }

    /// <summary>
    /// Builds the whole widget tree once. _panel must exist before the Text and Image helpers run,
    /// because they parent to it. Positions are given in top-left logical units through Rect. The
    /// panel starts inactive, and SetVisible activates it.
    /// </summary>
    private void Create()
    {
        _font = CombatMeterUiController.ResolveFont();
        _root = new GameObject("CombatDetailsCanvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GuiScaler));
        // The root survives scene loads, so only Destroy removes it.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _canvasRect = (RectTransform)_root.transform;
        var canvas = _root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 60;
        // Constant pixel size leaves resolution handling to DetailsLayout.Scale in TickCore.
        _root.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

        _panel = new GameObject("CombatDetailsPanel", typeof(RectTransform), typeof(Image));
        _panel.transform.SetParent(_root.transform, false);
        _panelRect = (RectTransform)_panel.transform;
        _panelRect.anchorMin = _panelRect.anchorMax = _panelRect.pivot = new Vector2(0.5f, 0.5f);
        _panelRect.anchoredPosition = Vector2.zero;
        _panelRect.sizeDelta = new Vector2(DetailsLayout.Width, DetailsLayout.Height);
        var background = _panel.GetComponent<Image>();
        background.color = new Color(0.055f, 0.065f, 0.08f, 0.96f);
        // Every graphic has raycasts off. Clicks, wheel and hover are handled by the coordinate
        // maths in TickCore, not by the event system.
        background.raycastTarget = false;

        _title = Text("Title", 40, 16, 1332, 46, 32, TextAnchor.MiddleCenter, true);
        _subtitle = Text("Encounter", 40, 68, 1332, 36, 24, TextAnchor.MiddleCenter);
        _noData = Text("NoData", 40, 450, 1332, 70, 28, TextAnchor.MiddleCenter);

        // Five columns, labelled in Bind as player, damage, dps, kills and deaths.
        _scoreHeader = new Text[5];
        for (var column = 0; column < 5; column++)
        {
            _scoreHeader[column] = Text("ScoreHeader" + column, 48, 118, 100, 30, 22);
            UiRowStyle.Score(_scoreHeader[column], 48, 118, 1316, 30, column);
        }
        for (var row = 0; row < DetailsLayout.ScoreRows; row++)
        {
            var y = DetailsLayout.ScoreTop + row * DetailsLayout.ScoreRowHeight;
            _highlights.Add(Image("PlayerBackground" + row, 40, y, 1332, 35, UiRowStyle.Shade(row)));
            var cells = new Text[5];
            for (var column = 0; column < 5; column++)
            {
                cells[column] = Text("Score" + row + "Cell" + column, 48, y, 100, 35, 26);
                UiRowStyle.Score(cells[column], 48, y, 1316, 35, column);
            }
            _score.Add(cells);
        }
        // The track height of 216 must match the height that BindIndicators passes for the player
        // list.
        _playerTrack = Image("PlayerScrollTrack", 1380, DetailsLayout.ScoreTop, 6, 216,
            new Color(1f, 1f, 1f, 0.09f));
        _playerThumb = Image("PlayerScrollThumb", 1380, DetailsLayout.ScoreTop, 6, 30,
            new Color(0.6f, 0.67f, 0.72f, 0.8f));
        _defeated = Text("Defeated", 40, 380, 1332, 32, 22, TextAnchor.MiddleRight);

        // Three tabs on a 444-unit pitch, each 438 wide. A tab's index is the DetailsSection value
        // compared in UpdateHover and used for its label.
        for (var tab = 0; tab < 3; tab++)
        {
            _tabImages.Add(Image("SectionTab" + tab, 40 + tab * 444, DetailsLayout.TabTop, 438, DetailsLayout.TabHeight, Color.clear));
            _tabTexts.Add(Text("SectionLabel" + tab, 40 + tab * 444, DetailsLayout.TabTop, 438, DetailsLayout.TabHeight, 26, TextAnchor.MiddleCenter, true));
        }

        _personal = Text("SelectedPlayer", 48, 488, 1316, 36, 24, TextAnchor.MiddleLeft, true);
        // Every metric row starts at ContentTop. Bind later places each one at
        // DetailsLayout.MetricY through UiRowStyle.Metric.
        for (var row = 0; row < DetailsMetricSections.Capacity; row++)
        {
            _metricBackgrounds.Add(Image("MetricBackground" + row, 48, DetailsLayout.ContentTop, 1316, 32, Color.clear));
            _metrics.Add(new[]
            {
                Text("MetricLabel" + row, 56, DetailsLayout.ContentTop, 1040, 32, 22),
                Text("MetricValue" + row, 1112, DetailsLayout.ContentTop, 252, 32, 24, TextAnchor.MiddleRight)
            });
        }
        _enemyHeader = new[]
        {
            Text("EnemyHeader", 56, DetailsLayout.ContentTop, 960, 32, 22),
            Text("KilledHeader", 1040, DetailsLayout.ContentTop, 324, 32, 22, TextAnchor.MiddleRight)
        };
        for (var row = 0; row < DetailsLayout.EnemyRows; row++)
        {
            _enemyBackgrounds.Add(Image("EnemyBackground" + row, 48, DetailsLayout.EnemyTop + row * DetailsLayout.EnemyRowHeight, 1316, DetailsLayout.EnemyRowHeight, Color.clear));
            _enemies.Add(new[]
            {
                Text("Enemy" + row, 56, DetailsLayout.EnemyTop + row * DetailsLayout.EnemyRowHeight, 960, DetailsLayout.EnemyRowHeight, 24),
                Text("PersonalKills" + row, 1040, DetailsLayout.EnemyTop + row * DetailsLayout.EnemyRowHeight, 324, DetailsLayout.EnemyRowHeight, 24, TextAnchor.MiddleRight)
            });
        }
        // The track height of 374 must match the height that BindIndicators passes for the enemy
        // list.
        _enemyTrack = Image("EnemyScrollTrack", 1380, DetailsLayout.EnemyTop, 6, 374,
            new Color(1f, 1f, 1f, 0.09f));
        _enemyThumb = Image("EnemyScrollThumb", 1380, DetailsLayout.EnemyTop, 6, 30,
            new Color(0.6f, 0.67f, 0.72f, 0.8f));
        _missing = Text("MissingEnemyMetadata", 48, 962, 1316, 24, 18);
        _panel.SetActive(false);
        Plugin.UiLog("CombatDetailsUiCreated");
    }

    private Image Image(string name, float x, float y, float width, float height, Color color)
    {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        gameObject.transform.SetParent(_panel.transform, false);
        Rect((RectTransform)gameObject.transform, x, y, width, height);
        var image = gameObject.GetComponent<Image>();
        image.raycastTarget = false;
        image.color = color;
        return image;
    }

    /// <summary>
    /// Full rebind of every widget. Encounter-dependent parts are hidden, or given empty text, when
    /// the model has no encounter.
    /// </summary>
    private void Bind(CombatDetailsViewModel model)
    {
        var available = model.Encounter != null;
        _title.text = T("title");
        _noData.text = T("no_data");
        _noData.gameObject.SetActive(!available);
        _subtitle.text = available ? T("encounter") + " — " + model.Duration + " · " + T(model.Encounter.State.ToString()) : "";
        _scoreHeader[0].text = T("player"); _scoreHeader[1].text = T("damage");
        _scoreHeader[2].text = T("dps"); _scoreHeader[3].text = T("kills");
        _scoreHeader[4].text = T("deaths");
        foreach (var header in _scoreHeader) header.gameObject.SetActive(available);
        _defeated.text = available ? T("defeated") + ": " + model.Defeated : "";

        for (var index = 0; index < 3; index++)
        {
            // Tab label tokens come from the lower-cased enum name of DetailsSection values 0 to
            // 2.
            _tabTexts[index].text = T(((DetailsSection)index).ToString().ToLowerInvariant());
            _tabTexts[index].gameObject.SetActive(available);
            _tabImages[index].gameObject.SetActive(available);
        }

        var selectedName = "";
        // If several rows match, the last one wins. With no match the name stays empty.
        foreach (var row in model.Players) if (row.PlayerId == model.SelectedPlayerId) selectedName = row.Name;
        SetName(_personal, available ? selectedName : "");

        // Rows beyond the model's metric count are hidden. Metrics beyond the widget capacity are
        // not shown.
        for (var row = 0; row < _metrics.Count; row++)
        {
            var enabled = available && row < model.Metrics.Count;
            _metricBackgrounds[row].gameObject.SetActive(enabled);
            foreach (var cell in _metrics[row]) cell.gameObject.SetActive(enabled);
            if (!enabled) continue;
            var metric = model.Metrics[row];
            var y = DetailsLayout.MetricY(model.Metrics, row);
            UiRowStyle.Metric(_metrics[row], _metricBackgrounds[row], 48, y, 1316, row, metric);
        }

        var enemies = available && model.Section == DetailsSection.Enemies;
        foreach (var header in _enemyHeader) header.gameObject.SetActive(enemies);
        UiRowStyle.Pair(_enemyHeader, 48, DetailsLayout.ContentTop, 1316, 32);
        _enemyHeader[0].text = T("enemy");
        _enemyHeader[1].text = T("personal_header");
        // The enemies flag is true only when available is true, so Encounter is non-null here.
        _missing.text = enemies && model.Encounter.MissingEnemyMetadata ? T("missing") : "";
        BindPlayerRows(model);
        BindEnemyRows(model);
        BindIndicators(model);
    }

    /// <summary>
    /// Maps each visible slot to model row PlayerOffset + slot. Slots past the end of the list are
    /// hidden.
    /// </summary>
    private void BindPlayerRows(CombatDetailsViewModel model)
    {
        for (var slot = 0; slot < _score.Count; slot++)
        {
            var index = _viewport.PlayerOffset + slot;
            var enabled = model.Encounter != null && index < model.Players.Count;
            foreach (var cell in _score[slot]) cell.gameObject.SetActive(enabled);
            _highlights[slot].gameObject.SetActive(enabled);
            if (!enabled) continue;
            var row = model.Players[index];
            var cells = _score[slot];
            SetName(cells[0], row.Name);
            cells[1].text = row.Damage; cells[2].text = row.Dps;
            cells[3].text = row.Kills; cells[4].text = row.Deaths;
        }
    }

    private void BindEnemyRows(CombatDetailsViewModel model)
    {
        for (var slot = 0; slot < _enemies.Count; slot++)
        {
            var index = _viewport.EnemyOffset + slot;
            var enabled = model.Encounter != null && model.Section == DetailsSection.Enemies && index < model.Enemies.Count;
            foreach (var cell in _enemies[slot]) cell.gameObject.SetActive(enabled);
            _enemyBackgrounds[slot].gameObject.SetActive(enabled);
            if (!enabled) continue;
            var row = model.Enemies[index];
            // SetName runs after KeyValue so the name cell gets width-fitted truncation.
            UiRowStyle.KeyValue(_enemies[slot], _enemyBackgrounds[slot], 48, DetailsLayout.EnemyTop + slot * DetailsLayout.EnemyRowHeight, 1316, DetailsLayout.EnemyRowHeight, index,
                row.Name, row.PersonalKills, false);
            SetName(_enemies[slot][0], row.Name);
        }
    }

    private void BindIndicators(CombatDetailsViewModel model)
    {
        Indicator(_playerTrack, _playerThumb, model.Encounter != null, DetailsLayout.ScoreTop, 216,
            model.Players.Count, DetailsLayout.ScoreRows, _viewport.PlayerOffset);
        Indicator(_enemyTrack, _enemyThumb, model.Encounter != null && model.Section == DetailsSection.Enemies,
            DetailsLayout.EnemyTop, 374, model.Enemies.Count, DetailsLayout.EnemyRows, _viewport.EnemyOffset);
    }

    /// <summary>
    /// Shown only when the list has more rows than slots. The thumb is at least 20 tall and moves
    /// within height minus its own height. For example, height 216, thumb 108 and position 0.5
    /// place it at top + 54.
    /// </summary>
    private static void Indicator(Image track, Image thumb, bool enabled, float top, float height,
        int count, int visible, int offset)
    {
        var show = enabled && count > visible;
        track.gameObject.SetActive(show); thumb.gameObject.SetActive(show);
        if (!show) return;
        var thumbHeight = Math.Max(20f, height * DetailsViewport.ThumbFraction(count, visible));
        Rect((RectTransform)thumb.transform, 1380,
            top + (height - thumbHeight) * DetailsViewport.Position(offset, count, visible),
            6, thumbHeight);
    }

    private void UpdateHover(CombatDetailsViewModel model, int hoveredRow, int hoveredSection)
    {
        for (var slot = 0; slot < _highlights.Count; slot++)
        {
            var index = _viewport.PlayerOffset + slot;
            // Highlight state 2 and 1 pick the strong and the light highlight colours. Any other
            // state falls back to the row's normal shade by model index, so stripes follow the
            // rows as they scroll.
            var state = DetailsPointer.Highlight(index < model.Players.Count &&
                model.Players[index].PlayerId == model.SelectedPlayerId, hoveredRow == slot);
            _highlights[slot].color = state == 2
                ? new Color(0.27f, 0.4f, 0.5f, 0.85f)
                : (state == 1 ? new Color(0.3f, 0.34f, 0.4f, 0.6f) : UiRowStyle.Shade(_viewport.PlayerOffset + slot));
        }
        for (var tab = 0; tab < _tabImages.Count; tab++)
        {
            // The selected tab's colour takes precedence over hover. hoveredSection is one-based
            // here, while Section is zero-based.
            _tabImages[tab].color = (int)model.Section == tab
                ? new Color(0.45f, 0.34f, 0.13f, 0.9f)
                : (hoveredSection == tab + 1 ? new Color(0.22f, 0.3f, 0.38f, 0.8f) : new Color(0.13f, 0.15f, 0.19f, 0.8f));
        }
    }

    /// <summary>
    /// Fills the text, then removes one character at a time, adding an ellipsis, until the
    /// preferred width fits the rect width minus 6. Empty input skips the loop, and if nothing fits
    /// only "…" remains.
    /// </summary>
    internal static void SetName(Text text, string value)
    {
        // Player names are never interpreted as RichText markup or clipped silently.
        text.text = value;
        var maximum = ((RectTransform)text.transform).rect.width - 6f;
        var length = value.Length;
        while (length > 0 && text.preferredWidth > maximum)
        {
            length--;
            // Never separate a UTF-16 surrogate pair at the ellipsis boundary.
            if (length > 0 && char.IsHighSurrogate(value[length - 1])) length--;
            text.text = value[..length] + "…";
        }
    }

    /// <summary>
    /// Horizontal text wraps rather than overflowing, extra lines are cut off vertically, and rich
    /// text is off so markup shows literally.
    /// </summary>
    private Text Text(string name, float x, float y, float width, float height, int size,
        TextAnchor alignment = TextAnchor.MiddleLeft, bool bold = false)
    {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(Text));
        gameObject.transform.SetParent(_panel.transform, false);
        Rect((RectTransform)gameObject.transform, x, y, width, height);
        var text = gameObject.GetComponent<Text>();
        text.font = _font; text.fontSize = size; text.alignment = alignment;
        text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        text.color = new Color(0.92f, 0.92f, 0.88f, 1f);
        text.raycastTarget = false;
        text.supportRichText = false;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        return text;
    }

    /// <summary>
    /// Anchor and pivot sit at the parent's top-left, and y is negated, so positive y runs downward
    /// as in the logical coordinates.
    /// </summary>
    private static void Rect(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Does nothing when unchanged, so ownership is opened or closed once per transition. The
    /// reticle sync and the log run only after a real change.
    /// </summary>
    private void SetVisible(bool value)
    {
        if (_visible == value) return;
        _visible = value;
        if (_panel) _panel.SetActive(value);

        if (value)
        {
            // On failure the panel is hidden again, then the exception is rethrown so Tick can
            // tear everything down.
            try { _ownership.Open(_capture, _enableCursor, _restore); }
            catch
            {
                // No caller should observe a visible panel after ownership could not be taken.
                _visible = false;
                if (_panel) _panel.SetActive(false);
                throw;
            }
        }
        else _ownership.Close(_restore);
        CombatMeterReticlePatch.Sync();
        Plugin.UiLog("CombatDetailsUiVisibilityChanged visible=" + value);
    }

    internal void ForceClose() => SetVisible(false);

    /// <summary>
    /// By default the presenter session is reset. Passing false keeps the session and only
    /// invalidates its presentation.
    /// </summary>
    internal void Destroy(bool resetSession = true)
    {
        ForceClose();
        // Called again because ForceClose does nothing when already hidden, yet ownership may
        // still be held.
        _ownership.Close(_restore);
        if (_root) UnityEngine.Object.Destroy(_root);
        _root = null; _panel = null; _visible = false;
        // The listed widgets belonged to the destroyed root. Create rebuilds the header arrays and
        // the single-widget fields.
        _score.Clear(); _metrics.Clear(); _enemies.Clear(); _highlights.Clear();
        _metricBackgrounds.Clear(); _enemyBackgrounds.Clear(); _tabImages.Clear(); _tabTexts.Clear();
        _enemyNames.Clear();
        if (resetSession) _presenter.Reset(); else _presenter.InvalidatePresentation();
        _viewport.Reset();
        _language = null; _localization = null; _scene = null; _keyLabel = null;
    }
}
