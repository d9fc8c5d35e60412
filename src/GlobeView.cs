/*
 * Draws a snow globe with four scenes on a 360×360 canvas and animates moves between them. Go is
 * the entry point: at rest it calls Start, and during a spin it either turns the arc around or
 * stores the new pick in pending. OnFrame is attached to the per-frame render event only while the
 * view is visible. It advances vp, lets ShowFrame pick the clip frame, and calls Ended when the
 * clip finishes. Refresh runs whenever an arc starts, turns or lands, fading in the still and
 * drift image for Shown and raising ShownChanged. OnFrame also eases the float, the shadow, and
 * the snow and fire levels passed to fx from settings.
 */
namespace Zalbevel;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

/// <summary>The spinning glass globe with its winter scenes, snow and drifts.  A spin plays the
/// recorded clip between two scenes and crossfades the stills; the only runtime motion besides
/// that is the ~7 s float and the snow layers.</summary>
sealed class GlobeView : Canvas
{
    /// <summary>The recorded spin clips, one per pair of scenes; the opposite direction plays a
    /// clip backwards.</summary>
    static readonly string[] Keys = { "t01", "t02", "t12", "t13", "t23", "t30" };
    /// <summary>
    /// Still images are loaded into stills, one per name, and StillFor maps each scene to one of
    /// them.
    /// </summary>
    static readonly string[] StillNames = { "s0", "s0off", "s2", "s3", "m3" };
    /// <summary>
    /// Frame sets keyed by clip name, filled in the constructor from Keys; Key and ShowFrame look
    /// clips up here.
    /// </summary>
    readonly Dictionary<string, GlobeFrames> frames = new();
    readonly Dictionary<string, Image> stills = new();
    /// <summary>
    /// Shows the current clip frame over the stills; Start makes it visible only for a clip that
    /// has frames, and Ended fades it out.
    /// </summary>
    readonly Image video = new() { Width = 274, Height = 274, Opacity = 0, IsHitTestVisible = false };
    readonly GlobeFx fx = new();
    readonly Ellipse shadow;
    readonly Image[] drifts = new Image[4];
    readonly Grid driftBox = new() { Width = 280, Height = 64 };
    readonly ScaleTransform driftScale = new(1, 1);   // the page "drifts grow": y 1 ↔ 0.2
    readonly TranslateTransform floatT = new();
    readonly ScaleTransform shadowScale = new(1, 1);
    readonly Settings st = Settings.Shared;
    int pending = -1;   // a pick made mid-spin; -1 none
    int shownLast = -1;// last frame shown; a change makes the drifts step up/down
    string stillCur = "";
    public int Tab;     // the scene last finished on
    public int Sel;     // the newest intended pick, maybe not arrived
    int from, to;       // the playing arc's endpoints
    bool playing, rev;  // is a spin arc running, and is it the reverse of the recorded one
    string? vkey;       // the arc's clip
    bool vfw;           // arc runs forward through it
    double vp;          // 0 → 1 through the clip
    double vspeed = 1;  // clip-seconds per real second
    DateTime last = DateTime.Now;
    readonly DateTime t0 = DateTime.Now;
    /// <summary>
    /// Opacity targets for the three snow layers, recomputed every frame; fx.LayerOp eases toward
    /// them.
    /// </summary>
    double[] layerTarget = new double[3];
    public event Action? SelChanged;
    /// Fires when the shown scene changes after the first one.
    public event Action? ShownChanged;

    /// <summary>
    /// During a spin Shown is already the destination, or from on the way back, so the stills and
    /// drifts crossfade while the clip plays rather than after it.
    /// </summary>
    public int Shown => !playing ? Tab : (rev ? from : to);

