/*
 * Builds the text-ready view model for the combat details overlay from the current encounter.
 * CombatDetailsPresenter.Update is the entry point: it orders players, keeps or picks the selected
 * player and section, then fills either metric rows (via DetailsMetricSections) or enemy rows (via
 * EnemyPresentation) for that player only. DetailsFormat turns every number and name into a
 * display string, and DetailsStrings resolves prefixed tokens in English or Russian. The presenter
 * rebuilds its model only when something it depends on has changed, and it reports whether it did.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DiagnosticDamageProbe.Snapshot;

namespace DiagnosticDamageProbe.UI
{
    internal static class DetailsStrings
    {
        internal const string Prefix = "$combatmeter_details_";
        internal static string Token(string key) { return Prefix + key; }
        /// <summary>
        /// The prefix is stripped when present before lookup. Russian selects the second entry and
        /// every other language the first. An unknown key returns the token unchanged, prefix
        /// included.
        /// </summary>
        internal static string Resolve(string token, string language)
        {
            string key = token.StartsWith(Prefix, StringComparison.Ordinal) ? token.Substring(Prefix.Length) : token;
            string[] value;
            return Words.TryGetValue(key, out value) ? value[language == "Russian" ? 1 : 0] : token;
        }
        internal static readonly IReadOnlyDictionary<string, string[]> Words = new Dictionary<string, string[]> { ["title"] = new[] { "COMBAT DETAILS", "СТАТИСТИКА БОЯ" }, ["encounter"] = new[] { "Encounter", "Бой" }, ["player"] = new[] { "Player", "Игрок" }, ["damage"] = new[] { "Damage", "Урон" }, ["dps"] = new[] { "DPS", "DPS" }, ["kills"] = new[] { "Kills", "Убийства" }, ["deaths"] = new[] { "Deaths", "Смерти" }, ["defense"] = new[] { "Defense", "Защита" }, ["enemies"] = new[] { "Enemies", "Враги" }, ["total_damage"] = new[] { "Total Damage", "Общий урон" }, ["largest"] = new[] { "Maximum Crit", "Максимальный крит" }, ["overview"] = new[] { "Overview", "Основное" }, ["types"] = new[] { "Damage Types", "Типы урона" }, ["avoidance_barrier"] = new[] { "Avoidance & Barrier", "Уклонение и барьер" }, ["Blunt"] = new[] { "Blunt", "Дробящий" }, ["Slash"] = new[] { "Slash", "Рубящий" }, ["Pierce"] = new[] { "Pierce", "Колющий" }, ["Fire"] = new[] { "Fire", "Огонь" }, ["Frost"] = new[] { "Frost", "Мороз" }, ["Lightning"] = new[] { "Lightning", "Молния" }, ["Poison"] = new[] { "Poison", "Яд" }, ["Spirit"] = new[] { "Spirit", "Дух" }, ["Other"] = new[] { "Other", "Прочее" }, ["taken"] = new[] { "Damage Taken", "Полученный урон" }, ["block"] = new[] { "Blocking", "Блокирование" }, ["blocked"] = new[] { "Damage Blocked", "Заблокированный урон" }, ["blocks"] = new[] { "Successful Blocks", "Успешные блоки" }, ["parries"] = new[] { "Successful Parries", "Успешные парирования" }, ["dodge"] = new[] { "DODGE", "УКЛОНЕНИЕ" }, ["dodges"] = new[] { "Successful Dodges", "Успешные уклонения" }, ["barrier"] = new[] { "BARRIER", "БАРЬЕР" }, ["absorbed"] = new[] { "Barrier Absorbed", "Поглощено барьером" }, ["breaks"] = new[] { "Barrier Breaks", "Разрушения барьера" }, ["enemy"] = new[] { "Enemy", "Враг" }, ["encountered"] = new[] { "Encountered", "Встречено" }, ["personal"] = new[] { "Selected player's kills", "Убийства выбранного игрока" }, ["personal_header"] = new[] { "Killed", "Убито" }, ["killed_by_you"] = new[] { "Killed by you", "Убито вами" }, ["defeated"] = new[] { "Enemies defeated", "Врагов побеждено" }, ["no_data"] = new[] { "No combat data available", "Нет данных о бое" }, ["Active"] = new[] { "Active", "В бою" }, ["Recovery"] = new[] { "Recovery", "Восстановление" }, ["Finished"] = new[] { "Completed", "Завершён" }, ["LeftAlt"] = new[] { "Left Alt", "левый Alt" }, ["CapsLock"] = new[] { "Caps Lock", "Caps Lock" }, ["missing"] = new[] { "Some enemy metadata is unavailable", "Часть данных о врагах недоступна" } };
    }
    internal static class DetailsFormat
    {
        /// <summary>
        /// Negative amounts show as 0. N0 with the invariant culture gives comma thousands
        /// separators and no decimals.
        /// </summary>
        internal static string Amount(double value) { return Math.Max(0, value).ToString("N0", CultureInfo.InvariantCulture); }
        internal static string Dps(double value) { return Math.Max(0, value).ToString("0.0", CultureInfo.InvariantCulture); }
        internal static string Count(long value) { return value.ToString("N0", CultureInfo.InvariantCulture); }
        internal static string Count(decimal value) { return value.ToString("N0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Seconds are floored and clamped to 0…3.15576e9. Under an hour the result is mm:ss; from
        /// an hour up it is h:mm:ss, so 3725.9 becomes 3725 and then "1:02:05".
        /// </summary>
        internal static string Duration(double value)
        {
            long seconds = (long)Math.Min(3.15576e9, Math.Max(0, Math.Floor(value)));
            return seconds < 3600
                ? string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", seconds / 60, seconds % 60)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
        }
        /// <summary>
        /// Line breaks and tabs become spaces before trimming. Longer text keeps max − 1 characters
        /// plus an ellipsis, so the result is exactly max long. The cut steps back one character
        /// rather than leave a lone high surrogate at the end.
        /// </summary>
        internal static string Name(string value, int max = 30)
        {
            string text = (value ?? "").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
            if (text.Length <= max) return text;
            int length = Math.Max(0, max - 1);
            if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
            return text.Substring(0, length) + "…";
        }
        /// <summary>
        /// Underscores become spaces, and a space is inserted before an uppercase letter that
        /// follows a lowercase one: "fooBar_baz" becomes "foo Bar baz" before truncation to 36.
        /// </summary>
        internal static string PrefabFallback(string id)
        {
            var result = new System.Text.StringBuilder(); string text = id ?? "";
            for (int i = 0; i < text.Length; ++i) { char c = text[i]; if (c == '_') result.Append(' '); else { if (char.IsUpper(c) && result.Length > 0 && char.IsLower(result[result.Length - 1])) result.Append(' '); result.Append(c); } }
            return Name(result.ToString(), 36);
        }
    }
    internal sealed class DetailsScoreRow
    {
        internal long PlayerId { get; }
        internal string Name { get; }
        internal string Damage { get; }
        internal string Dps { get; }
        internal string Kills { get; }
        internal string Deaths { get; }
        internal DetailsScoreRow(DetailsPlayer player, Func<string, string> text)
        {
            // A blank name falls back to the localized player label followed by the
            // invariant-formatted id. The text delegate here receives the full prefixed token.
            PlayerId = player.PlayerId; Name = DetailsFormat.Name(string.IsNullOrWhiteSpace(player.PlayerName) ? text(DetailsStrings.Token("player")) + " " + player.PlayerId.ToString(CultureInfo.InvariantCulture) : player.PlayerName);
            Damage = DetailsFormat.Amount(player.TotalDamage); Dps = DetailsFormat.Dps(player.Dps); Kills = DetailsFormat.Count(player.TotalKills); Deaths = DetailsFormat.Count(player.Deaths);
        }
    }

    internal sealed class DetailsMetricRow
    {
        internal string Label { get; }
        internal string Value { get; }
        internal bool Group { get; }
        internal bool IsZero { get; }
        /// <summary>
        /// Group headers never count as zero, whatever isZero says.
        /// </summary>
        internal DetailsMetricRow(string label, string value, bool group = false, bool isZero = false) { Label = label; Value = value; Group = group; IsZero = !group && isZero; }
    }
    internal static class DetailsMetricSections
    {
        internal const int Capacity = 14;
        internal const float RowHeight = 33, HeaderHeight = 24, SectionGap = 8;
        internal static float Height(DetailsMetricRow row) { return row.Group ? HeaderHeight : RowHeight; }
        /// <summary>
        /// Returns the vertical offset of the row at index, summing the heights of earlier rows.
        /// Every group header after the first adds an 8-unit gap before itself. For [header, row,
        /// row, header], index 3 gives 24 + 33 + 33 + 8 = 98. An index past the end returns the
        /// total height, gaps included.
        /// </summary>
        internal static float Offset(IReadOnlyList<DetailsMetricRow> rows, int index)
        {
            float value = 0;
            for (int i = 0; i <= index && i < rows.Count; ++i)
            {
                if (i > 0 && rows[i].Group) value += SectionGap;
                if (i == index) return value;
                value += Height(rows[i]);
            }
            return value;
        }
        /// <summary>
        /// The Damage section yields at most 14 rows: two headers, up to three overview rows, and
        /// nine type rows. The types list needs at least nine entries. The type rows are sorted by
        /// amount descending, with ties kept in enum order, and each is labelled through the enum
        /// member name. Defense yields three headers and seven rows. Any other section returns an
        /// empty list. The text delegate receives bare keys.
        /// </summary>
        internal static List<DetailsMetricRow> Build(DetailsSection section, double damage, double? dps, double largest, IReadOnlyList<double> types, DetailsDefense defense, Func<string, string> text)
        {
            var rows = new List<DetailsMetricRow>(Capacity);
            if (section == DetailsSection.Damage)
            {
                rows.Add(new DetailsMetricRow(text("overview"), "", true)); rows.Add(new DetailsMetricRow(text("total_damage"), DetailsFormat.Amount(damage), false, damage == 0)); if (dps.HasValue) rows.Add(new DetailsMetricRow(text("dps"), DetailsFormat.Dps(dps.Value), false, dps.Value == 0)); rows.Add(new DetailsMetricRow(text("largest"), DetailsFormat.Amount(largest), false, largest == 0));
                rows.Add(new DetailsMetricRow(text("types"), "", true)); foreach (int i in Enumerable.Range(0, 9).OrderByDescending(i => types[i]).ThenBy(i => i)) rows.Add(new DetailsMetricRow(text(((DetailsDamageType)i).ToString()), DetailsFormat.Amount(types[i]), false, types[i] == 0));
            }
            else if (section == DetailsSection.Defense)
            {
                // The section header and its single row both use the "taken" label.
                rows.Add(new DetailsMetricRow(text("taken"), "", true)); rows.Add(new DetailsMetricRow(text("taken"), DetailsFormat.Amount(defense.DamageTaken), false, defense.DamageTaken == 0));
                rows.Add(new DetailsMetricRow(text("block"), "", true)); rows.Add(new DetailsMetricRow(text("blocked"), DetailsFormat.Amount(defense.DamageBlocked), false, defense.DamageBlocked == 0)); rows.Add(new DetailsMetricRow(text("blocks"), DetailsFormat.Count(defense.SuccessfulBlocks), false, defense.SuccessfulBlocks == 0)); rows.Add(new DetailsMetricRow(text("parries"), DetailsFormat.Count(defense.SuccessfulParries), false, defense.SuccessfulParries == 0));
                rows.Add(new DetailsMetricRow(text("avoidance_barrier"), "", true)); rows.Add(new DetailsMetricRow(text("dodges"), DetailsFormat.Count(defense.SuccessfulDodges), false, defense.SuccessfulDodges == 0)); rows.Add(new DetailsMetricRow(text("absorbed"), DetailsFormat.Amount(defense.BarrierAbsorbed), false, defense.BarrierAbsorbed == 0)); rows.Add(new DetailsMetricRow(text("breaks"), DetailsFormat.Count(defense.BarrierBreaks), false, defense.BarrierBreaks == 0));
            }
            return rows;
        }
    }
    internal sealed class DetailsEnemyRow
    {
        internal string PrefabId { get; }
        internal string Name { get; }
        internal string Encountered { get; }
        internal string PersonalKills { get; }
        internal decimal KillCount { get; }
        internal IReadOnlyList<string> PrefabIds { get; }
        /// <summary>
        /// KillCount keeps the raw number for sorting. PrefabIds defaults to the single id when no
        /// group is passed.
        /// </summary>
        internal DetailsEnemyRow(string id, string name, decimal encountered, decimal kills, IEnumerable<string> ids = null) { PrefabId = id; Name = DetailsFormat.Name(name, 36); Encountered = DetailsFormat.Count(encountered); PersonalKills = DetailsFormat.Count(kills); KillCount = kills; PrefabIds = Array.AsReadOnly((ids ?? new[] { id }).ToArray()); }
    }
    internal static class EnemyPresentation
    {
        /// <summary>
        /// Tallies per prefab. Encounter counts always come from the composition. Kills come from
        /// the composition when group is true; otherwise they come from the personal list. A
        /// personal kill for a prefab absent from the composition gets an encounter count of 0. A
        /// repeated prefab id overwrites its earlier entry.
        /// </summary>
        internal static List<DetailsEnemyRow> Build(IReadOnlyList<DetailsEnemy> composition, IReadOnlyList<DetailsKill> personal, Func<string, string> name, bool group = false)
        {
            var values = new Dictionary<string, (decimal Encountered, decimal Kills)>(StringComparer.Ordinal);
            foreach (DetailsEnemy enemy in composition) values[enemy.PrefabId] = (enemy.EncounteredCount, group ? enemy.KilledCount : 0L);
            if (!group) foreach (DetailsKill kill in personal) { values.TryGetValue(kill.PrefabId, out var old); values[kill.PrefabId] = (old.Encountered, kill.Count); }
            var byName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Ids are visited in ordinal order, so in every name group the first id, used as the
            // row's PrefabId, is the ordinal-smallest. Prefabs whose truncated localized names
            // match are merged into one row.
            foreach (string id in values.Keys.OrderBy(id => id, StringComparer.Ordinal))
            {
                string localized = DetailsFormat.Name(name(id), 36);
                if (!byName.TryGetValue(localized, out List<string> ids)) byName.Add(localized, ids = new List<string>());
                ids.Add(id);
            }
            var rows = new List<DetailsEnemyRow>();
            foreach (var pair in byName)
            {
                decimal kills = 0, encountered = 0;
                foreach (string id in pair.Value) { kills += values[id].Kills; encountered += values[id].Encountered; }
                // Rows without kills are dropped, even if the enemy was encountered.
                if (kills > 0) rows.Add(new DetailsEnemyRow(pair.Value[0], pair.Key, encountered, kills, pair.Value));
            }
            // Ordered by kills descending, then by name, then by prefab id, all ordinal, so the
            // order does not depend on dictionary enumeration.
            rows.Sort((a, b) => { int c = b.KillCount.CompareTo(a.KillCount); if (c == 0) c = StringComparer.Ordinal.Compare(a.Name, b.Name); return c == 0 ? StringComparer.Ordinal.Compare(a.PrefabId, b.PrefabId) : c; });
            return rows;
        }
    }

    internal sealed class CombatDetailsViewModel
    {
        internal CombatDetailsEncounter Encounter { get; }
        internal long SelectedPlayerId { get; }
        internal DetailsSection Section { get; }
        internal IReadOnlyList<DetailsScoreRow> Players { get; }
        internal IReadOnlyList<DetailsMetricRow> Metrics { get; }
        internal IReadOnlyList<DetailsEnemyRow> Enemies { get; }
        internal string Duration { get; }
        internal string Defeated { get; }
        internal string EncounteredTotal { get; }
        internal string PersonalTotal { get; }
        internal CombatDetailsViewModel(CombatDetailsEncounter encounter, long selected, DetailsSection section, List<DetailsScoreRow> players, List<DetailsMetricRow> metrics, List<DetailsEnemyRow> enemies, decimal encountered, long personal, decimal defeated)
        {
            // AsReadOnly wraps the passed lists without copying them. The presenter hands over
            // fresh lists on each rebuild.
            Encounter = encounter; SelectedPlayerId = selected; Section = section; Players = players.AsReadOnly(); Metrics = metrics.AsReadOnly(); Enemies = enemies.AsReadOnly();
            Duration = DetailsFormat.Duration(encounter?.Duration ?? 0); Defeated = DetailsFormat.Count(defeated); EncounteredTotal = DetailsFormat.Count(encountered); PersonalTotal = DetailsFormat.Count(personal);
        }
    }

    internal sealed class CombatDetailsPresenter
    {
        private CombatDetailsEncounter _last; private string _language; private long _selected; private DetailsSection _section = DetailsSection.Damage; private bool _dirty = true;
        internal DetailsSection Section { get { return _section; } }
        internal long SelectedPlayerId { get { return _selected; } }
        internal CombatDetailsViewModel Model { get; private set; }
        internal void InvalidatePresentation() { _dirty = true; }
        internal void Reset() { _last = null; _selected = 0; Model = null; _dirty = true; _language = null; _section = DetailsSection.Damage; }
        /// <summary>
        /// Returns true only when a new Model was built. A changed encounter reference, a changed
        /// language, or an invalidation forces a rebuild. Otherwise, section and click input are
        /// looked at only while held and not blocked, and a rebuild follows only if the selection
        /// or section actually changes.
        /// </summary>
        internal bool Update(CombatDetailsStore store, long localId, bool held, bool inputBlocked, int section, string language, Func<string, string> text, Func<string, string> enemyName, long clickedPlayer = 0)
        {
            CombatDetailsEncounter encounter = store?.CurrentEncounter;
            bool encounterChanged = !ReferenceEquals(encounter, _last) || _language != language;
            if (encounterChanged) { _last = encounter; _language = language; _dirty = true; }
            if (!encounterChanged && !_dirty && (!held || inputBlocked || (section == 0 && clickedPlayer == 0))) return false;
            long oldSelected = _selected; DetailsSection oldSection = _section;
            // Players are ordered by damage descending, then by id ascending, and the score rows
            // use this same order.
            var players = encounter?.Players.OrderByDescending(p => p.TotalDamage).ThenBy(p => p.PlayerId).ToList();
            if (players == null || players.Count == 0) _selected = 0;
            else
            {
                int index = players.FindIndex(p => p.PlayerId == _selected);
                // A previous selection is kept while that player is still present. Otherwise the
                // local player is picked, falling back to the top-damage player.
                if (index < 0) { index = players.FindIndex(p => p.PlayerId == localId); if (index < 0) index = 0; _selected = players[index].PlayerId; }
                // A click selects only a player present in this encounter; clicks on unknown ids
                // are ignored.
                if (held && !inputBlocked && clickedPlayer != 0 && players.Any(p => p.PlayerId == clickedPlayer)) _selected = clickedPlayer;
            }
            // Tab numbers 1–3 map to section values 0–2; 0, meaning no tab, leaves the section as
            // it is.
            if (held && !inputBlocked && section >= 1 && section <= 3) _section = (DetailsSection)(section - 1);
            if (!encounterChanged && !_dirty && oldSelected == _selected && oldSection == _section) return false;
            var rows = new List<DetailsScoreRow>(); var metrics = new List<DetailsMetricRow>(); var enemies = new List<DetailsEnemyRow>(); decimal encountered = 0, defeated = 0; long personal = 0;
            if (encounter != null)
            {
                foreach (DetailsPlayer player in players) rows.Add(new DetailsScoreRow(player, text));
                DetailsPlayer selected = players.FirstOrDefault(p => p.PlayerId == _selected);
                // The defeated and encountered totals cover the whole encounter, while personal
                // holds only the selected player's total kills.
                foreach (DetailsEnemy enemy in encounter.Enemies) { encountered += enemy.EncounteredCount; defeated += enemy.KilledCount; }
                if (selected != null)
                {
                    personal = selected.TotalKills;
                    // Only the active section's list is filled, and the other stays empty. Metric
                    // keys are wrapped into tokens here, so the text delegate always sees prefixed
                    // tokens.
                    if (_section == DetailsSection.Enemies) enemies = EnemyPresentation.Build(encounter.Enemies, selected.KillsByEnemyType, enemyName);
                    else metrics = DetailsMetricSections.Build(_section, selected.TotalDamage, selected.Dps, selected.LargestHit, selected.DamageByType, selected.Defense, key => text(DetailsStrings.Token(key)));
                }
            }
            Model = new CombatDetailsViewModel(encounter, _selected, _section, rows, metrics, enemies, encountered, personal, defeated);
            _dirty = false;
            return true;
        }
    }
}
