using System;
using System.Collections.Generic;
using System.IO;
using Velrinex.PowerPoint.Models;
using Newtonsoft.Json;

namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>
    /// User configuration for DeckCheck, stored in %APPDATA%\Velrinex\DeckCheckConfig.json.
    /// Per-rule severity overrides, per-rule parameter values, and UI view state.
    /// </summary>
    public sealed class DeckCheckConfig
    {
        #region --- Persistence ---

        private static string ConfigPath
        {
            get
            {
                // This is the roaming application data folder of the current Windows user, so each
                // user keeps separate settings.
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Velrinex");
                return Path.Combine(folder, @"DeckCheckConfig.json");
            }
        }

        /// <summary>
        /// Load config from disk, or return defaults. Never throws.
        /// </summary>
        public static DeckCheckConfig Load()
        {
            try
            {
                string path = ConfigPath;
                // A missing file yields defaults without creating one; the file first appears on
                // Save.
                if (!File.Exists(path))
                    return CreateDefault();

                string json = File.ReadAllText(path);
                // Properties absent from the JSON keep their initializer values. A file written
                // before a property existed therefore still loads with ShowLow true, ViewMode
                // "issues" and so on.
                DeckCheckConfig cfg = JsonConvert.DeserializeObject<DeckCheckConfig>(json);
                // A file holding only the JSON literal null, or only whitespace, deserializes to
                // null.
                if (cfg == null) return CreateDefault();

                // Fill in any rules added after last save
                foreach (RuleDefinition def in RuleCatalog.All)
                {
                    // Only rule ids missing from the file get the catalog default. Saved overrides
                    // win, and ids no longer in the catalog stay in the dictionary and are written
                    // back on the next Save. Every catalog rule ends up with an explicit entry
                    // here, so a later change to a rule's DefaultSeverity does not reach a config
                    // that was already saved.
                    if (!cfg.Severities.ContainsKey(def.RuleId))
                        cfg.Severities[def.RuleId] = def.DefaultSeverity;
                }

                return cfg;
            }
            catch (Exception)
            {
                // Any failure here discards all of the file's settings for this session, including
                // unreadable JSON or a file whose Severities is null. The file itself stays as it
                // is until the next Save overwrites it.
                return CreateDefault();
            }
        }

        /// <summary>
        /// Save config to disk. Never throws.
        /// </summary>
        public void Save()
        {
            try
            {
                string path = ConfigPath;
                string folder = Path.GetDirectoryName(path);
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                // The file is overwritten in full. All exceptions are swallowed, so callers get no
                // signal when the settings were not persisted.
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Create a config initialized to catalog defaults.
        /// </summary>
        public static DeckCheckConfig CreateDefault()
        {
            DeckCheckConfig cfg = new DeckCheckConfig();
            foreach (RuleDefinition def in RuleCatalog.All)
                cfg.Severities[def.RuleId] = def.DefaultSeverity;
            return cfg;
        }

        /// <summary>
        /// Reset severities, parameters and severity filters to catalog defaults.
        /// </summary>
        public void ResetToDefaults()
        {
            // Clearing first drops entries for ids no longer in the catalog. ViewMode and the
            // saved window placement are left unchanged.
            Severities.Clear();
            Parameters.Clear();
            foreach (RuleDefinition def in RuleCatalog.All)
                Severities[def.RuleId] = def.DefaultSeverity;
            ShowLow = ShowMedium = ShowHigh = true;
        }

        #endregion --- Persistence ---

        #region --- Per-rule settings ---

        /// <summary>
        /// User severity overrides keyed by rule ID. Absent entries mean use catalog default.
        /// </summary>
        public Dictionary<string, CheckSeverity> Severities { get; set; } = new Dictionary<string, CheckSeverity>();

        /// <summary>
        /// Per-rule parameter values, keyed by rule ID then parameter key.
        /// Only contains values the user has explicitly changed from catalog defaults.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Parameters { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Get the effective severity for a rule, falling back to catalog default.
        /// </summary>
        public CheckSeverity GetSeverity(string ruleId)
        {
            CheckSeverity sev;
            // Severities has a public setter and can be null after deserialization or assignment,
            // so it is checked rather than assumed.
            if (Severities != null && Severities.TryGetValue(ruleId, out sev))
                return sev;
            RuleDefinition def = RuleCatalog.Get(ruleId);
            // An id unknown to the catalog reads as Off, which ShouldShowSeverity never shows.
            return def != null ? def.DefaultSeverity : CheckSeverity.Off;
        }

        /// <summary>
        /// Set an explicit user override for a rule's severity.
        /// </summary>
        public void SetSeverity(string ruleId, CheckSeverity severity)
        {
            if (Severities == null)
                Severities = new Dictionary<string, CheckSeverity>();
            Severities[ruleId] = severity;
        }

        /// <summary>
        /// Cycle a rule's severity: Off → Low → Medium → High → Off.
        /// </summary>
        public CheckSeverity CycleSeverity(string ruleId)
        {
            CheckSeverity current = GetSeverity(ruleId);
            // Any value other than Off, Low or Medium, High included, goes to Off. The result is
            // always stored as an explicit override, even when it equals the catalog default.
            CheckSeverity next = current == CheckSeverity.Off ? CheckSeverity.Low
                : current == CheckSeverity.Low ? CheckSeverity.Medium
                : current == CheckSeverity.Medium ? CheckSeverity.High
                : CheckSeverity.Off;
            SetSeverity(ruleId, next);
            return next;
        }

        /// <summary>
        /// Get a parameter value as string, falling back to default.
        /// </summary>
        public string GetParamString(string ruleId, string key, string defaultValue)
        {
            Dictionary<string, string> ruleParams;
            string val;
            // Both the rule entry and the key must exist. A stored empty string is returned as is,
            // not replaced by defaultValue.
            if (Parameters != null && Parameters.TryGetValue(ruleId, out ruleParams) && ruleParams.TryGetValue(key, out val))
                return val;
            return defaultValue;
        }

        /// <summary>
        /// Get a parameter value as int, falling back to default.
        /// </summary>
        public int GetParamInt(string ruleId, string key, int defaultValue)
        {
            string str = GetParamString(ruleId, key, null);
            int result;
            // int.TryParse uses the current culture. "12" gives 12, while "", "1.5" or a number
            // beyond the Int32 range gives defaultValue.
            if (str != null && int.TryParse(str, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Set a parameter value.
        /// </summary>
        public void SetParam(string ruleId, string key, object value)
        {
            if (Parameters == null)
                Parameters = new Dictionary<string, Dictionary<string, string>>();

            Dictionary<string, string> ruleParams;
            // The per-rule inner dictionary is created on the first write for that rule.
            if (!Parameters.TryGetValue(ruleId, out ruleParams))
            {
                ruleParams = new Dictionary<string, string>();
                Parameters[ruleId] = ruleParams;
            }

            // Values are stored as strings through ToString, which formats numbers with the
            // current culture: a double 1.5 becomes "1,5" under a comma-decimal culture. Null is
            // stored as an empty string, so GetParamString then returns "" rather than its
            // default, while GetParamInt falls back to its default.
            ruleParams[key] = value != null ? value.ToString() : string.Empty;
        }

        #endregion --- Per-rule settings ---

        #region --- UI state ---

        /// <summary>Show Low-severity findings in the pane.</summary>
        public bool ShowLow { get; set; } = true;

        /// <summary>Show Medium-severity findings in the pane.</summary>
        public bool ShowMedium { get; set; } = true;

        /// <summary>Show High-severity findings in the pane.</summary>
        public bool ShowHigh { get; set; } = true;

        /// <summary>Results pane view mode: "issues" (grouped by slide) or "settings" (grouped by category).</summary>
        public string ViewMode { get; set; } = "issues";

        /// <summary>Saved window width.</summary>
        public int WindowWidth { get; set; }

        /// <summary>Saved window height.</summary>
        public int WindowHeight { get; set; }

        /// <summary>Window left position in screen coordinates.</summary>
        public int WindowLeft { get; set; }

        /// <summary>Window top position in screen coordinates.</summary>
        public int WindowTop { get; set; }

        /// <summary>
        /// Whether a given severity level should be shown in the pane.
        /// </summary>
        public bool ShouldShowSeverity(CheckSeverity sev)
        {
            // Off, and any value outside the three levels, is never shown, whatever the filter
            // flags say.
            switch (sev)
            {
                case CheckSeverity.Low: return ShowLow;
                case CheckSeverity.Medium: return ShowMedium;
                case CheckSeverity.High: return ShowHigh;
                default: return false;
            }
        }

        #endregion --- UI state ---
    }
}
