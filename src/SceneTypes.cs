namespace Zalbevel
{
    sealed partial class Scene
    {
        /// <summary>One falling flake; kept in an array and changed through ref.</summary>
        internal struct Flake
        {
            public double X, Y, Vx, Vy, Vyc, Px, Py, Size, Depth, Alpha, Phase, SwayA, SwayS, Spin, Rot, Tum, TumS, Tau, Th, Settle, Z, Sv, Wpx, Wob, Wf;
            public bool Crystal, Dormant, Near;
        }

        /// <summary>A lump of snow knocked loose; it falls and lands on a pile or the drift.</summary>
        internal struct Clump
        {
            public double X, Y, Vx, Vy, Size, SnowArea;
        }

        /// <summary>The garland's fade for the frame being drawn.</summary>
        private struct CordFade { public float Alpha; }

        /// <summary>Colour c with its alpha scaled by k times the garland's fade.</summary>
        private static uint Fade(uint c, double k, ref CordFade co) { return Argb.WithAlpha(c, k * co.Alpha); }
    }

    /// <summary>A puff of exhaust.</summary>
    internal struct Puff { public double X, Y, Age, Life; }

    /// <summary>A spark from an opened gift.</summary>
    internal struct Spark { public double X, Y, Vx, Vy, Age, Life, Size; public uint Color; }

    /// <summary>A gift dropped by Santa; it waits on the snow for Life seconds once landed.</summary>
    internal sealed class Gift
    {
        public double X, Y, Vy, Swing, Rot, Squash, Life = 12;
        public int Color;
        public bool Landed;
    }

    /// <summary>A wish card on the screen; it fades out over the last second of Life.</summary>
    internal sealed class WishCardOnScreen
    {
        public Sprite Card;
        public double X, Y, W, H, SteamX, SteamY, Age, Life = 8;
    }

    /// <summary>What a snowball's body looks like; BallArt renders the body from it.</summary>
    internal struct BallLook
    {
        public double Rot, CreaseTop, CreaseBottom, Feather, AboveR, AboveDX, BelowR, BelowDX, BelowDY, Ground, DecorA, AboveScarf;
        public double TintR, TintG, TintB, TintBl, Height;
        public int Decor, Style, Flip;
    }

    /// <summary>One decoration of the snowmen's wardrobe (Decor.All).</summary>
    internal sealed class DecorItem
    {
        public readonly string Name;
        public readonly bool Pro, Head, Mirror;
        /// <summary>Offset of the item's centre from the ball's centre, its size, in units of a 50-px ball.</summary>
        public readonly double Cx, Cy, W, H;
        /// <summary>Depth: items are put in bands of Z (below 0 behind the body).</summary>
        public readonly double Z;
        Sprite sprite;

        public DecorItem(string name, bool pro, string slot, double cx, double cy, double w, double h, bool mirror, bool face, double z,
                         string ru, string en, string descRu, string descEn)
        {
            Name = name; Pro = pro; Head = slot == "head" || slot == "neck" || slot == "face";
            Cx = cx; Cy = cy; W = w; H = h; Mirror = mirror; Z = z;
        }

        /// <summary>The item's picture: missing art, a blank placeholder of the item's size, made once.</summary>
        public Sprite Sprite => sprite ?? (sprite = Spr.Blank((int)W, (int)H));
    }
}
