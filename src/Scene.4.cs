using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Zalbevel
{
	internal sealed partial class Scene
	{
		private void UpdateGarland(double dt)
		{
			double pointerSpeed = Math.Sqrt(this.mouseVel.X * this.mouseVel.X + this.mouseVel.Y * this.mouseVel.Y);
			// The base wind field without eddies is sampled once, at bottom centre, and shared by
			// every bulb.
			this.Air0(this.W / 2.0, this.H - 20.0, 1.0, 1.0, out double u, out double _);
			foreach (Scene.Bulb bulb in this.bulbs)
			{
				double dx = this.mouse.X - bulb.X;
				double dy = this.mouse.Y - (bulb.Y + 7.0);
				double dist = Math.Sqrt(dx * dx + dy * dy);
				double influence = ((dist < 110.0) ? (1.0 - dist / 110.0) : 0.0);
				bulb.Near = influence;
				// This is a damped spring toward a target swing of a slow sine plus wind. Swing is
				// clamped to ±0.5 rad.
				double swingForce = (0.05 * Math.Sin(this.T * (1.1 + bulb.Speed * 0.2) + bulb.Phase) + u * 0.0015 - bulb.Swing) * 18.0 - bulb.SwingVel * 2.2;
				if (influence > 0.0 && dist < 60.0)
				{
					swingForce += ((dx > 0.0) ? 1.0 : (-1.0)) * influence * influence * 11.0;
				}
				if (influence > 0.0 && pointerSpeed > 40.0)
				{
					// A fast swipe kicks nearby bulbs opposite to the cursor's horizontal motion.
					// The factor is capped at 1.4, reached at 840 px/s.
					bulb.SwingVel += ((this.mouseVel.X > 0.0) ? (-1.0) : 1.0) * influence * Math.Min(1.4, pointerSpeed / 600.0) * 0.9;
				}
				bulb.SwingVel += swingForce * dt;
				bulb.Swing = Clamp(bulb.Swing + bulb.SwingVel * dt, -0.5, 0.5);
			}
			double anchorY = 62.0;
			bool overCord = this.mouse.Y > -20.0 && this.mouse.Y < anchorY + 34.0 && this.mouse.X > -20.0 && this.mouse.X < this.W + 20.0;
			// Covered garlands dim to 0.4, or 0.12 under the cursor. Uncovered ones show fully
			// except under the cursor.
			double targetAlpha = (this.garlandCovered ? (overCord ? 0.12 : 0.4) : ((!overCord) ? 1.0 : 0.4));
			if (this.immFull)
			{
				targetAlpha = 0.0;
			}
			// Exponential ease at rate 6/s. The Min keeps a long frame from overshooting the
			// target.
			this.garlandAlpha += (targetAlpha - this.garlandAlpha) * Math.Min(1.0, dt * 6.0);
		}

		private double BulbLevel(Scene.Bulb b, int i)
		{
			switch (this.garlandMode)
			{
			case 0:
				return 1.0;
			case 2:
				// A bright band travels along the garland; bulbs outside it rest at 0.35.
				return 0.35 + 0.65 * Math.Max(0.0, Math.Sin(b.X * 0.012 - this.T * 2.4));
			case 3:
				// Every third bulb is lit, with the pattern stepping 2.2 times a second.
				if (((int)(this.T * 2.2) + i) % 3 != 0)
				{
					return 0.25;
				}
				return 1.0;
			default:
				// Twinkle between 0.24 and 1.0.
				return 0.62 + 0.38 * Math.Sin(this.T * b.Speed + b.Phase);
			}
		}

		public void Update(double dt, Point cursorPhys)
		{
			this.T += dt;
			this.frameNo++;
			// Physical cursor to scene units: subtract the monitor origin, then divide by Scale.
			Point curs = new Point((cursorPhys.X - (double)this.MonLeft) / this.Scale, (cursorPhys.Y - (double)this.MonTop) / this.Scale);
			// A previous X at or below -9000 counts as no sample, so no velocity is derived from
			// it.
			if (this.mouse.X > -9000.0)
			{
				double vx = (curs.X - this.mouse.X) / dt;
				double vy = (curs.Y - this.mouse.Y) / dt;
				// Smoothed velocity: 70 % old, 30 % new.
				this.mouseVel = new Vector(this.mouseVel.X * 0.7 + vx * 0.3, this.mouseVel.Y * 0.7 + vy * 0.3);
			}
			this.mouse = curs;
			this.StepTint(dt);
			this.StepImmersive(dt);
			if (this.flakes.Length != 0)
			{
				this.UpdateFlakes(dt);
			}
			this.UpdateClumps(dt);
			this.CheckAutoTractor(dt);
			this.UpdateCleaner(dt);
			this.UpdateBalls(dt);
			if (this.KittenTaskbarVisible && this.kitten != null)
			{
				this.kitten.Advance(dt, this.W);
			}
			this.UpdateGuests(dt);
			this.UpdateLife(dt);
			this.UpdateTrees(dt);
			if (this.garlandFlash > 0.0)
			{
				// The flash decays 1.5 per second; a flash of 1 lasts about 0.67 s.
				this.garlandFlash = Math.Max(0.0, this.garlandFlash - dt * 1.5);
			}
			if (this.garlandOn)
			{
				this.UpdateGarland(dt);
			}
			// Drifts step on even frames and piles on odd ones, splitting the cost.
			if (this.driftDirty && this.driftsOn && this.frameNo % 2 == 0)
			{
				this.StepDrift();
			}
			if (this.driftGeo == null && this.drift.Length != 0)
			{
				this.BuildDriftGeo();
			}
			if (this.frameNo % 2 == 1)
			{
				foreach (Pile pile in this.piles.Values)
				{
					if (pile.Dirty || pile.Geo == null)
					{
						pile.Step();
					}
				}
			}
			// The garland is rebuilt when the width changes by more than half a pixel.
			if (this.garlandOn && Math.Abs(this.garlandBuiltW - this.W) > 0.5)
			{
				this.BuildGarland();
			}
		}

		public double LiveLevelNow => this.LiveLevel();

		public bool ImmersiveNow => this.immersive;

		private double LiveLevel()
		{
			if (!this.liveSnow)
			{
				return 1.0;
			}
			// The raw value spans 0.30–1.02, clamped to 0.3–1.0. The two sines have periods of
			// about 242 s and 97 s.
			return Clamp(0.66 + 0.24 * Math.Sin(this.T * 0.026 + 0.4) + 0.12 * Math.Sin(this.T * 0.0647 + 1.3), 0.3, 1.0);
		}

		private void UpdateGusts()
		{
			if (this.T <= this.gustNext)
			{
				return;
			}
			this.gustT0 = this.T;
			// windDir 1 forces gusts leftward and 2 rightward; any other value picks at random.
			this.gustDir = ((this.windDir == 1) ? (-1) : ((this.windDir != 2) ? ((!(rnd.NextDouble() < 0.5)) ? 1 : (-1)) : 1));
			// intensity indexes three-element tables here and in Air0, so it must be 0, 1 or 2.
			this.gustStr = new double[3] { Scene.DriftShadeDepth, 34.0, 80.0 }[this.intensity] * R(0.7, 1.15);
			this.gustNext = this.T + ((this.intensity == 2) ? R(5.0, 14.0) : R(16.0, 30.0));
			if (this.intensity == 2)
			{
				this.gustStr *= R(1.1, SnowmanPace);
			}
		}

		private void UpdateStorm(double dt, double w)
		{
			this.stormOn = this.intensity == 2 && this.snowOn;
			if (!this.stormOn || App.PerfMode == 0 || this.W < 10.0)
			{
				if (this.eddies.Count > 0)
				{
					this.eddies.Clear();
				}
				return;
			}
			// Iterating backwards keeps RemoveAt from skipping the next eddy.
			for (int i = this.eddies.Count - 1; i >= 0; i--)
			{
				Scene.Eddy e = this.eddies[i];
				e.Age += dt;
				this.Air0(e.X, e.Y, w, 1.0, out double eu, out double ev);
				e.X += (e.Vx + eu * 0.55) * dt;
				e.Y += (e.Vy + ev * 0.3) * dt;
				if (e.Age >= e.Life || e.X < -e.R * 2.0 || e.X > this.W + e.R * 2.0)
				{
					this.eddies.RemoveAt(i);
				}
				else
				{
					this.eddies[i] = e;
				}
			}
			int cap = ((App.PerfMode == 2) ? 3 : 2);
			if (this.T > this.eddyNext && this.eddies.Count < cap)
			{
				this.eddyNext = this.T + R(2.5, 7.0);
				double str = R(110.0, 210.0);
				// Air y is measured up from the bottom, so new eddies start at least 120 px above
				// the ground line.
				this.eddies.Add(new Scene.Eddy
				{
					X = R(this.W * 0.05, this.W * 0.95),
					Y = R((double)this.H - this.GroundY + 120.0, (double)this.H * 0.95),
					Vx = R(-25.0, 25.0),
					Vy = R(-15.0, 15.0),
					R = R(120.0, 260.0),
					S = 2.0 * str * ((!(rnd.NextDouble() < 0.5)) ? 1 : (-1)),
					Up = str * R(0.15, 0.45),
					Life = R(6.0, 12.0)
				});
			}
			// Devils run on their own timer and are added regardless of cap.
			if (this.T > this.devilNext)
			{
				this.devilNext = this.T + ((App.PerfMode == 2) ? R(90.0, 180.0) : R(130.0, 240.0));
				bool left = rnd.NextDouble() < 0.5;
				double str2 = R(240.0, 320.0);
				// A devil enters 60 px off one side at W/14 to W/9 px/s. At W 1920 that is about
				// 137–213 px/s, roughly 9–14 s to cross, matching its life.
				this.eddies.Add(new Scene.Eddy
				{
					X = (left ? (-60.0) : ((double)this.W + 60.0)),
					Y = (double)this.H - this.GroundY + R(70.0, 120.0),
					Vx = ((left ? 1 : (-1)) * R((double)this.W / 14.0, (double)this.W / 9.0)),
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
			this.Air(x, y, w, 1.0, out u, out v);
		}

		private void Air(double x, double y, double w, double depth, out double u, out double v)
		{
			this.Air0(x, y, w, depth, out u, out v);
			if (this.eddies.Count == 0)
			{
				return;
			}
			// Shallow flakes feel eddies less. Depth 0.5 gives 0.35 + 0.65·0.25 ≈ 0.51.
			double near = ((depth >= 1.0) ? 1.0 : (0.35 + 0.65 * depth * depth));
			for (int i = 0; i < this.eddies.Count; i++)
			{
				Scene.Eddy e = this.eddies[i];
				double ex = x - e.X;
				double ey = y - e.Y;
				double r2 = e.R * e.R;
				double d2 = ex * ex + ey * ey;
				if (d2 > r2 * 16.0)
				{
					continue;
				}
				// Ordinary eddies swell and fade as a half sine over their life. Devils reach full
				// strength in 1.5 s and fade over their last 2 s.
				double env = Math.Sin(Math.PI * Math.Min(1.0, e.Age / e.Life));
				if (e.Devil)
				{
					env = Math.Min(1.0, Math.Min(e.Age / 1.5, (e.Life - e.Age) / 2.0));
				}
				// At distance R the influence is half; at 4 R it is 1/17, beyond which the loop
				// skips the eddy.
				double f = env * near / (1.0 + d2 / r2);
				// Adding (-ey, ex) spins the air around the centre, with the sign of S giving the
				// direction. A devil's updraft falls off with the square of the 1/(1 + d²/r²)
				// factor, so it stays narrow.
				u += (0.0 - ey) * e.S / e.R * f;
				v += (ex * e.S / e.R * f + (e.Up * f) * (e.Devil ? (1.0 / (1.0 + d2 / r2)) : 1.0));
			}
		}

		private void Air0(double x, double y, double w, double depth, out double u, out double v)
		{
			double A = new double[3] { 8.0, 10.0, 18.0 }[this.intensity];
			if (this.stormOn)
			{
				A = Scene.DriftShadeDepth;
			}
			double A2 = x * 0.0047 + this.T * 0.23;
			double B = y * 0.0061 - this.T * 0.17;
			double C = x * 0.011 - this.T * 0.31 + 1.7;
			double D = y * 0.0083 + this.T * 0.27;
			u = A * (Math.Cos(B) * Math.Sin(A2) + 0.6 * Math.Cos(D) * Math.Sin(C));
			v = -A * 0.55 * (Math.Cos(A2) * Math.Sin(B) * 0.77 + 0.6 * Math.Cos(C) * Math.Sin(D) * 1.33);
			// Layers with depth below 1 feel the gust up to 1.4 s later (at depth 0), so the front
			// sweeps through front to back.
			double G = this.T - this.gustT0 - ((depth < 1.0) ? ((1.0 - depth) * 1.4) : 0.0);
			if (G > 0.0 && G < 9.0)
			{
				double speed = (double)this.W / 2.4;
				// The front starts 300 px off one edge and moves at W/2.4 px/s. At W 1920 it
				// crosses the screen plus margins in about 3.1 s. The 9 s window leaves the slow
				// tail time to fade.
				double pushX = ((this.gustDir > 0.0) ? (-300.0 + G * speed) : ((double)this.W + 300.0 - G * speed));
				double d = (pushX - x) * this.gustDir;
				// Ahead of the front (d < 0) the push falls off as a Gaussian. Behind it, it
				// decays exponentially over 0.3 W, so wind lingers after the front passes.
				double front = ((d < 0.0) ? Math.Exp(-d * d / 28900.0) : Math.Exp(-d / ((double)this.W * 0.3)));
				// The gust fades linearly over its last 2 s (G from 7 to 9).
				double env = Math.Min(1.0, (9.0 - G) / 2.0);
				u += (double)this.gustDir * this.gustStr * front * env;
				double lift = (this.stormOn ? 0.75 : 0.22);
				v += this.gustStr * lift * Math.Exp(-d * d / 19600.0) * env;
				if (this.stormOn && d < 0.0)
				{
					v -= this.gustStr * 0.25 * Math.Exp(-d * d / 176400.0) * env;
				}
			}
			u += w;
		}

		/// <summary>
		/// Th is kept across respawns, so the same flakes stay active as the live level rises and
		/// falls. A flake whose Th is above the level comes back dormant.
		/// </summary>
		private void Respawn(ref Scene.Flake f, double lvl)
		{
			double th = f.Th;
			f = this.NewFlake(initial: false, f.Crystal);
			f.Th = th;
			f.Dormant = th > lvl;
		}

		private void UpdateFlakes(double dt)
		{
			double w = this.Wind();
			this.UpdateGusts();
			this.UpdateStorm(dt, w);
			bool real = !this.pixelOn;
			if (real)
			{
				this.StepRealWind(dt);
			}
			Scene.SnowMode m = Scene.RealMode[this.intensity];
			double lvl = this.LiveLevel();
			bool coverOn = this.windowSnowOn && this.piles.Count > 0;
			// exp(-2.6·dt) gives the same decay per second at any frame rate; so does k below.
			double dragF = Math.Exp(-2.6 * dt);
			for (int i = 0; i < this.flakes.Length; i++)
			{
				// Every path that changes f stores it back into flakes before moving on.
				Scene.Flake f = this.flakes[i];
				if (f.Dormant)
				{
					// Once the live level reaches a dormant flake's Th, it re-enters 8–80 px above
					// the top.
					if (f.Th > lvl)
					{
						continue;
					}
					f.Dormant = false;
					f.Y = 0.0 - this.R(8.0, 80.0);
				}
				if (f.Settle > 0.0)
				{
					f.Settle -= dt;
					if (f.Settle <= 0.0)
					{
						this.Respawn(ref f, lvl);
					}
					this.flakes[i] = f;
					continue;
				}
				double prevY = f.Y;
				if (this.cursorWindOn)
				{
					double mx = f.X - this.mouse.X;
					double my = f.Y - this.mouse.Y;
					double d2 = mx * mx + my * my;
					// The cursor pushes flakes within 85 px (7225 = 85²). The lower bound avoids
					// dividing by a near-zero distance.
					if (d2 < 7225.0 && d2 > 0.01)
					{
						double d = Math.Sqrt(d2);
						double fall = 1.0 - d / 85.0;
						f.Px += mx / d * fall * 1500.0 * dt + this.mouseVel.X * fall * 0.04;
						f.Py += my / d * fall * 1500.0 * dt + this.mouseVel.Y * fall * 0.04;
					}
				}
				f.Px *= dragF;
				f.Py *= dragF;
				if (real)
				{
					this.Field(f.X, f.Y, f.Z, out double tx, out double tv);
					double rs = this.RealScale(ref f);
					double tau = m.Tau + f.Z * 0.04;
					double k = 1.0 - Math.Exp(-dt / tau);
					f.Vx += (tx * rs - f.Vx) * k;
					f.Vyc += (tv * rs - f.Vyc) * k;
					// The small term keeps the division finite for a still flake. The wobble is
					// applied across the direction of motion.
					double sp = Math.Sqrt(f.Vx * f.Vx + f.Vyc * f.Vyc) + 1e-06;
					double wob = Math.Sin(this.T * f.Wf * 3.14 + f.Wob) * rs * m.Wob;
					f.X += (f.Vx - f.Vyc / sp * wob + f.Px) * dt;
					f.Y += (f.Vyc + f.Vx / sp * wob + f.Py) * dt;
					if (this.flakeShape > 1)
					{
						f.Rot = Scene.TiltOf(f.Vx + f.Px, f.Vyc + f.Py);
					}
					// Leaving past -160 re-enters at W + 80, inside the other margin, so the flake
					// does not bounce back and forth.
					if (f.X < -160.0)
					{
						f.X += (double)this.W + 240.0;
					}
					else if (f.X > (double)this.W + 160.0)
					{
						f.X -= (double)this.W + 240.0;
					}
					if (f.Y < -200.0)
					{
						this.Respawn(ref f, lvl);
						this.flakes[i] = f;
						continue;
					}
					// Near flakes never land on piles or ground; they respawn only after passing
					// 40 px below the bottom.
					if (f.Near)
					{
						if (f.Y > (double)this.H + 40.0)
						{
							this.Respawn(ref f, lvl);
						}
						this.flakes[i] = f;
						continue;
					}
				}
				else
				{
					// Air takes y measured up from the bottom, hence H - f.Y.
					this.Air(f.X, (double)this.H - f.Y, w, this.stormOn ? f.Depth : 1.0, out double au, out double av);
					f.Tum += f.TumS * dt;
					double sway = Math.Cos(f.Tum) * f.SwayA * 0.5;
					double fall2 = f.Vy * this.speedK * (1.0 + 0.2 * Math.Sin(f.Tum * 2.0));
					double tau2 = (this.stormOn ? (f.Tau * (1.0 + Math.Max(0.0, 1.2 - f.Depth) * 2.2)) : f.Tau);
					double k2 = 1.0 - Math.Exp(-dt / tau2);
					f.Vx += (au * f.Depth * this.speedK + sway - f.Vx) * k2;
					f.Vyc += (fall2 - av * f.Depth - f.Vyc) * k2;
					f.X += (f.Vx + f.Px) * dt;
					f.Y += (f.Vyc + f.Py) * dt;
					if (!this.pixelOn)
					{
						f.Rot += (Scene.TiltOf(f.Vx + f.Px, f.Vyc + f.Py) - f.Rot) * Math.Min(1.0, dt * 7.0);
					}
					if (f.X < -30.0)
					{
						f.X += (double)this.W + 60.0;
					}
					else if (f.X > (double)this.W + 30.0)
					{
						f.X -= (double)this.W + 60.0;
					}
					if (f.Y < -120.0)
					{
						f.Y = -100.0;
					}
				}
				bool landed = false;
				bool spent = false;
				// Only descending flakes can land, and only where they cross the surface this
				// frame. One in twenty passes through; the break still ends the search for that
				// flake.
				if (coverOn && f.Y > prevY)
				{
					foreach (Pile pl in this.piles.Values)
					{
						if (f.X < pl.Left || f.X > pl.Left + pl.Width)
						{
							continue;
						}
						double s = pl.Surface(f.X);
						if (!double.IsNaN(s) && prevY < s && f.Y >= s)
						{
							if (this.rnd.NextDouble() < 0.95)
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
					bool dr = this.driftsOn && !this.immersive;
					// The floor is below the screen when immFull, the ground line when immersive
					// or without drifts, and the drift surface otherwise. Snow is deposited only
					// with drifts on and not immersive; otherwise the flake respawns.
					double by = (this.immFull ? ((double)this.H + 12.0) : (this.immersive ? (this.GroundY + 6.0) : (this.driftsOn ? this.GroundTop(f.X) : (this.GroundY + 6.0))));
					if (f.Y >= by)
					{
						if (dr)
						{
							this.Deposit(f.X, f.Size * 1.35 * (real ? m.DepK : 1.0));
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
					// Settle is the fade-out time before respawn. Draw scales size and alpha by
					// it.
					f.Settle = (real ? 0.25 : 0.5);
					f.Px = (f.Py = (f.Vx = (f.Vyc = 0.0)));
				}
				else if (spent)
				{
					this.Respawn(ref f, lvl);
				}
				this.flakes[i] = f;
			}
		}

		/// <summary>
		/// poly[0] and the last point close the shape. The rim is the points between, lowered by dy
		/// but never below poly[0].Y. Fewer than four points give an empty rim.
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
				c[j] = new Pt(poly[j + 1].X, Math.Min(poly[0].Y, (double)poly[j + 1].Y + dy));
			}
			return c;
		}

		private void DrawSparkles(IGfx g, Pt[] rim, double floorY, int seed)
		{
			if (rim.Length < 2)
			{
				return;
			}
			float left = rim[0].X;
			float right = rim[rim.Length - 1].X;
			// One candidate sparkle per 26 px of rim.
			int n = (int)((right - left) / 26f);
			for (int j = 0; j < n; j++)
			{
				// Mixing j and seed gives each sparkle a fixed position, phase and speed every
				// frame.
				uint h = (uint)((long)j * 2654435761L ^ (long)(ulong)unchecked((uint)seed * 40503u));
				double x = left + ((double)(h % 1000u) / 1000.0) * (double)(right - left);
				double phase = (double)((h >> 10) % 628u) / 100.0;
				double speed = 0.6 + (double)((h >> 20) % 100u) / 100.0 * 1.2;
				double v = Math.Sin(this.T * speed + phase);
				// A sparkle shows only near the sine's peak, with life running 0 to 1.
				if (v < 0.82)
				{
					continue;
				}
				double life = (v - 0.82) / 0.18;
				int ri = (int)((x - (double)left) / (double)Math.Max(1f, right - left) * (double)(rim.Length - 1));
				double surf = rim[Math.Max(0, Math.Min(rim.Length - 1, ri))].Y;
				double above = 2.0 + (double)((h >> 7) % 100u) / 100.0 * 16.0;
				// Sparkles that would reach within 1 px of the floor are skipped.
				if ((double)surf + above > floorY - 1.0)
				{
					continue;
				}
				double sz = 3u + ((h >> 13) % 5u);
				g.Sprite(Spr.Crystal, (float)(x - sz / 2.0), (float)((double)surf + above - sz / 2.0), (float)sz, (float)sz, (float)(life * 0.95), (float)(this.T * 40.0 % 360.0), (float)x, (float)((double)surf + above));
			}
		}

		public void Draw(IGfx g, bool snapshot = false)
		{
			if (this.Paused && !snapshot)
			{
				return;
			}
			double pres = 1.0 - 0.6 * this.immK;
			if (this.driftsOn && this.driftTop > 0.0 && this.driftGeo != null && !(this.immersive && this.immK > 0.995))
			{
				if (this.pixelOn)
				{
					float top = (float)(this.GroundY - Math.Max(30.0, this.driftTop));
					g.FillPolyGrad(this.driftGeo, this.driftGeo.Length, this.DriftGradNow, top, (float)this.GroundY);
					if (this.pixelRimRun.Length < this.driftRim.Length)
					{
						this.pixelRimRun = new Pt[this.driftRim.Length];
					}
					int rc = 0;
					for (int k = 1; k < this.driftRim.Length; k++)
					{
						// The rim is stroked only in runs that rise above the ground. Each run
						// starts from the point before its first raised segment.
						if (Math.Min(this.driftRim[k - 1].Y, this.driftRim[k].Y) < (float)this.GroundY)
						{
							if (rc == 0)
							{
								this.pixelRimRun[rc++] = this.driftRim[k - 1];
							}
							this.pixelRimRun[rc++] = this.driftRim[k];
						}
						else if (rc > 0)
						{
							g.StrokePoly(this.pixelRimRun, rc, Scene.RimC, 1.1f);
							rc = 0;
						}
					}
					if (rc > 0)
					{
						g.StrokePoly(this.pixelRimRun, rc, Scene.RimC, 1.1f);
					}
				}
				else
				{
					this.DrawDriftSurface(g);
					this.DrawSparkles(g, this.driftRim, this.GroundY, 0);
				}
			}
			if (this.windowSnowOn)
			{
				foreach (Pile pile in this.piles.Values)
				{
					if (pile.Geo == null)
					{
						continue;
					}
					var array = pile.Geo;
					foreach (Pt[] geo in array)
					{
						g.FillPolyGrad(geo, geo.Length, Scene.PileGrad, (float)(pile.Top - Scene.DriftShadeDepth), (float)pile.Top);
						if (this.pixelOn)
						{
							g.StrokePoly(geo, geo.Length - 1, Scene.PileRimC, 0.9f);
							continue;
						}
						Pt[] crest = Scene.Crest(geo, 0.0);
						Pt[] shade = Scene.Crest(geo, 2.4);
						g.StrokePoly(shade, shade.Length, Scene.ShadeC, 3.2f);
						g.StrokePoly(crest, crest.Length, Scene.CrestC, 1.3f);
						this.DrawSparkles(g, crest, pile.Top, (int)(pile.Id & 0xFFFF));
					}
				}
			}
			this.DrawTrees(g);
			this.DrawCleaner(g);
			if (!snapshot && this.kitten != null && this.KittenTaskbarVisible)
			{
				// The kitten is clipped out of the holes so it does not draw over them.
				bool clip = this.holes.Count > 0;
				if (clip)
				{
					g.PushExclude(this.holes, (float)this.W, (float)this.H);
				}
				this.kitten.Draw(g, this.GroundY - this.kitten.Hop);
				if (clip)
				{
					g.PopExclude();
				}
			}
			this.DrawBalls(g, snapshot);
			foreach (Scene.Clump c in this.clumps)
			{
				g.Sprite((!(c.SnowArea > 0.0) || this.pixelOn) ? Spr.Clump : CleanerMotion.ClodSprite.Value, (float)(c.X - c.Size * 0.5), (float)(c.Y - c.Size * 0.45), (float)c.Size, (float)(c.Size * 0.9), 1f, 0f, 0f, 0f);
			}
			for (int i = 0; i < this.flakes.Length; i++)
			{
				Scene.Flake f = this.flakes[i];
				if (f.Dormant)
				{
					continue;
				}
				double al = f.Alpha * this.flakeAK * pres;
				double sz;
				if (f.Settle > 0.0)
				{
					double s = f.Settle / (this.pixelOn ? 0.5 : 0.25);
					al *= s;
					sz = ((f.Crystal ? (f.Size * 2.2) : (f.Size * 2.6)) * (0.55 + 0.45 * s));
				}
				else
				{
					sz = (f.Crystal ? (f.Size * 2.2) : (f.Size * 2.6));
				}
				if (!this.pixelOn && (this.flakeShape <= 1 || f.Near))
				{
					double smx = f.Vx + f.Px;
					double smy = f.Vyc + f.Py;
					double speed = Math.Sqrt(smx * smx + smy * smy);
					double galpha = f.Alpha * this.flakeAK * (f.Near ? 2.4 : 2.1) * pres;
					if (f.Settle > 0.0)
					{
						galpha *= f.Settle / 0.25;
						speed = 0.0;
					}
					if (galpha < 0.015 || f.Y < -60.0 || f.Y > (double)this.H + 60.0)
					{
						continue;
					}
					double gw = f.Wpx * (f.Near ? 1.9 : SnowmanPace) * this.flakeWK;
					double gh = speed / 42.0 * (f.Near ? 1.3 : 1.0) * this.flakeLK;
					double len = gw + gh;
					double ux = ((speed > 0.01) ? (smx / speed) : 0.0);
					double uy = ((speed > 0.01) ? (smy / speed) : 1.0);
					double cx = f.X - ux * gh * 0.5;
					double cy = f.Y - uy * gh * 0.5;
					// 57.2958 converts radians to degrees. The angle is measured from straight
					// down.
					double rot = -Math.Atan2(ux, uy) * 57.2958;
					g.Sprite(f.Near ? FlakeShapes.Bokeh : FlakeShapes.Streak, (float)(cx - gw / 2.0), (float)(cy - len / 2.0), (float)gw, (float)len, (float)Math.Min(1.0, galpha), (float)rot, (float)cx, (float)cy);
					continue;
				}
				if (al < 0.02 || f.Y < -10.0 || f.Y > (double)this.H + 10.0)
				{
					continue;
				}
				if (this.pixelOn)
				{
					double gs = Clamp((f.Size - 0.8) / SnowmanPace, 0.0, 1.0);
					double stp = 1.0 + Math.Round(Math.Pow(gs, 2.4) * 4.0);
					double u = f.Phase * 7.31;
					// The fractional part of a fixed per-flake value picks a stable table entry.
					double fr = u - Math.Floor(u);
					int[] tbl = ((stp < 2.0) ? Scene.PxSmall : Scene.PxBig);
					int li = tbl[Math.Min(tbl.Length - 1, (int)(fr * (double)tbl.Length))];
					Sprite ps = Spr.PxFlakes[li];
					double ks = Math.Max(1.0, Math.Round(stp * this.pxSizeK * this.flakeWK));
					double ky = Math.Max(1.0, Math.Round(stp * this.pxSizeK * this.flakeLK));
					double kw = (double)ps.W * ks;
					double kh = (double)ps.H * ky;
					float kx = (float)Math.Round(f.X - kw / 2.0);
					float pxY = (float)Math.Round(f.Y - kh / 2.0);
					double pal = (0.62 + 0.38 * gs) * this.flakeAK * ((f.Settle > 0.0) ? (f.Settle / 0.5) : 1.0) * pres;
					g.Sprite(ps, kx, pxY, (float)kw, (float)kh, (float)Math.Min(1.0, pal), 0f, 0f, 0f);
				}
				else if (f.Crystal)
				{
					double squish = 0.35 + 0.65 * Math.Abs(Math.Cos(f.Tum * 0.8));
					g.Sprite(Spr.Crystal, (float)((double)f.X - sz * squish), (float)((double)f.Y - sz), (float)(sz * 2.0 * squish), (float)(sz * 2.0), (float)Math.Min(1.0, al * 1.7), (float)f.Rot, (float)f.X, (float)f.Y);
				}
				else
				{
					int sh = this.flakeShape;
					double bw = sz * FlakeShapes.W[sh];
					double shk = ((sh == 0) ? (0.8 + 0.4 * Math.Abs(Math.Sin((double)f.Phase * 3.1))) : 1.0);
					double stw = Math.Max(0.8, bw * this.flakeWK);
					double sth = Math.Max(0.8, bw * FlakeShapes.Aspect[sh] * shk * this.flakeLK);
					g.Sprite(FlakeShapes.Get(sh), (float)((double)f.X - stw / 2.0), (float)((double)f.Y - sth / 2.0), (float)stw, (float)sth, (float)Math.Min(1.0, al * SnowmanPace), (float)f.Rot, (float)f.X, (float)f.Y);
				}
			}
			if (this.garlandOn)
			{
				this.DrawGarland(g);
			}
			this.DrawGuests(g);
			this.DrawCards(g);
			if (!snapshot)
			{
				this.DrawLifeFront(g);
				this.DrawSculptHint(g);
			}
		}

		private void DrawGarland(IGfx g)
		{
			if (this.wire == null || this.garlandAlpha < 0.02)
			{
				return;
			}
			float ga = (float)this.garlandAlpha;
			Scene.Cord co = default(Scene.Cord);
			co.ga = ga;
			uint cord = Argb.Of(230, 30, 52, 38);
			var array = this.wire;
			foreach (Pt[] s in array)
			{
				g.StrokePoly(s, s.Length, gs(cord, 1.0, ref co), 1.6f);
			}
			uint[] pal = Scene.palettes[this.garlandPalette];
			for (int i = 0; i < this.bulbs.Count; i++)
			{
				Scene.Bulb b = this.bulbs[i];
				uint bc = pal[b.Color % pal.Length];
				double lvl = Clamp(this.BulbLevel(b, i) + 0.35 * b.Near + this.garlandFlash * (0.5 + 0.5 * Math.Sin(this.T * 40.0 + (double)i)), 0.0, 1.0);
				float lx = (float)b.X;
				float ly = (float)b.Y;
				double sw = b.Swing;
				if (this.pixelOn)
				{
					float bxx = (float)Math.Round(lx - 4f - Math.Sin(sw) * 9.0);
					g.Sprite(Spr.Glow(bc & 0xFFFFFFu), bxx + 4f - 17f, ly + 9f - 17f, 34f, 34f, (float)(lvl * 0.9) * co.ga, 0f, 0f, 0f);
					g.Sprite(Spr.PxLamp(bc & 0xFFFFFFu), bxx, (float)Math.Round((double)ly), 8f, 10f, (float)(0.55 + 0.45 * lvl) * co.ga, 0f, 0f, 0f);
					continue;
				}
				double mul = 0.45 + 0.55 * lvl;
				// Each channel is scaled by mul and blended toward white by 0.3·lvl, so brighter
				// bulbs also whiten.
				uint img = Argb.Rgb((int)((double)((bc >> PalPad) & 0xFFu) * mul + (double)(0xFFu - ((bc >> PalPad) & 0xFFu)) * 0.3 * lvl), (int)((double)((bc >> 8) & 0xFFu) * mul + (double)(0xFFu - ((bc >> 8) & 0xFFu)) * 0.3 * lvl), (int)((double)(bc & 0xFFu) * mul + (double)(0xFFu - (bc & 0xFFu)) * 0.3 * lvl));
				double an = (double)b.Angle * Math.PI / 180.0 + sw;
				double cs = Math.Cos(an);
				double sn = Math.Sin(an);
				// The bulb body sits 7.4 px from the socket along the rotated direction.
				float tx = (float)((double)lx - 7.4 * sn);
				float ty = (float)((double)ly + 7.4 * cs);
				g.Sprite(Spr.Glow(bc & 0xFFFFFFu), tx - 18f, ty - 18f, 36f, 36f, (float)(lvl * 0.9) * co.ga, 0f, 0f, 0f);
				g.Ellipse((float)((double)lx - 1.0 * sn), (float)((double)ly + 1.7 * cs), 2.3f, 2f, gs(Argb.Rgb(46, 70, 52), 1.0, ref co), 0u, 0f);
				g.Ellipse(tx, ty, 3.3f, 4.6f, gs(img, 1.0, ref co), 0u, 0f);
				g.Ellipse(tx - 1f, ty - 1.6f, 1.1f, 1.5f, gs(Argb.Of((int)(110.0 + 120.0 * lvl), 255, 255, 255), 1.0, ref co), 0u, 0f);
			}
		}

		private CleanerMotion CurrentCleanerMotion => ((this.cleanerKind != 4) ? CleanerMotion.Penguin : CleanerMotion.Snowman).Value;

		private void UpdateAnimatedCleaner(double dt)
		{
			bool big = this.cleanerKind == 4;
			CleanerMotion m = this.CurrentCleanerMotion;
			double old = this.cleanerPhase;
			double now = old + dt * (big ? SnowmanPace : 1.0);
			// While the phase is below 1.35 and the load is under 420, the snowman loops only the
			// first 1.35 of its cycle. Once the load reaches 420, the full m.Period applies and
			// the phase runs on into the release.
			double period = ((big && old < 1.35 && this.plowLoad < 420.0) ? 1.35 : m.Period);
			this.cleanerPhase = now % period;
			// The phase wraps modulo period, so travel adds one full cycle's distance per wrap.
			// Example: old 0.9, period 1.0, now 1.1 gives phase 0.1 and travel D(0.1) - D(0.9) +
			// D(1.0).
			double travel = m.Distance(this.cleanerPhase) - m.Distance(old) + Math.Floor(now / period) * m.Distance(period);
			this.tractorX += travel;
			CleanerMotion.Frame frame = m.At(this.cleanerPhase);
			double tipX = this.tractorX + (double)frame.TipX;
			double capacity = (double)(big ? 900 : 450);
			// Scraping needs the tip within 4 px (snowman) or 7 px of the baseline. The phase must
			// also be outside the window from Release to Release + 0.9.
			bool scraping = m.Baseline - (double)frame.TipY <= (double)(big ? 4 : 7) && (this.cleanerPhase < m.Release || this.cleanerPhase > m.Release + 0.9);
			if (scraping)
			{
				double prevTip = this.tractorX - travel + (double)m.At(old).TipX;
				// The scrape spans from last frame's tip to this frame's tip, so a long step skips
				// no ground. The amount taken is capped by the room left in the load.
				double scraped = this.Scrape(Math.Min(tipX, prevTip) - 4.0, Math.Max(tipX, prevTip) + 5.0, Math.Max(0.0, capacity - this.plowLoad));
				this.plowLoad += scraped;
				this.crunchAcc += travel;
				if (this.crunchAcc >= 30.0 && this.plowLoad > 2.0)
				{
					this.crunchAcc = 0.0;
					Sound.Play("crunch" + this.rnd.Next(0, 3), 0.25);
				}
			}
			this.ClearCleanerTrail(scraping ? tipX : this.tractorX + (double)(big ? 41 : 37));
			// The throw fires once per cycle, on the frame whose phase crosses Release with
			// something loaded.
			if (old < m.Release && this.cleanerPhase >= m.Release && this.plowLoad > 0.0)
			{
				// The square root makes size follow area. Half a penguin load (225 of 450) gives a
				// ratio of about 0.71.
				double ratio = Math.Sqrt(Math.Min(1.0, this.plowLoad / capacity));
				double pileHeight = ((big ? 19 : ToolCount) * ratio);
				double w = this.GroundY + 1.0 - m.Baseline;
				this.ThrowCleanerSnow(this.plowLoad, tipX, w + (double)frame.TipY - pileHeight * 0.45, (big ? 38 : 21) * ratio * 0.4, 1.0, big ? 1.12 : 1.0);
				this.plowLoad = 0.0;
				Sound.Play("swish", 0.3);
			}
		}

		private void DrawAnimatedCleaner(IGfx g)
		{
			bool big = this.cleanerKind == 4;
			CleanerMotion m = this.CurrentCleanerMotion;
			CleanerMotion.Frame frame = m.At(this.cleanerPhase);
			float y = (float)(this.GroundY + 1.0 - m.Baseline);
			g.Sprite(m.Texture(frame), (float)this.tractorX, y, 88f, m.Height, 1f, 0f, 0f, 0f);
			if (!(this.plowLoad <= 1.0))
			{
				double ratio = Math.Sqrt(Math.Min(1.0, this.plowLoad / (big ? 900 : 450)));
				float w = (float)((big ? 38 : 21) * ratio);
				float h = (float)((big ? 19 : ToolCount) * ratio);
				g.Sprite(this.pixelOn ? Spr.Clump : CleanerMotion.LoadSprite.Value, (float)(this.tractorX + (double)frame.TipX) - w / 2f, (float)((double)y + (double)frame.TipY) - h, w, h, 1f, 0f, 0f, 0f);
			}
		}

		public bool WantsMouse { get; private set; }

		private double GroundSupport(Ball b, double x, double above)
		{
			double surf = this.GroundTop(x) - (double)b.R * 0.82;
			if (this.windowSnowOn)
			{
				foreach (Pile p in this.piles.Values)
				{
					if (x >= p.Left && x <= p.Left + p.Width)
					{
						double s = p.Surface(x);
						if (!double.IsNaN(s))
						{
							// A pile counts only if it is no more than 2 px above "above", so a
							// ball under a ledge does not jump onto it.
							double surface = Math.Min(p.Top - (double)b.R, s - (double)b.R * 0.82);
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

		private double Support(Ball b, double x, double above, out Ball on)
		{
			double surf = this.GroundSupport(b, x, above);
			on = null;
			foreach (Ball other in this.balls)
			{
				if (other == b || other.Dragging || other.Y <= above)
				{
					continue;
				}
				double dx = Math.Abs(other.X - x);
				double reach = (other.R + b.R) * 0.84;
				// Another ball supports this one only within 0.8 of the reach horizontally. The
				// resting height comes from circles overlapping to 84 % of their radii.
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

		private Ball BallOn(Ball b)
		{
			foreach (Ball other in this.balls)
			{
				if (other != b && !other.Dragging && !(other.Vy != 0.0))
				{
					// Probing 0.5 px above a resting ball finds what it sits on; a match means it
					// rests on b.
					this.Support(other, other.X, other.Y - 0.5, out Ball on);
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
