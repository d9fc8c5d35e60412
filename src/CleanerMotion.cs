using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace Zalbevel
{
    /// <summary>
    /// A character cleaner's pass: a drawn walk cycle rather than constructed vector shapes,
    /// loaded from a frame map and a sheet of cells.
    /// </summary>
    internal sealed class CleanerMotion
    {
        public const int Width = 88;
        public const int Fps = 60;
        public readonly int Height;
        public readonly double Baseline, Release;

        /// <summary>One frame: the cell to draw, the walked distance at that frame, and the
        /// position of the prop's tip.</summary>
        public struct Frame { public int Cell; public double Distance, TipX, TipY; }
        private Sprite[] cells;
        private readonly List<Frame> frames = new List<Frame>();

        // Built once per process and shared between summons.
        public static readonly Lazy<CleanerMotion> Penguin = new Lazy<CleanerMotion>(() => Load("penguin_shovel", 72, 57.5, 2.8));
        public static readonly Lazy<CleanerMotion> Snowman = new Lazy<CleanerMotion>(() => Load("snowman_scraper", 80, 74, 2.5));
        public static readonly Lazy<Sprite> ClodSprite = new Lazy<Sprite>(() => Sprite.Res("cleaner_clod.png", 0));
        public static readonly Lazy<Sprite> LoadSprite = new Lazy<Sprite>(() => Sprite.Res("cleaner_load.png", 0));

        private CleanerMotion(int height, double baseline, double release)
        {
            Height = height; Baseline = baseline; Release = release;
        }

        // Loaded from a resource PAIR: "NAME.txt" maps each frame (cell, walked distance, prop-tip position) and
        // "NAME.png" holds the cells.
        private static CleanerMotion Load(string name, int height, double baseline, double release)
        {
            var motion = new CleanerMotion(height, baseline, release);
            using (var map = Res.Stream(name + ".txt"))
            using (var sheet = Res.Stream(name + ".png"))
            {
                // A missing resource gives null rather than throwing.
                if (map == null || sheet == null) return null;
                // Cells are 176 wide and twice the character's height tall.
                const int cellW = 176;
                // For example, a height of 72 gives cells 144 tall.
                int cellH = height * 2;
                using (var source = new Bitmap(sheet))
                using (var reader = new StreamReader(map))
                {
                    int columns = source.Width / cellW;
                    // The sheet must hold whole cells, with at least one column.
                    if (columns == 0 || source.Width % cellW != 0 || source.Height % cellH != 0) return null;
                    motion.cells = new Sprite[columns * (source.Height / cellH)];
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        var fields = line.Split(' ');
                        var frame = new Frame();
                        var inv = CultureInfo.InvariantCulture;
                        // Any malformed or blank line rejects the whole motion. The invariant
                        // culture keeps "." as the decimal separator whatever the locale.
                        if (fields.Length != 4 || !int.TryParse(fields[0], out frame.Cell)
                            || frame.Cell < 0 || frame.Cell >= motion.cells.Length
                            || !double.TryParse(fields[1], NumberStyles.Float, inv, out frame.Distance)
                            || !double.TryParse(fields[2], NumberStyles.Float, inv, out frame.TipX)
                            || !double.TryParse(fields[3], NumberStyles.Float, inv, out frame.TipY))
                            return null;
                        motion.frames.Add(frame);
                        // Only cells the map references are cut, each once. Unreferenced cells
                        // stay null.
                        if (motion.cells[frame.Cell] == null)
                        {
                            // Cells run row by row. With 4 columns, cell 6 starts at x 352, row 1.
                            var bounds = new Rectangle(frame.Cell % columns * cellW, frame.Cell / columns * cellH, cellW, cellH);
                            using (var same = source.Clone(bounds, PixelFormat.Format32bppArgb))
                                motion.cells[frame.Cell] = Sprite.FromBitmap(same);
                        }
                    }
                }
            }
            // At least two frames are needed, because Period and Distance index Count-1 and
            // Count-2.
            return motion.frames.Count > 1 ? motion : null;
        }

        /// <summary>Seconds for one full cycle.</summary>
        public double Period { get { return (frames.Count - 1) / (double)Fps; } }
        /// <summary>Distance walked over the cycle.</summary>
        public double Length { get { return frames[frames.Count - 1].Distance; } }

        public Frame At(double t)
        {
            // Times past the cycle hold the last frame. For example, t = 0.5 picks frame 30.
            return frames[Math.Min(frames.Count - 1, (int)(t * Fps))];
        }
        public Sprite Texture(Frame frame) { return cells[frame.Cell]; }

        // The cumulative path is interpolated between the 60fps frames of the map.
        public double Distance(double t)
        {
            double f = t * Fps;
            int i = Math.Min(frames.Count - 2, (int)f);
            // Past the last frame the last segment's slope carries on, so the result can exceed
            // Length. i is capped at Count-2 so that i+1 stays in range.
            return frames[i].Distance + (frames[i + 1].Distance - frames[i].Distance) * (f - i);
        }
    }
}
