/*
 * Part of the scene that draws and animates extra content. Drift heights are drawn as a cached
 * bitmap: the rim is interpolated with a smooth cubic, and each pixel gets a colour from a baked
 * gradient palette plus light from grain, rim highlight and slope. A Santa flyby drops one gift
 * per flight, and a night-only shooting star can appear. Gifts, sparks and wish cards are advanced
 * in UpdateGuests and painted in DrawGuests and DrawCards. Clicks on cards, gifts, the star or the
 * kitten trigger bursts and effects through the shared sparks, cards and floaters lists. Cursor
 * motion can pet the kitten or brush snow off window piles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalbevel
{
    internal sealed partial class Scene
    {
        private const double SnowmanPace = 1.6;
        /// <summary>
        /// Depth in pixels below the crest over which the shade runs from the first palette entry
        /// to the last.
        /// </summary>
        private const double DriftShadeDepth = 26;
        /// <summary>
        /// Number of palette entries the surface shader indexes into. driftColors must hold at
        /// least this many.
        /// </summary>
        private const int DriftShades = 129;
        /// <summary>
        /// Gradient object last baked into driftColors. It is compared by reference, so a new
        /// gradient instance forces a rebake.
        /// </summary>
        private VGrad surfacePalette;
        /// <summary>
        /// Cached drift bitmap. It is rebuilt when the scale, width or bottom below no longer
        /// match, or when driftSurfaceDirty is set.
        /// </summary>
        private Sprite driftSurface;
        private double surfaceScale;
        private double surfaceWidth;
        private double surfaceBottom;

        /// <summary>
        /// True while the sleigh is crossing the screen. santaDropped makes sure only one gift
        /// falls per flight.
        /// </summary>
        private bool santaOn;
        private bool santaDropped;
        private double santaX;
        private double santaBaseY;
        private double santaDropX;
        private double santaSpeed;
        private double santaSparkAcc;
        private double santaAnimationTime;
        /// <summary>
        /// Drawn sleigh size in pixels, half of one 492 by 164 atlas cell.
        /// </summary>
        private const int SantaWidth = 246;
        private const int SantaHeight = 82;

        private bool starOn;
        private double starX, starY, starVx, starVy, starAge;
        private double swishAcc;
        private bool mittenDown;
        private double mittenRot;
        private double greetLife;
        private string countdownText;
        private double lastDrawT;

        public double W;
        public double H;
        public double GroundY;
        public double MonLeft;
        public double MonTop;
        public int ScreenIndex;

        public double T;
        private int frameNo;
        private Vector mouseVel;
        public bool Paused;

        /// <summary>
        /// Width in pixels of one drift column. CrestY assumes rim points are spaced this far
        /// apart, starting at x = 0.
        /// </summary>
        private const double ColW = 4;
        private Pt[] driftGeo;
        private Pt[] driftRim;
        private double driftTop;

        private bool tractorOn;
        private bool walking;
        private bool shoved;
        private int cleanerKind;
        private double tractorX;
        private double plowLoad;
        private double exhaustAcc;
        private double wheelAngle;
        private double autoAcc;
        private double cleanerPhase;
        private double cleanerStep;
        private double cleanerShove;
        private double crunchAcc;
        private double armRot;
        private double bodyRot;
        private double heapX;
        private double heapH;
        private double heapL;
        private double heapSeed;

        private HolidayKitten kitten;
        private bool garlandCovered;
        private List<Pt[]> wire;

        private bool snowOn;
        private bool driftsOn;
        private bool windowSnowOn;
        private bool cursorWindOn;
        private bool garlandOn;
        private bool autoTractor;
        private int intensity;
        private int windDir;
        private int garlandMode;
        private int garlandPalette;
        private bool lastSnowOn;
        private bool pixelOn;

        private double[] tCx, tCy, tK, tW, tPh, tA;
        private double fBx, fBy, fAdvX, fAdvY;
        public const double PxLayer = 4;
        private bool behindOn;
        private bool immersive;
        private bool immFull;
        private double immK;
        private double[] driftSaved;

        private const double PenW = 49.3, PenH = 52, SmW = 56.6, SmH = 66;
        private double gustStr;

        private bool stormOn;

        private Ball dragBall;
        private Point dragTarget, dragOffset;
        private List<Ball> dragGroup;
        private double dressCheckAcc;
        private double saveAcc;
        private double padAcc;
        private bool snowmenDirty;
        private bool snowmenLoaded;
        private const double MaxR = 46;
        private bool sculpting;
        private double garlandFlash;
        private bool treesLoaded;
        private bool treesDirty;
        private DeskTree dragTree;
        private double dragTreeDX;

        private const int ToolCount = 11;
        private const int CellW = 64;
        private const int CellH = 62;
        private const int PalPad = 16;
        private const int PalH = 196;
        private const double PalTop = 56;
        private double treeSaveAcc;

        private int flakeShape;

        private double tBl, gBl;
        private System.Numerics.Vector3 tCast, gCast, gradCast;
        private double tAuto, gAuto, gradAuto;
        private VGrad driftGradT, ballGradT;
        private double gradR, gradG, gradB;

        /// <summary>
        /// Zeroes drift columns behind the cleaner, from the column after lastClearedColumn up to
        /// the column containing edge. Each column is cleared at most once. Example: edge 37 gives
        /// column 9; with lastClearedColumn 5, columns 6 to 9 are cleared.
        /// </summary>
        private void ClearCleanerTrail(double edge)
        {
            if (!driftsOn || immersive || drift.Length == 0) return;
            int last = Math.Min(drift.Length - 1, (int)Math.Floor(edge / ColW));
            if (last <= lastClearedColumn) return;
            int first = lastClearedColumn + 1;
            Array.Clear(drift, first, last - first + 1);
            // driftShown is cleared only when it has the same length as drift, so the range stays
            // in bounds.
            if (driftShown.Length == drift.Length)
                Array.Clear(driftShown, first, last - first + 1);
            lastClearedColumn = last;
            driftDirty = true;
        }

        /// <summary>
        /// Splits a snow amount into airborne clumps, one per 18 units, with at least 1 and at most
        /// 36. Example: amount 100 gives 6 clumps of 16.7 each. Every fourth clump is a fine one:
        /// smaller and thrown higher.
        /// </summary>
        private void ThrowCleanerSnow(double amount, double x, double y, double spread, double direction, double force)
        {
            if (amount <= 0 || !driftsOn) return;
            int count = Math.Min(36, Math.Max(1, (int)Math.Ceiling(amount / 18)));
            double share = amount / count;
            for (int i = 0; i < count; i++)
            {
                double cx = x + R(-spread, spread);
                // Once 500 clumps exist the loop stops, and the rest of the amount is not thrown.
                if (clumps.Count >= 500) break;
                bool fine = i % 4 == 3;
                double size = Math.Min(10, Math.Sqrt(share) * (fine ? 0.55 : R(1.15, 1.75)));
                // The start height stays at least 0.45 times the clump size above GroundY, so
                // clumps never start below the ground.
                double cy = Math.Min(GroundY - size * 0.45, y - R(-1, 3));
                SpawnClump(cx, cy, direction * force * R(83, 179), -force * (fine ? R(190, 262) : R(145, 231)), Math.Max(0.7, size), share);
            }
        }

        public bool HasCreations => balls.Count > 0 || trees.Count > 0;

        /// <summary>
        /// Renders balls and trees over the wallpaper into a bitmap cropped to their area. Returns
        /// null when there is nothing to draw or the crop is under 10 pixels on a side.
        /// </summary>
        public BitmapSource RenderCreations(BitmapSource wallpaper)
        {
            if (!HasCreations || W <= 0 || H <= 0) return null;
            Rect bounds = Rect.Empty;
            foreach (var b in balls)
                bounds.Union(new Rect(b.X - 2 * b.R, b.Y - 1.8 * b.R, 4 * b.R, 2.8 * b.R));
            foreach (var t in trees)
                bounds.Union(new Rect(t.X - 0.9 * t.W, TreeBase(t) - 1.08 * t.H, 1.8 * t.W, 1.08 * t.H));
            // A margin is added and the result is clipped to the desktop, so the crop never
            // reaches past the screen.
            bounds.Inflate(70, 50);
            Rect desk = new Rect(0, 0, W, H);
            bounds.Intersect(desk);
            if (bounds.IsEmpty || bounds.Width < 10 || bounds.Height < 10) return null;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Shifts the whole desktop so the crop corner lands at the origin. Only the part
                // inside bounds ends up in the bitmap.
                dc.PushTransform(new System.Windows.Media.TranslateTransform(-bounds.X, -bounds.Y));
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 51)), null, desk);
                if (wallpaper != null && wallpaper.Width > 0 && wallpaper.Height > 0)
                {
                    // Scales the wallpaper to cover the desktop and centres it. Example: a 1000 by
                    // 1000 image on 1920 by 1080 gives k 1.92, which is drawn at 1920 by 1920 with
                    // top edge at y = -420.
                    double k = Math.Max(W / wallpaper.Width, H / wallpaper.Height);
                    double rw = wallpaper.Width * k, rh = wallpaper.Height * k;
                    dc.DrawImage(wallpaper, new Rect((W - rw) / 2, (H - rh) / 2, rw, rh));
                }
                Draw(new WpfGfx { Dc = dc }, true);
                dc.Pop();
            }
            // Output is rendered at the device scale, but never below one pixel per unit.
            double dpi = Math.Max(1.0, Scale);
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(bounds.Width * dpi), (int)Math.Ceiling(bounds.Height * dpi),
                96 * dpi, 96 * dpi, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);
            return bmp;
        }

        public void ReleaseDriftSurface()
        {
            driftSurface?.Release();
            driftSurface = null;
        }

        /// <summary>
        /// Harmonic mean of the two neighbouring slopes. It is zero when they differ in sign or
        /// either is zero, so peaks and flats get a level tangent and the curve does not overshoot.
        /// Example: slopes 2 and 6 give 24 / 8 = 3.
        /// </summary>
        private static double Tangent(double left, double right)
        {
            // The negated test also returns 0 for NaN input.
            if (!(left * right > 0)) return 0;
            return 2 * left * right / (left + right);
        }

        /// <summary>
        /// Crest height at x by cubic Hermite interpolation between the two nearest rim points.
        /// Needs at least two rim points. x is clamped to the rim's range. At the ends the missing
        /// neighbour repeats the edge point, which flattens the end tangent.
        /// </summary>
        private static double CrestY(Pt[] rim, double x)
        {
            double pos = Clamp(x / ColW, 0, rim.Length - 1);
            // The index is capped at Length - 2 so i + 1 exists. The last point is then reached
            // with t = 1.
            int i = Math.Min((int)pos, rim.Length - 2);
            double t = pos - i;
            double y0 = rim[i].Y;
            double y1 = rim[i + 1].Y;
            double dy = y1 - y0;
            double yPrev = rim[Math.Max(0, i - 1)].Y;
            double yNext = rim[Math.Min(rim.Length - 1, i + 2)].Y;
            double m0 = Tangent(y0 - yPrev, dy);
            double m1 = Tangent(dy, yNext - y1);
            // Horner form of the Hermite cubic. It gives y0 at t = 0 and y0 + dy = y1 at t = 1.
            return y0 + t * (m0 + t * (3 * dy - 2 * m0 - m1 + t * (m0 + m1 - 2 * dy)));
        }

        /// <summary>
        /// Samples the current drift gradient into driftColors, evenly spaced from 0 to 1. Returns
        /// early when the same gradient object was already baked.
        /// </summary>
        private void RefreshSurfacePalette()
        {
            VGrad grad = DriftGradNow;
            if (ReferenceEquals(grad, surfacePalette)) return;
            surfacePalette = grad;
            int stop = 0;
            for (int i = 0; i < driftColors.Length; i++)
            {
                double t = (double)i / (driftColors.Length - 1);
                while (stop + 1 < grad.Stops.Length - 1 && t > grad.Stops[stop + 1]) stop++;
                double k = (t - grad.Stops[stop]) / (grad.Stops[stop + 1] - grad.Stops[stop]);
                driftColors[i] = Argb.Mix(grad.Colors[stop], grad.Colors[stop + 1], k);
            }
        }

        /// <summary>
        /// Draws the cached drift bitmap stretched to the screen width, with its bottom one pixel
        /// below GroundY. Skipped when there is no width, no drift height or fewer than two rim
        /// points.
        /// </summary>
        private void DrawDriftSurface(IGfx gfx)
        {
            if (W <= 0 || driftTop <= 0 || driftRim.Length < 2) return;
            // Bitmap width is capped at 5120 device pixels. Example: W 3840 at Scale 2 gives
            // min(2, 1.33) = 1.33.
            double scale = Math.Min(Math.Max(1, Scale), 5120 / W);
            double bottom = GroundY + 1;
            if (driftSurfaceDirty || scale != surfaceScale || W != surfaceWidth || bottom != surfaceBottom || driftSurface == null)
                UpdateDriftSurface(scale, bottom);
            Sprite surface = driftSurface;
            double height = surface.H / scale;
            gfx.Sprite(surface, 0f, (float)(bottom - height), (float)W, (float)height, 1f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Rebuilds the drift bitmap at the given scale, column by column from the crest down to
        /// the bottom. Writes premultiplied pixels and records the parameters DrawDriftSurface
        /// compares against.
        /// </summary>
        private void UpdateDriftSurface(double scale, double bottom)
        {
            RefreshSurfacePalette();
            int pw = Math.Max(1, (int)Math.Ceiling(W * scale));
            // Height covers driftTop plus 3 pixels and is rounded up to a multiple of 8. Example:
            // driftTop 50 at scale 1.5 is 79.5, which becomes 80 rows.
            int ph = Math.Max(8, (int)Math.Ceiling((driftTop + 3) * scale / 8) * 8);
            double top = bottom - ph / scale;
            // The pixel buffer is reused when the size is unchanged. It is cleared either way,
            // because columns without snow are skipped and must stay transparent.
            byte[] px = driftSurface != null && driftSurface.W == pw && driftSurface.H == ph
                ? driftSurface.Px
                : new byte[pw * ph * 4];
            Array.Clear(px, 0, px.Length);
            double step = W / pw;
            for (int col = 0; col < pw; col++)
            {
                double x = (col + 0.5) * step;
                double crest = CrestY(driftRim, x);
                // A crest at or below GroundY means the column has no snow.
                if (crest >= GroundY) continue;
                // Central difference over 4 pixels, scaled and clamped to ±16. With y growing
                // downward, faces that fall to the right get brighter and rising faces get darker.
                double slope = Clamp((CrestY(driftRim, x + 2) - CrestY(driftRim, x - 2)) * 7, -16, 16);
                // Rows start one pixel above the crest so the antialiased edge is included.
                for (int row = Math.Max(0, (int)((crest - top - 1) * scale)); row < ph; row++)
                {
                    double y = top + (row + 0.5) / scale;
                    double depth = y - crest;
                    // edge ramps from 0 to 1 across ±0.75 pixels around the crest. It goes through
                    // smoothstep before use as coverage.
                    double edge = Clamp((depth + 0.75) / 1.5, 0, 1);
                    double shade = Clamp(depth / DriftShadeDepth, 0, 1);
                    // Example: depth 13 gives shade 0.5 and palette index 64.
                    uint color = driftColors[(int)(shade * (DriftShades - 1))];
                    double alpha = edge * edge * (3 - 2 * edge) * (color >> 24) / 255.0;
                    // The hash depends only on the device pixel column and row. The grain is
                    // therefore the same every frame, in the range ±6 brightness.
                    uint hash = (uint)(col * 374761393 + (int)Math.Floor(y * scale) * 668265263);
                    hash = (hash ^ (hash >> 13)) * 1274126177u;
                    double grain = ((hash >> 24) / 255.0 - 0.5) * 12;
                    // A highlight band that peaks 1.8 pixels below the crest and is zero outside
                    // depths −0.2 to 3.8.
                    double rimLight = Clamp(1 - Math.Abs(depth - 1.8) / 2, 0, 1);
                    // Slope light fades out deeper in the drift, and the partly covered edge is
                    // darkened by up to 9.
                    double light = grain + rimLight * 6 + slope * (1 - shade) - (1 - edge) * 9;
                    int i = (row * pw + col) * 4;
                    // The low byte of the colour goes first, then bits 8 and 16, then alpha. For
                    // an ARGB value this is blue, green, red, alpha order.
                    px[i] = Premultiply(color, 0, light, alpha);
                    px[i + 1] = Premultiply(color, 8, light, alpha);
                    px[i + 2] = Premultiply(color, 16, light, alpha);
                    px[i + 3] = (byte)(alpha * 255 + 0.5);
                }
            }
            if (driftSurface == null)
                driftSurface = new Sprite(pw, ph, px);
            else
                driftSurface.Update(pw, ph, px);
            surfaceScale = scale;
            surfaceWidth = W;
            surfaceBottom = bottom;
            driftSurfaceDirty = false;
        }

        /// <summary>
        /// Takes one 8-bit channel at shift, adds light, clamps it to 0..255, multiplies by alpha
        /// and rounds.
        /// </summary>
        private static byte Premultiply(uint color, int shift, double light, double alpha)
        {
            return (byte)(Clamp(((color >> shift) & 255u) + light, 0, 255) * alpha + 0.5);
        }

        /// <summary>
        /// Cuts the Santa atlas into 80 frames, read row by row. The atlas is 8 columns by 10 rows
        /// of 492 by 164 cells, and any other size throws.
        /// </summary>
        private static Sprite[] LoadSantaWave()
        {
            using (Stream stream = Res.Stream("santa_wave.png"))
            using (var atlas = new System.Drawing.Bitmap(stream))
            {
                if (atlas.Width != 3936 || atlas.Height != 1640)
                    throw new InvalidOperationException("Invalid Santa atlas dimensions");
                var frames = new Sprite[80];
                for (int i = 0; i < frames.Length; i++)
                {
                    var cell = new System.Drawing.Rectangle(i % 8 * 492, i / 8 * 164, 492, 164);
                    using (var frame = atlas.Clone(cell, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        frames[i] = Sprite.FromBitmap(frame);
                }
                return frames;
            }
        }

        /// <summary>
        /// Starts a flyby unless one is running or the screen is under 100 pixels wide. Speed is
        /// set so the sleigh reaches the centre 8.44 seconds after start and x = -260 8.21 seconds
        /// later. Example: W 1920 gives about 148.6 px/s, starting near x 2214.
        /// </summary>
        public void SummonSanta()
        {
            if (santaOn || W < 100) return;
            santaOn = true;
            santaDropped = false;
            santaAnimationTime = 0;
            santaSpeed = (W / 2 + 260) / 8.21;
            santaX = W / 2 + santaSpeed * 8.44;
            santaBaseY = 150;
            // The single gift falls somewhere in the middle 60 percent of the width.
            santaDropX = R(W * 0.2, W * 0.8);
            Sound.Play("santa_flight", 1);
        }

        /// <summary>
        /// Advances Santa, gifts, sparks, cards and the shooting star by dt seconds. Expired items
        /// are removed while iterating backwards, so removal does not skip entries.
        /// </summary>
        private void UpdateGuests(double dt)
        {
            if (santaOn)
            {
                santaX -= santaSpeed * dt;
                double sy = SantaY();
                santaAnimationTime += dt;
                santaSparkAcc += dt;
                // At most one trail spark about every 35 ms, emitted near the back of the sleigh
                // and drifting right and down.
                if (santaSparkAcc > 0.035)
                {
                    santaSparkAcc = 0;
                    sparks.Add(new Spark
                    {
                        X = santaX + 113.16 + R(-8, 8),
                        Y = sy + 24.6 + R(-6, 6),
                        Vx = R(5, 20),
                        Vy = R(20, 50),
                        Life = 1,
                        Size = R(6, 10),
                        Color = Argb.Rgb(255, 230, 140)
                    });
                }
                // The gift drops once the sleigh's reference point is 60 pixels past the chosen
                // drop x.
                if (!santaDropped && santaX + 60 < santaDropX)
                {
                    santaDropped = true;
                    gifts.Add(new Gift { X = santaX + 88.56, Y = sy + 12, Color = rnd.Next(5), Swing = R(0, 6) });
                }
                if (santaX < -300) santaOn = false;
            }

            for (int i = gifts.Count - 1; i >= 0; i--)
            {
                Gift gift = gifts[i];
                if (!gift.Landed)
                {
                    // Gravity of 500 px/s², with fall speed capped at 220 px/s. The swing is ±0.15
                    // radians, converted to degrees.
                    gift.Vy = Math.Min(220, gift.Vy + 500 * dt);
                    gift.Swing += dt * 3;
                    gift.Y += gift.Vy * dt;
                    gift.Rot = 0.15 * Math.Sin(gift.Swing) * 57.3;
                    double ground = GroundTop(gift.X);
                    // On landing the gift snaps two pixels into the snow surface. Squash is set to
                    // 1 and then decays to 0 in 0.2 seconds.
                    if (gift.Y >= ground + 2)
                    {
                        gift.Y = ground + 2;
                        gift.Landed = true;
                        gift.Rot = 0;
                        gift.Squash = 1;
                        Sound.Play("snow_pat" + rnd.Next(0, 6).ToString(), 0.3);
                        for (int p = 0; p < 8; p++)
                            PuffAt(gift.X + R(-12, 12), ground, R(-50, 50), -R(20, 80), R(1.5, 3));
                    }
                }
                else
                {
                    gift.Life -= dt;
                    // Landed gifts follow the ground height every frame, so they stay seated if
                    // the surface changes.
                    gift.Y = GroundTop(gift.X) + 2;
                    gift.Squash = Math.Max(0, gift.Squash - dt * 5);
                    if (gift.Life <= 0) gifts.RemoveAt(i);
                }
            }

            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark spark = sparks[i];
                spark.Age += dt;
                spark.X += spark.Vx * dt;
                spark.Y += spark.Vy * dt;
                if (spark.Age >= spark.Life) sparks.RemoveAt(i);
                else sparks[i] = spark;
            }

            for (int i = cards.Count - 1; i >= 0; i--)
            {
                WishCardOnScreen card = cards[i];
                card.Age += dt;
                if (card.Age >= card.Life) cards.RemoveAt(i);
            }

            int hour = DateTime.Now.Hour;
            // Night is 17:00 to 06:59 local time, or the Pro theme value 2.
            bool night = hour >= 17 || hour < 7 || (License.IsPro && st.I("theme") == 2);
            if (starOn)
            {
                starAge += dt;
                starX += starVx * dt;
                starY += starVy * dt;
                if (starAge > 1.3) starOn = false;
            }
            else if (night && st.B("stars"))
            {
                // The star timer only counts down at night with stars enabled and no star showing.
                // The next star then comes 30 to 100 seconds later.
                starTimer -= dt;
                if (starTimer <= 0)
                {
                    starTimer = R(30, 100);
                    starOn = true;
                    starAge = 0;
                    starX = R(W * 0.1, W * 0.65);
                    starY = R(50, 220);
                    double angle = R(0.25, 0.45);
                    double speed = R(450, 700);
                    // The star travels down and to the right, about 0.25 to 0.45 radians below
                    // horizontal, for its 1.3 second life.
                    starVx = Math.Cos(angle) * speed / 1.3;
                    starVy = Math.Sin(angle) * speed / 1.3;
                }
            }
        }

        private double SantaY()
        {
            // Vertical bob of ±10 pixels with a period of about 2.86 seconds.
            return santaBaseY + 10 * Math.Sin(T * 2.2);
        }

        private bool GiftAt(double x, double y, out Gift gift)
        {
            foreach (Gift candidate in gifts)
            {
                // Only landed gifts count. The hit box is 44 pixels wide and reaches from 38
                // pixels above the gift's base to 4 below it.
                if (candidate.Landed && Math.Abs(x - candidate.X) < 22 && y < candidate.Y + 4 && y > candidate.Y - 38)
                {
                    gift = candidate;
                    return true;
                }
            }
            gift = null;
            return false;
        }

        private bool CardAt(double x, double y, out WishCardOnScreen card)
        {
            // Searches from the newest card, which is drawn last and so lies on top.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                WishCardOnScreen candidate = cards[i];
                if (Math.Abs(x - candidate.X) < candidate.W / 2 && Math.Abs(y - candidate.Y) < candidate.H / 2)
                {
                    card = candidate;
                    return true;
                }
            }
            card = null;
            return false;
        }

        private bool GuestsMouseDown(double x, double y)
        {
            if (CardAt(x, y, out WishCardOnScreen card))
            {
                // Cuts the card's remaining life to at most half a second, which starts its fade
                // at once.
                card.Life = Math.Min(card.Life, card.Age + 0.5);
                return true;
            }
            if (GiftAt(x, y, out Gift gift))
            {
                gifts.Remove(gift);
                Sound.Play("gift_open", 0.6);
                // Burst of 26 sparks in random directions with an upward bias. Every third spark
                // is reddish.
                for (int i = 0; i < 26; i++)
                {
                    double angle = R(0, 6.28);
                    double speed = R(60, 180);
                    sparks.Add(new Spark
                    {
                        X = gift.X,
                        Y = gift.Y - 18,
                        Vx = Math.Cos(angle) * speed,
                        Vy = Math.Sin(angle) * speed - 60,
                        Life = R(0.6, 1.1),
                        Size = R(5, 9),
                        Color = i % 3 == 0 ? Argb.Rgb(255, 120, 120) : Argb.Rgb(255, 220, 130)
                    });
                }
                ShowWish(gift.X, gift.Y - 18);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same hit tests as GuestsMouseDown, with no side effects.
        /// </summary>
        private bool GuestsWantMouse(double x, double y)
        {
            return CardAt(x, y, out _) || GiftAt(x, y, out _);
        }

        private bool StarHit(double x, double y)
        {
            // The star is hit anywhere within a 70 pixel square around its head.
            if (!starOn || Math.Abs(x - starX) > 70 || Math.Abs(y - starY) > 70) return false;
            starOn = false;
            Sound.Play(pixelOn ? "pixelpop" : "star_magic", 0.5);
            for (int i = 0; i < 28; i++)
            {
                // 28 sparks evenly spaced around the circle, with a slight downward drift.
                double angle = i / 28.0 * Math.PI * 2;
                double speed = R(50, 110);
                sparks.Add(new Spark
                {
                    X = starX,
                    Y = starY,
                    Vx = Math.Cos(angle) * speed,
                    Vy = Math.Sin(angle) * speed + 12,
                    Life = 0.9,
                    Size = R(7, 11),
                    Color = Argb.Rgb(255, 225, 128)
                });
            }
            // The wish card is placed well below the star, but never with its anchor above y 80.
            ShowWish(starX, Math.Max(80, starY + 160));
            return true;
        }

        private void ShowWish(double x, double y)
        {
            double w, h, steamX, steamY;
            Sprite art = WishArt.Make(Wishes.Next(), out w, out h, out steamX, out steamY);
            // Centres the card 60 pixels plus half its height above the point. It keeps 8 pixels
            // from the sides, 30 from the top and 10 above the ground.
            double cx = Clamp(x, w / 2 + 8, W - w / 2 - 8);
            double cy = Clamp(y - 60 - h / 2, h / 2 + 30, GroundY - h / 2 - 10);
            cards.Add(new WishCardOnScreen { Card = art, X = cx, Y = cy, W = w, H = h, SteamX = steamX, SteamY = steamY });
            Sound.Play("jingle", 0.3);
        }

        private void DrawGuests(IGfx g)
        {
            if (starOn)
            {
                // The star fades in over its first 0.12 seconds and fades out from 0.92 seconds
                // until its end at 1.3.
                double fade = starAge < 0.12 ? starAge / 0.12 : starAge > 0.92 ? Math.Max(0, (1.3 - starAge) / 0.38) : 1;
                double tail = 150;
                double heading = Math.Atan2(starVy, starVx);
                // A thin triangle, 3 pixels wide at the head, trailing 150 pixels back along the
                // direction of travel.
                Pt[] trail =
                {
                    new Pt(starX, starY - 1.5),
                    new Pt(starX - Math.Cos(heading) * tail, starY - Math.Sin(heading) * tail),
                    new Pt(starX, starY + 1.5)
                };
                g.FillPoly(trail, 3, Argb.Of((int)(150 * fade), 255, 250, 230));
                g.Sprite(Spr.Glow(0xFFF6D0u), (float)(starX - 10), (float)(starY - 10), 20f, 20f, (float)fade, 0f, 0f, 0f);
            }
            if (santaOn)
            {
                double sy = SantaY();
                // Tilt follows the same 2.2 rad/s phase as the bob, converted to degrees and
                // applied negated around the sleigh centre.
                float tilt = (float)(0.04 * Math.Cos(T * 2.2) * 57.3);
                if (pixelOn)
                {
                    g.Sprite(Spr.PixelSleighFrame((int)(santaAnimationTime * 10)), (float)(santaX - 129), (float)(sy - 45), 258f, 90f, 1f, -tilt, (float)santaX, (float)sy);
                }
                else
                {
                    Sprite[] frames = SantaWave.Value;
                    // The atlas animation loops at 40 frames per second. The pixel sleigh uses 10.
                    g.Sprite(frames[(int)(santaAnimationTime * 40) % frames.Length], (float)(santaX - SantaWidth / 2), (float)(sy - SantaHeight / 2), SantaWidth, SantaHeight, 1f, -tilt, (float)santaX, (float)sy);
                }
            }
            foreach (Spark spark in sparks)
            {
                double age = spark.Age / spark.Life;
                // Sparks shrink to 40 percent and fade linearly over their life.
                double size = spark.Size * (1 - 0.6 * age);
                g.Sprite(Spr.Glow(spark.Color & 0xFFFFFFu), (float)(spark.X - size), (float)(spark.Y - size), (float)(size * 2), (float)(size * 2), (float)(1 - age), 0f, 0f, 0f);
            }
            foreach (Gift gift in gifts)
            {
                // Gifts fade out during their last 0.6 seconds of life.
                double alpha = gift.Life < 0.6 ? gift.Life / 0.6 : 1;
                if (gift.Landed)
                    g.Sprite(Spr.Glow(0xFFD866u), (float)(gift.X - 45), (float)(gift.Y - 16 - 45), 90f, 90f, (float)((0.25 + 0.2 * Math.Sin(T * 3)) * alpha), 0f, 0f, 0f);
                // A squash of 1 makes the gift 12 percent wider and 14 percent shorter.
                double sx = 1 + 0.12 * gift.Squash;
                double sy = 1 - 0.14 * gift.Squash;
                if (pixelOn)
                    g.Sprite(Spr.Chest, (float)(gift.X - 18 * sx), (float)(gift.Y - 31 * sy), (float)(36 * sx), (float)(31 * sy), (float)alpha, (float)gift.Rot, (float)gift.X, (float)(gift.Y - 15));
                else
                    g.Sprite(Spr.Gift(gift.Color), (float)(gift.X - 17 * sx), (float)(gift.Y - 34 * sy), (float)(34 * sx), (float)(34 * sy), (float)alpha, (float)gift.Rot, (float)gift.X, (float)(gift.Y - 17));
            }
        }

        /// <summary>
        /// Draws each wish card with a glow, an entrance and exit animation, and three looping
        /// steam puffs.
        /// </summary>
        private void DrawCards(IGfx g)
        {
            foreach (WishCardOnScreen card in cards)
            {
                // The card appears over 0.5 seconds, and leave fades it over its last second.
                double appear = Math.Min(1, card.Age / 0.5);
                double leave = card.Life - card.Age < 1 ? Math.Max(0, card.Life - card.Age) : 1;
                double alpha = Math.Min(appear, leave);
                // Cubic ease-out: the card grows from 88 percent to full size while settling up
                // from 14 pixels lower. On exit it rises up to 10 pixels.
                double ease = 1 - Math.Pow(1 - appear, 3);
                double zoom = 0.88 + 0.12 * ease;
                double lift = (1 - ease) * 14 + (1 - leave) * -10;
                float tilt = (float)((-0.03 * (1 - ease) + 0.012 * Math.Sin(card.Age * 1.75)) * 57.3);
                float w = (float)(card.W * zoom);
                float h = (float)(card.H * zoom);
                float cx = (float)card.X;
                float cy = (float)(card.Y + lift);
                g.Sprite(Spr.Glow(0xFFC870u), cx - w * 0.75f, cy - h * 0.95f, w * 1.5f, h * 1.9f, (float)(alpha * (0.65 + 0.3 * Math.Sin(card.Age * 2))), 0f, 0f, 0f);
                g.Sprite(card.Card, cx - w / 2f, cy - h / 2f, w, h, (float)alpha, tilt, cx, cy);
                for (int i = 0; i < 3; i++)
                {
                    // Each puff repeats every 2.4 seconds, staggered 0.8 seconds, and starts 0.5
                    // seconds after the card. The double modulo keeps phase in 0..1 for negative
                    // input. Example: age 2.0 for puff 1 gives phase 0.29.
                    double phase = ((card.Age - 0.5 - i * 0.8) % 2.4 + 2.4) % 2.4 / 2.4;
                    if (card.Age < 0.5 + i * 0.8) continue;
                    // A puff fades in over the first 30 percent of its cycle, holds, then fades
                    // from 55 percent on.
                    double puff = phase < 0.3 ? phase / 0.3 : phase > 0.55 ? Math.Max(0, (1 - phase) / 0.45) : 1;
                    double sx = cx - w / 2f + card.SteamX * zoom + (i - 1) * 6 + Math.Sin(phase * 6 + i) * 3;
                    double sy = cy - h / 2f + card.SteamY * zoom - phase * 30 - 4;
                    double size = 4 + phase * 5;
                    g.Sprite(Spr.Smoke, (float)(sx - size), (float)(sy - size * 1.6), (float)(size * 2), (float)(size * 3.2), (float)(puff * alpha * 0.6), 0f, 0f, 0f);
                }
            }
        }

        private void Float(Sprite s, double x, double y, double vx, double vy, double life, double w, double h, double delay = 0, bool grow = false, double spin = 0)
        {
            floaters.Add(new Floater { Spr = s, X = x, Y = y, Vx = vx, Vy = vy, Life = life, W = w, H = h, Delay = delay, Grow = grow, Spin = spin });
        }

        /// <summary>
        /// Text floats upward and grows. It is drawn at half its sprite's pixel size.
        /// </summary>
        private void FloatText(string text, double x, double y, double size, double vy = -16, double life = 1.2)
        {
            Sprite label = Spr.Text(text, (float)size, Argb.Of(240, 255, 255, 255), true, text == "♪" ? "Segoe UI Symbol" : "Georgia");
            Float(label, x, y, 0, vy, life, label.W / 2.0, label.H / 2.0, 0, true, 0);
        }

        /// <summary>
        /// The kitten appears only outside immersive mode, with more than 6 pixels of strip below
        /// the ground and a width of at least 64.
        /// </summary>
        private bool KittenTaskbarVisible => !immersive && H - GroundY > 6 && W >= 64;

        /// <summary>
        /// Holes are rectangles stored as left, top, right, bottom, with inclusive edges.
        /// </summary>
        private bool KittenCovered(double x, double y)
        {
            foreach (float[] hole in holes)
            {
                if (x >= hole[0] && x <= hole[2] && y >= hole[1] && y <= hole[3])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pets the kitten when the cursor moves faster than 40 over a box just above its back, if
        /// the kitten allows it and no hole covers the cursor.
        /// </summary>
        private void UpdateCat(double dt)
        {
            HolidayKitten cat = kitten;
            if (cat == null || !KittenTaskbarVisible) return;
            double top = GroundY - cat.Hop;
            bool over = Math.Abs(mouse.X - cat.X) < 34 && mouse.Y < top + 6 && mouse.Y > top - 40;
            double speed = Math.Sqrt(mouseVel.X * mouseVel.X + mouseVel.Y * mouseVel.Y);
            if (over && speed > 40 && cat.CanPet && !KittenCovered(mouse.X, mouse.Y))
            {
                cat.Pet();
                Sound.Play("purr", 0.55);
                for (int i = 0; i < 3; i++)
                    Float(Spr.Heart, cat.X + R(-10, 10), top - 34, R(-11, 11), -26, 1.3, 13, 12, i * 0.25);
            }
        }

        private bool CatHit(double x, double y)
        {
            HolidayKitten cat = kitten;
            if (cat == null || !KittenTaskbarVisible) return false;
            double top = GroundY - cat.Hop;
            // The click box is 64 pixels wide, from 46 pixels above the kitten's top to 6 below
            // it.
            if (Math.Abs(x - cat.X) > 32 || y < top - 46 || y > top + 6 || KittenCovered(x, y)) return false;
            Sound.Play("splat", 0.2);
            Sound.Play("cat_hiss", 0.45);
            cat.Startle(x);
            FloatText(Lang.T("ш-ш-ш!", "hiss!"), cat.X, top - 52, 17);
            // The snow puff is deferred 0.7 seconds. It is dropped if the kitten was replaced or
            // hidden in the meantime.
            later.Add(new ValueTuple<double, Action>(T + 0.7, () =>
            {
                if (!ReferenceEquals(kitten, cat) || !KittenTaskbarVisible) return;
                double ground = GroundY;
                for (int i = 0; i < 10; i++)
                    SpawnClump(cat.X + R(-14, 14), ground - R(14, 26), R(-80, 80), -R(40, 120), R(1.8, 3), 0);
            }));
            return true;
        }

        public bool MittenOn { get; private set; }

        /// <summary>
        /// Turning the mitten on also ends any ball drag in progress.
        /// </summary>
        public void SetMitten(bool on)
        {
            MittenOn = on;
            mittenDown = false;
            if (on && dragBall != null)
            {
                dragBall.Dragging = false;
                dragBall = null;
            }
        }

        /// <summary>
        /// With Pro and snow brushing on, a fast cursor skimming a window pile scrapes snow from
        /// the columns within 16 pixels of it. Part of the snow flies off as clumps pushed by the
        /// cursor's horizontal speed.
        /// </summary>
        private void HoverBrush()
        {
            if (!windowSnowOn || !License.IsPro || !st.B("brushSnow") || dragBall != null || MittenOn || piles.Count == 0) return;
            // Brushing needs a cursor speed of at least 90.
            if (Math.Sqrt(mouseVel.X * mouseVel.X + mouseVel.Y * mouseVel.Y) < 90) return;
            double mx = mouse.X;
            double my = mouse.Y;
            double push = Clamp(mouseVel.X * 0.3, -240, 240);
            double moved = 0;
            foreach (Pile pile in piles.Values)
            {
                if (mx < pile.Left - 4 || mx > pile.Left + pile.Width + 4) continue;
                int col = pile.Col(Math.Min(Math.Max(mx, pile.Left), pile.Left + pile.Width - 1));
                // The cursor must be above the pile's top edge and no more than 10 pixels over the
                // snow in its column.
                if (col < 0 || my > pile.Top - 0.5 || my < pile.Top - pile.H[col] - 10) continue;
                int from = Math.Max(0, (int)((mx - 16 - pile.Left) / Pile.ColW));
                int to = Math.Min(pile.H.Length - 1, (int)((mx + 16 - pile.Left) / Pile.ColW));
                double taken = 0;
                for (int j = from; j <= to; j++)
                {
                    if (!pile.Mask[j] || pile.H[j] <= 0.6) continue;
                    double near = 1 - Math.Abs(j * Pile.ColW + pile.Left - mx) / 17;
                    // The share taken runs from about 0.95 at the cursor down to about 0.38 at 16
                    // pixels away. Example: 8 pixels away gives near 0.53 and a share of 0.67, so
                    // a 10-unit column loses 6.7.
                    double take = pile.H[j] * Clamp(0.35 + near * 0.6, 0, 0.95);
                    // Only even columns taking more than one unit throw a clump, which limits the
                    // particle count.
                    if (j % 2 == 0 && take > 1)
                        SpawnClump(pile.Left + j * Pile.ColW, pile.Top - pile.H[j] * 0.7, push + R(-30, 30), -R(40, 140), Clamp(take * 0.8, 2, 7), 0);
                    pile.H[j] -= take;
                    taken += take;
                }
                if (taken > 0.5)
                {
                    pile.Dirty = true;
                    moved += taken;
                }
            }
            Swish(moved, 0.4);
        }

        /// <summary>
        /// Totals brushed amounts of more than 2. Once the total passes 25 it plays one swish sound
        /// and starts again from zero.
        /// </summary>
        private void Swish(double moved, double gain)
        {
            if (moved <= 2) return;
            swishAcc += moved;
            if (swishAcc > 25)
            {
                swishAcc = 0;
                Sound.Play("swish", gain);
            }
        }
    }
}
