using System.Collections.Generic;

namespace Zalbevel
{
    /// <summary>The drawing surface a scene paints on: Direct2D (D2DGfx) or WPF (WpfGfx).</summary>
    internal interface IGfx
    {
        void FillPoly(Pt[] pts, int n, uint argb);
        void FillPolyGrad(Pt[] pts, int n, VGrad gr, float y0, float y1);
        void StrokePoly(Pt[] pts, int n, uint argb, float width);
        void Ellipse(float cx, float cy, float rx, float ry, uint fill, uint stroke = 0, float strokeW = 0);
        void Rect(float x, float y, float w, float h, uint argb);
        void PushExclude(List<float[]> holes, float w, float h);
        void PopExclude();
        void Sprite(Sprite s, float x, float y, float w, float h, float opacity = 1f, float rotDeg = 0f, float ox = 0, float oy = 0);
    }

    /// <summary>One monitor's snow window: Direct2D (D2DOverlay) or WPF (Overlay).</summary>
    internal interface IOverlay
    {
        MonitorInfo Monitor { get; }
        Scene Scene { get; }
        bool IsHiddenNow { get; }
        bool Interactive { set; }
        void Update(MonitorInfo m);
        void SetHidden(bool h);
        void KeepOnTop();
        void Render();
        void Show();
        void Close();
    }
}
