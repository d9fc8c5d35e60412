/*
 * Holds the state of draggable balls, drives the app's sound layer and describes a desk tree.
 * Sound finds each clip on disk, copying the embedded resource into a folder under the settings
 * directory on first use. It plays one-shot effects through a rotating pool of three players per
 * clip, a self-restarting fireplace loop, and a wind loop that two players hand over between them.
 * Each volume multiplies the master "volume" setting (0.5 when none is stored), a per-group gain
 * chosen by GroupOf, and a per-call factor, then clamps the product to 0..1. UpdateBlizzard must
 * be called every frame with elapsed seconds, because it drives both the fades and the seam
 * detection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Zalbevel
{
    internal sealed class Ball
    {
        public double X, Y, R;
        public double Vx, Vy;
        public double Rot;
        public bool Dragging, Thrown;
        static readonly Random Rng = new Random();

        public int Decor;
        public bool Flip;
        public int Style;
        public double DecorT = 99, Wob;
        public double WobV, DVx, DVy;
        public Outfit Out;
        public double Birth = 1, Sq = 1, SqV;
        /// <summary>
        /// Next's upper bound is exclusive, so each ball gets a value in 1..9000 from the one
        /// shared Random.
        /// </summary>
        public readonly int Seed = Rng.Next(1, 9001);
        public double BodyR = -1;
        public bool HasAbove, HasBelow;
        public double AboveR, AboveDX, BelowR, BelowDX, BelowDY;
        public double CT, CB, CF, ShA, CG;
        public Sprite Body;
        public BallLook BodyLook;
        public int BodyLag;

        public Ball()
        {
            // Created here so a new ball never has a null Outfit.
            Out = new Outfit();
        }

        public bool Contains(double x, double y)
        {
            // Compares squared distances to avoid a square root, and a point exactly on the rim
            // counts as inside: centre (0,0), R 5 and point (3,4) give 25 <= 25, which is true.
            return (x - X) * (x - X) + (y - Y) * (y - Y) <= R * R;
        }
    }

    /// <summary>
    /// Sound effects and looping ambience, scaled by per-group volume settings.
    /// </summary>
    internal static class Sound
    {
        static string dir;
        static MediaPlayer fire; // looping; restarted from MediaEnded
        static MediaPlayer[] bz; // looping blizzard wind: two players, cos/sin crossfade at the seam
        static int bzCur;
        static double bzVol;
        /// <summary>
        /// -1 means no crossfade is running; otherwise it holds the seconds elapsed in the current
        /// crossfade.
        /// </summary>
        static double bzX = -1;

        /// <summary>
        /// Tries ".mp3" and then ".wav"; for each it returns an existing file, or else copies the
        /// embedded resource "snd.&lt;name&gt;&lt;ext&gt;" into the folder. It returns null when
        /// neither form exists anywhere.
        /// </summary>
        static string FileOf(string name)
        {
            if (dir == null)
            {
                dir = System.IO.Path.Combine(Settings.Dir, "snd");
                // A failure here is ignored; the File.Create below would then throw, and every
                // caller catches that.
                try { System.IO.Directory.CreateDirectory(dir); } catch { }
            }
            foreach (var ext in new[] { ".mp3", ".wav" })
            {
                var full = System.IO.Path.Combine(dir, name + ext);
                if (System.IO.File.Exists(full)) return full;
                using (var s = Res.Stream("snd." + name + ext))
                {
                    if (s == null) continue;
                    // The copy goes to a ".part" file first, so the final name only appears once
                    // the copy is complete, and File.Exists never accepts a half-written clip.
                    using (var fso = System.IO.File.Create(full + ".part")) s.CopyTo(fso);
                    System.IO.File.Move(full + ".part", full);
                    return full;
                }
            }
            return null;
        }

        /// <summary>
        /// Each key is also a settings entry read by GroupGain; ru and en are display labels, and
        /// glyph is path markup for an icon.
        /// </summary>
        public static readonly (string key, string ru, string en, string glyph)[] Groups =
        {
            ("vol_snow", "Снег и лепка", "Snow and snowmen",
             "M12,3 A3.5,3.5 0 1 0 12.01,3 M12,10 A5.5,5.5 0 1 0 12.01,10 M10.8,6 A0.5,0.5 0 1 0 10.81,6 M13.2,6 A0.5,0.5 0 1 0 13.21,6"),
            ("vol_santa", "Дед Мороз и подарки", "Santa and gifts",
             "M3,9 L21,9 L21,13 L3,13 Z M5,13 L5,21 L19,21 L19,13 M12,9 L12,21 M12,9 C10,5 6,5 7.5,8 C8.2,9 10,9 12,9 C14,9 15.8,9 16.5,8 C18,5 14,5 12,9"),
            ("vol_guests", "Котёнок", "Kitten",
             "M5,20 C5,14 7,11 10,11 L10,6 L12,8 L14,8 L16,6 L16,11 C18,12 19,15 19,20 Z M19,20 C21,20 22,18 21,16 M11.5,9.5 A0.4,0.4 0 1 0 11.51,9.5 M14.5,9.5 A0.4,0.4 0 1 0 14.51,9.5"),
            ("vol_party", "Ёлка, салют, гирлянда", "Tree, fireworks, garland",
             "M12,2 L17,9 L14.5,9 L19,15 L15,15 L20,21 L4,21 L9,15 L5,15 L9.5,9 L7,9 Z M12,21 L12,23"),
            ("vol_fire", "Камин", "Fireplace",
             "M12,22 C7.5,22 5,19 5,15.5 C5,11.5 8,9.5 9,6 C10.5,8 11,9.5 11,11 C12.5,9.5 13.5,6 13,2 C17,5 19,10 19,15 C19,19 16.5,22 12,22 Z M12,22 C10,22 9,20.5 9,19 C9,17 11,16 12,14 C13,16 15,17 15,19 C15,20.5 14,22 12,22 Z")
        };

        public static double GroupGain(string key)
        {
            var st = Settings.Shared;
            // An unset key gives full gain; a stored value is clamped to 0..1.
            return st.S(key) == null ? 1.0 : Math.Max(0, Math.Min(1, st.D(key)));
        }

        public static void UpdateFire()
        {
            try
            {
                var st = Settings.Shared;
                // If any of these is off, the player is stopped and released, so the next enable
                // reopens the file and starts again.
                bool want = License.IsPro && st.B("sounds") && st.B("fireplace");
                if (!want)
                {
                    if (fire != null) { fire.Stop(); fire.Close(); fire = null; }
                    return;
                }
                double master = st.D("volume");
                // A master of zero or less with no stored value falls back to 0.5; an explicitly
                // stored 0 still mutes.
                if (master <= 0 && st.S("volume") == null) master = 0.5;
                if (fire == null)
                {
                    string file = FileOf("fire");
                    if (file == null) return;
                    fire = new MediaPlayer();
                    // Restarting from zero on end makes the clip loop; the null check covers a
                    // player that UpdateFire has already released.
                    fire.MediaEnded += delegate
                    {
                        if (fire != null)
                        {
                            fire.Position = TimeSpan.Zero;
                            fire.Play();
                        }
                    };
                    fire.Open(new Uri(file));
                    fire.Play();
                }
                // With master 0.5 and group gain 1 this gives 0.55.
                fire.Volume = Math.Max(0, Math.Min(1, 0.55 * master * 2 * GroupGain("vol_fire")));
            }
            catch { }
        }

        // Looping wind layer. Cos/sin crossfade between two players at the seam
        // hides the loop point; the volume rises more slowly than it falls.
        public static void UpdateBlizzard(double dt, bool want, double level)
        {
            try
            {
                var st = Settings.Shared;
                double master = st.D("volume");
                if (master <= 0 && st.S("volume") == null) master = 0.5;
                // Level scales the base volume between 45% and 100%: master 0.5 and gain 1 give
                // 0.2025 at level 0 and 0.45 at level 1.
                double target = want && st.B("sounds")
                    ? Math.Min(1.0, 0.45 * master * 2 * GroupGain("vol_snow") * (0.45 + 0.55 * level))
                    : 0;
                // The maximum step for this frame grows with the louder of target and current,
                // with a floor of 0.15. It is divided by 1.8 when rising and 1.2 when falling. For
                // example, dt 0.1, target 0.45 and bzVol 0 give k = 0.1 * 0.45 / 1.8 = 0.025.
                double k = dt * Math.Max(0.15, Math.Max(target, bzVol)) / (target > bzVol ? 1.8 : 1.2);
                // Clamping the change to ±k moves bzVol toward the target without overshooting it.
                bzVol += Math.Max(-k, Math.Min(k, target - bzVol));

                // Players are released only once the fade has nearly reached zero and silence is
                // still wanted, so a fade-out is heard in full.
                if (bzVol <= 0.002 && target <= 0)
                {
                    if (bz != null)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            bz[i].Stop();
                            bz[i].Close();
                        }
                        bz = null;
                    }
                    bzVol = 0;
                    bzX = -1;
                    return;
                }
                if (bz == null)
                {
                    string file = FileOf("blizzard");
                    // If the clip is missing, bz stays null and the lookup is retried on the next
                    // call.
                    if (file == null) return;
                    bz = new MediaPlayer[2];
                    for (int i = 0; i < 2; i++)
                    {
                        bz[i] = new MediaPlayer();
                        bz[i].Open(new Uri(file));
                        bz[i].Volume = 0;
                    }
                    bzCur = 0;
                    bzX = -1;
                    bz[0].Play();
                }
                var cur = bz[bzCur];
                var nxt = bz[1 - bzCur];
                // The seam check needs a known duration; 1.2 s before the current player's end,
                // the other player starts silently from zero.
                if (bzX < 0 && cur.NaturalDuration.HasTimeSpan
                    && cur.Position.TotalSeconds > cur.NaturalDuration.TimeSpan.TotalSeconds - 1.2)
                {
                    nxt.Position = TimeSpan.Zero;
                    nxt.Volume = 0;
                    nxt.Play();
                    bzX = 0;
                }
                if (bzX >= 0)
                {
                    bzX += dt;
                    // This is a one-second equal-power crossfade, since cos² + sin² = 1; at u =
                    // 0.5 both players sit at about 0.707 × bzVol.
                    double u = Math.Min(1, bzX / 1.0);
                    cur.Volume = bzVol * Math.Cos(u * Math.PI / 2);
                    nxt.Volume = bzVol * Math.Sin(u * Math.PI / 2);
                    // The finished player is stopped and the roles swap, so the next seam starts
                    // the other player from zero again.
                    if (u >= 1)
                    {
                        cur.Stop();
                        bzCur = 1 - bzCur;
                        bzX = -1;
                    }
                }
                else
                {
                    cur.Volume = bzVol;
                }
            }
            catch { }
        }

        /// <summary>
        /// A pool of players opened on one clip; Next is the index of the player to use next.
        /// </summary>
        sealed class Slot
        {
            public MediaPlayer[] P;
            public int Next;
        }

        static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        public static void Play(string name, double gain = 0.5)
        {
            try
            {
                var st = Settings.Shared;
                if (!st.B("sounds")) return;
                double master = st.D("volume");
                if (master <= 0 && st.S("volume") == null) master = 0.5;
                Slot slot;
                if (!slots.TryGetValue(name, out slot))
                {
                    string file = FileOf(name);
                    if (file == null) return;
                    // Three players let up to three copies of a clip overlap; a fourth call
                    // restarts the oldest, as Next cycles 0, 1, 2, 0.
                    slot = new Slot { P = new MediaPlayer[3] };
                    for (int i = 0; i < slot.P.Length; i++)
                    {
                        slot.P[i] = new MediaPlayer();
                        slot.P[i].Open(new Uri(file));
                    }
                    slots[name] = slot;
                }
                var p = slot.P[slot.Next];
                slot.Next = (slot.Next + 1) % slot.P.Length;
                // The pool index has already advanced by this point, even when the group gain
                // turns out to mute the call.
                double g = GroupGain(GroupOf(name));
                if (g <= 0.001) return;
                // For example, gain 0.5, master 0.5 and group gain 1 give a volume of 0.5.
                p.Volume = Math.Max(0, Math.Min(1, gain * master * 2 * g));
                p.Position = TimeSpan.Zero;
                p.Play();
            }
            catch { }
        }

        /// <summary>
        /// Any name not listed, including names that don't exist, falls through to the snow group.
        /// </summary>
        static string GroupOf(string name)
        {
            switch (name)
            {
                case "santa_flight": case "jingle": case "hohoho": case "gift_open":
                    return "vol_santa";
                case "purr": case "cat_hiss":
                    return "vol_guests";
                case "boom": case "pixelpop": case "bells": case "tree_shake":
                case "star_magic": case "garland_tinkle":
                    return "vol_party";
                case "fire":
                    return "vol_fire";
                default:
                    return "vol_snow";
            }
        }
    }

    internal sealed class TreeOrn
    {
        public double Dx, Dy;
        public int Color, Kind;
        public double Born = -9;
    }

    internal sealed class DeskTree
    {
        public readonly List<TreeOrn> Orns = new List<TreeOrn>();
        public readonly List<TreeOrn> Gifts = new List<TreeOrn>();
        public double X;
        public double H = 230;
        /// <summary>
        /// Width follows height at a 400:560 ratio, so the default H of 230 gives a W of about
        /// 164.3.
        /// </summary>
        public double W { get { return H * 400.0 / 560.0; } }
        public int Tinsel = -1;
        public bool Lights;
        public double Born = -9;
        public double ShakeT = -9;

        /// <summary>
        /// Returns 0 outside the range 0.1..0.97 of rel; inside it, the half-width shrinks linearly
        /// from W × 0.42 at 0.1 to 0 at 0.97. With H 230 and rel 0.535 the result is 69.0 × 0.5 =
        /// 34.5.
        /// </summary>
        public double HalfWidth(double rel)
        {
            if (rel < 0.1 || rel > 0.97) return 0;
            return W * 0.42 * (0.97 - rel) / 0.87;
        }
    }
}
