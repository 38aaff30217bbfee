/*
 * Draws a fixed 1500×1000 combat statistics panel on its own screen-space overlay canvas, driven
 * by one Tick call per frame. Tick rebuilds the state when the transport instance changes, closes
 * the panel on not-ready, blocked, connection change or escape, and toggles it open. It then
 * scales the panel to fit the screen and maps mouse clicks and wheel input into panel coordinates
 * for Click and Scroll. State Changed events set a dirty flag; Bind then rebuilds the view model
 * and lays out tabs and headers, and BindRows fills the pre-built row slots through three scroll
 * offsets.
 */
using System;
using System.Collections.Generic;
using DiagnosticDamageProbe.History;
using UnityEngine;
using UnityEngine.UI;

namespace DiagnosticDamageProbe.UI {
// Owns one native, unscaled statistics canvas separate from details.
internal sealed class CombatStatisticsUiController {
    /// <summary>
    /// Design size in unscaled panel units; Create, Click and Scroll all use this space with the
    /// origin at the top-left and y growing downward.
    /// </summary>
    internal const float Width = 1500f;
    internal const float Height = 1000f;
    /// <summary>
    /// Slot counts are the number of pre-built row objects; longer lists are windowed through them
    /// by the matching scroll offset.
    /// </summary>
    private const int ScoreSlots = 7;
    private const int HistorySlots = 14;
    private const int EnemySlots = 12;
    private GameObject _root;
    private GameObject _panel;
    private RectTransform _canvas;
    private RectTransform _rect;
    private Font _font;
    private Text _title;
    private Text _topSummary;
    private Text _topHistory;
    private Text _refresh;
    private Text _close;
    private Text _header;
    private Text _status;
    private Text _historyStatus;
    private Text _more;
    private Text _selected;
    private Text _enemyHeader;
    private Text _enemyCountHeader;
    /// <summary>
    /// Each element holds one visual row's Text cells, created once by Create in slot order and
    /// cleared only by Destroy.
    /// </summary>
    private readonly List<Text[]> _players = new List<Text[]>();
    private readonly List<Text[]> _metrics = new List<Text[]>();
    private readonly List<Text[]> _historyRows = new List<Text[]>();
    private readonly List<Text> _sections = new List<Text>();
    private readonly List<Text[]> _enemyRows = new List<Text[]>();
    private readonly List<Image> _metricBackgrounds = new List<Image>();
    private readonly List<Image> _enemyBackgrounds = new List<Image>();
    private readonly List<Image> _playerBackgrounds = new List<Image>();
    private readonly List<Image> _historyBackgrounds = new List<Image>();
    private readonly List<Image> _sectionBackgrounds = new List<Image>();
    private readonly List<Text> _scoreHeaders = new List<Text>();
    private Image _summaryBackground;
    private Image _historyBackground;
    /// <summary>
    /// Captures the cursor state when the panel opens and restores it when the panel closes.
    /// </summary>
    private readonly DetailsOwnership _ownership = new DetailsOwnership();
    private DamageCommitTransport _transport;
    private StatisticsState _state;
    private StatisticsViewModel _view;
    /// <summary>
    /// Connection id captured when the panel opens; a different id while visible closes the panel.
    /// </summary>
    private Guid _scope;
    /// <summary>
    /// Set by state Changed events and by language, scene or localization changes; Bind clears it.
    /// </summary>
    private bool _dirty;
    private string _language;
    private Localization _localization;
    private ZNetScene _scene;
    private GameCamera _camera;
    /// <summary>
    /// Each offset is the data index shown in the first slot of its list, kept between 0 and count
    /// minus slots.
    /// </summary>
    private int _scoreOffset;
    private int _historyOffset;
    private int _enemyOffset;
    /// <summary>
    /// Caches prefab id to formatted display name; cleared when language, scene or localization
    /// instance changes, and when it reaches 1024 entries.
    /// </summary>
    private readonly Dictionary<string, string> _enemyNames = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// A null state, as when there is no transport, counts as closed.
    /// </summary>
    internal bool Visible => _state?.Open == true;
    internal bool OwnsCursor => _ownership.OwnsInput;
    private string T(string key) => StatisticsStrings.T(key, _language);

