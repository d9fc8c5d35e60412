using System.Globalization;

namespace Zalbevel {
    /// <summary>The language of the interface (decorations, settings). No external resources — a single switch,
    /// chosen from the system UI language.</summary>
    static class Lang {
        /// <summary>
        /// Russian is used for ru, uk, be and kk UI cultures. The choice is read once and never
        /// changes while running.
        /// </summary>
        public static readonly bool Ru=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru"
            ||CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "uk"
            ||CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "be"
            ||CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "kk";
        public static string T(string ru, string en) => Ru ? ru : en;
    }
}
