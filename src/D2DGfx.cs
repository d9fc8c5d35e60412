/*
 * Implements the drawing interface on a Direct2D render target. Polygons, ellipses and rectangles
 * share one solid brush that is recoloured before each call. Vertical gradient brushes, the
 * hole-punch mask and sprite bitmaps are cached between frames. Sprite bitmaps are stored in each
 * Sprite's own cache under this instance's id. A static registry of live ids lets FreeDead route
 * dead bitmaps to the instance that created them. Dispose releases every cached resource and
 * removes the id from that registry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace Zalbevel
{
    // IGfx over Direct2D. Coordinates are DIP (Scene's logical space); DotsPerInch scales to pixels.
    internal sealed class D2DGfx : IGfx, IDisposable
    {
        /// <summary>
        /// Ids of every undisposed instance, shared across all instances and guarded by locking the
        /// set itself; FreeDead consults it to decide whether a dead entry still has an owner.
        /// </summary>
        private static readonly HashSet<int> live = new HashSet<int>();
        private readonly Factory factory;
        private readonly RenderTarget rt;
        /// <summary>
        /// Key under which this instance stores its bitmaps and versions in each Sprite's Cache and
        /// CacheVer dictionaries.
        /// </summary>
        private readonly int id;
        /// <summary>
        /// The only solid brush; each draw call sets its Color first, so no call may rely on the
        /// colour left by an earlier one.
        /// </summary>
        private readonly SolidColorBrush solid;
        // Hole-punch content by drawing it through this mask.
        private Geometry exclMask;
        /// <summary>
        /// Text form of the size and holes that exclMask was built from, used to skip rebuilding
        /// when they are unchanged.
        /// </summary>
        private string exclKey;
        private Layer exclLayer;
        private readonly Dictionary<(VGrad, int, int), LinearGradientBrush> grads = new Dictionary<(VGrad, int, int), LinearGradientBrush>();
        // One D2D bitmap per distinct Sprite this gfx draws; cached per Sprite, freed via Sprite.Dead.
        private readonly List<Bitmap> bitmaps = new List<Bitmap>();

        public D2DGfx(Factory f, RenderTarget rt, int id)
        {
            factory = f;
            this.rt = rt;
            this.id = id;
            lock (live) live.Add(id);
            solid = new SolidColorBrush(rt, new RawColor4(1, 1, 1, 1));
        }

        /// <summary>
        /// Unpacks 0xAARRGGBB into 0..1 floats in r, g, b, a order; for example 0x80FF0000 gives
        /// r=1, g=0, b=0, a=128/255≈0.502.
        /// </summary>
        private static RawColor4 C(uint argb) =>
            new RawColor4(((argb >> 16) & 255) / 255f, ((argb >> 8) & 255) / 255f, (argb & 255) / 255f, ((argb >> 24) & 255) / 255f);

        /// <summary>
        /// Builds one figure from the first n points, filled and closed, or hollow and open; needs
        /// n ≥ 1 and at least n entries in pts, which the callers check before calling.
        /// </summary>
        private PathGeometry Path(Pt[] pts, int n, bool closed)
        {
            var g = new PathGeometry(factory);
            using (var sink = g.Open())
            {
                sink.BeginFigure(new RawVector2(pts[0].X, pts[0].Y), closed ? FigureBegin.Filled : FigureBegin.Hollow);
                for (int i = 1; i < n; i++) sink.AddLine(new RawVector2(pts[i].X, pts[i].Y));
                sink.EndFigure(closed ? FigureEnd.Closed : FigureEnd.Open);
                sink.Close();
            }
            return g;
        }

        public void FillPoly(Pt[] pts, int n, uint argb)
        {
            // A filled shape needs at least three vertices; fewer draws nothing.
            if (n < 3) return;
            solid.Color = C(argb);
            using (var g = Path(pts, n, true)) rt.FillGeometry(g, solid);
        }

        /// <summary>
        /// Fills the polygon with gr laid out vertically, from colour stop 0 at y0 to the last stop
        /// at y1, whatever the polygon's x extent.
        /// </summary>
        public void FillPolyGrad(Pt[] pts, int n, VGrad gr, float y0, float y1)
        {
            if (n < 3) return;
            // LinearGradientBrush is immutable once built; cache by (gradient identity, rounded y-band)
            // so brushes are reused across frames.
            var key = (gr, (int)Math.Round(y0), (int)Math.Round(y1));
            if (!grads.TryGetValue(key, out var b))
            {
                // Expects gr.Stops to have at least as many entries as gr.Colors.
                var stops = new GradientStop[gr.Colors.Length];
                for (int i = 0; i < stops.Length; i++) stops[i] = new GradientStop { Color = C(gr.Colors[i]), Position = gr.Stops[i] };
                using (var coll = new GradientStopCollection(rt, stops))
                    b = new LinearGradientBrush(rt, new LinearGradientBrushProperties
                    {
                        StartPoint = new RawVector2(0, key.Item2),
                        EndPoint = new RawVector2(0, key.Item3)
                    }, coll);
                // The check happens before the insert, so the cache holds at most 65 brushes. The
                // brush just built survives the clear because it is added afterwards.
                if (grads.Count > 64)
                {
                    // Drop all rather than grow forever.
                    foreach (var v in grads.Values) v.Dispose();
                    grads.Clear();
                }
                grads[key] = b;
            }
            using (var g = Path(pts, n, true)) rt.FillGeometry(g, b);
        }

        public void StrokePoly(Pt[] pts, int n, uint argb, float width)
        {
            // An open stroke needs two points to form a segment.
            if (n < 2) return;
            solid.Color = C(argb);
            using (var g = Path(pts, n, false)) rt.DrawGeometry(g, solid, width);
        }

        public void Ellipse(float cx, float cy, float rx, float ry, uint fill, uint stroke = 0, float strokeW = 0)
        {
            var e = new SharpDX.Direct2D1.Ellipse(new RawVector2(cx, cy), rx, ry);
            // A colour whose alpha byte is zero is skipped entirely. With the default stroke of 0,
            // only the fill is drawn.
            if (fill >> 24 != 0) { solid.Color = C(fill); rt.FillEllipse(e, solid); }
            if (stroke >> 24 != 0 && strokeW > 0) { solid.Color = C(stroke); rt.DrawEllipse(e, solid, strokeW); }
        }

        public void Rect(float x, float y, float w, float h, uint argb)
        {
            solid.Color = C(argb);
            // Converts width and height to the right and bottom edges that Direct2D expects.
            rt.FillRectangle(new RawRectangleF(x, y, x + w, y + h), solid);
        }

        /// <summary>
        /// Starts drawing through a mask that is opaque everywhere except the hole rectangles. Each
        /// hole is read as left, top, right, bottom. Every call must be matched by PopExclude.
        /// </summary>
        public void PushExclude(List<float[]> holes, float w, float h)
        {
            // The key truncates each value to an int. For w=1920, h=1080 and one hole
            // {10,20,110,220}, it reads "1920x1080;10,20,110,220", so sub-pixel changes reuse the
            // old mask.
            var key = new System.Text.StringBuilder().Append((int)w).Append('x').Append((int)h);
            foreach (var r in holes) key.Append(';').Append((int)r[0]).Append(',').Append((int)r[1]).Append(',').Append((int)r[2]).Append(',').Append((int)r[3]);
            string k = key.ToString();
            if (exclMask == null || k != exclKey)
            {
                exclMask?.Dispose();
                // Overfill so the mask covers the whole target, then cut each hole out of it.
                Geometry g = new RectangleGeometry(factory, new RawRectangleF(-4000, -4000, w + 4000, h + 4000));
                foreach (var r in holes)
                {
                    var hole = new PathGeometry(factory);
                    // Each pass writes the current shape minus one hole into a new PathGeometry
                    // and then disposes the previous shape, so only the final geometry is kept.
                    using (var rect = new RectangleGeometry(factory, new RawRectangleF(r[0], r[1], r[2], r[3])))
                    using (var sink = hole.Open()) { g.Combine(rect, CombineMode.Exclude, sink); sink.Close(); }
                    g.Dispose();
                    g = hole;
                }
                exclMask = g;
                exclKey = k;
            }
            // One layer object is reused for every push; the mask is supplied fresh in the
            // parameters each time.
            if (exclLayer == null) exclLayer = new Layer(rt);
            var lp = new LayerParameters
            {
                ContentBounds = new RawRectangleF(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue),
                GeometricMask = exclMask,
                // Aliased masks snap to device pixels.
                MaskAntialiasMode = AntialiasMode.Aliased,
                MaskTransform = new RawMatrix3x2(1, 0, 0, 1, 0, 0),
                Opacity = 1f,
                LayerOptions = LayerOptions.None
            };
            rt.PushLayer(ref lp, exclLayer);
        }

        /// <summary>
        /// Pops the layer pushed by the matching PushExclude.
        /// </summary>
        public void PopExclude() { rt.PopLayer(); }

        /// <summary>
        /// Returns this target's bitmap for s, creating it on first use. The pixels are uploaded
        /// again only when s.Version differs from the version recorded for this id. A size change
        /// replaces the bitmap. A cached bitmap with no recorded version is returned unchanged.
        /// </summary>
        private Bitmap BitmapOf(Sprite s)
        {
            if (s.Cache.TryGetValue(id, out object o))
            {
                var b = (Bitmap)o;
                // Version-guarded refresh: after the first upload this per-frame path is a dictionary
                // compare, not a full-texture CopyFromMemory every frame.
                if (!s.CacheVer.TryGetValue(id, out int ver) || ver == s.Version) return b;
                s.CacheVer[id] = s.Version;
                var sz = b.PixelSize;
                if (sz.Width == s.W && sz.Height == s.H)
                {
                    b.CopyFromMemory(s.Px, s.W * 4);
                    return b;
                }
                // Size changed: recreate the bitmap.
                s.Cache.Remove(id);
                bitmaps.Remove(b);
                b.Dispose();
            }
            // The pixel data is read as 4-byte B8G8R8A8 with premultiplied alpha, so s.Px must
            // already be in that layout and have a stride of W*4.
            var props = new BitmapProperties(new PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied));
            // The pixel array is pinned only while Direct2D copies it in the constructor, then
            // released in finally even if creation throws.
            var pin = GCHandle.Alloc(s.Px, GCHandleType.Pinned);
            Bitmap b2;
            try
            {
                b2 = new Bitmap(rt, new Size2(s.W, s.H), new DataPointer(pin.AddrOfPinnedObject(), s.Px.Length), s.W * 4, props);
            }
            finally
            {
                pin.Free();
            }
            s.Cache[id] = b2;
            s.CacheVer[id] = s.Version;
            // Tracked here as well so that Dispose can free bitmaps that never reach the dead
            // queue.
            bitmaps.Add(b2);
            return b2;
        }

        public void Sprite(Sprite s, float x, float y, float w, float h, float opacity = 1f, float rotDeg = 0f, float ox = 0, float oy = 0)
        {
            // Near-zero opacity skips both drawing and any bitmap upload; opacity above 1 is
            // clamped below.
            if (opacity <= 0.003f || s == null) return;
            var b = BitmapOf(s);
            if (rotDeg != 0)
            {
                var prev = rt.Transform;
                // Converts degrees to radians and rotates about (ox, oy) before the existing
                // transform. The previous transform is restored right after, so later draws are
                // unaffected.
                rt.Transform = Matrix3x2.Rotation(rotDeg * (float)Math.PI / 180f, new Vector2(ox, oy)) * prev;
                rt.DrawBitmap(b, new RawRectangleF(x, y, x + w, y + h), Math.Min(1f, opacity),
                    s.Pixel ? BitmapInterpolationMode.NearestNeighbor : BitmapInterpolationMode.Linear);
                rt.Transform = prev;
            }
            else rt.DrawBitmap(b, new RawRectangleF(x, y, x + w, y + h), Math.Min(1f, opacity),
                s.Pixel ? BitmapInterpolationMode.NearestNeighbor : BitmapInterpolationMode.Linear);
        }

        /// <summary>
        /// Drains the shared dead-bitmap queue. Only the count present at entry is processed, so
        /// re-queued entries are not seen again in this call. Entries for this id are disposed.
        /// Entries for another live id are put back. Entries whose id is no longer live are
        /// dropped.
        /// </summary>
        public void FreeDead()
        {
            int n = Zalbevel.Sprite.Dead.Count;
            for (int i = 0; i < n && Zalbevel.Sprite.Dead.TryDequeue(out var e); i++)
            {
                if (e.Key == id)
                {
                    var bm = (Bitmap)e.Value;
                    bitmaps.Remove(bm);
                    bm.Dispose();
                }
                else lock (live) if (live.Contains(e.Key)) Zalbevel.Sprite.Dead.Enqueue(e); // leave it for the overlay that owns it
            }
        }

        public void Dispose()
        {
            // The id is removed first, so any later FreeDead call on another overlay drops this
            // id's dead entries instead of re-queuing them.
            lock (live) live.Remove(id);
            exclMask?.Dispose(); exclMask = null;
            exclLayer?.Dispose(); exclLayer = null;
            solid.Dispose();
            foreach (var b in grads.Values) b.Dispose();
            grads.Clear();
            foreach (var b in bitmaps) b.Dispose();
            bitmaps.Clear();
            Zalbevel.Sprite.Forget(id);
        }
    }
}
