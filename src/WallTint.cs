using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zalbevel
{
    /// <summary>
    /// The desktop wallpaper's average colour, which tints the drifts and snowballs. Sampled off the
    /// UI thread; each new sample raises Version so every scene re-tints once.
    /// </summary>
    internal static class WallTint
    {
        const uint SPI_GETDESKWALLPAPER = 115;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SystemParametersInfo(uint action, uint param, System.Text.StringBuilder pv, uint flags);

        public static bool Has { get; private set; }
        public static double R { get; private set; }
        public static double G { get; private set; }
        public static double B { get; private set; }
        public static double Lum { get; private set; }
        public static Vector3 Ambient { get; private set; }
        public static int Version { get; private set; }

        static int invalid = 1;                 // set by Invalidate from any thread
        static string seen;                     // the wallpaper (path and write time) last sampled
        static Task<double[]> sampling;
        static readonly Stopwatch sinceLook = new Stopwatch();

        public static double Luminance(double r, double g, double b) { return 0.2126 * r + 0.7152 * g + 0.0722 * b; }

        /// <summary>Safe from any thread: the next Check samples again.</summary>
        public static void Invalidate() { Interlocked.Exchange(ref invalid, 1); }

        /// <summary>Cheap on the UI thread: publishes a finished sample, and looks at the wallpaper at most once a second.</summary>
        public static void Check()
        {
            if (sampling != null)
            {
                if (!sampling.IsCompleted) return;
                double[] c = sampling.Status == TaskStatus.RanToCompletion ? sampling.Result : null;
                sampling = null;
                if (c != null) Publish(c[0], c[1], c[2]);
            }
            bool forced = Interlocked.Exchange(ref invalid, 0) == 1;
            if (!forced && sinceLook.IsRunning && sinceLook.ElapsedMilliseconds < 1000) return;
            sinceLook.Restart();
            string now = Current();
            if (!forced && now == seen) return;
            seen = now;
            sampling = Task.Run(() => Sample(now));
        }

        static void Publish(double r, double g, double b)
        {
            R = r; G = g; B = b;
            Lum = Luminance(r, g, b);
            Ambient = new Vector3((float)(r - Lum), (float)(g - Lum), (float)(b - Lum));
            Has = true;
            Version++;
        }

        // The wallpaper's path with its write time, or "" for a solid background.
        static string Current()
        {
            try
            {
                var sb = new System.Text.StringBuilder(520);
                SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0);
                string path = sb.ToString();
                return File.Exists(path) ? path + "|" + File.GetLastWriteTimeUtc(path).Ticks : "";
            }
            catch (Exception) { return ""; }
        }

        // The average colour of the image, else of the desktop's background colour; null when neither can be read.
        static double[] Sample(string wallpaper)
        {
            try
            {
                if (wallpaper != "")
                    using (var src = new Bitmap(wallpaper.Substring(0, wallpaper.LastIndexOf('|'))))
                        return Average(src);
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors"))
                {
                    string[] p = ((key?.GetValue("Background") as string) ?? "").Split(' ');
                    if (p.Length == 3) return new[] { int.Parse(p[0]) / 255.0, int.Parse(p[1]) / 255.0, int.Parse(p[2]) / 255.0 };
                }
            }
            catch (Exception ex) { App.Log(ex); }
            return null;
        }

        // Scales the image down to 32×32 and averages its pixels.
        static double[] Average(Image src)
        {
            using (var bmp = new Bitmap(32, 32, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, 32, 32);
                double r = 0, gr = 0, b = 0;
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++) { Color c = bmp.GetPixel(x, y); r += c.R; gr += c.G; b += c.B; }
                const double n = 32 * 32 * 255.0;
                return new[] { r / n, gr / n, b / n };
            }
        }
    }
}