    // Applies the explicit controller transition decided by Plugin.
    internal void Tick(DamageCommitTransport transport, bool ready,
                       bool toggle, bool escape, bool blocked, float scale) {
        try {
            // Any change of transport identity, including to or from null, tears down the old UI
            // and unsubscribes from the old transport before new state is built.
            if (!ReferenceEquals(transport, _transport)) {
                Destroy();
                _transport = transport;
                if (transport != null) {
                    // Detail queries go to RequestHistory and every other query to
                    // RequestStatistics; the clock is unscaled time, so request timing ignores
                    // game pause and time scale.
                    _state = new StatisticsState(
                        callback => transport.RequestStatisticsSnapshot(callback),
                        (query, offset, limit, key, callback) => query == HistoryQuery.Detail ? transport.RequestHistory(query, offset, limit, key, callback) : transport.RequestStatistics(query, offset, limit, key, callback),
                        transport.CancelHistoryRequest,
                        () => UnityEngine.Time.unscaledTime, Plugin.UiLog);
                    _state.Changed += Dirty;
                    // Carries completed live-revision work across popup trees.
                    transport.HistoryChanged += _state.RevisionChanged;
                }
            }
            // Not-ready or blocked frames close the panel and skip all input and layout.
            if (!ready || blocked) {
                ForceClose();
                return;
            }
            // History from an earlier connection is never left on screen after reconnecting.
            if (Visible && _scope != transport.HistoryCache.ConnectionId) {
                ForceClose();
                return;
            }
            // Escape is handled only while the panel is open, and is reported to Plugin as used
            // before closing.
            if (escape && Visible) {
                _state.Escape();
                Plugin.MarkUiEscapeConsumed();
                ForceClose();
                return;
            }
            // Toggle closes an open panel; opening closes the details popup, builds the canvas on
            // first use, resets all three offsets and records the connection scope.
            if (toggle) {
                if (Visible) {
                    ForceClose();
                } else {
                    // One modal popup tree at a time.
                    Plugin.CloseDetailsForStatistics();
                    if (!_root) Create();
                    _scope = transport.HistoryCache.ConnectionId;
                    _scoreOffset = _historyOffset = _enemyOffset = 0;
                    _state.Show();
                    _panel.SetActive(true);
                    _camera = GameCamera.instance;
                    // The snapshot records ZCursor lock state, request flag and Unity cursor
                    // visibility so the restore action can put them back.
                    _ownership.Open(() => new DetailsCursorSnapshot(
                        (int)ZCursor.LockState, ZCursor.IsRequested,
                        Cursor.visible),
                        Plugin.EnableDetailsCursor,
                        s => Plugin.RestoreDetailsCursor(s, _camera));
                }
            }
            // If the state reports closed while cursor ownership is still held, ForceClose
            // releases it.
            if (!Visible) {
                if (_ownership.OwnsInput) ForceClose();
                return;
            }
            // Falls back to the "English" key when no Localization instance exists.
            var language =
                Localization.instance?.GetSelectedLanguage() ?? "English";
            // Enemy names come from scene prefabs and localization, so any change in these three
            // drops the cached names and forces a rebind.
            if (_language != language ||
                _scene != ZNetScene.instance ||
                !ReferenceEquals(_localization, Localization.instance)) {
                _language = language;
                _localization = Localization.instance;
                _scene = ZNetScene.instance;
                _enemyNames.Clear();
                _dirty = true;
            }
            // Leaves a 16-unit margin on each side. Example: a 1920×1080 canvas gives usable
            // 1888×1048, fit = min(1.259, 1.048) = 1.048, so a requested scale of 1.5 ends at
            // 1.048.
            var usable = new Vector2(_canvas.rect.width - 32f,
                                     _canvas.rect.height - 32f);
            float dpiScale = Mathf.Max(0.5f, Mathf.Min(2f, scale));
            float fit = Mathf.Min(usable.x / Width, usable.y / Height);
            // The .01 floor keeps the scale positive even on a canvas smaller than the margins.
            float final = Mathf.Max(.01f, Math.Min(dpiScale, fit));
            _rect.localScale = new Vector3(final, final, 1f);
            // Binding before hit-testing means Click and Scroll index the current view rather than
            // one left over from a prior state change.
            if (_dirty) Bind();
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rect, Input.mousePosition, null, out Vector2 point)) {
                // The local point is relative to the panel's centre pivot in unscaled units;
                // shifting by half the size and flipping y gives top-left coordinates. Example:
                // local (0,0) becomes (750,500), local (-750,500) becomes (0,0).
                float x = point.x + Width / 2f;
                float y = Height / 2f - point.y;
                if (Input.GetMouseButtonDown(0)) Click(x, y);
                float wheel = Input.mouseScrollDelta.y;
                if (wheel != 0f) Scroll(x, y, wheel);
            }
            // Picks up state changes raised by this frame's click, so the panel shows them without
            // waiting a frame.
            if (_dirty) Bind();
        } catch (Exception ex) {
            // A failed presenter cannot poison the next game session.
            Destroy();
            // Only the exception type name is logged.
            Plugin.Warn("StatisticsUiRequestFailed reason=Controller type=" +
                        ex.GetType().Name);
        }
    }

    /// <summary>
    /// Subscribed to the state's Changed event.
    /// </summary>
    private void Dirty() => _dirty = true;

    private void Click(float x, float y) {
        // Close, refresh, then tab switching.
        if (y >= 18f && y < 65f) {
            // In the title band, x from 1430 is the close glyph and x from 1180 up to 1430 is the
            // refresh label.
            if (x >= 1430f) { ForceClose(); return; }
            if (x >= 1180f) {
                _state.Refresh(true);
                return;
            }
        }
        // Tab strip: x below 365, between the two tab backgrounds, picks Summary; the rest picks
        // History. Score and enemy offsets reset, the history offset is kept.
        if (y >= 75f && y < 120f && x >= 28f && x < 730f) {
            _state.SelectTab(x < 365f
                ? StatisticsTab.Summary
                : StatisticsTab.History);
            _scoreOffset = _enemyOffset = 0;
            return;
        }
        // Tab-dependent player and column layout.
        bool history = _state.Tab == StatisticsTab.History;
        // On the History tab the content starts at x 455, leaving x 28 to 430 for the encounter
        // list.
        float x0 = history ? 455 : 28;
        if (history && x >= 28f && x < 430f) {
            if (y >= 174f && y < 846f) {
                // Encounter rows are 48 units high from y 174 (174 + 14 × 48 = 846). Example: y
                // 270 with offset 3 selects index 3 + 96 / 48 = 5.
                int index = _historyOffset + (int)((y - 174f) / 48f);
                if (index < _view.History.Count) {
                    _state.SelectEncounter(_view.History[index].Identity);
                    _scoreOffset = _enemyOffset = 0;
                }
            } else if (y >= 900f && y < 950f) {
                // A failed second page keeps its history portion visible and
                // can be retried from this dedicated footer control.
                if (_state.PageLoad == StatisticsLoad.Failed)
                    _state.Refresh(true);
                else
                    _state.More();
            }
            // Clicks in the encounter column never fall through to the content area.
            return;
        }
        // Ignores clicks outside the content column for the current tab.
        if (x < x0 || x >= 1470f) return;
        if (y >= 204f && y < 428f) {
            // Player rows are 32 units high from y 204 (204 + 7 × 32 = 428). Example: y 300 with
            // offset 0 selects index 3.
            int index = _scoreOffset + (int)((y - 204f) / 32f);
            if (index < _view.Players.Count) {
                _state.SelectPlayer(_view.Players[index].Id);
                _enemyOffset = 0;
            }
        } else if (y >= 452f && y < 496f) {
            // The content width is split into three section tabs; Min clamps the right edge to 2.
            // Example on Summary: x0 28, third 480.67, x 1000 gives 972 / 480.67 = 2.02, so
            // section 2.
            int index = Math.Min(2, (int)((x - x0) / ((1470f - x0) / 3f)));
            _state.SelectSection((DetailsSection)index);
            _enemyOffset = 0;
        } else if (y >= 600f && y < 660f && _view.Status == T("error")) {
            _state.Refresh(true);
        }
    }

    private void Scroll(float x, float y, float delta) {
        // Wheel up (positive delta) moves back three rows and wheel down moves forward three.
        int amount = delta > 0f ? -3 : 3;
        bool history = _state.Tab == StatisticsTab.History;
        float x0 = history ? 455 : 28;
        // Each offset is clamped to 0..count−slots. Example: 20 encounters with 14 slots allow at
        // most 6, so offset 5 plus 3 becomes 6.
        if (history && x >= 28f && x < 430f && y >= 174f && y < 870f)
            _historyOffset = Math.Max(
                0, Math.Min(
                    Math.Max(0, _view.History.Count - HistorySlots),
                    _historyOffset + amount));
        else if (x >= x0 && x < 1470f && y >= 204f && y < 430f)
            _scoreOffset = Math.Max(
                0, Math.Min(Math.Max(0, _view.Players.Count - ScoreSlots),
                            _scoreOffset + amount));
        else if (x >= x0 && x < 1470f && y >= 552f && y < 950f &&
                 _state.Section == DetailsSection.Enemies)
            _enemyOffset = Math.Max(
                0, Math.Min(Math.Max(0, _view.Enemies.Count - EnemySlots),
                            _enemyOffset + amount));
        else return;
        // Scrolling only re-fills the rows; the view model is not rebuilt.
        BindRows();
    }

    private void Create() {
        // Builds every object once. Slots start at the Summary layout, and Bind and BindRows move
        // the ones that depend on the tab.
        _font = CombatMeterUiController.ResolveFont();
        _root = new GameObject("CombatStatisticsCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GuiScaler));
        _canvas = (RectTransform)_root.transform;
        var canvas = _root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 65;
        // Constant pixel size leaves the canvas unscaled; the only scaling is the panel localScale
        // set in Tick.
        _root.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        _panel = new GameObject("CombatStatisticsPanel",
            typeof(RectTransform), typeof(Image));
        _panel.transform.SetParent(_root.transform, false);
        _rect = (RectTransform)_panel.transform;
        _rect.pivot = _rect.anchorMin = _rect.anchorMax =
            new Vector2(.5f, .5f);
        _rect.anchoredPosition = Vector2.zero;
        _rect.sizeDelta = new Vector2(Width, Height);
        _panel.GetComponent<Image>().color =
            new Color(.055f, .065f, .08f, .97f);
        // Raycasts are off on the panel and on every created element; input is handled instead by
        // hit-testing mouse coordinates in Tick.
        _panel.GetComponent<Image>().raycastTarget = false;
        _title = Text("Title", 28, 18, 1080, 45, 30, true);
        _refresh = Text("Refresh", 1180, 18, 220, 45, 24, true);
        _close = Text("Close", 1430, 18, 42, 45, 28, true);
        _summaryBackground = Image("SummaryTab", 28, 75, 332, 45);
        _historyBackground = Image("HistoryTab", 370, 75, 360, 45);
        _topSummary = Text("SummaryLabel", 28, 75, 332, 45, 25, true);
        _topHistory = Text("HistoryLabel", 370, 75, 360, 45, 25, true);
        _header = Text("CurrentOrFinished", 28, 130, 1442, 36, 22);
        _status = Text("Status", 28, 550, 1442, 100, 24);
        _selected = Text("SelectedPlayer", 28, 502, 1442, 36, 22, true);
        _historyStatus = Text("HistoryStatus", 28, 128, 402, 40, 20);
        _more = Text("LoadMore", 28, 900, 402, 48, 23, true);
        for (int i = 0; i < HistorySlots; i++) {
            // Each encounter slot is a 17-unit date line above a 29-unit line of four columns, 48
            // units per slot.
            _historyBackgrounds.Add(Image("HistoryRowBackground" + i, 28, 174 + i * 48, 402, 46));
            _historyRows.Add(new[] {
                Text("HistoryDate" + i, 38, 174 + i * 48, 382, 17, 18, true),
                // Compact dataset rows share the summary's four columns.
                Text("HistoryTime" + i, 38, 191 + i * 48, 62, 29, 18),
                Text("HistoryDuration" + i, 108, 191 + i * 48, 62, 29, 18),
                Text("HistoryPlayers" + i, 178, 191 + i * 48, 110, 29, 18),
                Text("HistoryKills" + i, 296, 191 + i * 48, 124, 29, 18)
            });
        }
        // The five headers and player cells share one position here; UiRowStyle.Score spreads them
        // into columns during binding.
        for (int i = 0; i < 5; i++) _scoreHeaders.Add(Text("ScoreHeader" + i, 28, 166, 100, 32, 20, true));
        for (int i = 0; i < ScoreSlots; i++) {
            _playerBackgrounds.Add(Image("PlayerBackground" + i, 28, 204 + i * 32, 1442, 31));
            var cells = new Text[5];
            for (int s = 0; s < cells.Length; s++)
                cells[s] = Text("Player" + i + "Cell" + s, 28, 204 + i * 32, 100, 31, 23);
            _players.Add(cells);
        }
        for (int i = 0; i < 3; i++) {
            _sectionBackgrounds.Add(Image("PlayerSectionBackground" + i, 28, 452, 100, 44));
            _sections.Add(Text("PlayerSection" + i, 28, 452, 100, 44, 24, true));
        }
        // The metric slot count equals HistorySlots; Bind shows one slot per metric up to that
        // count.
        for (int i = 0; i < HistorySlots; i++) {
            _metricBackgrounds.Add(Image("MetricBackground" + i, 28, 548 + i * 31, 1442, 31));
            _metrics.Add(new[] {
                Text("MetricLabel" + i, 28, 548 + i * 31, 1100, 31, 21),
                Text("MetricValue" + i, 1140, 548 + i * 31, 330, 31, 23)
            });
        }
        _enemyHeader = Text("EnemyHeader", 28, 548, 1442, 34, 22, true);
        _enemyCountHeader = Text("EnemyCountHeader", 1140, 548, 330, 34, 22, true);
        for (int i = 0; i < EnemySlots; i++) {
            _enemyBackgrounds.Add(Image("EnemyBackground" + i, 28, 584 + i * 30, 1442, 30));
            _enemyRows.Add(new[] {
                Text("EnemyName" + i, 28, 584 + i * 30, 1100, 30, 23),
                Text("EnemyKilled" + i, 1140, 584 + i * 30, 330, 30, 23)
            });
        }
        // The panel stays hidden until Tick opens it; the dirty flag forces the first Bind.
        _panel.SetActive(false);
        _dirty = true;
    }

    private void Bind() {
        // The flag is cleared first, so a Changed event raised during Build or PreserveSelection
        // marks the panel dirty again instead of being lost.
        _dirty = false;
        // Today's local date is passed as the reference for relative date labels.
        _view = StatisticsPresenter.Build(_state, _language, EnemyName,
                                          DateTime.Now.Date);
        // Keeps tab switches on the stable selected player or first row.
        _state.PreserveSelection(_view.Selected);
        bool history = _state.Tab == StatisticsTab.History;
        float x0 = history ? 455 : 28;
        float width = 1470 - x0;
        _title.text = T("title");
        _refresh.text = T("refresh");
        _close.text = "×";
        _topSummary.text = T("summary");
        _topHistory.text = T("history");
        UiRowStyle.InsetLabel(_topSummary, 28, 75, 332, 45);
        UiRowStyle.InsetLabel(_topHistory, 370, 75, 360, 45);
        _summaryBackground.color = TabColor(!history);
        _historyBackground.color = TabColor(history);
        Position(_header, x0, 130, width, 36);
        _header.text = _view.Header;
        Position(_status, x0, 600, width, 100);
        // Persisted rows remain visible while their page refresh is busy.
        _status.text = _view.Status +
            (_view.Status == T("error") ? "\n" + T("retry") : "");
        _status.gameObject.SetActive(_view.Status.Length > 0);
        _historyStatus.gameObject.SetActive(history);
        _more.gameObject.SetActive(history);
        // Shows loading or error for the page load, an empty-history note when nothing is loaded,
        // and otherwise nothing.
        _historyStatus.text = _state.PageLoad switch {
            StatisticsLoad.Loading => T("loading"),
            StatisticsLoad.Failed => T("error"),
            _ => _view.History.Count == 0 ? T("empty_history") : ""
        };
        // The footer reads retry after a failed page, more when more pages exist, and otherwise
        // stays empty.
        _more.text = _state.PageLoad == StatisticsLoad.Failed
            ? T("retry")
            : _state.CanLoadMore ? T("more") : "";
        // History shows per-encounter DPS; Summary shows an encounter count instead. Each entry is
        // a localization key.
        string[] headers = history
            ? new[] { "player", "damage", "DPS", "kills", "deaths" }
            : new[] { "player", "damage", "kills", "deaths", "encounters" };
        for (int i = 0; i < 5; i++) {
            UiRowStyle.Score(_scoreHeaders[i], x0, 166, width, 32, i);
            _scoreHeaders[i].text = T(headers[i]);
            _scoreHeaders[i].gameObject.SetActive(_view.Players.Count > 0);
        }
        Position(_selected, x0, 502, width, 36);
        _selected.text = "";
        // The label stays empty when the selected id is not among the listed players.
        foreach (StatisticsScoreRow row in _view.Players)
            if (row.Id == _view.Selected) _selected.text = row.Name;
        // Section tabs are thirds of the content width with a 6-unit gap; their labels use the
        // lowercased enum name as the key.
        for (int i = 0; i < 3; i++) {
            UiRowStyle.InsetLabel(_sections[i],
                x0 + i * width / 3f, 452, width / 3f - 6f, 44);
            Position(_sectionBackgrounds[i],
                x0 + i * width / 3f, 452, width / 3f - 6f, 44);
            _sections[i].text = T(((DetailsSection)i).ToString().ToLowerInvariant());
            _sectionBackgrounds[i].color = TabColor(_state.Section == (DetailsSection)i);
            _sections[i].gameObject.SetActive(_view.Players.Count > 0);
            _sectionBackgrounds[i].gameObject.SetActive(_view.Players.Count > 0);
        }
        for (int i = 0; i < _metrics.Count; i++) {
            bool visible = i < _view.Metrics.Count;
            _metricBackgrounds[i].gameObject.SetActive(visible);
            foreach (Text text in _metrics[i]) text.gameObject.SetActive(visible);
            // Vertical placement comes from DetailsMetricSections.Offset, measured from y 540.
            if (visible) UiRowStyle.Metric(_metrics[i], _metricBackgrounds[i], x0,
                540 + DetailsMetricSections.Offset(_view.Metrics, i), width, i, _view.Metrics[i]);
        }
        UiRowStyle.Pair(new[] { _enemyHeader, _enemyCountHeader }, x0, 548, width, 34);
        _enemyHeader.text = T("enemy");
        _enemyCountHeader.text = T("enemy_killed");
        _enemyCountHeader.alignment = TextAnchor.MiddleRight;
        // The enemy table shows only when there are players and the Enemies section is chosen.
        bool enemies = _view.Players.Count > 0 &&
                       _state.Section == DetailsSection.Enemies;
        _enemyHeader.gameObject.SetActive(enemies);
        _enemyCountHeader.gameObject.SetActive(enemies);
        BindRows();
    }

    private void BindRows() {
        bool history = _state.Tab == StatisticsTab.History;
        float x0 = history ? 455 : 28;
        float width = 1470 - x0;
        // Row contents and metric title lines change heights between tabs.
        // A synchronous clamp keeps unchanged offsets coherent with that data.
        _historyOffset = Math.Min(
            _historyOffset, Math.Max(0, _view.History.Count - HistorySlots));
        _scoreOffset = Math.Min(
            _scoreOffset, Math.Max(0, _view.Players.Count - ScoreSlots));
        _enemyOffset = Math.Min(
            _enemyOffset, Math.Max(0, _view.Enemies.Count - EnemySlots));
        // Slot s shows encounter _historyOffset + s; every slot is hidden on the Summary tab.
        for (int s = 0; s < HistorySlots; s++) {
            int index = _historyOffset + s;
            bool visible = history && index < _view.History.Count;
            foreach (Text text in _historyRows[s])
                text.gameObject.SetActive(visible);
            _historyBackgrounds[s].gameObject.SetActive(visible);
            if (!visible) continue;
            StatisticsHistoryRow row = _view.History[index];
            string date = row.DateLabel;
            // When the top slot's row has no date label, one is built from its DayKey, so a
            // scrolled list still names a day at its top.
            if (s == 0 && date.Length == 0)
                date = StatisticsStrings.Date(
                    row.DayKey, DateTime.Now.Date, _language);
            _historyRows[s][0].text = date;
            _historyRows[s][1].text = row.Time;
            _historyRows[s][2].text = row.Duration;
            _historyRows[s][3].text = row.PlayerCount;
            _historyRows[s][4].text = row.Kills;
            UiRowStyle.InsetLabel(_historyRows[s][0], 28, 174 + s * 48, 402, 17);
            for (int col = 0; col < 4; col++)
                UiRowStyle.Column(_historyRows[s][col + 1], 28, 191 + s * 48,
                                    402, 29, col, true);
            // The selected encounter is highlighted; other rows get a faint tint.
            _historyBackgrounds[s].color = row.Identity == _state.SelectedEncounter
                ? new Color(.27f, .40f, .50f, .85f)
                : new Color(1f, 1f, 1f, .035f);
        }
        for (int s = 0; s < ScoreSlots; s++) {
            int index = _scoreOffset + s;
            bool visible = index < _view.Players.Count;
            _playerBackgrounds[s].gameObject.SetActive(visible);
            foreach (Text text in _players[s]) text.gameObject.SetActive(visible);
            if (!visible) continue;
            StatisticsScoreRow row = _view.Players[index];
            string[] cells = history
                ? new[] { row.Name, row.Damage, row.Dps, row.Kills,
                          row.Deaths }
                : new[] { row.Name, row.Damage, row.Kills, row.Deaths,
                          row.Encounters };
            Position(_playerBackgrounds[s], x0, 204 + s * 32, width, 31);
            // The selected player is highlighted; other rows are shaded by data index rather than
            // slot index.
            _playerBackgrounds[s].color = row.Id == _view.Selected
                ? new Color(.27f, .40f, .50f, .85f) : UiRowStyle.Shade(index);
            for (int column = 0; column < cells.Length; column++) {
                UiRowStyle.Score(_players[s][column], x0, 204 + s * 32, width,
                                    31, column);
                // The name column goes through SetName while the other cells take plain text.
                if (column == 0)
                    CombatDetailsUiController.SetName(
                        _players[s][column], cells[column]);
                else
                    _players[s][column].text = cells[column];
            }
        }
        for (int s = 0; s < EnemySlots; s++) {
            int index = _enemyOffset + s;
            // Enemy rows show only in the Enemies section, windowed by _enemyOffset.
            bool visible = _state.Section == DetailsSection.Enemies &&
                           index < _view.Enemies.Count;
            _enemyBackgrounds[s].gameObject.SetActive(visible);
            foreach (Text text in _enemyRows[s])
                text.gameObject.SetActive(visible);
            if (visible) {
                UiRowStyle.KeyValue(_enemyRows[s],
                    _enemyBackgrounds[s], x0, 584 + s * 30, width, 30, index,
                    _view.Enemies[index].Name,
                    _view.Enemies[index].Killed, false);
                CombatDetailsUiController.SetName(
                    _enemyRows[s][0], _view.Enemies[index].Name);
            }
        }
    }

    // Presentation lookup only; catalog values never affect settlements.
    private string EnemyName(string id) {
        // Returns the cached, already formatted name when present.
        if (_enemyNames.TryGetValue(id, out string name)) return name;
        if (_scene) {
            GameObject prefab = _scene.GetPrefab(id);
            Character character = prefab
                ? prefab.GetComponent<Character>() : null;
            if (character && !string.IsNullOrWhiteSpace(character.m_name)) {
                // Names beginning with "$" are localization tokens. A token returned unchanged, or
                // a missing localization, leaves the name unresolved.
                name = character.m_name.StartsWith("$", StringComparison.Ordinal)
                    ? _localization?.Localize(character.m_name) : character.m_name;
                if (name == character.m_name &&
                    character.m_name.StartsWith("$", StringComparison.Ordinal))
                    name = null;
            }
        }
        // Empty names and names beginning with "[" fall back to a name built from the prefab id.
        if (string.IsNullOrWhiteSpace(name) ||
            name.StartsWith("[", StringComparison.Ordinal))
            name = DetailsFormat.PrefabFallback(id);
        // Once the cache holds 1024 names it is cleared completely before the new entry is added.
        if (_enemyNames.Count >= 1024) _enemyNames.Clear();
        // Names are formatted through DetailsFormat.Name with a limit of 36 before caching, so
        // later hits return the same string.
        name = DetailsFormat.Name(name, 36);
        _enemyNames[id] = name;
        return name;
    }

    /// <summary>
    /// Shared by the top tabs and the section tabs: amber for the active one, dark grey otherwise.
    /// </summary>
    private static Color TabColor(bool active) => active
        ? new Color(.45f, .34f, .13f, .90f)
        : new Color(.13f, .15f, .19f, .80f);

    private Text Text(string name, float x, float y, float width, float height, int size, bool bold = false) {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(Text));
        gameObject.transform.SetParent(_panel.transform, false);
        var text = gameObject.GetComponent<Text>();
        Position(text, x, y, width, height);
        text.font = _font;
        text.fontSize = size;
        text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        text.color = new Color(.92f, .92f, .88f, 1f);
        // With rich text off, tags inside names are shown as literal text.
        text.supportRichText = false;
        text.raycastTarget = false;
        text.alignment = TextAnchor.MiddleLeft;
        // Text wraps across the width and is cut off at the element's height instead of
        // overflowing the row.
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        return text;
    }

    private Image Image(string name, float x, float y, float width, float height) {
        var gameObject = new GameObject(name,
            typeof(RectTransform), typeof(Image));
        gameObject.transform.SetParent(_panel.transform, false);
        var image = gameObject.GetComponent<Image>();
        Position(image, x, y, width, height);
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Anchors and pivot sit at the parent's top-left and y is negated, so callers pass downward y
    /// as in Click. Example: (28, 130) becomes anchored position (28, −130).
    /// </summary>
    private static void Position(Component c, float x, float y, float width, float height) {
        var rect = (RectTransform)c.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    internal void ForceClose() {
        // Works with a null state and a destroyed panel, so Destroy and the catch path can call it
        // at any point.
        _state?.Close();
        if (_panel) _panel.SetActive(false);
        _ownership.Close(s => Plugin.RestoreDetailsCursor(
            s, _camera));
        // Dropping the view forces the next open to bind fresh data.
        _view = null;
        CombatMeterReticlePatch.Sync();
    }

    internal void Destroy() {
        ForceClose();
        // Unsubscribes before the state reference is dropped, so the old transport keeps no
        // handler on discarded state.
        if (_transport != null && _state != null)
            _transport.HistoryChanged -= _state.RevisionChanged;
        _state = null;
        _transport = null;
        // Destroying the root also destroys every child, so the lists are cleared and a later
        // Create can refill them.
        if (_root) UnityEngine.Object.Destroy(_root);
        _root = null;
        _panel = null;
        _players.Clear();
        _metrics.Clear();
        _historyRows.Clear();
        _enemyRows.Clear();
        _sections.Clear();
        _playerBackgrounds.Clear();
        _metricBackgrounds.Clear();
        _enemyBackgrounds.Clear();
        _historyBackgrounds.Clear();
        _sectionBackgrounds.Clear();
        _scoreHeaders.Clear();
        _enemyNames.Clear();
        _view = null;
    }
}
}
