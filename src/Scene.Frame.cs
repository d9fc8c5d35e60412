/*
 * Advances and draws one frame of a desktop snow scene. Update converts the physical cursor to
 * scene units and smooths its velocity. It then steps each subsystem in a fixed order: flakes with
 * gusts, storm eddies and the air field, then clumps, cleaner, balls, garland, and drift and pile
 * geometry, some of these only on alternate frames. Draw renders drifts, ledge piles, flakes and
 * the garland from the state Update leaves behind. Air0 gives a drifting base wind plus a
 * travelling gust front, Air adds eddies, and the ball helpers find the highest surface under a
 * ball among ground, piles and other balls.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Zalbevel
{
	internal sealed partial class Scene
	{
		/// <summary>
		/// Each bulb is a damped spring on its swing angle, stepped with semi-implicit Euler. It
		/// pulls toward a small sine sway plus the breeze, with stiffness 18 and damping 2.2, and
		/// can also be nudged by the cursor. Near (0..1) is stored for DrawGarland's brightness
		/// boost. The cord's fade follows the cursor and cover state.
		/// </summary>
		private void UpdateGarland(double dt)
		{
			double pointerSpeed = Math.Sqrt(mouseVel.X * mouseVel.X + mouseVel.Y * mouseVel.Y);
			// The base air is sampled once near the top centre with depth 1, and only u is kept,
			// so every bulb leans with the same breeze.
			Air0(W / 2.0, H - 20.0, 1.0, 1.0, out double u, out double _);
			foreach (Bulb bulb in bulbs)
			{
				double dx = mouse.X - bulb.X;
				double dy = mouse.Y - (bulb.Y + 7.0);
				double dist = Math.Sqrt(dx * dx + dy * dy);
				// Linear falloff reaching 0 at 110 units; for example, a cursor 55 units away
				// gives 0.5.
				double influence = ((dist < 110.0) ? (1.0 - dist / 110.0) : 0.0);
				bulb.Near = influence;
				double swingForce = (0.05 * Math.Sin(T * (1.1 + bulb.Speed * 0.2) + bulb.Phase) + u * 0.0015 - bulb.Swing) * 18.0 - bulb.SwingVel * 2.2;
				if (influence > 0.0 && dist < 60.0)
				{
					// Within 60 units the bulb is pushed toward the cursor's side (dx > 0 means
					// the cursor is to the right); at 30 units, influence 0.727 squared times 11
					// gives about 5.8.
					swingForce += ((dx > 0.0) ? 1.0 : (-1.0)) * influence * influence * 11.0;
				}
				if (influence > 0.0 && pointerSpeed > 40.0)
				{
					// A fast sweep kicks velocity opposite the pointer's horizontal direction; the
					// factor pointerSpeed/600 caps at 1.4, so any speed above 840 gives the same
					// kick.
					bulb.SwingVel += ((mouseVel.X > 0.0) ? (-1.0) : 1.0) * influence * Math.Min(1.4, pointerSpeed / 600.0) * 0.9;
				}
				bulb.SwingVel += swingForce * dt;
				// Velocity is updated before position; clamping the angle to ±0.5 does not zero
				// the velocity, so the spring pulls it back.
				bulb.Swing = Clamp(bulb.Swing + bulb.SwingVel * dt, -0.5, 0.5);
			}
			double anchorY = 62.0;
			// The cord band runs from 20 units above the top to 34 below the anchor height of 62,
			// with 20 units of slack at each side.
			bool overCord = mouse.Y > -20.0 && mouse.Y < anchorY + 34.0 && mouse.X > -20.0 && mouse.X < W + 20.0;
			// Uncovered: 1.0, or 0.4 with the cursor over the cord. Covered: 0.4, or 0.12 over the
			// cord. immFull overrides both with 0.
			double targetAlpha = (garlandCovered ? (overCord ? 0.12 : 0.4) : ((!overCord) ? 1.0 : 0.4));
			if (immFull)
			{
				targetAlpha = 0.0;
			}
			// Exponential approach at rate 6 per second; at dt = 1/60 it closes 10% of the gap,
			// and Min caps the step at 1 so a long frame snaps without overshooting.
			garlandAlpha += (targetAlpha - garlandAlpha) * Math.Min(1.0, dt * 6.0);
		}

		/// <summary>
		/// Mode 0 is steady. Mode 2 is a wave moving along x between 0.35 and 1. Mode 3 is a chase.
		/// Any other mode twinkles between 0.24 and 1 using each bulb's own Speed and Phase.
		/// </summary>
		private double BulbLevel(Bulb b, int i)
		{
			switch (garlandMode)
			{
			case 0:
				return 1.0;
			case 2:
				return 0.35 + 0.65 * Math.Max(0.0, Math.Sin(b.X * 0.012 - T * 2.4));
			case 3:
				// One bulb in three is full while the rest sit at 0.25, shifting every 1/2.2 s; at
				// T = 1, (int)2.2 = 2, so bulb i = 1 gives 3 % 3 = 0 and is lit.
				if (((int)(T * 2.2) + i) % 3 != 0)
				{
					return 0.25;
				}
				return 1.0;
			default:
				return 0.62 + 0.38 * Math.Sin(T * b.Speed + b.Phase);
			}
		}

		/// <summary>
		/// cursorPhys is in physical pixels; subtracting the monitor origin and dividing by Scale
		/// gives scene units.
		/// </summary>
		public void Update(double dt, Point cursorPhys)
		{
			T += dt;
			frameNo++;
			Point curs = new Point((cursorPhys.X - MonLeft) / Scale, (cursorPhys.Y - MonTop) / Scale);
			// No velocity is computed while mouse.X is at or below -9000, so a jump away from such
			// a value produces no velocity spike.
			if (mouse.X > -9000.0)
			{
				double vx = (curs.X - mouse.X) / dt;
				double vy = (curs.Y - mouse.Y) / dt;
				// Exponential moving average that keeps 70% of the previous velocity and takes 30%
				// of the new sample.
				mouseVel = new Vector(mouseVel.X * 0.7 + vx * 0.3, mouseVel.Y * 0.7 + vy * 0.3);
			}
			mouse = curs;
			StepTint(dt);
			StepImmersive(dt);
			if (flakes.Length != 0)
			{
				UpdateFlakes(dt);
			}
			UpdateClumps(dt);
			CheckAutoTractor(dt);
			UpdateCleaner(dt);
			UpdateBalls(dt);
			if (KittenTaskbarVisible && kitten != null)
			{
				kitten.Advance(dt, W);
			}
			UpdateGuests(dt);
			UpdateLife(dt);
			UpdateTrees(dt);
			if (garlandFlash > 0.0)
			{
				garlandFlash = Math.Max(0.0, garlandFlash - dt * 1.5);
			}
			if (garlandOn)
			{
				UpdateGarland(dt);
			}
			// Drift steps run on even frames and pile steps on odd frames, so the two never run in
			// the same frame.
			if (driftDirty && driftsOn && frameNo % 2 == 0)
			{
				StepDrift();
			}
			// Drift geometry is rebuilt only after it has been cleared, and only when there are
			// drift samples.
			if (driftGeo == null && drift.Length != 0)
			{
				BuildDriftGeo();
			}
			if (frameNo % 2 == 1)
			{
				foreach (Pile pile in piles.Values)
				{
					// A pile with null Geo is stepped even when not dirty, because Draw skips
					// piles without geometry.
					if (pile.Dirty || pile.Geo == null)
					{
						pile.Step();
					}
				}
			}
			// The garland is rebuilt when the scene width differs by more than half a unit from
			// the width it was built for.
			if (garlandOn && Math.Abs(garlandBuiltW - W) > 0.5)
			{
				BuildGarland();
			}
		}

		public double LiveLevelNow => LiveLevel();

		public bool ImmersiveNow => immersive;

		/// <summary>
		/// With live snow off the level is 1. Otherwise two slow sines (periods about 242 s and 97
		/// s) give raw values of 0.30 to 1.02, clamped to 0.3..1. Flakes whose Th exceeds the level
		/// stay dormant.
		/// </summary>
		private double LiveLevel()
		{
			if (!liveSnow)
			{
				return 1.0;
			}
			return Clamp(0.66 + 0.24 * Math.Sin(T * 0.026 + 0.4) + 0.12 * Math.Sin(T * 0.0647 + 1.3), 0.3, 1.0);
		}

		/// <summary>
		/// Does nothing until T passes gustNext, then starts a gust at T. windDir 1 gives direction
		/// -1, windDir 2 gives +1, and any other value picks at random. At intensity 2 gusts are
		/// stronger (an extra ×1.1..1.6) and come every 5–14 s instead of 16–30 s.
		/// </summary>
		private void UpdateGusts()
		{
			if (T <= gustNext)
			{
				return;
			}
			gustT0 = T;
			gustDir = ((windDir == 1) ? (-1) : ((windDir != 2) ? ((!(rnd.NextDouble() < 0.5)) ? 1 : (-1)) : 1));
			// intensity indexes a three-entry table, so it must be 0, 1 or 2.
			gustStr = new double[3] { 26.0, 34.0, 80.0 }[intensity] * R(0.7, 1.15);
			gustNext = T + ((intensity == 2) ? R(5.0, 14.0) : R(16.0, 30.0));
			if (intensity == 2)
			{
				gustStr *= R(1.1, 1.6);
			}
		}

		/// <summary>
		/// Eddies exist only at intensity 2 with snow on, a non-zero PerfMode and usable width;
		/// otherwise all are cleared. Existing eddies age and drift, then new ones spawn on a
		/// timer. Positions use y measured upward, the same space flakes sample with H - f.Y.
		/// </summary>
		private void UpdateStorm(double dt, double w)
		{
			stormOn = intensity == 2 && snowOn;
			if (!stormOn || App.PerfMode == 0 || W < 10.0)
			{
				if (eddies.Count > 0)
				{
					eddies.Clear();
				}
				return;
			}
			// Iterating backward keeps RemoveAt from shifting entries that have not been visited
			// yet.
			for (int i = eddies.Count - 1; i >= 0; i--)
			{
				Eddy e = eddies[i];
				e.Age += dt;
				// Eddies ride Air0, not Air, so they are not pushed by one another; they take 55%
				// of u and 30% of v.
				Air0(e.X, e.Y, w, 1.0, out double eu, out double ev);
				e.X += (e.Vx + eu * 0.55) * dt;
				e.Y += (e.Vy + ev * 0.3) * dt;
				if (e.Age >= e.Life || e.X < -e.R * 2.0 || e.X > W + e.R * 2.0)
				{
					eddies.RemoveAt(i);
				}
				else
				{
					eddies[i] = e;
				}
			}
			// At most 3 regular eddies in PerfMode 2, otherwise 2; a new one is tried R(2.5, 7.0)
			// seconds later.
			int cap = ((App.PerfMode == 2) ? 3 : 2);
			if (T > eddyNext && eddies.Count < cap)
			{
				eddyNext = T + R(2.5, 7.0);
				double str = R(110.0, 210.0);
				// S carries a random sign that sets the spin direction; its magnitude is twice
				// str, while Up lifts with 15–45% of str.
				eddies.Add(new Eddy
				{
					X = R(W * 0.05, W * 0.95),
					Y = R(H - GroundY + 120.0, H * 0.95),
					Vx = R(-25.0, 25.0),
					Vy = R(-15.0, 15.0),
					R = R(120.0, 260.0),
					S = 2.0 * str * ((!(rnd.NextDouble() < 0.5)) ? 1 : (-1)),
					Up = str * R(0.15, 0.45),
					Life = R(6.0, 12.0)
				});
			}
			// Dust devils ignore the cap. They enter 60 units outside an edge and cross at W/14 to
			// W/9 per second (W = 1400 gives 100–155). Since -60 is inside the 2R cull margin (R ≥
			// 60), they are not removed on their first step.
			if (T > devilNext)
			{
				devilNext = T + ((App.PerfMode == 2) ? R(90.0, 180.0) : R(130.0, 240.0));
				bool left = rnd.NextDouble() < 0.5;
				double str2 = R(240.0, 320.0);
				eddies.Add(new Eddy
				{
					X = (left ? (-60.0) : (W + 60.0)),
					Y = H - GroundY + R(70.0, 120.0),
					Vx = ((left ? 1 : (-1)) * R(W / 14.0, W / 9.0)),
					Vy = 0.0,
					R = R(60.0, 90.0),
					S = 2.0 * str2 * ((!(rnd.NextDouble() < 0.5)) ? 1 : (-1)),
					Up = R(170.0, 230.0),
					Life = R(9.0, 14.0),
					Devil = true
				});
			}
		}

		private void Air(double x, double y, double w, out double u, out double v)
		{
			Air(x, y, w, 1.0, out u, out v);
		}

		/// <summary>
		/// Adds every eddy's swirl and lift to the base field. Points farther than 4R from an eddy
		/// (d2 &gt; 16R²) are skipped. Samples with depth below 1 feel eddies less: depth 0.5 gives
		/// 0.35 + 0.65 × 0.25 ≈ 0.51.
		/// </summary>
		private void Air(double x, double y, double w, double depth, out double u, out double v)
		{
			Air0(x, y, w, depth, out u, out v);
			if (eddies.Count == 0)
			{
				return;
			}
			double near = ((depth >= 1.0) ? 1.0 : (0.35 + 0.65 * depth * depth));
			for (int i = 0; i < eddies.Count; i++)
			{
				Eddy e = eddies[i];
				double ex = x - e.X;
				double ey = y - e.Y;
				double r2 = e.R * e.R;
				double d2 = ex * ex + ey * ey;
				if (d2 > r2 * 16.0)
				{
					continue;
				}
				// Regular eddies rise and fall as sin(π·Age/Life), peaking at mid-life. Devils
				// ramp in over 1.5 s, hold at 1, and ramp out over their last 2 s.
				double env = Math.Sin(Math.PI * Math.Min(1.0, e.Age / e.Life));
				if (e.Devil)
				{
					env = Math.Min(1.0, Math.Min(e.Age / 1.5, (e.Life - e.Age) / 2.0));
				}
				// Strength falls as 1/(1 + d²/R²): half at d = R and about 1/17 at 4R.
				double f = env * near / (1.0 + d2 / r2);
				// (-ey, ex) is perpendicular to the offset, so the sign of S sets the spin. For
				// devils the lift is scaled by the falloff a second time, concentrating it near
				// the core.
				u += (0.0 - ey) * e.S / e.R * f;
				v += (ex * e.S / e.R * f + (e.Up * f) * (e.Devil ? (1.0 / (1.0 + d2 / r2)) : 1.0));
			}
		}

		/// <summary>
		/// Base wind is the sum of two crossed sine–cosine products drifting with T. Amplitude is
		/// 8, 10 or 18 by intensity, or 26 in a storm, and v is scaled by -0.55. A gust front and
		/// the steady wind w are then added to u.
		/// </summary>
		private void Air0(double x, double y, double w, double depth, out double u, out double v)
		{
			double A = new double[3] { 8.0, 10.0, 18.0 }[intensity];
			if (stormOn)
			{
				A = 26.0;
			}
			double A2 = x * 0.0047 + T * 0.23;
			double B = y * 0.0061 - T * 0.17;
			double C = x * 0.011 - T * 0.31 + 1.7;
			double D = y * 0.0083 + T * 0.27;
			u = A * (Math.Cos(B) * Math.Sin(A2) + 0.6 * Math.Cos(D) * Math.Sin(C));
			v = -A * 0.55 * (Math.Cos(A2) * Math.Sin(B) * 0.77 + 0.6 * Math.Cos(C) * Math.Sin(D) * 1.33);
			// Samples with depth below 1 feel the gust (1 - depth) × 1.4 s later.
			double G = T - gustT0 - ((depth < 1.0) ? ((1.0 - depth) * 1.4) : 0.0);
			if (G > 0.0 && G < 9.0)
			{
				double speed = W / 2.4;
				// The front starts 300 units outside the edge it comes from and moves W/2.4 per
				// second; with W = 1200 and gustDir +1 it sits at x = 200 after 1 s.
				double pushX = ((gustDir > 0.0) ? (-300.0 + G * speed) : (W + 300.0 - G * speed));
				double d = (pushX - x) * gustDir;
				// d > 0 means the front has already passed x, so the push decays slowly over 0.3W.
				// Ahead of the front (d < 0) it falls off as a Gaussian reaching 1/e at 170 units.
				double front = ((d < 0.0) ? Math.Exp(-d * d / 28900.0) : Math.Exp(-d / (W * 0.3)));
				// Full strength until G = 7, then a linear fade to zero at G = 9.
				double env = Math.Min(1.0, (9.0 - G) / 2.0);
				u += gustDir * gustStr * front * env;
				double lift = (stormOn ? 0.75 : 0.22);
				v += gustStr * lift * Math.Exp(-d * d / 19600.0) * env;
				if (stormOn && d < 0.0)
				{
					// In a storm, a wider downward dip runs ahead of the front.
					v -= gustStr * 0.25 * Math.Exp(-d * d / 176400.0) * env;
				}
			}
			u += w;
		}

		/// <summary>
		/// The flake's threshold Th is kept, so its place in LiveLevel's active fraction stays
		/// stable; it starts dormant if Th is above the current level.
		/// </summary>
		private void Respawn(ref Flake f, double lvl)
		{
			double th = f.Th;
			f = NewFlake(initial: false, f.Crystal);
			f.Th = th;
			f.Dormant = th > lvl;
		}

		/// <summary>
		/// Each flake is woken or settled, pushed by the cursor and moved by one of two models:
		/// Field with RealScale when pixelOn is off, or Air otherwise. It then either lands on a
		/// pile or drift, or is spent at the floor.
		/// </summary>
		private void UpdateFlakes(double dt)
		{
			double w = Wind();
			UpdateGusts();
			UpdateStorm(dt, w);
			bool real = !pixelOn;
			if (real)
			{
				StepRealWind(dt);
			}
			SnowMode m = RealMode[intensity];
			double lvl = LiveLevel();
			bool coverOn = windowSnowOn && piles.Count > 0;
			// The cursor impulses Px/Py decay as exp(-2.6·dt), halving in about 0.27 s regardless
			// of frame rate.
			double dragF = Math.Exp(-2.6 * dt);
			for (int i = 0; i < flakes.Length; i++)
			{
				Flake f = flakes[i];
				if (f.Dormant)
				{
					// A dormant flake wakes once the level rises to its Th, and re-enters 8–80
					// units above the top.
					if (f.Th > lvl)
					{
						continue;
					}
					f.Dormant = false;
					f.Y = 0.0 - R(8.0, 80.0);
				}
				// Settling flakes stay put until the timer runs out and then respawn.
				if (f.Settle > 0.0)
				{
					f.Settle -= dt;
					if (f.Settle <= 0.0)
					{
						Respawn(ref f, lvl);
					}
					flakes[i] = f;
					continue;
				}
				double prevY = f.Y;
				if (cursorWindOn)
				{
					double mx = f.X - mouse.X;
					double my = f.Y - mouse.Y;
					double d2 = mx * mx + my * my;
					// Repulsion works within 85 units; the d2 > 0.01 check avoids dividing by a
					// near-zero distance. At d = 42.5, fall = 0.5, giving a 750 units/s² outward
					// push plus 2% of cursor velocity.
					if (d2 < 7225.0 && d2 > 0.01)
					{
						double d = Math.Sqrt(d2);
						double fall = 1.0 - d / 85.0;
						f.Px += mx / d * fall * 1500.0 * dt + mouseVel.X * fall * 0.04;
						f.Py += my / d * fall * 1500.0 * dt + mouseVel.Y * fall * 0.04;
					}
				}
				f.Px *= dragF;
				f.Py *= dragF;
				if (real)
				{
					Field(f.X, f.Y, f.Z, out double tx, out double tv);
					double rs = RealScale(ref f);
					double tau = m.Tau + f.Z * 0.04;
					// k = 1 - exp(-dt/tau) is a frame-rate-independent first-order lag toward the
					// target velocity; tau grows with Z.
					double k = 1.0 - Math.Exp(-dt / tau);
					f.Vx += (tx * rs - f.Vx) * k;
					f.Vyc += (tv * rs - f.Vyc) * k;
					double sp = Math.Sqrt(f.Vx * f.Vx + f.Vyc * f.Vyc) + 1e-06;
					double wob = Math.Sin(T * f.Wf * 3.14 + f.Wob) * rs * m.Wob;
					// The wobble is applied perpendicular to the current velocity; the 1e-6 added
					// to sp keeps the division finite.
					f.X += (f.Vx - f.Vyc / sp * wob + f.Px) * dt;
					f.Y += (f.Vyc + f.Vx / sp * wob + f.Py) * dt;
					if (flakeShape > 1)
					{
						f.Rot = TiltOf(f.Vx + f.Px, f.Vyc + f.Py);
					}
					// A shift of W + 240 moves a flake leaving at -160 to W + 80, inside the
					// opposite margin, so it does not immediately wrap back.
					if (f.X < -160.0)
					{
						f.X += W + 240.0;
					}
					else if (f.X > W + 160.0)
					{
						f.X -= W + 240.0;
					}
					if (f.Y < -200.0)
					{
						Respawn(ref f, lvl);
						flakes[i] = f;
						continue;
					}
					// Near flakes never land; they respawn only after falling below H + 40.
					if (f.Near)
					{
						if (f.Y > H + 40.0)
						{
							Respawn(ref f, lvl);
						}
						flakes[i] = f;
						continue;
					}
				}
				else
				{
					// Air uses upward y, so H - f.Y is passed and av is subtracted. Per-flake
					// depth applies only in a storm.
					Air(f.X, H - f.Y, w, stormOn ? f.Depth : 1.0, out double au, out double av);
					f.Tum += f.TumS * dt;
					double sway = Math.Cos(f.Tum) * f.SwayA * 0.5;
					double fall2 = f.Vy * speedK * (1.0 + 0.2 * Math.Sin(f.Tum * 2.0));
					// In a storm, flakes with depth below 1.2 respond more slowly; depth 0.7
					// multiplies tau by 2.1.
					double tau2 = (stormOn ? (f.Tau * (1.0 + Math.Max(0.0, 1.2 - f.Depth) * 2.2)) : f.Tau);
					double k2 = 1.0 - Math.Exp(-dt / tau2);
					f.Vx += (au * f.Depth * speedK + sway - f.Vx) * k2;
					f.Vyc += (fall2 - av * f.Depth - f.Vyc) * k2;
					f.X += (f.Vx + f.Px) * dt;
					f.Y += (f.Vyc + f.Py) * dt;
					if (!pixelOn)
					{
						f.Rot += (TiltOf(f.Vx + f.Px, f.Vyc + f.Py) - f.Rot) * Math.Min(1.0, dt * 7.0);
					}
					if (f.X < -30.0)
					{
						f.X += W + 60.0;
					}
					else if (f.X > W + 30.0)
					{
						f.X -= W + 60.0;
					}
					// Flakes blown high are held at -100 rather than respawned.
					if (f.Y < -120.0)
					{
						f.Y = -100.0;
					}
				}
				bool landed = false;
				bool spent = false;
				// Only downward motion is tested. Checking prevY < s ≤ f.Y catches a surface
				// crossed within one fast step. A 5% miss still ends the pile search, so that
				// flake falls on through.
				if (coverOn && f.Y > prevY)
				{
					foreach (Pile pl in piles.Values)
					{
						if (f.X < pl.Left || f.X > pl.Left + pl.Width)
						{
							continue;
						}
						double s = pl.Surface(f.X);
						if (!double.IsNaN(s) && prevY < s && f.Y >= s)
						{
							if (rnd.NextDouble() < 0.95)
							{
								pl.Add(f.X, f.Size * 1.5 * (real ? m.DepK : 1.0));
								f.Y = s - f.Size * 0.2;
								landed = true;
							}
							break;
						}
					}
				}
				if (!landed)
				{
					bool dr = driftsOn && !immersive;
					// The floor is H + 12 in full immersive mode, so flakes fall off-screen. In
					// immersive mode or without drifts it is GroundY + 6. With drifts it follows
					// the drift top. Flakes deposit only when drifts are on and the scene is not
					// immersive; otherwise they are spent and respawned.
					double by = (immFull ? (H + 12.0) : (immersive ? (GroundY + 6.0) : (driftsOn ? GroundTop(f.X) : (GroundY + 6.0))));
					if (f.Y >= by)
					{
						if (dr)
						{
							Deposit(f.X, f.Size * 1.35 * (real ? m.DepK : 1.0));
							f.Y = by - f.Size * 0.2;
							landed = true;
						}
						else
						{
							spent = true;
						}
					}
				}
				if (landed)
				{
					// Settle lasts 0.25 s in the real model and 0.5 s in the pixel one; Draw
					// divides by the same values to fade.
					f.Settle = (real ? 0.25 : 0.5);
					f.Px = (f.Py = (f.Vx = (f.Vyc = 0.0)));
				}
				else if (spent)
				{
					Respawn(ref f, lvl);
				}
				flakes[i] = f;
			}
		}

		/// <summary>
		/// Takes the interior points 1..Length-2 as the rim, dropped by dy but never lower than the
		/// first point's y. Polygons with fewer than 4 points give an empty array.
		/// </summary>
		private static Pt[] Crest(Pt[] poly, double dy)
		{
			int rim = poly.Length - 2;
			if (rim < 2)
			{
				return new Pt[0];
			}
			Pt[] c = new Pt[rim];
			for (int j = 0; j < rim; j++)
			{
				c[j] = new Pt(poly[j + 1].X, Math.Min(poly[0].Y, poly[j + 1].Y + dy));
			}
			return c;
		}

		/// <summary>
		/// About one candidate per 26 units of rim width (260 wide gives 10). Each is hashed from
		/// its index and the seed, so positions stay fixed between frames. A sparkle shows only
		/// while its sine exceeds 0.82, with life running 0 to 1.
		/// </summary>
		private void DrawSparkles(IGfx g, Pt[] rim, double floorY, int seed)
		{
			if (rim.Length < 2)
			{
				return;
			}
			float left = rim[0].X;
			float right = rim[rim.Length - 1].X;
			int n = (int)((right - left) / 26f);
			for (int j = 0; j < n; j++)
			{
				// Different slices of h pick x, phase (0–6.27), speed (0.6–1.8), height above the
				// rim (2–18) and size (3–7).
				uint h = (uint)(j * 2654435761L ^ (long)(ulong)unchecked((uint)seed * 40503u));
				double x = left + ((h % 1000u) / 1000.0) * (double)(right - left);
				double phase = ((h >> 10) % 628u) / 100.0;
				double speed = 0.6 + ((h >> 20) % 100u) / 100.0 * 1.2;
				double v = Math.Sin(T * speed + phase);
				if (v < 0.82)
				{
					continue;
				}
				double life = (v - 0.82) / 0.18;
				int ri = (int)((x - (double)left) / (double)Math.Max(1f, right - left) * (rim.Length - 1));
				double surf = rim[Math.Max(0, Math.Min(rim.Length - 1, ri))].Y;
				double above = 2.0 + ((h >> 7) % 100u) / 100.0 * 16.0;
				// Sparkles that would sit within 1 unit of the floor are skipped.
				if ((double)surf + above > floorY - 1.0)
				{
					continue;
				}
				double sz = 3u + ((h >> 13) % 5u);
				g.Sprite(Spr.Crystal, (float)(x - sz / 2.0), (float)((double)surf + above - sz / 2.0), (float)sz, (float)sz, (float)(life * 0.95), (float)(T * 40.0 % 360.0), (float)x, (float)((double)surf + above));
			}
		}

		public void Draw(IGfx g, bool snapshot = false)
		{
			if (Paused && !snapshot)
			{
				return;
			}
			// As immK grows to 1, flakes dim to 40%.
			double pres = 1.0 - 0.6 * immK;
			if (driftsOn && driftTop > 0.0 && driftGeo != null && !(immersive && immK > 0.995))
			{
				if (pixelOn)
				{
					float top = (float)(GroundY - Math.Max(30.0, driftTop));
					g.FillPolyGrad(driftGeo, driftGeo.Length, DriftGradNow, top, (float)GroundY);
					// The buffer grows only when needed. Only runs of segments rising above
					// GroundY are stroked, so flat ground gets no outline.
					if (pixelRimRun.Length < driftRim.Length)
					{
						pixelRimRun = new Pt[driftRim.Length];
					}
					int rc = 0;
					for (int k = 1; k < driftRim.Length; k++)
					{
						if (Math.Min(driftRim[k - 1].Y, driftRim[k].Y) < (float)GroundY)
						{
							if (rc == 0)
							{
								pixelRimRun[rc++] = driftRim[k - 1];
							}
							pixelRimRun[rc++] = driftRim[k];
						}
						else if (rc > 0)
						{
							g.StrokePoly(pixelRimRun, rc, RimC, 1.1f);
							rc = 0;
						}
					}
					if (rc > 0)
					{
						g.StrokePoly(pixelRimRun, rc, RimC, 1.1f);
					}
				}
				else
				{
					DrawDriftSurface(g);
					DrawSparkles(g, driftRim, GroundY, 0);
				}
			}
			if (windowSnowOn)
			{
				foreach (Pile pile in piles.Values)
				{
					if (pile.Geo == null)
					{
						continue;
					}
					foreach (Pt[] geo in pile.Geo)
					{
						g.FillPolyGrad(geo, geo.Length, PileGrad, (float)(pile.Top - DriftShadeDepth), (float)pile.Top);
						if (pixelOn)
						{
							g.StrokePoly(geo, geo.Length - 1, PileRimC, 0.9f);
							continue;
						}
						// The shade line, 2.4 lower and wider, is stroked first so the crest sits
						// on its shadow.
						Pt[] crest = Crest(geo, 0.0);
						Pt[] shade = Crest(geo, 2.4);
						g.StrokePoly(shade, shade.Length, ShadeC, 3.2f);
						g.StrokePoly(crest, crest.Length, CrestC, 1.3f);
						// The low 16 bits of the pile Id give each pile its own fixed sparkle
						// pattern.
						DrawSparkles(g, crest, pile.Top, (int)(pile.Id & 0xFFFF));
					}
				}
			}
			DrawTrees(g);
			DrawCleaner(g);
			if (!snapshot && kitten != null && KittenTaskbarVisible)
			{
				// When holes exist, the kitten is drawn with them excluded.
				bool clip = holes.Count > 0;
				if (clip)
				{
					g.PushExclude(holes, (float)W, (float)H);
				}
				kitten.Draw(g, GroundY - kitten.Hop);
				if (clip)
				{
					g.PopExclude();
				}
			}
			DrawBalls(g, snapshot);
			foreach (Clump c in clumps)
			{
				g.Sprite((!(c.SnowArea > 0.0) || pixelOn) ? Spr.Clump : CleanerMotion.ClodSprite.Value, (float)(c.X - c.Size * 0.5), (float)(c.Y - c.Size * 0.45), (float)c.Size, (float)(c.Size * 0.9), 1f, 0f, 0f, 0f);
			}
			for (int i = 0; i < flakes.Length; i++)
			{
				Flake f = flakes[i];
				if (f.Dormant)
				{
					continue;
				}
				double al = f.Alpha * flakeAK * pres;
				double sz;
				if (f.Settle > 0.0)
				{
					// s runs from 1 to 0 over the settle time, fading alpha and shrinking the size
					// to 55%.
					double s = f.Settle / (pixelOn ? 0.5 : 0.25);
					al *= s;
					sz = ((f.Crystal ? (f.Size * 2.2) : (f.Size * 2.6)) * (0.55 + 0.45 * s));
				}
				else
				{
					sz = (f.Crystal ? (f.Size * 2.2) : (f.Size * 2.6));
				}
				// Streaks are stretched along motion: the width comes from Wpx, and the length
				// adds speed/42. The sprite is centred half a streak behind the flake, and the
				// angle is converted to degrees.
				if (!pixelOn && (flakeShape <= 1 || f.Near))
				{
					double smx = f.Vx + f.Px;
					double smy = f.Vyc + f.Py;
					double speed = Math.Sqrt(smx * smx + smy * smy);
					double galpha = f.Alpha * flakeAK * (f.Near ? 2.4 : 2.1) * pres;
					if (f.Settle > 0.0)
					{
						galpha *= f.Settle / 0.25;
						speed = 0.0;
					}
					if (galpha < 0.015 || f.Y < -60.0 || f.Y > H + 60.0)
					{
						continue;
					}
					double gw = f.Wpx * (f.Near ? 1.9 : 1.6) * flakeWK;
					double gh = speed / 42.0 * (f.Near ? 1.3 : 1.0) * flakeLK;
					double len = gw + gh;
					double ux = ((speed > 0.01) ? (smx / speed) : 0.0);
					double uy = ((speed > 0.01) ? (smy / speed) : 1.0);
					double cx = f.X - ux * gh * 0.5;
					double cy = f.Y - uy * gh * 0.5;
					double rot = -Math.Atan2(ux, uy) * 57.2958;
					g.Sprite(f.Near ? FlakeShapes.Bokeh : FlakeShapes.Streak, (float)(cx - gw / 2.0), (float)(cy - len / 2.0), (float)gw, (float)len, (float)Math.Min(1.0, galpha), (float)rot, (float)cx, (float)cy);
					continue;
				}
				if (al < 0.02 || f.Y < -10.0 || f.Y > H + 10.0)
				{
					continue;
				}
				if (pixelOn)
				{
					// gs maps sizes 0.8–2.4 onto 0..1. For example, size 1.6 gives gs 0.5, 0.5^2.4
					// × 4 ≈ 0.76, rounded to 1, so stp = 2 and PxBig is used.
					double gs = Clamp((f.Size - 0.8) / 1.6, 0.0, 1.0);
					double stp = 1.0 + Math.Round(Math.Pow(gs, 2.4) * 4.0);
					double u = f.Phase * 7.31;
					double fr = u - Math.Floor(u);
					int[] tbl = ((stp < 2.0) ? PxSmall : PxBig);
					// The fractional part of Phase × 7.31 picks a table entry that stays fixed for
					// each flake.
					int li = tbl[Math.Min(tbl.Length - 1, (int)(fr * tbl.Length))];
					Sprite ps = Spr.PxFlakes[li];
					double ks = Math.Max(1.0, Math.Round(stp * pxSizeK * flakeWK));
					double ky = Math.Max(1.0, Math.Round(stp * pxSizeK * flakeLK));
					double kw = ps.W * ks;
					double kh = ps.H * ky;
					float kx = (float)Math.Round(f.X - kw / 2.0);
					float pxY = (float)Math.Round(f.Y - kh / 2.0);
					double pal = (0.62 + 0.38 * gs) * flakeAK * ((f.Settle > 0.0) ? (f.Settle / 0.5) : 1.0) * pres;
					g.Sprite(ps, kx, pxY, (float)kw, (float)kh, (float)Math.Min(1.0, pal), 0f, 0f, 0f);
				}
				else if (f.Crystal)
				{
					// Crystal width shrinks to as little as 35% as Tum turns, giving a tumbling
					// look.
					double squish = 0.35 + 0.65 * Math.Abs(Math.Cos(f.Tum * 0.8));
					g.Sprite(Spr.Crystal, (float)(f.X - sz * squish), (float)(f.Y - sz), (float)(sz * 2.0 * squish), (float)(sz * 2.0), (float)Math.Min(1.0, al * 1.7), (float)f.Rot, (float)f.X, (float)f.Y);
				}
				else
				{
					int sh = flakeShape;
					double bw = sz * FlakeShapes.W[sh];
					double shk = ((sh == 0) ? (0.8 + 0.4 * Math.Abs(Math.Sin(f.Phase * 3.1))) : 1.0);
					double stw = Math.Max(0.8, bw * flakeWK);
					double sth = Math.Max(0.8, bw * FlakeShapes.Aspect[sh] * shk * flakeLK);
					g.Sprite(FlakeShapes.Get(sh), (float)(f.X - stw / 2.0), (float)(f.Y - sth / 2.0), (float)stw, (float)sth, (float)Math.Min(1.0, al * 1.6), (float)f.Rot, (float)f.X, (float)f.Y);
				}
			}
			if (garlandOn)
			{
				DrawGarland(g);
			}
			DrawGuests(g);
			DrawCards(g);
			if (!snapshot)
			{
				DrawLifeFront(g);
				DrawSculptHint(g);
			}
		}

		private void DrawGarland(IGfx g)
		{
			if (wire == null || garlandAlpha < 0.02)
			{
				return;
			}
			float ga = (float)garlandAlpha;
			CordFade co = default(CordFade);
			co.Alpha = ga;
			uint cord = Argb.Of(230, 30, 52, 38);
			foreach (Pt[] s in wire)
			{
				g.StrokePoly(s, s.Length, Fade(cord, 1.0, ref co), 1.6f);
			}
			uint[] pal = palettes[garlandPalette];
			for (int i = 0; i < bulbs.Count; i++)
			{
				Bulb b = bulbs[i];
				uint bc = pal[b.Color % pal.Length];
				// Mode level, proximity and a 40 rad/s flash flicker are summed and then clamped.
				double lvl = Clamp(BulbLevel(b, i) + 0.35 * b.Near + garlandFlash * (0.5 + 0.5 * Math.Sin(T * 40.0 + i)), 0.0, 1.0);
				float lx = (float)b.X;
				float ly = (float)b.Y;
				double sw = b.Swing;
				if (pixelOn)
				{
					float bxx = (float)Math.Round(lx - 4f - Math.Sin(sw) * 9.0);
					g.Sprite(Spr.Glow(bc & 0xFFFFFFu), bxx + 4f - 17f, ly + 9f - 17f, 34f, 34f, (float)(lvl * 0.9) * co.Alpha, 0f, 0f, 0f);
					g.Sprite(Spr.PxLamp(bc & 0xFFFFFFu), bxx, (float)Math.Round((double)ly), 8f, 10f, (float)(0.55 + 0.45 * lvl) * co.Alpha, 0f, 0f, 0f);
					continue;
				}
				double mul = 0.45 + 0.55 * lvl;
				// Each channel is scaled by 0.45–1 and pushed toward white by 30% of its gap at
				// full level; a channel of 200 at level 1 becomes 216.
				uint img = Argb.Rgb((int)(((bc >> 16) & 0xFFu) * mul + (0xFFu - ((bc >> 16) & 0xFFu)) * 0.3 * lvl), (int)(((bc >> 8) & 0xFFu) * mul + (0xFFu - ((bc >> 8) & 0xFFu)) * 0.3 * lvl), (int)((bc & 0xFFu) * mul + (0xFFu - (bc & 0xFFu)) * 0.3 * lvl));
				double an = b.Angle * Math.PI / 180.0 + sw;
				double cs = Math.Cos(an);
				double sn = Math.Sin(an);
				// The bulb body sits 7.4 units from the socket along the rotated hang angle.
				float tx = (float)((double)lx - 7.4 * sn);
				float ty = (float)((double)ly + 7.4 * cs);
				g.Sprite(Spr.Glow(bc & 0xFFFFFFu), tx - 18f, ty - 18f, 36f, 36f, (float)(lvl * 0.9) * co.Alpha, 0f, 0f, 0f);
				g.Ellipse((float)((double)lx - 1.0 * sn), (float)((double)ly + 1.7 * cs), 2.3f, 2f, Fade(Argb.Rgb(46, 70, 52), 1.0, ref co), 0u, 0f);
				g.Ellipse(tx, ty, 3.3f, 4.6f, Fade(img, 1.0, ref co), 0u, 0f);
				g.Ellipse(tx - 1f, ty - 1.6f, 1.1f, 1.5f, Fade(Argb.Of((int)(110.0 + 120.0 * lvl), 255, 255, 255), 1.0, ref co), 0u, 0f);
			}
		}

		private CleanerMotion CurrentCleanerMotion => ((cleanerKind != 4) ? CleanerMotion.Penguin : CleanerMotion.Snowman).Value;

		/// <summary>
		/// Phase advances, at SnowmanPace for the snowman, and wraps at the motion period. Ground
		/// travel comes from the distance curve. Snow is scraped near the baseline and thrown once
		/// when the phase crosses Release.
		/// </summary>
		private void UpdateAnimatedCleaner(double dt)
		{
			bool big = cleanerKind == 4;
			CleanerMotion m = CurrentCleanerMotion;
			double old = cleanerPhase;
			double now = old + dt * (big ? SnowmanPace : 1.0);
			// While the snowman is in its first 1.35 of phase with a load under 420, it loops on
			// that short stretch.
			double period = ((big && old < 1.35 && plowLoad < 420.0) ? 1.35 : m.Period);
			cleanerPhase = now % period;
			// For example, with period 2, old 1.8 and now 2.1: the phase becomes 0.1, and travel =
			// D(0.1) - D(1.8) + D(2).
			double travel = m.Distance(cleanerPhase) - m.Distance(old) + Math.Floor(now / period) * m.Distance(period);
			tractorX += travel;
			CleanerMotion.Frame frame = m.At(cleanerPhase);
			double tipX = tractorX + frame.TipX;
			double capacity = (big ? 900 : 450);
			// Scraping requires the tip within 4 (snowman) or 7 units of the baseline and the
			// phase outside [Release, Release + 0.9].
			bool scraping = m.Baseline - frame.TipY <= (big ? 4 : 7) && (cleanerPhase < m.Release || cleanerPhase > m.Release + 0.9);
			if (scraping)
			{
				double prevTip = tractorX - travel + m.At(old).TipX;
				// Clears between the previous and current tip with a few units of padding, taking
				// no more than the remaining capacity.
				double scraped = Scrape(Math.Min(tipX, prevTip) - 4.0, Math.Max(tipX, prevTip) + 5.0, Math.Max(0.0, capacity - plowLoad));
				plowLoad += scraped;
				crunchAcc += travel;
				// A crunch sound plays roughly every 30 units of scraping travel once some load is
				// carried.
				if (crunchAcc >= 30.0 && plowLoad > 2.0)
				{
					crunchAcc = 0.0;
					Sound.Play("crunch" + rnd.Next(0, 3), 0.25);
				}
			}
			ClearCleanerTrail(scraping ? tipX : tractorX + (big ? 41 : 37));
			if (old < m.Release && cleanerPhase >= m.Release && plowLoad > 0.0)
			{
				// The square root makes a half-full load appear at about 71% size.
				double ratio = Math.Sqrt(Math.Min(1.0, plowLoad / capacity));
				double pileHeight = ((big ? 19 : 11) * ratio);
				double w = GroundY + 1.0 - m.Baseline;
				ThrowCleanerSnow(plowLoad, tipX, w + frame.TipY - pileHeight * 0.45, (big ? 38 : 21) * ratio * 0.4, 1.0, big ? 1.12 : 1.0);
				plowLoad = 0.0;
				Sound.Play("swish", 0.3);
			}
		}

		private void DrawAnimatedCleaner(IGfx g)
		{
			bool big = cleanerKind == 4;
			CleanerMotion m = CurrentCleanerMotion;
			CleanerMotion.Frame frame = m.At(cleanerPhase);
			float y = (float)(GroundY + 1.0 - m.Baseline);
			g.Sprite(m.Texture(frame), (float)tractorX, y, CleanerMotion.Width, m.Height, 1f, 0f, 0f, 0f);
			if (!(plowLoad <= 1.0))
			{
				// Uses the same capacity and size rule as the throw, so the carried lump matches
				// what is released.
				double ratio = Math.Sqrt(Math.Min(1.0, plowLoad / (big ? 900 : 450)));
				float w = (float)((big ? 38 : 21) * ratio);
				float h = (float)((big ? 19 : 11) * ratio);
				g.Sprite(pixelOn ? Spr.Clump : CleanerMotion.LoadSprite.Value, (float)(tractorX + frame.TipX) - w / 2f, (float)((double)y + frame.TipY) - h, w, h, 1f, 0f, 0f, 0f);
			}
		}

		public bool WantsMouse { get; private set; }

		/// <summary>
		/// Returns the ball-centre y on the ground, sunk by 0.18R. A pile surface wins only if it
		/// lies at or below above - 2 and higher than the ground.
		/// </summary>
		private double GroundSupport(Ball b, double x, double above)
		{
			double surf = GroundTop(x) - b.R * 0.82;
			if (windowSnowOn)
			{
				foreach (Pile p in piles.Values)
				{
					if (x >= p.Left && x <= p.Left + p.Width)
					{
						double s = p.Surface(x);
						if (!double.IsNaN(s))
						{
							double surface = Math.Min(p.Top - b.R, s - b.R * 0.82);
							if (surface >= above - 2.0 && surface < surf)
							{
								surf = surface;
							}
						}
					}
				}
			}
			return surf;
		}

		/// <summary>
		/// Other balls count only if they are not dragged and their centre is below above, within
		/// 0.8 of reach. The resting height comes from circle contact: with both R = 20, reach is
		/// 33.6, and dx = 10 puts the ball 32 above.
		/// </summary>
		private double Support(Ball b, double x, double above, out Ball on)
		{
			double surf = GroundSupport(b, x, above);
			on = null;
			foreach (Ball other in balls)
			{
				if (other == b || other.Dragging || other.Y <= above)
				{
					continue;
				}
				double dx = Math.Abs(other.X - x);
				double reach = (other.R + b.R) * 0.84;
				if (dx < reach * 0.8)
				{
					double y = other.Y - Math.Sqrt(Math.Max(0.0, reach * reach - dx * dx));
					if (y < surf)
					{
						surf = y;
						on = other;
					}
				}
			}
			return surf;
		}

		/// <summary>
		/// Returns the first resting ball (Vy exactly 0) whose support lookup lands on b, meaning a
		/// ball sitting on b, or null.
		/// </summary>
		private Ball BallOn(Ball b)
		{
			foreach (Ball other in balls)
			{
				if (other != b && !other.Dragging && !(other.Vy != 0.0))
				{
					Support(other, other.X, other.Y - 0.5, out Ball on);
					if (on == b)
					{
						return other;
					}
				}
			}
			return null;
		}
	}
}
