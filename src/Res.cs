/*
 * Reads resources embedded in the assembly by manifest name, either as a raw stream or decoded
 * into a frozen bitmap that returns null on failure.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace Zalbevel {
    /// <summary>Access to resources embedded in the executable.</summary>
    static class Res {
        /// <summary>
        /// Returns null when no resource has this name.
        /// </summary>
        public static Stream Stream(string name) => typeof(Res).Assembly.GetManifestResourceStream(name);

        /// <summary>PNG by embedded name for WPF panels/buttons.</summary>
        public static BitmapSource Image(string name) {
            try {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = Stream(name);
                // OnLoad decodes the whole stream inside EndInit, and Freeze then lets the bitmap
                // be used from any thread.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Any exception while decoding, such as a missing name, yields null, so callers
                // must handle null.
                bi.EndInit(); bi.Freeze(); return bi;
            } catch { return null; }
        }
    }

    sealed class WinTop { public long Id; public double Left, Right, Top, Bottom; public System.Collections.Generic.List<(double L, double R)> Segs = new System.Collections.Generic.List<(double L, double R)>(); }
}