    public GlobeView()
    {
        Width = 360; Height = 360;
        shadow = new()
        {
            Width = 250, Height = 54,
            Fill = new RadialGradientBrush(new()
            {
                new GradientStop(Color.FromArgb(0x80, 0, 0, 0x14), 0),
                new GradientStop(Color.FromArgb(0x2e, 0, 0, 0x14), 0.55),
                new GradientStop(Color.FromArgb(0, 0, 0, 0x14), 1),
            }),
            RenderTransform = shadowScale,
            RenderTransformOrigin = new(.5, .5),
        };
        SetLeft(shadow, 55); SetTop(shadow, 296);
        Children.Add(shadow);

        // Everything that floats sits in rings, whose translate OnFrame moves; the shadow stays
        // outside it, so only its scale and opacity change.
        Canvas rings = new() { Width = 360, Height = 360, RenderTransform = floatT };
        Children.Add(rings);
        Canvas inner = new()
        {
            Width = 274, Height = 274,
            Background = new SolidColorBrush(Color.FromRgb(0x0a, 0x10, 0x20)),
            Clip = new EllipseGeometry(new(137, 137), 137, 137),
        };
        // At an offset of 43 the 274 circle is centred at 180, the same centre the glass, rim and
        // edge ellipses below get from their own offsets.
        SetLeft(inner, 43); SetTop(inner, 43);
        rings.Children.Add(inner);
        foreach (var key in StillNames)
        {
            var img = new Image
            {
                Width = 274, Height = 274,
                Source = Res.Image($"globe_{key}.jpg")!,
                Opacity = 0, IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            stills[key] = img;
            inner.Children.Add(img);
        }
        RenderOptions.SetBitmapScalingMode(video, BitmapScalingMode.HighQuality);
        inner.Children.Add(video);
        SetLeft(fx, -3); SetTop(fx, -3);
        inner.Children.Add(fx);
        for (int i = 0; i < 4; i++)
        {
            drifts[i] = new Image
            {
                Width = 280, Height = 64, Stretch = Stretch.Fill,
                Source = Res.Image($"globe_drift{i}.png")!, Opacity = 0,
            };
            RenderOptions.SetBitmapScalingMode(drifts[i], BitmapScalingMode.HighQuality);
            driftBox.Children.Add(drifts[i]);
        }
        driftBox.RenderTransform = driftScale;
        // With the origin on the bottom edge, the ScaleY of 0.2 used when the drifts setting is
        // off squashes the stack toward the ground instead of toward its middle.
        driftBox.RenderTransformOrigin = new(.5, 1);
        SetLeft(driftBox, -3); SetTop(driftBox, 210);
        inner.Children.Add(driftBox);

        var shade = new LinearGradientBrush { StartPoint = new(.5, 0), EndPoint = new(.5, 1) };
        shade.GradientStops.Add(new(Color.FromArgb(0x12, 0xff, 0xff, 0xff), 0));
        shade.GradientStops.Add(new(Color.FromArgb(0, 0xff, 0xff, 0xff), .35));
        shade.GradientStops.Add(new(Color.FromArgb(0, 0x04, 0x08, 0x14), .6));
        shade.GradientStops.Add(new(Color.FromArgb(0x6b, 0x04, 0x08, 0x14), 1));
        var glass = new Ellipse { Width = 291, Height = 291, Fill = shade, IsHitTestVisible = false };
        SetLeft(glass, 34.5); SetTop(glass, 34.5);
        rings.Children.Add(glass);
        var rim = new Ellipse
        {
            Width = 285, Height = 285,
            Stroke = new SolidColorBrush(Color.FromArgb(0x12, 0xc8, 0xdc, 0xf5)),
            StrokeThickness = 9, IsHitTestVisible = false,
        };
        SetLeft(rim, 37.5); SetTop(rim, 37.5);
        rings.Children.Add(rim);
        var edge = new Ellipse
        {
            Width = 294, Height = 294,
            Stroke = new SolidColorBrush(Color.FromArgb(0x8c, 0xe1, 0xee, 0xff)),
            StrokeThickness = 1.5, IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Color = Color.FromRgb(0xaa, 0xc8, 0xf0), Opacity = .25 },
            CacheMode = new BitmapCache(),
        };
        SetLeft(edge, 33); SetTop(edge, 33);
        rings.Children.Add(edge);
        rings.Children.Add(Highlight(78, 52, 110, 54, -24, 87));
        rings.Children.Add(Highlight(284, 118, 14, 78, 12, 66));

        foreach (var k in Keys)
            frames[k] = new($"globe_{k}.bin");
        // Sets the initial pose of scene 0 without animation; shownLast is still -1, so
        // ShownChanged is not raised.
        Refresh(false);
        IsVisibleChanged += (_, _) =>
        {
            // Unsubscribing first keeps OnFrame attached at most once however often visibility
            // toggles, and resetting last keeps the hidden time out of the next dt.
            CompositionTarget.Rendering -= OnFrame;
            if (IsVisible)
            {
                last = DateTime.Now;
                CompositionTarget.Rendering += OnFrame;
            }
        };
    }

