using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zalbevel {
    /// <summary>User settings stored as key=value lines in settings.ini, with built-in defaults
    /// and fixed values for the free version.</summary>
    sealed class Settings {
        public static readonly Settings Shared = new Settings();

        public static string Dir {
            // The folder is created on each access; a failure is ignored and the path is still
            // returned.
            get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalbevel"); try { Directory.CreateDirectory(d); } catch { } return d; }
        }
        public event Action Changed;

        readonly string path = Path.Combine(Dir, "settings.ini");
        readonly Dictionary<string, string> v = new Dictionary<string, string>();
        static readonly Dictionary<string, string> defaults = new Dictionary<string, string> {
            {"snow","1"},{"drifts","1"},{"windowSnow","1"},{"cursorWind","0"},{"intensity","1"},{"windDir","3"},
            {"garland","1"},{"garlandMode","1"},{"garlandPalette","0"},{"autoTractor","1"},{"launchAtLogin","1"},
            {"hideFullscreen","1"},{"hideFullscreenAll","0"},{"calmMaximized","1"},{"batterySaver","1"},{"perfMode","1"},{"liveSnow","1"},{"santa","1"},
            {"stars","1"},{"snowPlay","1"},{"sounds","1"},{"volume","0.5"},{"cleaner","0"},{"trayIcon","1"},
            {"snowSpeed","1"},{"snowDensity","1"},{"cat","1"},{"kittenSkin","0"},{"penguinSkin","0"},{"brushSnow","1"},
            {"fireplace","0"},{"blizzardSound","1"},{"countdown","1"},{"theme","0"},{"folderIcons","0"},
            {"flakeShape","0"},{"flakeW","1"},{"flakeL","1"},{"flakeAlpha","1"},
            {"pxSize","1"},{"driftBlendAuto","1"},{"driftBlend","0.5"},{"wallVariant","0"},
            {"player","0"},{"playerOnTop","0"},{"playerPinned","1"},{"playerLocked","0"},
            {"snowmenBehind","1"},{"playerScale","1"},{"playerCrackle","1"},{"playerCollapsed","0"},{"player45","0"},{"playerVolume","0.7"},
            {"vol_snow","1"},{"vol_santa","1"},{"vol_guests","1"},{"vol_party","1"},{"vol_fire","1"},
        };

        Settings() {
            try {
                // Splits at the first '=', so values may contain '='; lines without '=' or
                // starting with it are skipped, later duplicates win, and nothing is trimmed.
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path, Encoding.UTF8)) { int i = line.IndexOf('='); if (i > 0) v[line.Substring(0, i)] = line.Substring(i + 1); }
            } catch { unread = true; }
        }

        // A file that could not be read is never overwritten by what little this run sets.
        readonly bool unread;

        /// <summary>
        /// Counts notifying writes only, so callers can detect changes by comparing values.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>Without a license the restricted keys report their fixed free values, without touching the file.</summary>
        public string S(string k) {
            // Overrides hide stored values without changing them, so they return once licensed;
            // snowStyle has no default, so licensed and unset it is null.
            if (!License.IsPro) { if (FreeOff.Contains(k)) return "0"; if (FreeOn.Contains(k)) return "1"; string f; if (FreeFixed.TryGetValue(k, out f)) return f; }
            string s; return v.TryGetValue(k, out s) ? s : (defaults.TryGetValue(k, out var d) ? d : null);
        }

        // ——— Free version restrictions ———
        public static readonly HashSet<string> FreeOff = new HashSet<string> { "brushSnow", "cat", "santa", "stars", "fireplace", "blizzardSound", "snowmenBehind", "sounds", "player", "windowSnow", "liveSnow", "countdown", "folderIcons" };
        static readonly HashSet<string> FreeOn = new HashSet<string> { "drifts", "driftBlendAuto", "autoTractor" };
        static readonly Dictionary<string, string> FreeFixed = new Dictionary<string, string> {
            { "snowSpeed","1"},{"snowDensity","1"},{"flakeW","1"},{"flakeL","1"},{"flakeAlpha","1"},{"pxSize","1"},
            { "driftBlend","0.5"},{"garlandMode","1"},{"garlandPalette","0"},{"snowStyle","0"},{"theme","0"},{"cleaner","0"},{"windDir","3"},{"flakeShape","0"} };

        /// <summary>
        /// Only the exact string "1" is true; "true" or "2" read as false.
        /// </summary>
        public bool B(string k) { return S(k) == "1"; }
        /// <summary>
        /// Missing or non-integer text, such as "1.5", reads as 0.
        /// </summary>
        public int I(string k) { int n; return int.TryParse(S(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }
        public double D(string k) { double x; return double.TryParse(S(k), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : 0; }
        /// <summary>
        /// Ignores the file and free overrides, and throws for a key absent from defaults.
        /// </summary>
        public static double DefaultDouble(string key) { return double.Parse(defaults[key], CultureInfo.InvariantCulture); }
        /// <summary>Whether the key is in the user file at all (for one-time migrations).</summary>
        public bool Has(string k) { return v.ContainsKey(k); }

        /// <summary>
        /// CR and LF are stripped so a value cannot add lines to the file; null removes the key,
        /// and Save runs before Changed.
        /// </summary>
        public void Set(string k, string val, bool notify = true) { if (notify) Version++; if (val == null) { v.Remove(k); } else v[k] = val.Replace("\r", "").Replace("\n", ""); Save(); if (notify) Changed?.Invoke(); }
        public void Set(string k, bool b) { Set(k, b ? "1" : "0"); }
        public void Set(string k, int n) { Set(k, n.ToString(CultureInfo.InvariantCulture)); }

        /// <summary>A silent write on each drag — no re-render for every pixel of volume change.</summary>
        public void SetQuiet(string k, string val) { Set(k, val, false); }
        /// <summary>
        /// The "R" format keeps the double exact when read back by D.
        /// </summary>
        public void SetQuiet(string k, double d) { Set(k, d.ToString("R", CultureInfo.InvariantCulture), false); }
        /// <summary>
        /// Removal is quiet: no Version bump and no Changed event.
        /// </summary>
        public void Remove(string k) { Set(k, null, false); }

        void Save() {
            if (unread) return;
            try {
                var sb = new StringBuilder();
                foreach (var kv in v) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                // Writing to a temporary file and swapping it in leaves the old file intact if the
                // write fails; any error is swallowed while memory keeps the new value.
                var tmp = path + ".tmp"; File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            } catch { }
        }
    }
}
