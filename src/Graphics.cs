using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
#if D2D
using SharpDX;
using SharpDX.Direct2D1;
#endif

namespace Zalbevel
{
    // 0xAARRGGBB, not premultiplied
    internal static class Argb
    {
        public static uint Of(int a, int r, int g, int b) { return (uint)((a << 24) | (r << 16) | (g << 8) | b); }
        public static uint Rgb(int r, int g, int b) { return Of(255, r, g, b); }
        public static uint WithAlpha(uint c, double a) { return (uint)Math.Max(0, Math.Min(255, (c >> 24) * a)) << 24 | (c & 0xFFFFFF); }
        public static uint Mix(uint a, uint b, double k)
        {
            int M(int s){ return (int)Math.Round(((int)(a >> s) & 0xFF) + (((int)(b >> s) & 0xFF) - ((int)(a >> s) & 0xFF)) * k); }
            return Of(M(24), M(16), M(8), M(0));
        }
    }

    // Premultiplied pixels exactly as GDI drew them
    internal sealed class Sprite
    {
        private static readonly List<Sprite> all = new List<Sprite>();
        public static readonly System.Collections.Concurrent.ConcurrentQueue<System.Collections.Generic.KeyValuePair<int, object>> Dead
            = new System.Collections.Concurrent.ConcurrentQueue<System.Collections.Generic.KeyValuePair<int, object>>();

        public int W, H, Version;
        public byte[] Px;
        public object Wpf;
        public int WpfVer;
        public bool Pixel;                    // blocky artwork: scale without smoothing

        private Sprite flipped;

        // Per canvas
        public readonly Dictionary<int, object> Cache = new Dictionary<int, object>();
        public readonly Dictionary<int, int> CacheVer = new Dictionary<int, int>();

        public Sprite(int w, int h, byte[] px)
        {
            W = w; H = h; Px = px;
            lock (all) all.Add(this);
        }

        // Same object rather than a new one — the tree points at the Sprite (tree is created before tex)
        public void Update(int w, int h, byte[] px)
        {
            W = w; H = h; Px = px; Version++;
            // The mirror of the old pixels goes; Flipped mirrors the new ones when next asked.
            DropFlipped();
        }

        public void Release()
        {
            lock (all) all.Remove(this);
            foreach (var kv in Cache) Dead.Enqueue(kv);
            Cache.Clear(); CacheVer.Clear(); Wpf = null;
            DropFlipped();
        }

        // The mirror is released with its textures; its link back is cut first, so this one stays.
        private void DropFlipped()
        {
            if (flipped == null) return;
            flipped.flipped = null; flipped.Release(); flipped = null;
        }

        public Sprite Flipped
        {
            get
            {
                if (flipped != null) return flipped;
                var px = new byte[Px.Length];
                for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    Buffer.BlockCopy(Px, (y * W + x) * 4, px, (y * W + (W - 1 - x)) * 4, 4);
                flipped = new Sprite(W, H, px) { flipped = this, Pixel = Pixel };
                return flipped;
            }
        }

        public static void Forget(int canvasId)
        {
            lock (all) foreach (var s in all) { s.Cache.Remove(canvasId); s.CacheVer.Remove(canvasId); }
        }

        public static Sprite FromBitmap(Bitmap src)
        {
            using (var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(bmp)) { g.Clear(System.Drawing.Color.Transparent); g.DrawImage(src, 0, 0, src.Width, src.Height); }
                var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                // Keep it premultiplied
                var px = new byte[bmp.Width * bmp.Height * 4];
                for (int y = 0; y < bmp.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * bmp.Width * 4, bmp.Width * 4);
                bmp.UnlockBits(data);
                return new Sprite(bmp.Width, bmp.Height, px);
            }
        }

        public static Sprite Res(string name, int size = 0)
        {
            try
            {
                using (var s = Zalbevel.Res.Stream(name))
                using (var src = new Bitmap(s))
                {
                    if (size <= 0) return FromBitmap(src);
                    using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0, 0, size, size); }
                        return FromBitmap(bmp);
                    }
                }
            }
            catch { return Draw(4, 4, g=>{}); }
        }

        public static Sprite Draw(int w, int h, Action<Graphics> draw)
        {
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.Clear(System.Drawing.Color.Transparent);
                    draw(g);
                }
                return FromBitmap(bmp);
            }
        }

    }

}
