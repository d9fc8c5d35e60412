/*
 * Draws and runs a turntable-style music player as a custom WPF element. One MediaPlayer plays the
 * current track and a second loops a crackle sample. Mouse clicks, drags, the wheel and the
 * context menu only change target state (paused, armT, pos, ti) and then call Kick. Kick hooks
 * OnFrame onto CompositionTarget.Rendering. OnFrame eases the arm and platter, starts or pauses
 * audio from those values, reads the playback position back, and unhooks itself once everything
 * has been at rest for a while. OnRender scales a fixed design canvas (560×300 expanded, 440×64
 * collapsed) to the element width and draws either vector graphics or a low-resolution pixel
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalbevel;

/// <summary>
/// Hit-testing and drawing share one design coordinate space: Pt maps mouse positions into it and
/// OnRender scales it back out, so every literal coordinate below is in design pixels.
/// </summary>
sealed class PlayerView : FrameworkElement
{
    // Frozen solid brushes, cached by colour and alpha.
    private static readonly Dictionary<ulong, SolidColorBrush> brushes = new();
    /// <summary>
    /// Regular face for body text; the family string lists a fallback family after the first.
    /// </summary>
    private static readonly Typeface Face =
        new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Semi-bold variant used for titles, labels and the current playlist row.
    /// </summary>
    private static readonly Typeface FaceB =
        new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Monospaced bold face used only by the pixel style's vector text overlay.
    /// </summary>
    private static readonly Typeface Mono =
        new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Owning window, used for window dragging, rescaling, collapsing and hiding.
    /// </summary>
    private readonly PlayerWindow win;
    /// <summary>
    /// Set from outside; selects the capsule layout (440×64) instead of the full one (560×300) in
    /// Pt, InGrip, OnRender and the input handlers.
    /// </summary>
    public bool Collapsed;
    /// <summary>
    /// mp plays the current track; crk loops the crackle sample by rewinding itself whenever it
    /// ends.
    /// </summary>
    private readonly MediaPlayer mp = new(), crk = new();
    private List<PlayerTrack> tracks = new();
    /// <summary>
    /// True while mp has been told to play; it is set in OnFrame and cleared by PauseAudio,
    /// LoadCurrent and MediaEnded.
    /// </summary>
    private bool mpPlaying;
    /// <summary>
    /// paused is the user's intent, not the audio state. crkOn mirrors the crackle player so
    /// Play/Pause is called only when the wanted state changes.
    /// </summary>
    private bool paused = true, crkOn;
    /// <summary>
    /// ti is the current track index; listOff is the first of the four visible playlist rows.
    /// </summary>
    private int ti, listOff;
    /// <summary>
    /// Playback position in seconds. While audio is stopped it is the authoritative spot to resume
    /// from; while mp plays, OnFrame overwrites it from mp.Position.
    /// </summary>
    private double pos;
    /// <summary>
    /// Animation clock in seconds, advanced by the capped per-frame dt; it drives the snow sway,
    /// the marquees, the level bars and the pixel status blink.
    /// </summary>
    private double T;
    private bool speed45;
    /// <summary>
    /// Platter angle in radians, integrated from vel each frame and never wrapped.
    /// </summary>
    private double spin;
    /// <summary>
    /// Platter angular speed in rad/s, eased toward TargetVel or 0.
    /// </summary>
    private double vel;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Timestamp of the last frame OnFrame actually processed, used by the frame throttle.
    /// </summary>
    private double lastFrameAt;
    /// <summary>
    /// Last SpeedRatio written to mp; -1 matches no real ratio, so the first comparison always
    /// writes.
    /// </summary>
    private double lastSpeed = -1;

    #region Layout (design px)
    // side A
    private const double PX = 318, PY = 50, AL = 206;         // pivot + arm length
    /// <summary>
    /// The arm pivots at (PX, PY) with length AL. The record is centred at (CX, CY) with vinyl
    /// radius RV. Progress runs from the outer groove R0 (start of track) to the inner groove R1
    /// (end of track).
    /// </summary>
    private const double CX = 170, CY = 150, RV = 112, R0 = 108, R1 = 46;
    /// <summary>
    /// Parked arm angle in radians. For example, Stylus(0.02) ≈ (313.9, 256.0), which is about
    /// 178.7 px from the record centre and so well off the vinyl.
    /// </summary>
    private const double REST = 0.020;
    /// <summary>
    /// Horizontal centre of the volume knob; its vertical centre depends on the style (VolY).
    /// </summary>
    private const double VolX = 338;
    /// <summary>
    /// Wood texture shared by all instances, built on the first normal-style render and reused
    /// afterwards.
    /// </summary>
    private static ImageSource? grain;
    /// <summary>
    /// Bitmaps reused between frames for the expanded and the capsule pixel views; Blit reallocates
    /// one only when the buffer width changes.
    /// </summary>
    private WriteableBitmap? pixBmp, pixCap;
    #endregion

    #region State
    /// <summary>
    /// OnFrame eases armA toward armT unless the arm is being dragged, in which case both are set
    /// directly.
    /// </summary>
    private double armA = REST;               // current arm angle
    private double armT = REST;               // target
    private Drag drag = Drag.None;
    /// <summary>
    /// Volume at the start of a knob drag or at the last change; VolAt uses it to pick the nearer
    /// end when the pointer is on the dead arc.
    /// </summary>
    private double volLast = 0.7;
    /// <summary>
    /// Window width, window-relative mouse x and scale captured when a resize drag starts;
    /// OnMouseMove scales relative to them.
    /// </summary>
    private double rsStartW, rsGrabX, rsStartScale;
    /// <summary>
    /// Output volume in 0..1, applied to mp every frame and to the crackle at 22 %.
    /// </summary>
    private double vol = 0.7;
    /// <summary>
    /// Whether OnFrame is currently subscribed to CompositionTarget.Rendering; it guards against
    /// double subscription.
    /// </summary>
    private bool animating;
    /// <summary>
    /// Clock time of the previous processed frame, used to compute dt.
    /// </summary>
    private double lastT;
    /// <summary>
    /// Seconds that the animation has stayed settled; OnFrame stops the loop after 1.2 s.
    /// </summary>
    private double idleFor;
    private double dragY0, dragV0;
    /// <summary>
    /// Snowflakes in design pixels: fx and fy are the position, fv is the fall speed (7..21 px/s)
    /// and fs is the radius (0.5..1.9).
    /// </summary>
    private readonly double[] fx = new double[36], fy = new double[36], fv = new double[36], fs = new double[36];
    private readonly Random rnd = new();
    #endregion

    #region General

    /// <summary>
    /// Reads the stored volume and speed, seeds the snow and wires the media events before anything
    /// is opened. It then loads the playlist, clamps the saved index, opens that track (without
    /// playing it) and starts the frame loop.
    /// </summary>
    public PlayerView(PlayerWindow w)
    {
        win = w;
        var s = Settings.Shared;
        // Falls back to 0.7 when no volume has been stored.
        vol = s.Has("playerVolume") ? s.D("playerVolume") : 0.7;
        speed45 = s.B("player45");

        for (int i = 0; i < 36; i++)
        {
            fx[i] = rnd.NextDouble() * 560; fy[i] = rnd.NextDouble() * 300;
            fv[i] = 7 + rnd.NextDouble() * 14; fs[i] = 0.5 + rnd.NextDouble() * 1.4;
        }

        // At track end it advances with wrap-around. paused is left unchanged, so the arm
        // retargets to the outer groove of the next track and OnFrame restarts audio once
        // conditions are met.
        mp.MediaEnded += (_, _) => { mpPlaying = false; Skip(1); };
        mp.MediaOpened += (_, _) =>
        {
            // Only user files (Builtin < 0) take their length from the media. The index check
            // guards against the list having shrunk since the track was opened.
            if (mp.NaturalDuration.HasTimeSpan && ti < tracks.Count && tracks[ti].Builtin < 0)
                tracks[ti].Duration = mp.NaturalDuration.TimeSpan.TotalSeconds;
        };
        // Without an extracted sample the crackle player is never opened.
        var ck = PlayerLibrary.Extract("vinyl_crackle.wav");
        if (ck != null)
        {
            crk.Open(new Uri(ck));
            crk.Volume = 0;
            // Loops the crackle by rewinding to zero and playing again on each end.
            crk.MediaEnded += (_, _) => { crk.Position = TimeSpan.Zero; crk.Play(); };
        }
        ReloadTracks();
        // Clamps the stored index into 0..Count-1. With an empty list the Min yields -1 and the
        // Max lifts it to 0, and LoadCurrent then returns early because 0 is not below Count.
        ti = Math.Max(0, Math.Min(tracks.Count - 1, s.I("playerTrack")));
        LoadCurrent();
        Cursor = Cursors.Arrow;
        // Starts the frame loop so the first frame is drawn and the arm and platter physics can
        // run.
        Kick();
    }

    /// <summary>
    /// Empty title when there are no tracks.
    /// </summary>
    public string NowTitle => ti < tracks.Count ? tracks[ti].Title : "";
    public bool PlayingNow => !paused;
    public void TogglePlay() => Toggle();
    public void SkipTrack(int d) => Skip(d);

    /// Hard stop: release timers and audio when the player window closes.
    public void Shutdown()
    {
        // Unhooks the frame handler before closing the players, so no later frame touches them;
        // exceptions while stopping are swallowed.
        StopAnim();
        try { mp.Stop(); mp.Close(); crk.Stop(); crk.Close(); } catch { }
    }

    /// <summary>
    /// Replaces the playlist while keeping the same file selected by path. If the current file is
    /// still present, only the index moves and the open media is left playing. If it is gone, the
    /// old index is clamped and the track now at that index is opened.
    /// </summary>
    public void ReloadTracks()
    {
        var curPath = ti < tracks.Count ? tracks[ti].Path : null;
        tracks = PlayerLibrary.Load();
        int keep = curPath == null ? -1 : tracks.FindIndex(t => t.Path == curPath);
        if (keep >= 0) ti = keep;
        else { ti = Math.Min(ti, Math.Max(0, tracks.Count - 1)); LoadCurrent(); }
        // Keeps the four-row window inside the list; with fewer than four tracks, Count-4 is
        // negative and the offset becomes 0.
        listOff = Math.Max(0, Math.Min(listOff, tracks.Count - 4));
        // Determine real lengths of user files once (NaturalDuration opens very fast).
        foreach (var t in tracks.Where(t => t.Builtin < 0 && t.Duration <= 0)) Probe(t);
        Kick();
    }

    /// <summary>
    /// Opens a muted throwaway MediaPlayer only to read its natural duration. It closes on success
    /// or on failure and redraws so the playlist shows the new length.
    /// </summary>
    void Probe(PlayerTrack t)
    {
        var p = new MediaPlayer();
        p.MediaOpened += (_, _) => { if (p.NaturalDuration.HasTimeSpan) t.Duration = p.NaturalDuration.TimeSpan.TotalSeconds; p.Close(); InvalidateVisual(); };
        p.MediaFailed += (_, _) => p.Close();
        try { p.Volume = 0; p.Open(new Uri(t.Path)); } catch { }
    }

    public void StyleChanged()
    {
        // The pixel style switches text to aliased rendering and bitmap scaling to
        // nearest-neighbour, so the 4× upscaled pixel buffer stays blocky instead of blurred.
        var pix = Settings.Shared.I("snowStyle") == 1;
        TextOptions.SetTextRenderingMode(this, pix ? TextRenderingMode.Aliased : TextRenderingMode.Grayscale);
        RenderOptions.SetBitmapScalingMode(this, pix ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        Kick();
    }

    /// <summary>
    /// Read from settings on every use, so a style change takes effect on the next frame.
    /// </summary>
    bool Pixel => Settings.Shared.I("snowStyle") == 1;
    /// <summary>
    /// Never below 1 second, so pos / Dur and the arm mapping cannot divide by zero. It is also 1
    /// when the list is empty.
    /// </summary>
    double Dur => ti < tracks.Count ? Math.Max(1, tracks[ti].Duration) : 1;

    /// <summary>
    /// Opens the current track without starting it. OnFrame calls Play once the needle is down and
    /// the platter is up to speed.
    /// </summary>
    void LoadCurrent()
    {
        if (ti >= tracks.Count) return;
        try { mp.Stop(); mp.Open(new Uri(tracks[ti].Path)); } catch { }
        // Resets position and play state so the new track starts from its beginning. lastSpeed =
        // -1 forces OnFrame to write SpeedRatio for the new media.
        mpPlaying = false; pos = 0;
        lastSpeed = -1;
        // Stores the index immediately so the same track is selected on the next start.
        Settings.Shared.Set("playerTrack", ti.ToString(CultureInfo.InvariantCulture), false);
    }

    #endregion

    #region Arm & position physics

    /// <summary>
    /// At angle 0 the arm hangs straight down from the pivot; larger angles swing the tip left
    /// toward the record centre.
    /// </summary>
    static Point Stylus(double a) => new(PX - AL * Math.Sin(a), PY + AL * Math.Cos(a));
    /// <summary>
    /// Euclidean distance from the stylus tip to the record centre at arm angle a.
    /// </summary>
    static double ROf(double a) { var s = Stylus(a); return Math.Sqrt((s.X - CX) * (s.X - CX) + (s.Y - CY) * (s.Y - CY)); }
    /// <summary>
    /// Inverts ROf by bisection. While the tip at mid is still farther out than r, the angle must
    /// grow, so lo moves up. Thirty halvings of 1.3 rad leave an error of about 1.2e-9 rad.
    /// </summary>
    static double AFor(double r) { // binary search: ROf decreases monotonically on 0..1.3 rad
        double lo = 0, hi = 1.3; for (int i = 0; i < 30; i++) { double mid = (lo + hi) / 2; if (ROf(mid) > r) lo = mid; else hi = mid; } return (lo + hi) / 2; }
    /// <summary>
    /// The needle counts as on the record when it is within RV - 2 = 110 px of the centre.
    /// </summary>
    static bool OnRec(double a) => ROf(a) <= RV - 2;
    /// <summary>
    /// Maps groove radius linearly to track fraction, clamped to 0..1. Radius 108 gives 0, radius
    /// 46 gives 1, and radius 77 gives (108 - 77) / 62 = 0.5.
    /// </summary>
    static double ProgOf(double a) => Math.Max(0, Math.Min(1, (R0 - ROf(a)) / (R0 - R1)));
    /// <summary>
    /// Inverse of ProgOf: it converts pos / Dur to a groove radius and then to an arm angle.
    /// Halfway through a track this gives radius 77.
    /// </summary>
    double TargetFromProg() => AFor(R0 - pos / Dur * (R0 - R1));
    /// <summary>
    /// True only when playback is wanted, the needle is over the vinyl and the user is not holding
    /// the arm.
    /// </summary>
    bool IsPlaying => !paused && OnRec(armA) && drag != Drag.Arm;

    #endregion

    #region Transport

    /// <summary>Platter angular speed in rad/s for the selected RPM.</summary>
    double TargetVel => speed45 ? 4.71 : 3.49;

    /// <summary>
    /// Resuming sends the arm to the groove that matches pos; pausing parks it. The audio itself
    /// pauses later, in OnFrame, once the platter falls below half speed.
    /// </summary>
    void Toggle()
    {
        if (paused) { paused = false; armT = TargetFromProg(); }  // needle to the current spot, then down
        else { paused = true; armT = REST; }                      // lift and park
        Kick();
    }

    /// <summary>
    /// Adding Count before the modulo keeps the index non-negative. With 5 tracks, (0 - 1 + 5) % 5
    /// = 4 wraps from the first track to the last.
    /// </summary>
    void Skip(int d)
    {
        if (tracks.Count == 0) return;
        ti = (ti + d + tracks.Count) % tracks.Count; LoadCurrent();
        // Scrolls the playlist just enough to show the new row. With listOff 2 (rows 2..5) and ti
        // 7, listOff becomes 4, showing rows 4..7.
        if (ti < listOff) listOff = ti; else if (ti >= listOff + 4) listOff = ti - 3;
        // pos was reset to 0 by LoadCurrent, so while playing the arm heads for the outer groove.
        if (!paused) armT = TargetFromProg();
        Kick();
    }

    void Select(int i)
    {
        // Clicks on empty playlist rows (index at or beyond Count) are ignored.
        if (i < 0 || i >= tracks.Count) return;
        ti = i; LoadCurrent();
        if (!paused) armT = TargetFromProg();
        Kick();
    }

    void Seek(double frac)
    {
        // The fraction is clamped to 0..0.999, so a click past the right end of the bar gives
        // 0.999 × Dur.
        pos = Math.Max(0, Math.Min(0.999, frac)) * Dur;
        // With audio stopped, only pos changes; OnFrame seeks mp to pos when playback next starts.
        if (mpPlaying) mp.Position = TimeSpan.FromSeconds(pos);
        // The stylus follows to the new position.
        if (OnRec(armA)) armT = TargetFromProg();
        Kick();
    }

    void SetSpeed(bool f)
    {
        // OnFrame picks up the change through TargetVel and the SpeedRatio calculation; the flag
        // is also persisted.
        speed45 = f;
        Settings.Shared.Set("player45", f ? "1" : "0", false);
        Kick();
    }

    #endregion

    #region Pointer input & hit-testing

    /// <summary>
    /// Converts element-relative mouse coordinates to design pixels. The Max(1, …) avoids dividing
    /// by zero before layout. A click at x = 560 on an element 1120 px wide maps to design x = 280.
    /// </summary>
    Point Pt(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        double w = Collapsed ? 440 : 560;
        double h = Collapsed ? 64 : 300;
        return new(p.X / Math.Max(1, ActualWidth) * w, p.Y / Math.Max(1, ActualHeight) * h);
    }

    static double Dist(Point p, double x, double y) => Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
    /// <summary>
    /// Projects p onto segment a–b, clamps the projection parameter to 0..1 and measures to that
    /// closest point.
    /// </summary>
    static double DistSeg(Point p, Point a, Point b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / (vx * vx + vy * vy)));
        return Dist(p, a.X + t * vx, a.Y + t * vy);
    }

    /// <summary>
    /// The bottom-right corner where the resize grip is drawn: 18×18 design px, or 22 px wide in
    /// the capsule.
    /// </summary>
    bool InGrip(Point p)
    {
        double w = Collapsed ? 440 : 560;
        double h = Collapsed ? 64 : 300;
        return p.X > w - (Collapsed ? 22 : 18) && p.Y > h - 18;
    }

    /// <summary>
    /// When set, resizing, window dragging and Ctrl-wheel scaling are disabled and the grip is
    /// hidden.
    /// </summary>
    static bool Locked => Settings.Shared.B("playerLocked");

    /// <summary>
    /// Hit tests run in priority order and the first match returns. The order is: resize grip,
    /// capsule controls, collapse button, volume knob, tonearm, style-specific controls, and
    /// finally a window drag from empty space.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = Pt(e);
        bool pix = Pixel;
        if (!Locked && InGrip(p))
        {
            // Captures the starting width, scale and window-relative x; OnMouseMove then scales in
            // proportion to the horizontal movement.
            drag = Drag.Resize; rsStartW = win.Width; rsStartScale = PlayerWindow.Scale;
            rsGrabX = e.GetPosition(win).X; CaptureMouse(); return;
        }
        if (Collapsed)
        {
            // The capsule button centres differ per style; all three sit on y = 32.
            double[] bx = pix ? new double[] { 338, 386, 434 } : new double[] { 368, 396, 424 };
            if (Dist(p, bx[0], 32) < 14) { Skip(-1); return; }
            if (Dist(p, bx[1], 32) < 16) { Toggle(); return; }
            if (Dist(p, bx[2], 32) < 14) { Skip(1); return; }
            // A double click anywhere in the capsule outside the buttons expands the player.
            if (e.ClickCount == 2) { win.SetCollapsed(false); return; }
            // DragMove throws when the button is no longer pressed; that exception is swallowed.
            if (!Locked) try { win.DragMove(); } catch { }
            return;
        }
        // collapse button
        if (Dist(p, pix ? 530 : 528, pix ? 26 : 42) < 11) { win.SetCollapsed(true); return; }
        // drag arm (by the stylus or along the arm itself)
        var tip = Stylus(armA);
        // Pressing the knob sets the volume from the click angle right away. Capturing the mouse
        // keeps the drag alive when the pointer leaves the knob.
        if (Dist(p, VolX, VolY) < 15) { drag = Drag.Vol; volLast = vol; SetVol(VolAt(p)); CaptureMouse(); return; }
        // The arm can be grabbed within 26 px of the stylus or within 9 px of the arm line. The 22
        // px zone around the pivot is excluded, so the pivot base does not start an arm drag.
        if (Dist(p, tip.X, tip.Y) < 26 || (DistSeg(p, new Point(PX, PY), tip) < 9 && Dist(p, PX, PY) > 22))
        { drag = Drag.Arm; CaptureMouse(); return; }
        // controls
        if (pix)
        {
            // Pixel-style 33 and 45 switch halves, each a 22×22 design-px box.
            if (p.X > 44 && p.X < 66 && p.Y > 262 && p.Y < 284) { SetSpeed(false); return; }
            if (p.X > 66 && p.X < 88 && p.Y > 262 && p.Y < 284) { SetSpeed(true); return; }
            if (Dist(p, 460, 202) < 22) { Toggle(); return; }
            if (Dist(p, 406, 202) < 15) { Skip(-1); return; }
            if (Dist(p, 514, 202) < 15) { Skip(1); return; }
            // Maps x 388..532 onto 0..1; for example, x = 460 seeks to the middle.
            if (p.X > 384 && p.X < 536 && p.Y > 146 && p.Y < 166) { Seek((p.X - 388) / 144); return; }
            // Four rows 13 px tall starting at y = 232, offset by listOff so they match the drawn
            // rows.
            for (int i = 0; i < 4; i++)
                if (p.X > 370 && p.X < 540 && p.Y > 232 + i * 13 && p.Y < 245 + i * 13) { Select(listOff + i); return; }
        }
        else
        {
            // Normal-style 33 and 45 switch halves.
            if (p.X > 52 && p.X < 74 && p.Y > 254 && p.Y < 274) { SetSpeed(false); return; }
            if (p.X > 76 && p.X < 98 && p.Y > 254 && p.Y < 274) { SetSpeed(true); return; }
            if (Dist(p, 455, 208) < 20) { Toggle(); return; }
            if (Dist(p, 408, 208) < 14) { Skip(-1); return; }
            if (Dist(p, 502, 208) < 14) { Skip(1); return; }
            // Maps x 372..536 onto 0..1, matching the drawn progress bar; x = 454 seeks to the
            // middle.
            if (p.X > 368 && p.X < 540 && p.Y > 164 && p.Y < 184) { Seek((p.X - 372) / 164); return; }
            for (int i = 0; i < 4; i++)
                if (p.X > 370 && p.X < 540 && p.Y > 236 + i * 14 && p.Y < 250 + i * 14) { Select(listOff + i); return; }
        }
        // Any unclaimed click moves the window unless the position is locked.
        if (!Locked) try { win.DragMove(); } catch { }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = Pt(e);
        if (drag == Drag.Arm)
        {
            // Inverts Stylus: it gives the arm angle whose tip lies on the ray from the pivot
            // through the pointer.
            double ang = Math.Atan2(-(p.X - PX), p.Y - PY);
            // Clamps the angle between the parked position and the angle that reaches radius 44,
            // just inside the innermost groove (46) and outside the label (40).
            ang = Math.Max(REST, Math.Min(AFor(44), ang));
            // Sets both values so the arm follows the pointer without easing lag while held.
            armA = armT = ang;
            Kick();
            return;
        }
        if (drag == Drag.Resize)
        {
            // New width = starting width + horizontal mouse travel, at least 100, converted to a
            // scale ratio. Starting at width 560 and scale 1, a +112 px move gives 672 / 560, a
            // scale of 1.2.
            double nw = Math.Max(100, rsStartW + (e.GetPosition(win).X - rsGrabX));
            win.SetScale(rsStartScale * nw / rsStartW, true);
            return;
        }
        if (drag == Drag.Vol) { SetVol(VolAt(p)); return; }
        if (!Collapsed)
        {
            var tip = Stylus(armA);
            // Shows a hand over the stylus or knob and resize arrows over the grip; the collapsed
            // layout keeps its current cursor.
            bool onCtrl = Dist(p, tip.X, tip.Y) < 26 || Dist(p, VolX, VolY) < 15;
            Cursor = !Locked && InGrip(p) ? Cursors.SizeNWSE : onCtrl ? Cursors.Hand : Cursors.Arrow;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (drag == Drag.Arm)
        {
            // needle dropped on the record plays from that groove; lifted off, it pauses
            if (OnRec(armA))
            {
                // The drop radius becomes the playback position. Dropping at radius 77 on a 200 s
                // track gives pos = 100.
                pos = ProgOf(armA) * Dur;
                paused = false;
                // If audio is not running yet, OnFrame seeks to pos when it starts.
                if (mpPlaying) mp.Position = TimeSpan.FromSeconds(pos);
            }
            else
            {
                // Lifting the needle off pauses audio immediately rather than waiting for the
                // platter to slow down.
                paused = true;
                PauseAudio();
            }
        }
        // Runs for every drag kind, so volume and resize drags also end and release capture here.
        drag = Drag.None;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Kick();
    }

    #endregion

    #region Volume control (knob drag)

    /// <summary>
    /// The knob sits at a different height in each style; hit tests and drawing both read this.
    /// </summary>
    double VolY => Pixel ? 274 : 268;

    double VolAt(Point p)
    {
        // angle from straight up, clockwise; -2.4..2.4 rad maps to 0..1
        double a = Math.Atan2(p.X - VolX, -(p.Y - VolY));
        // Maps -2.4..2.4 rad, measured clockwise from straight up, onto 0..1. A point straight
        // right of the knob gives about 1.571 rad, so v = (1.571 + 2.4) / 4.8 ≈ 0.83.
        double v = (a + 2.4) / 4.8;
        // On the dead arc at the back, go to the end nearest the last value.
        if (Math.Abs(a) > 2.4) v = volLast < 0.5 ? 0 : 1;
        // Clamped as a safeguard, so the result always lies in 0..1.
        return Math.Max(0, Math.Min(1, v));
    }

    void SetVol(double v)
    {
        // Updates volLast too, so a later drag on the dead arc snaps relative to this value; the
        // value is persisted and the loop restarted.
        vol = v; volLast = v; Settings.Shared.SetQuiet("playerVolume", vol); Kick();
    }

    #endregion

    #region Mouse wheel

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // The cases are checked in order: volume over the knob (20 px, slightly larger than the 15
        // px click radius), Ctrl for scaling, otherwise playlist scrolling.
        var mods = Keyboard.Modifiers;

        // over the knob: volume
        if (!Collapsed && !mods.HasFlag(ModifierKeys.Control) && Dist(Pt(e), VolX, VolY) < 20)
        {
            // Each wheel notch changes volume by 5 %, clamped to 0..1.
            SetVol(Math.Max(0, Math.Min(1, vol + (e.Delta > 0 ? 0.05 : -0.05))));
            return;
        }

        // CTRL scales the player.
        if (mods.HasFlag(ModifierKeys.Control))
        {
            // Locking blocks Ctrl-wheel scaling as well as the grip.
            if (Locked) return;
            win.SetScale(PlayerWindow.Scale + (e.Delta > 0 ? 0.08 : -0.08), true);
            return;
        }

        // over the playlist: scroll it
        if (Collapsed || tracks.Count <= 4) return;
        var p = Pt(e);
        // Scrolls only when the pointer is over the playlist region at the card's lower right.
        if (p.X < 366 || p.Y < 226) return;
        // Scrolling down (negative delta) advances one row; the offset stays within 0..Count-4.
        listOff = Math.Max(0, Math.Min(tracks.Count - 4, listOff + (e.Delta < 0 ? 1 : -1)));
        InvalidateVisual();
    }

    #endregion

    #region Context menu

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        // A new menu is built on each right-click, so check marks and enabled states reflect the
        // current settings. Handling the event prevents any further right-click processing.
        var menu = new ContextMenu();
        var toggle = new MenuItem { Header = Collapsed ? Lang.T("Развернуть", "Expand") : Lang.T("Свернуть в капсулу", "Collapse to capsule") };
        toggle.Click += (_, _) => win.SetCollapsed(!Collapsed);

        var add = new MenuItem { Header = Lang.T("Добавить свою музыку…", "Add your music…") };
        add.Click += (_, _) => PlayerWindow.AddFiles();

        var bigger = new MenuItem { Header = Lang.T("Крупнее", "Bigger") };
        bigger.Click += (_, _) => win.SetScale(PlayerWindow.Scale + 0.15, true);
        var smaller = new MenuItem { Header = Lang.T("Мельче", "Smaller") };
        smaller.Click += (_, _) => win.SetScale(PlayerWindow.Scale - 0.15, true);
        var volDef = Settings.DefaultDouble("playerVolume");
        // Disabled when the volume already equals its default.
        var volReset = new MenuItem { Header = Lang.T("Вернуть громкость по умолчанию", "Reset volume to default"), IsEnabled = !GK.AtSliderDefault(vol, volDef) };
        volReset.Click += (_, _) => SetVol(volDef);

        var crack = new MenuItem { Header = Lang.T("Потрескивание винила", "Vinyl crackle"), IsCheckable = true, IsChecked = Settings.Shared.B("playerCrackle") };
        // Kick restarts the loop so OnFrame can start or stop the crackle under the new setting.
        crack.Click += (_, _) => { Settings.Shared.Set("playerCrackle", crack.IsChecked); Kick(); };
        var lockItem = new MenuItem { Header = Lang.T("Зафиксировать положение", "Lock position"), IsCheckable = true, IsChecked = Locked };
        lockItem.Click += (_, _) => { Settings.Shared.Set("playerLocked", lockItem.IsChecked); InvalidateVisual(); };
        var pin = new MenuItem { Header = Lang.T("Закрепить на рабочем столе", "Pin to desktop"), IsCheckable = true, IsChecked = Settings.Shared.B("playerPinned") };
        pin.Click += (_, _) => Settings.Shared.Set("playerPinned", pin.IsChecked);
        // Disabled while the player is pinned to the desktop.
        var onTop = new MenuItem { Header = Lang.T("Поверх всех окон", "Always on top"), IsCheckable = true, IsChecked = Settings.Shared.B("playerOnTop"), IsEnabled = !Settings.Shared.B("playerPinned") };
        onTop.Click += (_, _) => Settings.Shared.Set("playerOnTop", onTop.IsChecked);
        var hideP = new MenuItem { Header = Lang.T("Скрыть плеер", "Hide player") };
        hideP.Click += (_, _) => win.HidePlayer();

        menu.Items.Add(toggle);
        menu.Items.Add(add);
        menu.Items.Add(bigger);
        menu.Items.Add(smaller);
        menu.Items.Add(volReset);
        menu.Items.Add(crack);
        menu.Items.Add(lockItem);
        menu.Items.Add(pin);
        menu.Items.Add(onTop);
        menu.Items.Add(new Separator());
        menu.Items.Add(hideP);
        menu.IsOpen = true; e.Handled = true;
    }

    #endregion

    #region Animation lifecycle

    void Kick()
    {
        // Any interaction resets the idle timer, so the loop keeps running at least another 1.2 s
        // after things settle.
        idleFor = 0;
        // Subscribes only once. lastT is reset so the first dt after an idle gap is one frame, not
        // the whole gap.
        if (!animating) { animating = true; lastT = clock.Elapsed.TotalSeconds; CompositionTarget.Rendering += OnFrame; }
        InvalidateVisual();
    }

    void StopAnim()
    {
        // Unsubscribes only if subscribed, so calling it twice is harmless.
        if (animating) { animating = false; CompositionTarget.Rendering -= OnFrame; }
    }

    void PauseAudio()
    {
        // Saves the position before pausing, so the next Play resumes from the same spot.
        if (mpPlaying) { try { pos = mp.Position.TotalSeconds; mp.Pause(); } catch { } mpPlaying = false; }
    }

    /// <summary>
    /// Runs once per rendered frame while animating. Each call: throttle, arm easing, platter
    /// inertia, audio start/stop, position and speed sync, volume and crackle, snow, redraw, then
    /// the idle check.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        double now = clock.Elapsed.TotalSeconds;
        // Frame throttle: 30 Hz in battery saver, 60 Hz otherwise.
        double hz = App.OnBatterySaver ? 30.0 : 60.0;
        // Skips frames that arrive early, with 4 ms of slack; at 60 Hz a frame is processed only
        // after at least about 12.7 ms.
        if (now - lastFrameAt < 1.0 / hz - 0.004) return;
        lastFrameAt = now;
        // Caps dt at 50 ms, so a stall does not make the arm, platter or snow jump.
        double dt = Math.Min(0.05, now - lastT);
        lastT = now; T += dt;

        // Arm eases toward its target.
        if (drag != Drag.Arm)
        {
            // Exponential easing: it closes a share of the remaining gap each frame, at 2.2/s
            // moving inward and 3.2/s moving out. At dt = 1/60 inward, k ≈ 0.037.
            double k = Math.Min(1.0, dt * (armT > armA ? 2.2 : 3.2));
            armA += (armT - armA) * k;
            // If playback is wanted but the arm has come to rest off the vinyl, it is sent back to
            // the groove for pos.
            if (!paused && Math.Abs(armT - armA) < 0.002 && !OnRec(armA)) armT = TargetFromProg();
        }

        // The platter spins up and down with some inertia.
        double targetVel = TargetVel;
        // The second clause keeps the platter turning while the user holds the arm over the record
        // with playback wanted.
        double want = IsPlaying || (OnRec(armA) && !paused) ? targetVel : 0;
        // Spin-up is faster (1.4/s) than spin-down (0.9/s), which gives the turntable some
        // inertia.
        vel += (want - vel) * Math.Min(1.0, dt * (want > vel ? 1.4 : 0.9));
        spin += vel * dt;

        // Audio starts once the platter is nearly up to speed and stops when it slows down
        // or the arm is lifted off the record.
        if (IsPlaying && vel > targetVel * 0.85)
        {
            // Audio starts at 85 % of target speed, for example 0.85 × 3.49 ≈ 2.97 rad/s at 33⅓.
            // It first seeks to pos.
            if (!mpPlaying && ti < tracks.Count)
            {
                try { mp.Position = TimeSpan.FromSeconds(pos); mp.Play(); } catch { }
                mpPlaying = true;
            }
        }
        else if (mpPlaying)
        {
            // Audio pauses once the platter falls below half speed, or as soon as a held arm
            // leaves the vinyl.
            if (vel < targetVel * 0.5 || (!OnRec(armA) && drag == Drag.Arm)) PauseAudio();
        }

        // Position is taken from the player; the arm follows it and the playback rate follows the platter.
        if (mpPlaying)
        {
            // While audio runs, the player is the source of truth for the position.
            pos = mp.Position.TotalSeconds;
            // The arm is pinned to the position directly, with no easing, so it creeps inward with
            // the track.
            if (IsPlaying) { armT = TargetFromProg(); armA = armT; }
            // The base ratio (1.35 at 45, else 1.0) is scaled by platter speed, clamped to 0.5..1,
            // and rounded to 0.01. At 45 with the platter at half speed this gives 1.35 × 0.5 =
            // 0.675, which rounds to 0.68.
            var spd = Math.Round((speed45 ? 1.35 : 1.0) * Math.Max(0.5, Math.Min(1.0, vel / targetVel)), 2);
            // Rounding to 0.01 and ignoring changes of 0.04 or less limits how often SpeedRatio is
            // written; the full-speed ratio is always written once reached. lastSpeed = -1 forces
            // the first write.
            if (Math.Abs(spd - lastSpeed) > 0.04 || (spd != lastSpeed && spd == (speed45 ? 1.35 : 1.0))) { lastSpeed = spd; try { mp.SpeedRatio = spd; } catch { } }
        }
        double volWant2 = vol;
        // Volume is applied every frame; it is clamped to 0..1.
        mp.Volume = Math.Max(0, Math.Min(1, volWant2));

        // surface noise while the needle is on a spinning record
        double crackWant = OnRec(armA) && vel > 0.3 && Settings.Shared.B("playerCrackle") ? 0.22 * volWant2 : 0;
        // Crackle plays at 22 % of the volume while the needle is on a record turning faster than
        // 0.3 rad/s and the setting is on.
        if (crackWant > 0 && !crkOn) { crkOn = true; try { crk.Play(); } catch { } }
        else if (crackWant <= 0 && crkOn) { crkOn = false; try { crk.Pause(); } catch { } }
        crk.Volume = crackWant;

        // Each flake falls at its own speed and sways with a sine of time and height. Past y = 302
        // it restarts just above the top at a random x.
        for (int i = 0; i < 36; i++)
        {
            fy[i] += fv[i] * dt; fx[i] += Math.Sin(T + fy[i] * 0.02) * 0.12;
            if (fy[i] > 302) { fy[i] = -4; fx[i] = rnd.NextDouble() * 560; }
        }
        InvalidateVisual();

        // stop the loop once everything has come to rest
        bool settled = vel < 0.01 && Math.Abs(armT - armA) < 0.0005 && !mpPlaying && drag == Drag.None;
        // Settled means the platter has nearly stopped, the arm is at its target, no audio is
        // playing and nothing is dragged. After 1.2 s of that, the loop stops until the next Kick.
        idleFor = settled ? idleFor + dt : 0;
        if (idleFor > 1.2) StopAnim();
    }

    #endregion

    #region Primitives

    /// <summary>
    /// Takes a packed 0xRRGGBB value and an alpha in 0..1. Each byte cast keeps the low 8 bits of
    /// the shifted value.
    /// </summary>
    static Color C(uint hex, double a = 1) =>
        Color.FromArgb((byte)(a * 255), (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    static Brush B(uint hex, double a = 1)
    {
        // Quantise alpha and key on the full packed ARGB word so every distinct colour gets
        // exactly one shared, frozen SolidColorBrush.
        ulong key = ((ulong)hex << 8) | (byte)(a * 255);
        // For example, 0xFF0000 at alpha 0.5 gets the key 0xFF00007F, because 0.5 × 255 truncates
        // to 127. The cache only grows.
        if (!brushes.TryGetValue(key, out var b))
        {
            b = new SolidColorBrush(C(hex, a));
            b.Freeze();
            brushes[key] = b;
        }
        return b;
    }

    /// <summary>
    /// Uses absolute mapping, so the start and end points are in design pixels; the brush is frozen
    /// but, unlike B, never cached.
    /// </summary>
    static Brush Lin(double x0, double y0, double x1, double y1, params (double pos, Color col)[] stops)
    {
        var b = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(x0, y0),
            EndPoint = new Point(x1, y1),
        };
        foreach (var s in stops) b.GradientStops.Add(new GradientStop(s.col, s.pos));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Like Lin, but radial; a gradient origin away from the centre gives an off-centre highlight.
    /// </summary>
    static Brush Rad(double cx, double cy, double ox, double oy, double r, params (double pos, Color col)[] stops)
    {
        var b = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(cx, cy),
            GradientOrigin = new Point(ox, oy),
            RadiusX = r,
            RadiusY = r,
        };
        foreach (var s in stops) b.GradientStops.Add(new GradientStop(s.col, s.pos));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Clamps negative sizes to zero and the corner radius to half of each side. A 164 × 0 progress
    /// fill therefore draws nothing, and a 3 px-tall bar with radius 2 gets radius 1.5.
    /// </summary>
    static void RR(DrawingContext g, double x, double y, double w, double h, double r, Brush b) =>
        g.DrawRoundedRectangle(b, null, new Rect(x, y, Math.Max(0, w), Math.Max(0, h)),
            Math.Min(r, w / 2), Math.Min(r, h / 2));

    static void O(DrawingContext g, double x, double y, double r, Brush b) =>
        g.DrawEllipse(b, null, new Point(x, y), r, r);

    /// <summary>
    /// Right-pointing play triangle about (x, y), 1.1·s tall and 0.95·s wide.
    /// </summary>
    static void Tri(DrawingContext g, double x, double y, double s, Brush b)
    {
        var sg = new StreamGeometry();
        using (var c = sg.Open())
        {
            c.BeginFigure(new Point(x - s * 0.35, y - s * 0.55), true, true);
            c.LineTo(new Point(x - s * 0.35, y + s * 0.55), false, false);
            c.LineTo(new Point(x + s * 0.6, y), false, false);
        }
        sg.Freeze(); g.DrawGeometry(b, null, sg);
    }

    static void SkipIcon(DrawingContext g, double x, double y, double s, Brush b, int dir)
    {
        // A -1 x-scale mirrors the icon for "previous"; the translation puts the local origin at
        // (x, y). The bar and the triangle are drawn in that local space, then Pop restores the
        // context.
        g.PushTransform(new MatrixTransform(dir, 0, 0, 1, x, y));
        RR(g, s * 0.32, -s * 0.5, s * 0.16, s, 1, b);
        var sg = new StreamGeometry();
        using (var c = sg.Open())
        {
            c.BeginFigure(new Point(-s * 0.5, -s * 0.5), true, true);
            c.LineTo(new Point(-s * 0.5, s * 0.5), false, false);
            c.LineTo(new Point(s * 0.3, 0), false, false);
        }
        sg.Freeze(); g.DrawGeometry(b, null, sg);
        g.Pop();
    }

    /// <summary>
    /// Uses the element's pixels-per-dip so text metrics match the current monitor scaling.
    /// </summary>
    FormattedText FT(string s, double size, Typeface tf, Brush b) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <param name="align">0=left, 1=center, 2=right</param>
    double Text(DrawingContext g, string s, double x, double y, double size, Brush b, int align = 0, Typeface? tf = null)
    {
        // y is the baseline, so mixed sizes on one row line up; the method returns the drawn
        // width.
        var ft = FT(s, size, tf ?? Face, b);
        // align 2 ends the text at x, 1 centres it on x, and any other value starts it at x.
        double ax = align == 2 ? x - ft.WidthIncludingTrailingWhitespace : align == 1 ? x - ft.WidthIncludingTrailingWhitespace / 2 : x;
        g.DrawText(ft, new Point(ax, y - ft.Baseline));
        return ft.WidthIncludingTrailingWhitespace;
    }

    double TextW(string s, double size, Typeface tf) => FT(s, size, tf, Brushes.White).WidthIncludingTrailingWhitespace;

    /// <summary>
    /// Truncates to whole seconds and clamps negatives to 0; 125.7 s gives "2:05".
    /// </summary>
    static string Fmt(double s)
    {
        int t = (int)Math.Max(0, s);
        return $"{t / 60}:{t % 60:00}";
    }

    #endregion

    #region Normal style

    /// <summary>
    /// The fixed seed 5 makes the grain identical on every run. The 340×268 design area is rendered
    /// at 192 DPI into a 680×536 bitmap, twice the design resolution.
    /// </summary>
    static ImageSource MakeGrain()
    {
        var dv = new DrawingVisual();
        var rnd = new Random(5);
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(C(0x3A1F14u, 1)), null, new Rect(0, 0, 340, 268));
            for (int i = 0; i < 260; i++)
            {
                double yy = rnd.NextDouble() * 268;
                // Each streak is randomly dark or light brown, with alpha 0.06..0.18 and width
                // 0.5..2.
                var pen = new Pen(new SolidColorBrush(rnd.NextDouble() < 0.5
                    ? Color.FromArgb((byte)((0.06 + rnd.NextDouble() * 0.12) * 255), 0x14, 0x08, 0x04)
                    : Color.FromArgb((byte)((0.06 + rnd.NextDouble() * 0.12) * 255), 0x78, 0x46, 0x28)),
                    0.5 + rnd.NextDouble() * 1.5);
                var gg = new StreamGeometry();
                using (var c = gg.Open())
                {
                    c.BeginFigure(new Point(0, yy), false, false);
                    // Each streak is a gently waving line sampled every 20 px across the full
                    // width.
                    for (double xx = 0; xx <= 340; xx += 20) c.LineTo(new Point(xx, yy + Math.Sin(xx * 0.02 + i) * 2.5), true, false);
                }
                dc.DrawGeometry(null, pen, gg);
            }
        }
        var rb = new RenderTargetBitmap(680, 536, 192, 192, PixelFormats.Pbgra32);
        rb.Render(dv);
        rb.Freeze();
        return rb;
    }

    void Cover(DrawingContext g, double x, double y, double s, int seed)
    {
        var palettes = new uint[][]
        {
            new uint[] { 0x0F2238U, 0x25466AU },
            new uint[] { 0x1D1035U, 0x45306EU },
            new uint[] { 0x2A0F0FU, 0x6B2A1EU },
            new uint[] { 0x10302AU, 0x2F6B5CU },
            new uint[] { 0x1B2233U, 0x3B4A6AU },
        };
        // Picks one of five palettes from the seed; seed 2 gives (2 + 5) % 5 = 2, the third
        // palette.
        var pal = palettes[(seed + 5) % palettes.Length];
        var rct = new RectangleGeometry(new Rect(x, y, s, s), 6, 6);
        // Clips everything to the rounded square so the hill, trees and dots cannot spill over.
        g.PushClip(rct);
        g.DrawRectangle(Lin(x, y, x, y + s, (0.0, C(pal[0])), (1.0, C(pal[1]))), null, new Rect(x, y, s, s));
        // snowy hill
        var hill = new StreamGeometry();
        using (var c = hill.Open())
        {
            c.BeginFigure(new Point(x, y + s * 0.78), true, true);
            c.QuadraticBezierTo(new Point(x + s * 0.4, y + s * 0.62), new Point(x + s, y + s * 0.74), false, false);
            c.LineTo(new Point(x + s, y + s), false, false);
            c.LineTo(new Point(x, y + s), false, false);
        }
        g.DrawGeometry(B(0xE8F0FAU), null, hill);
        for (int i = 0; i < 3; i++)
        {
            // Three trees spaced 0.28·s apart; the middle one sits 0.06·s higher than the other
            // two.
            double bx = x + s * (0.22 + i * 0.28), by = y + s * (0.70 - (i % 2) * 0.06);
            var tree = new StreamGeometry();
            using (var c = tree.Open())
            {
                c.BeginFigure(new Point(bx, by - s * 0.30), true, true);
                c.LineTo(new Point(bx - s * 0.10, by), false, false);
                c.LineTo(new Point(bx + s * 0.10, by), false, false);
            }
            g.DrawGeometry(B(0x1D4A33U), null, tree);
        }
        O(g, x + s * 0.78, y + s * 0.22, s * 0.07, B(0xF4F1E6U));
        // Nine small dots placed by modular arithmetic on the index and seed, so each cover keeps
        // a stable pattern.
        for (int i = 0; i < 9; i++) O(g, x + ((i * 37 + seed * 11) % (int)s), y + ((i * 23) % (int)(s * 0.6)), 0.9, B(0xFFFFFFU));
        g.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = Collapsed ? 440 : 560;
        // The scale factor comes from width only, and the same k is used for both axes.
        double k = ActualWidth / w;
        dc.PushTransform(new ScaleTransform(k, k));

        if (Collapsed)
        {
            if (Pixel) DrawPixelCapsule(dc);
            else DrawCapsule(dc);
        }
        else if (Pixel)
            DrawPixel(dc);
        else
            DrawNormal(dc);

        // resize grip
        if (!Locked)
        {
            // Three diagonal strokes of length 3, 7 and 11 px anchored in the bottom-right corner.
            double h = Collapsed ? 64 : 300;
            double gx = w - (Collapsed ? 16 : 6);
            double gy = h - (Collapsed ? 12 : 6);
            var pen = new Pen(B(0xFFFFFFu, 0.32), 1.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            for (int i = 0; i < 3; i++)
            {
                double d = i * 4 + 3;
                dc.DrawLine(pen, new Point(gx - d, gy), new Point(gx, gy - d));
            }
        }
        dc.Pop();
    }

    void DrawNormal(DrawingContext g)
    {
        // Clips the whole card to an 18 px rounded rectangle; the matching Pop is the last call in
        // this method.
        g.PushClip(new RectangleGeometry(new Rect(0, 0, 560, 300), 18, 18));
        g.DrawRectangle(Lin(0, 0, 0, 300, (0d, C(0x24100Eu)), (1d, C(0x0E0605u))), null, new Rect(0, 0, 560, 300));
        g.DrawRectangle(Rad(150, 40, 150, 40, 320, (0d, C(0xFFB05Fu, 0.2)), (1d, C(0, 0))), null, new Rect(0, 0, 560, 300));

        // wooden plinth
        grain ??= MakeGrain();
        // The wood texture is clipped to the plinth's own rounded rectangle and then shaded with a
        // vertical gradient.
        g.PushClip(new RectangleGeometry(new Rect(16, 16, 340, 268), 16, 16));
        g.DrawImage(grain, new Rect(16, 16, 340, 268));
        g.DrawRectangle(Lin(16, 16, 16, 284, (0d, C(0xFFC896u, 0.1)), (0.5, C(0, 0)), (1d, C(0, 0.35))), null, new Rect(16, 16, 340, 268));
        g.Pop();
        RR(g, 16, 16, 340, 3, 2, B(0xFFDCB4u, 0.25));
        RR(g, 22, 22, 328, 256, 12, B(0, 0.18));

        // platter
        O(g, 173, 156, 128, B(0, 0.45));
        // A metallic rim gradient, overlaid by a dark disc 4 px smaller so only a ring shows.
        O(g, CX, CY, 127, Lin(43, 23, 297, 277, (0d, C(0xE6E6E6u)), (0.45, C(0x8C8C8Cu)), (0.55, C(0xBDBDBDu)), (1d, C(0xD9D9D9u))));
        O(g, CX, CY, 123, B(0x1A1A1Au));
        // strobe dots on the rim
        for (int s = 0; s < 90; s++)
        {
            // Ninety dots around the rim with alternating shades; adding spin makes them travel
            // with the platter.
            double t = s / 90.0 * Math.PI * 2 + spin;
            O(g, CX + Math.Cos(t) * 125, CY + Math.Sin(t) * 125, 0.9, B(s % 2 == 1 ? 0x555555u : 0xBBBBBBu));
        }
        O(g, CX, CY, 116, B(0x232323u));

        // record
        O(g, CX, CY, RV, Rad(CX, CY, 145, 115, RV, (0d, C(0xC0161Fu)), (0.55, C(0x820B12u)), (1d, C(0x4C0408u))));
        // Rotation by spin about the centre; until the matching Pop, drawing uses record-local
        // coordinates with the spindle at (0, 0).
        g.PushTransform(new MatrixTransform(Math.Cos(spin), Math.Sin(spin), -Math.Sin(spin), Math.Cos(spin), CX, CY));
        // Grooves every 1.7 px from R1 to RV. Radii within 1 px of 64, 79 and 95 are drawn as
        // darker, wider bands between tracks.
        for (double rr = R1; rr < RV; rr += 1.7)
        {
            bool runout = Math.Abs(rr - 64) < 1 || Math.Abs(rr - 79) < 1 || Math.Abs(rr - 95) < 1;
            var pen = new Pen(runout ? B(0, 0.45) : B(0xFF6E6Eu, 0.04 + 0.04 * Math.Sin(rr * 3)), runout ? 2 : 0.7);
            g.DrawEllipse(null, pen, new Point(0, 0), rr, rr);
        }
        // label
        O(g, 0, 0, 40, B(0xF0E9DCu));
        // A highlight over the label with its origin up and to the left.
        O(g, 0, 0, 40, Rad(0, 0, -8, -10, 40, (0d, C(0xFFFFFFu, 0.4)), (1d, C(0, 0.06))));
        Text(g, "ZALBEVEL", 0, -17, 10, B(0xC41C24u), 1, FaceB);
        Text(g, "SIDE A  ·  " + (speed45 ? "45" : "33⅓") + " RPM", 0, 24, 6.5, B(0xC41C24u), 1, FaceB);
        var star = new Pen(B(0xC41C24u), 1);
        for (int i = 0; i < 3; i++)
        {
            double a = i * Math.PI / 3;
            g.DrawLine(star, new Point(-Math.Cos(a) * 8, -Math.Sin(a) * 8 + 2), new Point(Math.Cos(a) * 8, Math.Sin(a) * 8 + 2));
        }
        g.Pop();

        // light reflections on the vinyl
        g.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
            new EllipseGeometry(new Point(CX, CY), RV, RV),
            new EllipseGeometry(new Point(CX, CY), 40, 40)));
        // Each tuple holds the start angle, end angle and peak alpha of one highlight sector. They
        // are drawn after the rotation is popped, so they stay fixed while the vinyl turns.
        foreach (var (s0, s1, alpha) in new[] { (-2.25, -1.7, 0.3), (0.9, 1.3, 0.18), (-0.3, -0.1, 0.07) })
        {
            var sector = new StreamGeometry();
            using (var c = sector.Open())
            {
                c.BeginFigure(new Point(CX, CY), true, true);
                c.LineTo(new Point(CX + Math.Cos(s0) * RV, CY + Math.Sin(s0) * RV), false, false);
                c.ArcTo(new Point(CX + Math.Cos(s1) * RV, CY + Math.Sin(s1) * RV), new Size(RV, RV), 0, false, SweepDirection.Clockwise, false, false);
            }
            g.DrawGeometry(Rad(CX, CY, CX, CY, RV, (0.35, C(0xFFFFFFu, 0)), (0.7, C(0xFFD6D6u, alpha)), (1d, C(0xFFFFFFu, 0))), null, sector);
        }
        g.Pop();
        // spindle
        O(g, CX, CY, 5.5, Rad(CX, CY, 168, 148, 6, (0d, C(0xFFFFFFu)), (1d, C(0x6D6D6Du))));

        // tonearm
        var tip = Stylus(armA);
        // The tonearm is drawn in layers: plinth shadow, pivot base, lift lever, counterweight,
        // shadow, tube and headshell.
        bool onRec = OnRec(armA);
        O(g, 320, 54, 24, B(0, 0.4));
        O(g, PX, PY, 22, B(0x1F1F1Fu));
        O(g, PX, PY, 17, Rad(PX, PY, 313, 44, 17, (0d, C(0xF8F8F8u)), (1d, C(0x7F7F7Fu))));
        O(g, PX, PY, 6, B(0x4A4A4Au));
        // lift lever
        RR(g, 342, 68, 8, 30, 3, B(0x2B2B2Bu));
        RR(g, 340, 66, 12, 6, 2, B(0x9A9A9Au));
        // The lever tilts one way with the needle down and the other with it lifted.
        double lever = onRec ? -0.2 : 0.6;
        g.PushTransform(new MatrixTransform(Math.Cos(lever), Math.Sin(lever), -Math.Sin(lever), Math.Cos(lever), 346, 66));
        RR(g, -2, -14, 4, 14, 2, B(0xCFCFCFu));
        g.Pop();
        // Unit vector from pivot to stylus; the counterweight sits 30 px behind the pivot along
        // it.
        double ux = -Math.Sin(armA), uy = Math.Cos(armA);
        // counterweight
        double cwx = PX - ux * 30, cwy = PY - uy * 30;
        O(g, cwx, cwy, 9, Rad(cwx, cwy, cwx - 3, cwy - 3, 9, (0d, C(0xE0E0E0u)), (1d, C(0x5F5F5Fu))));
        var shadow = new Pen(B(0, 0.35), 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The shadow is offset farther (7 px instead of 3) while the needle is lifted, suggesting
        // height.
        g.DrawLine(shadow, new Point(321, 55), new Point(tip.X + 3, tip.Y + (onRec ? 3 : 7)));
        var tube = new Pen(Lin(PX, PY, tip.X, tip.Y, (0d, C(0xF1F1F1u)), (0.5, C(0xBDBDBDu)), (1d, C(0xE6E6E6u))), 4.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The tube stops 20 px short of the tip, where the headshell covers it.
        g.DrawLine(tube, new Point(cwx, cwy), new Point(tip.X - ux * 20, tip.Y - uy * 20));
        g.DrawLine(new Pen(B(0xFFFFFFu, 0.75), 1.2), new Point(PX - uy * 1.5, PY + ux * 1.5), new Point(tip.X - ux * 22 - uy * 1.5, tip.Y - uy * 22 + ux * 1.5));
        // headshell
        double hs = armA + 0.42;
        // The headshell is rotated 0.42 rad relative to the arm, around the tip.
        g.PushTransform(new MatrixTransform(Math.Cos(hs), Math.Sin(hs), -Math.Sin(hs), Math.Cos(hs), tip.X, tip.Y));
        RR(g, -8, -22, 16, 26, 3, B(0xD6D6D6u));
        RR(g, -8, -22, 16, 4, 2, B(0xF4F4F4u));
        O(g, -3, -10, 1.5, B(0x7A7A7Au));
        O(g, 3, -10, 1.5, B(0x7A7A7Au));
        RR(g, 10, -18, 10, 3, 1.5, B(0xBDBDBDu));
        RR(g, -3, 2, 6, 4, 1, B(0xE25B1Du));
        g.Pop();

        // status light
        O(g, 40, 264, 4, IsPlaying ? B(0xFF5A3Cu) : B(0x4A2018u));
        // A soft glow appears around the status light only while playing.
        if (IsPlaying)
            O(g, 40, 264, 14, Rad(40, 264, 40, 264, 14, (0d, C(0xFF5A3Cu, 0.55)), (1d, C(0xFF5A3Cu, 0))));

        // 33 / 45 switch
        RR(g, 52, 256, 46, 16, 8, B(0x24120Bu));
        // The light slider sits over the selected half of the switch.
        RR(g, speed45 ? 77 : 54, 258, 19, 12, 6, B(0xD9C7ADu));
        Text(g, "33", 63, 267, 7, speed45 ? B(0xD9C7ADu) : B(0x24120Bu), 1, FaceB);
        Text(g, "45", 86, 267, 7, speed45 ? B(0x24120Bu) : B(0xD9C7ADu), 1, FaceB);

        // volume knob
        double va = -2.4 + vol * 4.8;
        // Approximates a circular arc of radius 14.5 with straight segments, about 12 per radian
        // and at least 2. va uses the same -2.4..2.4 mapping as VolAt, so the indicator lines up
        // with drags.
        void Arc(double a0, double a1, Pen pen)
        {
            int n = Math.Max(2, (int)((a1 - a0) * 12));
            for (int i = 0; i < n; i++)
            {
                double b0 = a0 + (a1 - a0) * i / n;
                double b1 = a0 + (a1 - a0) * (i + 1) / n;
                g.DrawLine(pen, new Point(VolX + Math.Sin(b0) * 14.5, VolY - Math.Cos(b0) * 14.5), new Point(VolX + Math.Sin(b1) * 14.5, VolY - Math.Cos(b1) * 14.5));
            }
        }
        Arc(-2.4, 2.4, new Pen(B(0, 0.5), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        // At practically zero volume the coloured arc is skipped.
        if (vol > 0.005)
            Arc(-2.4, va, new Pen(B(0xC41C24u), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        O(g, VolX, VolY, 11.5, B(0x1D1D1Du));
        O(g, VolX, VolY, 9.5, Rad(VolX, VolY, 335, VolY - 3, 9.5, (0d, C(0xF2F2F2u)), (1d, C(0x8A8A8Au))));
        g.DrawLine(new Pen(B(0xC41C24u), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            new Point(VolX + Math.Sin(va) * 2.5, VolY - Math.Cos(va) * 2.5), new Point(VolX + Math.Sin(va) * 8, VolY - Math.Cos(va) * 8));
        Text(g, "VOL", 316, VolY + 3, 6.5, B(0xFFE6C8u, 0.5), 1);

        DrawCard(g);

        // snow
        for (int i = 0; i < 36; i++) O(g, fx[i], fy[i], fs[i], B(0xFFFFFFu, 0.7));
        g.Pop();
    }

    void DrawCard(DrawingContext g)
    {
        // With no tracks, only a hint to add music is shown, and the method returns before
        // touching tracks[ti].
        RR(g, 366, 24, 180, 262, 18, Lin(366, 24, 366, 290, (0d, C(0x6B1418u)), (1d, C(0x3A090Cu))));
        RR(g, 380, 24, 152, 1.5, 1, B(0xFFFFFFu, 0.12));
        if (ti >= tracks.Count)
        {
            Text(g, Lang.T("Добавьте свою музыку", "Add your own music"), 456, 134, 12, B(0xFFFFFFu, 0.75), 1);
            Text(g, Lang.T("правый щелчок → «Добавить музыку»", "right-click → “Add music”"), 456, 152, 9.5, B(0xFFFFFFu, 0.5), 1);
            return;
        }
        var now = tracks[ti];
        // Built-in tracks use their own cover index; user files use the playlist index.
        Cover(g, 380, 38, 52, now.Builtin >= 0 ? now.Builtin : ti);
        Text(g, IsPlaying ? Lang.T("Сейчас играет", "Now playing") : Lang.T("Пауза", "Paused"), 442, 50, 9, B(0xFFFFFFu, 0.5));
        // collapse button
        g.DrawLine(new Pen(B(0xFFFFFFu, 0.55), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(523, 42), new Point(533, 42));

        // The title is clipped to 96 px. Wider titles scroll left at 18 px/s, with a second copy
        // following 30 px behind, so the loop period is tw + 30.
        g.PushClip(new RectangleGeometry(new Rect(442, 56, 96, 18)));
        double tw = TextW(now.Title, 13, FaceB);
        if (tw > 94)
        {
            double off = T * 18 % (tw + 30);
            Text(g, now.Title, 442 - off, 70, 13, B(0xFFFFFFu), 0, FaceB);
            Text(g, now.Title, 442 - off + tw + 30, 70, 13, B(0xFFFFFFu), 0, FaceB);
        }
        else
            Text(g, now.Title, 442, 70, 13, B(0xFFFFFFu), 0, FaceB);
        g.Pop();
        Text(g, now.Artist, 442, 86, 10, B(0xFFFFFFu, 0.6));

        // level bars
        double frac = pos / Dur;
        // Thirty bars; those left of the elapsed fraction are bright. Heights follow a moving sine
        // product while playing and a fixed pattern otherwise, up to 36 px above y = 150.
        for (int i = 0; i < 30; i++)
        {
            double hh = IsPlaying
                ? 0.2 + 0.8 * Math.Abs(Math.Sin(T * 5 + i * 0.8) * Math.Cos(T * 2.1 + i * 0.33))
                : 0.12 + 0.1 * Math.Abs(Math.Sin(i * 1.7));
            RR(g, 380 + i * 5.2, 150 - hh * 36, 3.4, hh * 36, 1.5, B(0xFFFFFFu, i / 30.0 < frac ? 0.9 : 0.28));
        }

        // progress
        RR(g, 372, 172, 164, 3, 2, B(0xFFFFFFu, 0.22));
        // The fill width is 164 × frac, and RR clamps a zero width to nothing.
        RR(g, 372, 172, 164 * frac, 3, 2, B(0xFFFFFFu));
        O(g, 372 + 164 * frac, 173.5, 5, B(0xFFFFFFu));
        Text(g, Fmt(pos), 372, 190, 9, B(0xFFFFFFu, 0.55));
        Text(g, "-" + Fmt(Dur - pos), 536, 190, 9, B(0xFFFFFFu, 0.55), 2);

        // transport
        SkipIcon(g, 408, 208, 14, B(0xFFFFFFu), -1);
        O(g, 455, 208, 18, B(0xFFFFFFu));
        // Shows pause bars while playback is wanted and a play triangle while paused.
        if (!paused)
        {
            RR(g, 448, 200, 4.5, 16, 1, B(0x5A1216u));
            RR(g, 457.5, 200, 4.5, 16, 1, B(0x5A1216u));
        }
        else
            Tri(g, 456, 208, 17, B(0x5A1216u));
        SkipIcon(g, 502, 208, 14, B(0xFFFFFFu), 1);

        // playlist
        for (int i = 0; i < 4; i++)
        {
            // Shows up to four rows starting at listOff and stops early at the end of the list.
            int idx = listOff + i;
            if (idx >= tracks.Count) break;
            double yy = 236 + i * 14;
            if (idx == ti) RR(g, 370, yy - 1, 170, 14, 5, B(0xFFFFFFu, 0.12));
            var br = idx == ti ? B(0xFFFFFFu) : B(0xFFFFFFu, 0.55);
            // The title is clipped to 128 px so it cannot run into the right-aligned duration.
            g.PushClip(new RectangleGeometry(new Rect(376, yy - 2, 128, 16)));
            Text(g, $"{idx + 1}. {tracks[idx].Title}", 378, yy + 9.5, 9.5, br, 0, idx == ti ? FaceB : Face);
            g.Pop();
            // A dash placeholder is shown until Probe or MediaOpened has filled in a duration.
            Text(g, tracks[idx].Duration > 0 ? Fmt(tracks[idx].Duration) : "–:––", 532, yy + 9.5, 9.5, br, 2);
        }
        if (tracks.Count > 4)
        {
            // The thumb height is 54 px × 4 / Count and it travels over the 54 px list height.
            // With 8 tracks the thumb is 27 px, and at listOff 4 its top is at 236 + 27 = 263.
            double th = 216.0 / tracks.Count;
            double ty = 236 + (54 - th) * listOff / Math.Max(1, tracks.Count - 4);
            RR(g, 541, ty, 2, th, 1, B(0xFFFFFFu, 0.3));
        }
    }

    void DrawCapsule(DrawingContext g)
    {
        RR(g, 0, 0, 440, 64, 32, Lin(0, 0, 0, 64, (0d, C(0x6B1418u)), (1d, C(0x3A090Cu))));
        RR(g, 24, 0.5, 392, 1.5, 1, B(0xFFFFFFu, 0.15));

        // small spinning record
        g.PushTransform(new MatrixTransform(Math.Cos(spin), Math.Sin(spin), -Math.Sin(spin), Math.Cos(spin), 36, 32));
        // A small record rotated by spin about (36, 32), with grooves every 2 px.
        O(g, 0, 0, 24, B(0x7C0A10u));
        for (double r = 10; r < 24; r += 2)
            g.DrawEllipse(null, new Pen(B(0xFF8C8Cu, 0.14), 0.6), new Point(0, 0), r, r);
        O(g, 0, 0, 8, B(0xF0E9DCu));
        O(g, 4, 0, 1.4, B(0xC41C24u));
        O(g, 0, 0, 1.4, B(0x888888u));
        g.Pop();

        if (ti >= tracks.Count) return;
        var now = tracks[ti];
        // The trailing separator lets two copies placed lw apart join seamlessly; the offset is T
        // × 24 mod lw while playing and 0 while paused.
        string line = now.Title + "   ·   " + now.Artist + "   ·   ";
        g.PushClip(new RectangleGeometry(new Rect(70, 10, 270, 32)));
        double lw = TextW(line, 14, FaceB);
        double off = IsPlaying ? T * 24 % lw : 0;
        Text(g, line, 72 - off, 36, 14, B(0xFFFFFFu), 0, FaceB);
        Text(g, line, 72 - off + lw, 36, 14, B(0xFFFFFFu), 0, FaceB);
        g.Pop();

        RR(g, 72, 46, 266, 2.5, 1, B(0xFFFFFFu, 0.22));
        // The fill width is proportional to pos / Dur across the 266 px track.
        RR(g, 72, 46, 266 * pos / Dur, 2.5, 1, B(0xFFFFFFu));

        SkipIcon(g, 368, 32, 12, B(0xFFFFFFu), -1);
        O(g, 396, 32, 15, B(0xFFFFFFu));
        if (!paused)
        {
            RR(g, 390, 25, 4, 14, 1, B(0x5A1216u));
            RR(g, 398, 25, 4, 14, 1, B(0x5A1216u));
        }
        else
            Tri(g, 397, 32, 14, B(0x5A1216u));
        SkipIcon(g, 424, 32, 12, B(0xFFFFFFu), 1);
    }

    #endregion

    #region Pixel style

    static int Hash(int x, int y, int s = 0)
    {
        // An integer mix of x, y and the seed; the final unsigned shift by 1 clears the sign bit,
        // so the result is non-negative.
        int h = x * 374761393 + y * 668265263 + s * 982451653;
        h = (h ^ (h >> 13)) * 1274126177;
        return (h ^ (h >> 16)) >>> 1;
    }

    static void Planks(Pix b, int x0, int y0, int w, int h)
    {
        // Solid base, then a darker line every 5 rows starting at row 2, then a lighter top edge.
        b.P(x0, y0, 0xFF3A1F14U, w, h);
        for (int y = 2; y < h; y += 5) b.P(x0, y0 + y, 0xFF2A160EU, w, 1);
        b.P(x0, y0, 0xFF4F2C1DU, w, 1);
    }

    static void Wool(Pix b, int x0, int y0, int w, int h)
    {
        // Solid fill with a lighter top row and a darker bottom row.
        b.P(x0, y0, 0xFF5A1216U, w, h);
        b.P(x0, y0, 0xFF7A1C20U, w, 1);
        b.P(x0, y0 + h - 1, 0xFF3E0B0DU, w, 1);
    }

    static void LineP(Pix b, int x0, int y0, int x1, int y1, uint c)
    {
        // Integer Bresenham line drawing both endpoints. The step count is capped at 400 points.
        // From (0,0) to (3,1) it plots (0,0), (1,0), (2,1), (3,1).
        int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;
        for (int i = 0; i < 400; i++)
        {
            b.P(x0, y0, c);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>Previous / play-pause / next icons centred on (cx, cy).</summary>
    void Icons(Pix b, int cx, int cy, uint bg, int gap = 14)
    {
        // "Previous" icon: a 7 px bar at cx - gap, then columns 1, 3, 5 and 7 px tall widening
        // away from it, forming a triangle that points at the bar.
        b.P(cx - gap, cy - 3, 0xFFFFFFFFU, 1, 7);
        for (int i = 0; i < 4; i++) b.P(cx - gap + 1 + i, cy - i, 0xFFFFFFFFU, 1, 2 * i + 1);
        // A filled disc of radius √38 ≈ 6.2 px for the play button.
        for (int dy = -6; dy <= 6; dy++)
            for (int dx = -6; dx <= 6; dx++)
                if (dx * dx + dy * dy <= 38) b.P(cx + dx, cy + dy, 0xFFFFFFFFU);
        if (!paused)
        {
            // Pause bars are cut out of the disc in the background colour.
            b.P(cx - 3, cy - 3, bg, 2, 7);
            b.P(cx + 1, cy - 3, bg, 2, 7);
        }
        else
        {
            // The play triangle is columns 9, 7, 5, 3 and 1 px tall, stepping right from cx - 2.
            for (int i = 0; i < 5; i++) b.P(cx - 2 + i, cy - 4 + i, bg, 1, 9 - 2 * i);
        }
        // The mirror of the "previous" icon, at cx + gap.
        b.P(cx + gap, cy - 3, 0xFFFFFFFFU, 1, 7);
        for (int i = 0; i < 4; i++) b.P(cx + gap - 1 - i, cy - i, 0xFFFFFFFFU, 1, 2 * i + 1);
    }

    static WriteableBitmap Blit(ref WriteableBitmap? wb, Pix b)
    {
        // The bitmap is reused while its width matches and reallocated otherwise. Pix values are
        // 0xAARRGGBB, which in little-endian memory is the B, G, R, A byte order of Bgra32.
        if (wb == null || wb.PixelWidth != b.W)
            wb = new WriteableBitmap(b.W, b.H, 96, 96, PixelFormats.Bgra32, null);
        // The stride is W × 4 bytes per row.
        wb.WritePixels(new Int32Rect(0, 0, b.W, b.H), b.D, b.W * 4, 0);
        return wb;
    }

    void DrawPixel(DrawingContext g)
    {
        // A 140×75 buffer is a quarter of the 560×300 design canvas; it is stretched back 4× at
        // the end. Text is drawn in vector afterwards because the grid is too coarse for it.
        var b = new Pix(140, 75);
        b.P(0, 0, 0xFF170807U, 140, 75); // background
        Planks(b, 3, 3, 86, 70);
        // record
        const int hubX = 42, hubY = 37, R = 29;
        // Each pixel in the square around the hub is shaded by its distance d from the centre: rim
        // beyond R + 0.5, grooves beyond 10, label beyond 1.5, hub inside that.
        for (int dy = -R - 2; dy <= R + 2; dy++)
            for (int dx = -R - 2; dx <= R + 2; dx++)
            {
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d > R + 1.5) continue;
                uint c;
                if (d > R + 0.5)
                { // rim with strobe marks
                    // (angle + spin) × 8 splits the rim into bands about 1/8 rad wide; their
                    // parity alternates the shade, so the marks move as spin grows.
                    bool on = ((int)Math.Floor((Math.Atan2(dy, dx) + spin) * 8) & 1) == 1;
                    c = on ? 0xFFBBBBBBU : 0xFFE0E0E0U;
                }
                else if (d > 10)
                { // grooves with two light reflections
                    double ang = Math.Atan2(dy, dx);
                    // Every fourth radius is a dark groove, and the outer 4 px form a darker band.
                    c = (int)d % 4 == 0 ? 0xFF330205U : (d > R - 4 ? 0xFF4E0509U : 0xFF7C0A10U);
                    // Two fixed angular windows brighten the grooves as reflections; they ignore
                    // spin, so they stay still while the record turns.
                    if (ang > -2.3 && ang < -1.75 || ang > 0.9 && ang < 1.25)
                        c = d > R - 4 ? 0xFF7C0A10U : 0xFFA8121AU;
                    if (ang > -2.1 && ang < -1.95 && d > 14 && d < R - 6)
                        c = 0xFFD0303AU;
                }
                else if (d > 1.5)
                { // label with a rotating mark
                    c = 0xFFEFE7DAU;
                    // Subtracts spin so the label mark rotates. The double modulo keeps the sector
                    // in 0..5 even when floor gives a negative value.
                    int seg = ((int)Math.Floor((Math.Atan2(dy, dx) - spin + Math.PI) / (2 * Math.PI) * 6) % 6 + 6) % 6;
                    if (d > 4 && d < 7 && seg == 0) c = 0xFFC41C24U;
                }
                else c = 0xFF888888U; // hub
                b.P(hubX + dx, hubY + dy, c);
            }
        // tonearm
        var tip = Stylus(armA);
        // Arm pivot near (PX / 4, PY / 4); the vector stylus position is divided by 4 and rounded
        // to the grid.
        int px0 = 79, py0 = 12, sx1 = (int)Math.Round(tip.X / 4), sy1 = (int)Math.Round(tip.Y / 4);
        b.P(px0 - 3, py0 - 3, 0xFF6A6A6AU, 7, 7); b.P(px0 - 2, py0 - 2, 0xFFCFCFCFU, 5, 5); b.P(px0, py0, 0xFF444444U);
        LineP(b, px0, py0, sx1, sy1, 0xFFE8E8E8U);
        b.P(sx1 - 2, sy1, 0xFFD8D8D8U, 4, 4); b.P(sx1 - 2, sy1, 0xFFFFFFFFU, 4, 1);
        b.P(sx1 - 1, sy1 + 3, 0xFFE25B1DU, 2, 1);
        // status light, blinking while playing
        b.P(6, 68, IsPlaying && (int)(T * 2) % 2 == 0 ? 0xFFFF5A3CU : 0xFF4A2018U, 2, 2);
        // 33 / 45 switch
        b.P(12, 67, speed45 ? 0xFF3A2414U : 0xFFD9C7ADU, 4, 3);
        // The light square covers the selected half of the switch; the other half is dark.
        b.P(17, 67, speed45 ? 0xFFD9C7ADU : 0xFF3A2414U, 4, 3);
        // volume knob
        b.P(82, 66, 0xFF2A2A2AU, 5, 5); b.P(83, 67, 0xFFCFCFCFU, 3, 3); b.P(83, 67, 0xFFEEEEEEU, 2, 1);
        double a = -2.4 + vol * 4.8;
        // The knob pointer is a single pixel about 1.4 px from the centre, at the same angle
        // mapping as VolAt.
        b.P(84 + (int)Math.Round(Math.Sin(a) * 1.4), 68 - (int)Math.Round(Math.Cos(a) * 1.4), 0xFFC41C24U);
        // Five LEDs; volume 0.7 gives Math.Round(3.5) = 4 lit.
        int lit = (int)Math.Round(vol * 5);
        for (int i = 0; i < 5; i++) b.P(82 + i, 72, i < lit ? 0xFFC41C24U : 0xFF3A2414U);

        // track card
        Wool(b, 93, 4, 44, 68);
        b.P(96, 7, 0xFF123050U, 13, 13);
        b.P(96, 16, 0xFFE8F0FAU, 13, 4);
        b.P(98, 13, 0xFF1D4A33U, 2, 3); b.P(103, 12, 0xFF1D4A33U, 2, 4); b.P(106, 9, 0xFFF4F1E6U, 1, 1);
        double frac = pos / Dur;
        for (int i = 0; i < 12; i++)
        {
            // Twelve bars, 1..7 px tall while playing and 1 px otherwise, growing upward from y =
            // 36.
            int hh = IsPlaying ? Math.Max(1, (int)Math.Round(1 + 6 * Math.Abs(Math.Sin(T * 5 + i * 0.8)))) : 1;
            b.P(97 + i * 3, 36 - hh, i / 12.0 < frac ? 0xFFFFFFFFU : 0xFFC7A4A4U, 2, hh);
        }
        b.P(97, 39, 0xFFC7A4A4U, 36, 1); b.P(97, 39, 0xFFFFFFFFU, Math.Max(1, (int)Math.Round(36 * frac)), 1);
        // A 3×3 marker centred on the end of the progress fill.
        b.P(96 + (int)Math.Round(36 * frac), 38, 0xFFFFFFFFU, 3, 3);
        Icons(b, 115, 50, 0xFF5A1216U, 14);
        b.P(131, 6, 0xFFC7A4A4U, 3, 1);

        // snow
        for (int i = 0; i < 36; i++)
        {
            // Flakes map to buffer pixels; the biggest (radius above 1.5) become a plus shape, the
            // rest single pixels in two shades.
            int x = (int)(fx[i] / 4), y = (int)(fy[i] / 4);
            if (fs[i] > 1.5) { b.P(x, y - 1, 0xFFFFFFFFU); b.P(x - 1, y, 0xFFFFFFFFU); b.P(x + 1, y, 0xFFFFFFFFU); b.P(x, y + 1, 0xFFFFFFFFU); }
            else b.P(x, y, fs[i] > 1 ? 0xFFFFFFFFU : 0xFFDBE4F2U);
        }
        // The finished buffer is stretched over the whole canvas; nearest-neighbour scaling from
        // StyleChanged keeps it blocky.
        g.DrawImage(Blit(ref pixBmp, b), new Rect(0, 0, 560, 300));
        // text on top of the pixel grid
        if (ti < tracks.Count)
        {
            var now = tracks[ti];
            g.PushClip(new RectangleGeometry(new Rect(440, 28, 104, 52)));
            // The title scrolls only when wider than 100 px and playing; otherwise it stays at
            // offset 0 and the second copy is skipped.
            double tw = TextW(now.Title, 11, Mono), off = tw > 100 && IsPlaying ? T * 16 % (tw + 24) : 0;
            Text(g, now.Title, 442 - off, 44, 11, B(0xFFFFFFU), 0, Mono);
            if (tw > 100 && IsPlaying) Text(g, now.Title, 442 - off + tw + 24, 44, 11, B(0xFFFFFFU), 0, Mono);
            Text(g, now.Artist, 442, 60, 9, B(0xC7A4A4U), 0, Mono);
            Text(g, Fmt(pos), 442, 76, 9, B(0xC7A4A4U), 0, Mono);
            g.Pop();
            for (int i = 0; i < 4; i++)
            {
                int idx = listOff + i;
                if (idx >= tracks.Count) break;
                // Rows step 13 px from a baseline at 242, and each row is clipped to its own
                // strip.
                double yy2 = 242 + i * 13;
                g.PushClip(new RectangleGeometry(new Rect(376, yy2 - 10, 160, 13)));
                Text(g, $"{idx + 1} {tracks[idx].Title}", 380, yy2, 9, idx == ti ? B(0xFFFFFFU) : B(0xC7A4A4U), 0, Mono);
                g.Pop();
            }
        }
    }

    void DrawPixelCapsule(DrawingContext g)
    {
        // A 110×16 buffer is a quarter of the 440×64 capsule.
        var b = new Pix(110, 16);
        Wool(b, 0, 0, 110, 16);
        for (int dy = -6; dy <= 6; dy++)
            for (int dx = -6; dx <= 6; dx++)
            {
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d > 6.3) continue;
                uint c = d > 2 ? ((int)d % 2 == 0 ? 0xFF4E0509U : 0xFF7C0A10U) : 0xFFEFE7DAU;
                double ang = Math.Atan2(dy, dx) - spin;
                // One of four quarters of the groove ring is highlighted; subtracting spin makes
                // it rotate, and the double modulo keeps the index non-negative.
                if (d > 2 && d < 5 && ((int)Math.Floor((ang + Math.PI) / (2 * Math.PI) * 4) % 4 + 4) % 4 == 0)
                    c = 0xFFA8121AU;
                b.P(9 + dx, 8 + dy, c);
            }
        b.P(19, 12, 0xFFC7A4A4U, 66, 1);
        // The progress fill is at least 1 px, so the start of the bar always shows.
        b.P(19, 12, 0xFFFFFFFFU, Math.Max(1, (int)(66 * pos / Dur)), 1);
        Icons(b, 96, 8, 0xFF5A1216U, 12);
        g.DrawImage(Blit(ref pixCap, b), new Rect(0, 0, 440, 64));
        if (ti < tracks.Count)
        {
            g.PushClip(new RectangleGeometry(new Rect(76, 6, 250, 34)));
            string line = tracks[ti].Title + "   ·   ";
            double lw = TextW(line, 12, Mono);
            double off = IsPlaying ? T * 22 % lw : 0;
            Text(g, line, 78 - off, 30, 12, B(0xFFFFFFU), 0, Mono);
            Text(g, line, 78 - off + lw, 30, 12, B(0xFFFFFFU), 0, Mono);
            g.Pop();
        }
    }

    /// <summary>Small ARGB pixel buffer for the pixel style.</summary>
    private sealed class Pix
    {
        /// <summary>
        /// Buffer width in pixels; Blit compares it to decide whether to reallocate.
        /// </summary>
        public readonly int W;
        public readonly int H;
        /// <summary>
        /// Row-major pixels: (x, y) is at index y × W + x.
        /// </summary>
        public readonly uint[] D;

        public Pix(int w, int h)
        {
            W = w;
            H = h;
            D = new uint[w * h];
        }

        /// <summary>
        /// Fills a rectangle after clipping it to the buffer. Parts outside, or zero and negative
        /// sizes, draw nothing, so callers may pass coordinates past the edges, such as a snowflake
        /// at y = -1.
        /// </summary>
        public void P(int x, int y, uint c, int ww = 1, int hh = 1)
        {
            int x0 = Math.Max(0, x), x1 = Math.Min(W, x + ww);
            int y0 = Math.Max(0, y), y1 = Math.Min(H, y + hh);
            for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++)
                    D[yy * W + xx] = c;
        }
    }

    #endregion

    /// <summary>
    /// What the current left-button drag controls; it is None when no drag is active.
    /// </summary>
    private enum Drag
    {
        None,
        Arm,
        Vol,
        Resize,
    }
}