    /// <summary>
    /// Soft white glint: a radial fade from alpha a at the centre to clear at the rim, rotated rot
    /// degrees about its own centre and placed at x, y.
    /// </summary>
    static Ellipse Highlight(double x, double y, double w, double h, double rot, byte a)
    {
        var e = new Ellipse
        {
            Width = w, Height = h,
            Fill = new RadialGradientBrush(new()
            {
                new GradientStop(Color.FromArgb(a, 255, 255, 255), 0),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
            }),
            IsHitTestVisible = false,
            RenderTransform = new RotateTransform(rot),
            RenderTransformOrigin = new(.5, .5),
        };
        SetLeft(e, x); SetTop(e, y);
        return e;
    }

    /// The still matching a scene — scene 0 has its own still for when the window snow is off.
    string StillFor(int scene) => scene switch
    {
        0 => st.B("windowSnow") ? "s0" : "s0off",
        1 => "m3",
        2 => "s2",
        _ => "s3",
    };

    /// Show the pose of the current scene; animate = crossfade the stills and drifts and ease the
    /// drift stack.
    public void Refresh(bool animate)
    {
        int scene = Shown;
        var still = StillFor(scene);
        // Only a change of still name restarts the fades, so repeated Refresh calls within one
        // scene leave a running crossfade alone.
        if (still != stillCur)
        {
            stillCur = still;
            foreach (var pair in stills)
            {
                var img = pair.Value;
                var target = pair.Key == still ? 1.0 : 0;
                if (animate) Anim.To(img, OpacityProperty, target, 0.6, null);
                else { img.BeginAnimation(OpacityProperty, null); img.Opacity = target; }
            }
        }

        if (scene != shownLast)
        {
            // On the first call the drift images are placed directly, with no fade and no
            // ShownChanged.
            bool first = shownLast < 0;
            shownLast = scene;
            for (int i = 0; i < 4; i++)
            {
                if (first || !animate)
                {
                    drifts[i].BeginAnimation(OpacityProperty, null);
                    drifts[i].Opacity = i == scene ? 1 : 0;
                }
                else Anim.To(drifts[i], OpacityProperty, i == scene ? 1 : 0, 2, Bez.Sync);
            }
            if (!first) ShownChanged?.Invoke();
        }

        bool drift = st.B("drifts");
        if (animate)
        {
            Anim.To(driftScale, ScaleTransform.ScaleYProperty, drift ? 1 : 0.2, 0.9, null);
            Anim.To(driftBox, OpacityProperty, drift ? 1 : 0, 0.6, null);
        }
        else { driftScale.ScaleY = drift ? 1 : 0.2; driftBox.Opacity = drift ? 1 : 0; }
    }

    void OnFrame(object? sender, EventArgs e)
    {
        if (!IsVisible) return;
        var now = DateTime.Now;
        // dt is capped at 0.1, so after a stall the clip advances at most 0.05 in one frame at
        // speed 1 (0.125 at 2.5), and the eased levels don't jump.
        double dt = Math.Min(0.1, (now - last).TotalSeconds);
        last = now;
        double t = (now - t0).TotalSeconds;

        // the breathing float and its shadow
        double s = Math.Sin(2 * Math.PI * t / 7);
        // One sine cycle every 7 s: floatT.Y moves between -5 and 5, the shadow scale between 0.90
        // and 1.06, and its opacity between 0.70 and 1.00.
        floatT.Y = -5 * s;
        shadowScale.ScaleX = shadowScale.ScaleY = 1 + 0.08 * s - 0.02;
        shadow.Opacity = 0.85 + 0.15 * s;

        if (playing)
        {
            vp += dt * vspeed / 2;  // a clip takes 2 s at speed 1
            ShowFrame();
            // At speed 2.5 a full reverse takes 0.8 s; Ended may start a new arc, which resets vp
            // to 0.
            if (vp >= 1) Ended();
        }

        // snow layers, levels from settings
        bool flakes = st.B("snow");
        // Intensity is clamped to 0..2. At 0 only layer 0 shows and at 1 only layer 1; at 2 layer
        // 2 is full and layer 1 sits at 0.45. Snow off zeroes all three layers.
        int intensity = Math.Max(0, Math.Min(2, st.I("intensity")));
        layerTarget[0] = flakes && intensity == 0 ? 1 : 0;
        layerTarget[1] = !flakes ? 0 : intensity switch { 1 => 1, 2 => 0.45, _ => 0 };
        layerTarget[2] = flakes && intensity == 2 ? 1 : 0;
        // Each level closes a fixed share of its gap per frame, min(1, dt·4.5); at 60 fps (dt ≈
        // 0.0167) that is about 7.5%, so changes settle smoothly instead of snapping.
        double ease = Math.Min(1, dt * 4.5);
        for (int i = 0; i < 3; i++) fx.LayerOp[i] += (layerTarget[i] - fx.LayerOp[i]) * ease;
        // The snow dims toward 0.35 during a spin, at the faster rate of 6.
        fx.Dim += ((playing ? 0.35 : 1) - fx.Dim) * Math.Min(1, dt * 6);
        bool sounds = st.B("sounds");
        // A volume that was never stored counts as 0.5.
        double vol = st.S("volume") is null ? 0.5 : st.D("volume");
        fx.Fire += ((sounds && st.B("fireplace") ? 1 : 0) - fx.Fire) * ease;
        fx.Spark += ((sounds ? vol : 0) - fx.Spark) * ease;
        fx.Live = st.B("liveSnow");
        fx.T = t;
        fx.InvalidateVisual();
    }

