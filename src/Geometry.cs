using System.Windows;

namespace Zalbevel
{
    internal struct Pt
    {
        public float X, Y;
        public Pt(double x, double y) { X = (float)x; Y = (float)y; }
    }

    // Colour stops along a straight gradient, in order of position
    internal sealed class VGrad
    {
        public readonly uint[] Colors;
        public readonly float[] Stops;
        /// <summary>
        /// Holds the caller's arrays without copying; their lengths are never checked against each
        /// other.
        /// </summary>
        public VGrad(uint[] c, float[] s) { Colors = c; Stops = s; }
    }
}
