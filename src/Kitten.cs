using System;

namespace Zalbevel
{
    /// <summary>
    /// The kitten on the taskbar's edge: it strolls and sits, hops now and then, purrs when petted
    /// (and wants a pause before the next petting), and runs from a snowball. Its coats are missing
    /// art: blank placeholders.
    /// </summary>
    internal sealed class HolidayKitten
    {
        const double Width = 64, Height = 46, Walk = 38, Run = 170, PetPause = 4;
        static readonly Sprite[] coats = { Spr.Blank(128, 92), Spr.Blank(128, 92) };
        readonly Random rnd = new Random();

        public double X = -1;
        /// <summary>How high above the ground it is in a hop.</summary>
        public double Hop { get; private set; }
        int dir = 1;
        int coat;
        double sitFor = 1.5, walkFor, runFor, petWait, hopT = -1;

        public void SelectCoat(bool second) { coat = second ? 1 : 0; }

        public bool CanPet => petWait <= 0 && runFor <= 0;

        /// <summary>It purrs and sits still for a while; the next petting waits for the pause.</summary>
        public void Pet()
        {
            petWait = PetPause;
            sitFor = Math.Max(sitFor, 2.5);
            walkFor = 0;
        }

        /// <summary>Runs away from x with a jump.</summary>
        public void Startle(double x)
        {
            dir = x > X ? -1 : 1;
            runFor = 1.2;
            sitFor = 0;
            hopT = 0;
        }

        public void Advance(double dt, double width)
        {
            double lo = Width / 2, hi = Math.Max(lo, width - Width / 2);
            if (X < 0) X = lo + rnd.NextDouble() * (hi - lo);
            petWait = Math.Max(0, petWait - dt);
            if (hopT >= 0)
            {
                hopT += dt;
                Hop = hopT < 0.4 ? Math.Sin(hopT / 0.4 * Math.PI) * 14 : 0;
                if (hopT >= 0.4) hopT = -1;
            }
            double speed = 0;
            if (runFor > 0) { runFor -= dt; speed = Run; }
            else if (sitFor > 0)
            {
                sitFor -= dt;
                if (sitFor <= 0) { walkFor = 2 + rnd.NextDouble() * 5; if (rnd.NextDouble() < 0.4) dir = -dir; }
            }
            else
            {
                walkFor -= dt;
                speed = Walk;
                if (walkFor <= 0)
                {
                    sitFor = 2 + rnd.NextDouble() * 6;
                    if (rnd.NextDouble() < 0.3) hopT = 0;
                }
            }
            X += dir * speed * dt;
            // Turns back at either end of the taskbar.
            if (X < lo) { X = lo; dir = 1; }
            else if (X > hi) { X = hi; dir = -1; }
        }

        /// <summary>Draws it standing on baseY, facing the way it goes.</summary>
        public void Draw(IGfx g, double baseY)
        {
            Sprite s = dir < 0 ? coats[coat].Flipped : coats[coat];
            g.Sprite(s, (float)(X - Width / 2), (float)(baseY - Height), (float)Width, (float)Height);
        }
    }
}