    (string key, bool fw) Key(int from, int to)
    {
        var k = $"t{from}{to}";
        // Each pair of scenes has only one clip, so a missing forward key means playing the
        // opposite clip backwards: 1→0 finds no t10 and returns (t01, false), and 0→3 returns
        // (t30, false).
        return frames.ContainsKey(k) ? (k, true) : ($"t{to}{from}", false);
    }

    void ShowFrame()
    {
        // Leaves the image unchanged when the clip is unknown or empty.
        if (vkey is null || !frames.TryGetValue(vkey, out var fs) || fs.Count == 0) return;
        double p = Math.Max(0, Math.Min(1, vp));
        // Maps progress to a frame index, counting down when the arc runs backward through its
        // clip: with 49 frames, p 0.5 forward gives 24, and p 0.25 backward gives round(0.75·48) =
        // 36.
        int i = (int)Math.Round((vfw ? p : 1 - p) * (fs.Count - 1));
        video.Source = fs.Get(i);
    }

    void SetSel(int t)
    {
        // SelChanged fires only on an actual change.
        if (Sel != t) { Sel = t; SelChanged?.Invoke(); }
    }

    public void Go(int t)
    {
        // At rest a pick of the current scene only updates Sel; any other pick starts an arc from
        // Tab.
        if (!playing)
        {
            if (t != Tab) Start(Tab, t);
            else SetSel(t);
            return;
        }
        // On the way home a new pick only replaces pending; picking from clears it.
        if (rev) { pending = t == from ? -1 : t; SetSel(t); return; }   // spinning home
        if (t == to) return;                                            // target already in flight
        // Picking from just means going back; any other pick waits in pending until the globe is
        // home.
        pending = t == from ? -1 : t;
        SetSel(t);
        var (key, fw) = Key(to, from);
        vkey = key;
        vfw = fw;                                                       // the reverse clip, phase mirrored, faster
        // Mirroring vp keeps the same frame on screen. On t01 forward at vp 0.3 the index is
        // 0.3·(N−1); the turn plays t01 backward at vp 0.7, and (1−0.7)·(N−1) gives the same
        // index.
        vp = 1 - vp;
        vspeed = 2.5;
        rev = true;
        Refresh(true);                                                  // show the way back toward `from`
    }

    void Start(int a, int b)
    {
        // Any queued pick is dropped, because this arc now heads to where that pick was going.
        pending = -1;
        playing = true;
        from = a; to = b; rev = false;
        SetSel(b);
        var (key, fw) = Key(a, b);
        vkey = key;
        vfw = fw;
        vp = 0;
        vspeed = 1;
        // Sets the first frame before the video becomes visible.
        ShowFrame();
        // Clears any fade-out left by Ended, because a held animated value would override the
        // direct set; a clip with no frames keeps video hidden, so only the stills crossfade.
        video.BeginAnimation(OpacityProperty, null);
        video.Opacity = frames.TryGetValue(key, out var fs) && fs.Count > 0 ? 1 : 0;
        Refresh(true);
    }

    void Ended()
    {
        int landed = rev ? from : to;
        // Coming home with a queued pick other than from chains straight into a new arc from from,
        // so playing stays true and the video stays shown.
        if (rev && pending >= 0 && pending != from)
        {
            // spinning home into a new destination: land on `from`, then go straight on to it
            Tab = from;
            rev = false;
            int pend = pending;
            Start(from, pend);
            return;
        }
        Tab = landed;
        playing = false;
        rev = false;
        SetSel(landed);
        Refresh(true);
        // at rest the still shows the scene; fade the clip out over it
        Anim.To(video, OpacityProperty, 0, 0.45, null);
    }

}
