using System;
using System.Collections.Generic;
using System.Windows;

namespace Zalbevel
{
	internal sealed partial class Scene
	{
		private const int MaxSplats = 6;
		private const double Gravity = 1500;
		private const int MaxBalls = 60;
		private const double StackGap = 0.25;
		private const int Substeps = 2;
		private const double GrabPull = 330, GrabDamp = 25;
		private const double BirthLife = 0.3;
		private const double DecorDelay = 0.3;
		private const double DecorLife = 1;
		private const double DecorAboveFade = 0.2;
		private const double SideGap = 0.5;

		private Ball TopBall(double x, double y)
		{
			// Nothing under a window can be picked.
			if (UnderWindow(x, y))
				return null;
			Ball best = null;
			foreach (Ball b in balls)
				if (b.Contains(x, y) && (best == null || b.Y < best.Y))
					best = b;
			return best;
		}

		// Decor lives on the bottom ball and the one above it; the whole snowman travels as a group.
		private bool IsSnowmanPart(Ball b)
		{
			if (b.Decor > 0)
				return true;
			Ball on = BallOn(b);
			return on != null && on.Decor > 0;
		}

		// Snow can be pulled out only near the top of the ground drift.
		private bool CanGrabSnow(double x, double y)
		{
			if (!driftsOn || !playOn || x < 0 || x > W || UnderWindow(x, y))
				return false;
			double gt = GroundTop(x);
			// From 12 pixels above the drift top down to 3 pixels below the ground line.
			return y <= GroundY + 3 && y >= gt - 12;
		}

		// The windowsill drift whose top surface the ball rests on, if any.
		private Pile PileUnder(Ball b, double x, double sy)
		{
			if (!windowSnowOn)
				return null;
			foreach (Pile p in piles.Values)
			{
				if (x < p.Left || x > p.Left + p.Width)
					continue;
				double s = p.Surface(x);
				// The ball is on the drift when its Y is within 1.5 of the rest height; that rest
				// height is the lower of the drift top and the surface, less 82% of R.
				if (!double.IsNaN(s) && Math.Abs(Math.Min(p.Top - b.R, s - b.R * 0.82) - sy) < 1.5)
					return p;
			}
			return null;
		}

		// Scoop snow out of a windowsill drift the way it is scooped off the ground.
		private void ScoopPile(Pile p, double x, double halfW, double volume)
		{
			int c = p.Col(x);
			if (c < 0)
				return;
			int w = Math.Max(2, (int)(halfW / 3));
			int a = Math.Max(0, c - w), b = Math.Min(p.H.Length - 1, c + w);
			if (a > b)
				return;
			// The same 4/3 bump, with w columns counted as 3 units each; halfW 9 gives w = 3, so V
			// 12 lowers the centre column by about 1.
			double f = volume / (w * 3.0 * 1.33);
			for (int i = a; i <= b; i++)
			{
				double d = (double)(i - c) / w;
				p.H[i] = Math.Max(0, p.H[i] - f * Math.Max(0, 1 - d * d));
			}
			p.Dirty = true;
		}

		// Taking snow out of the ground drift lowers it around x, never below a thin layer.
		private void Scoop(double x, double halfW, double volume)
		{
			if (drift.Length == 0)
				return;
			int a = Math.Max(0, (int)((x - halfW) / ColW)), b = Math.Min(drift.Length - 1, (int)((x + halfW) / ColW));
			if (a > b)
				return;
			// The bump 1 - t² over t in -1..1 has area 4/3 (the 1.33), so removing volume V across
			// halfW lowers the peak by V / (halfW * 4/3); halfW 12 and V 16 give a 1-pixel dip at
			// the centre. Drift columns are 4 pixels apart.
			double f = volume / (halfW * 1.33); // removing V lowers D(x) by ~f*(1-t^2)
			for (int i = a; i <= b; i++)
			{
				double d = (i * ColW - x) / halfW;
				// Never lowered below 1.2, so a thin layer always remains.
				drift[i] = Math.Max(1.2, drift[i] - f * Math.Max(0, 1 - d * d));
			}
			driftDirty = true;
		}

		// Turning sculpt mode off releases anything currently held.
		public void SetSculpting(bool on)
		{
			if (on == sculpting)
				return;
			// During a group drag dragBall is also set, so this releases groups as well.
			if (dragBall != null)
				MouseUp();
			sculpting = on;
		}

		// A light hint pinned to the top edge for as long as sculpt mode is on.
		private void DrawSculptHint(IGfx g)
		{
			if (!sculpting)
				return;
			Sprite s = Spr.Text(Lang.T("Катайте комы и ставьте три друг на друга. Esc — выйти.", "Roll snowballs and stack three. Esc to exit."), 13f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
			float w = (float)Math.Min(s.W / 2f + 36, W - 24);
			if (w <= 16f)
				return;
			float x = (float)(W - w) / 2f;
			g.Sprite(TreeArt.Panel((int)w, 42), x, 24, w, 42, 1, 0, 0, 0);
			g.Sprite(s, x + 12, 24 + (42 - s.H / 2f) / 2f, w - 24, s.H / 2f, 1, 0, 0, 0);
		}

		public void MouseDown(double x, double y)
		{
			// The tree, the life layer and the guests get first claim on a press.
			if (TreeMouseDown(x, y))
				return;
			if (LifeMouseDown(x, y))
				return;
			if (GuestsMouseDown(x, y))
				return;
			if (!playOn && !sculpting)
				return;
			Ball grab = TopBall(x, y);
			if (grab != null)
			{
				List<Ball> stack = StackFrom(grab);
				if (stack.Count > 1 || IsSnowmanPart(grab))
				{
					StartGroupDrag(stack, x, y);
					return;
				}
				dragBall = grab;
			}
			else
			{
				// The ball cap applies even in sculpt mode, where snow can be grabbed anywhere and
				// not only at the drift top.
				if (!sculpting && !CanGrabSnow(x, y) || balls.Count >= MaxBalls)
					return;
				// Grabbing snow starts a new ball at the ground level under the cursor.
				grab = new Ball { X = x, R = 12, Birth = 0 };
				// Starts sunk by 18% of its radius into the snow, the same resting depth used
				// elsewhere (R * 0.82).
				grab.Y = GroundTop(x) - grab.R * 0.82;
				balls.Add(grab);
				Sound.Play("snow_pat" + rnd.Next(0, 6), 0.3);
				for (int i = 0; i < 6; i++)
					PuffAt(x + R(-10, 10), GroundTop(x) - 2, R(-40, 40), -R(20, 70), R(1.5, 3));
				dragBall = grab;
			}
			dragBall.Dragging = true;
			dragBall.Vy = 0;
			dragBall.Vx = 0;
			dragOffset = new Point(dragBall.X - x, dragBall.Y - y);
			dragTarget = new Point(dragBall.X, dragBall.Y);
			padAcc = 0;
		}

		public void MouseMove(double x, double y)
		{
			if (TreeMouseMove(x, y))
				return;
			if (dragBall != null)
				dragTarget = new Point(x + dragOffset.X, y + dragOffset.Y);
		}

		public void MouseUp()
		{
			// Cleared before the tree gets the release, so it never stays set when the tree takes
			// the event.
			mittenDown = false;
			if (TreeMouseUp())
				return;
			if (dragGroup != null)
			{
				EndGroupDrag();
				return;
			}
			Ball b = dragBall;
			if (b == null)
				return;
			dragBall = null;
			b.Dragging = false;
			b.Vy = 0;
			// Only a bare ball with nothing on it can be thrown; a snowman part just drops.
			bool loose = b.Decor == 0 && BallOn(b) == null;
			// A flick upward faster than 260 throws; mouseVel.Y of -1000 gives Vy -600, capped at
			// -1150.
			if (loose && mouseVel.Y < -260)
			{
				b.Vy = Clamp(mouseVel.Y * 0.6, -1150, 0);
				b.Vx = Clamp(mouseVel.X * 0.5, -650, 650);
				b.Thrown = true;
			}
			else
			{
				// Sideways speeds under 150 are treated as a plain release.
				b.Vx = Math.Abs(mouseVel.X) < 150 ? 0 : Clamp(mouseVel.X * 0.3, -340, 340);
				if (loose && Math.Abs(mouseVel.X) > 600 && mouseVel.Y < 100)
				{
					b.Thrown = true;
					b.Vx = Clamp(mouseVel.X * 0.5, -650, 650);
				}
			}
			snowmenDirty = true;
		}

		// Moves a single held ball toward the cursor; rolled through snow, it grows and takes
		// that snow away from the drift.
		private void MoveDragged(Ball b, double dt)
		{
			// Frame-rate independent easing: at 60 fps k is about 0.31, so the ball covers about
			// 31% of the remaining gap each frame.
			double k = 1 - Math.Exp(-dt * 22);
			double nx = Clamp(b.X + (dragTarget.X - b.X) * k, b.R * 0.5, W - b.R * 0.5);
			double ny = b.Y + (dragTarget.Y - b.Y) * k;
			Ball box;
			// The probe starts just above the higher of the old and new positions, so dragging
			// downward still finds the surface the ball is leaving.
			double capG = Support(b, nx, Math.Min(ny, b.Y) - 1, out box);
			ny = Math.Min(ny, capG);
			if (box == null && ny > capG - b.R * 0.9)
				ny = capG;	// Close enough to the ground to count as being on it

			double dx = nx - b.X, dy = ny - b.Y;
			double dist = Math.Sqrt(dx * dx + dy * dy);
			if (dist < 0.01)
				return;
			// Snow only sticks to a ball rolling on the ground, not on another ball or in the air
			bool grounded = box == null && ny >= capG - 3;
			Pile pile = grounded ? PileUnder(b, nx, capG) : null;
			if (grounded && (driftsOn || pile != null))
			{
				// Deeper ground snow packs on faster; a windowsill drift always gives full speed
				double spd = pile != null ? 1 : Clamp((GroundY - GroundTop(nx)) / 12, 0.12, 1);
				// Growth fades linearly to zero as R approaches MaxR, so a ball can never grow
				// past it.
				double gain = dist * 0.055 * spd * Math.Max(0, 1 - b.R / MaxR);
				if (gain > 0.001)
				{
					b.R = Math.Min(MaxR, b.R + gain);
					double vol = Math.PI * b.R * gain;	// snow taken from the drift
					if (pile != null)
						ScoopPile(pile, nx, b.R * 0.9, vol * 2);
					else
						Scoop(nx, b.R * 1.1, vol * 3.4);
				}
				padAcc += dist;
				if (padAcc > 34 + b.R * 0.8)
				{
					padAcc = 0;
					Sound.Play("snow_pat" + rnd.Next(0, 6), 0.22 + Math.Min(b.R, MaxR) / MaxR * 0.12);
				}
				// 57.3 is degrees per radian; rolling dx over radius R turns the ball by dx / R
				// radians.
				b.Rot += (dx / Math.Max(b.R, 1)) * 57.3;	//	Snowballs can roll nicely, if you so choose
			}
			b.X = nx;
			b.Y = Math.Min(ny, capG);
		}

		private void UpdateBalls(double dt)
		{
			playOn = st.B("snowPlay");
			// Waits until the width is real before restoring saved snowmen.
			if (!snowmenLoaded && W > 10)
				LoadSnowmen();
			WantsMouse = MittenOn || TreeMode || sculpting || dragBall != null || GuestsWantMouse(mouse.X, mouse.Y) ||
				(playOn && (TopBall(mouse.X, mouse.Y) != null || CanGrabSnow(mouse.X, mouse.Y)));
			UpdateShots(dt);
			if (balls.Count == 0)
			{
				// The last ball's removal still reaches the save, or it comes back at the next start.
				if (snowmenDirty) { snowmenDirty = false; SaveSnowmen(); }
				return;
			}

			if (dragGroup != null)
				MoveGroup(dt);
			else if (dragBall != null)
				MoveDragged(dragBall, dt);

			// Squash springs back toward round
			foreach (Ball b in balls)
				if (!b.Dragging && (b.Sq != 1 || b.SqV != 0))
				{
					// Capped at 1/30 s so the stiff squash spring stays stable on long frames.
					double sdt = Math.Min(dt, 1.0 / 30.0);
					b.SqV += (-(b.Sq - 1) * 187 - b.SqV * 8.4) * sdt;
					b.Sq += b.SqV * sdt;
					if (Math.Abs(b.Sq - 1) < 0.001 && Math.Abs(b.SqV) < 0.01)
					{
						b.Sq = 1;
						b.SqV = 0;
					}
				}
			// Larger Y comes first, so a lower ball settles this frame before anything resting on
			// it reads its support.
			balls.Sort((a, c) => c.Y.CompareTo(a.Y));    // Back to front, so the resting order is right
			UpdateCreases(dt);
			// Balls that shatter on landing are removed after the loop.
			List<Ball> toShatter = new List<Ball>();

			foreach (Ball b in balls)
			{
				if (b.Birth < 1)
					b.Birth = Math.Min(1, b.Birth + dt / BirthLife);
				if (b.DecorT < 99)
					b.DecorT += dt;

				// Wobble spring runs whether or not the ball is being dragged
				b.WobV += (-b.Wob * 139 - b.WobV * 8.4) * dt;
				b.Wob += b.WobV * dt;

				if (!b.Dragging)
				{
					Ball box;
					double g = Support(b, b.X, b.Y - 0.5, out box);
					// Gravity also keeps a piled snowman sinking onto what is now under it
					if (b.Y < g - 0.5 || b.Vy < 0)
					{
						b.Vy += Gravity * dt;
						b.Y += b.Vy * dt;
						b.X += b.Vx * dt;
						if (b.Thrown)
							b.Rot += (b.Vx * dt / Math.Max(b.R, 1)) * 57.3;
						if (b.Y >= g)
						{
							b.Y = g;
							// Only a bare, undecorated thrown ball with nothing on it shatters,
							// and only when it falls faster than 430 onto the ground rather than
							// onto another ball.
							if (b.Thrown && b.Vy > 430 && box == null && b.Decor == 0 && BallOn(b) == null)
							{
								toShatter.Add(b);
								continue;
							}
							b.Thrown = false;
							// Above 260 it bounces back at 30% speed, so a landing at 500 rebounds
							// at -150; slower landings stop dead and make a sound.
							b.Vy = b.Vy > 260 ? -b.Vy * 0.3 : 0;
							if (b.Vy == 0)
								Sound.Play("snow_pat" + rnd.Next(0, 6), 0.25);
						}
					}
					else
					{
						b.Y = g;
						b.Vy = 0;
						b.Thrown = false;
						// On the ground a ball coasts and comes to rest; on a stack it sits dead still
						if (box == null && b.Decor == 0 && b.Vx != 0)
						{
							// About a 5% loss per frame at 60 fps, and it stops outright below 6.
							b.Vx *= 1 - Math.Min(1, 8 * 0.4 * dt);
							if (Math.Abs(b.Vx) < 6)
								b.Vx = 0;
							b.X += b.Vx * dt;
							b.Rot += (b.Vx * dt / Math.Max(b.R, 1)) * 57.3;
						}
						else
							b.Vx = 0;
						// Resting on another ball, it slides to sit centred over it.
						if (box != null)
						{
							double dxOff = box.X - b.X;
							if (Math.Abs(dxOff) > 0.3)
								b.X += dxOff * Math.Min(1, dt * 7);
						}
					}
					// Up to half the ball may hang past either screen edge.
					double nx = Clamp(b.X, b.R * 0.5, W - b.R * 0.5);
					if (nx != b.X)
						b.Vx = 0;	// Against an actual wall, not just each other
					b.X = nx;
				}
			}

			foreach (Ball b in toShatter)
				Shatter(b);

			// Snowman dressing checked only a couple of times a second
			dressCheckAcc += dt;
			if (dressCheckAcc > 0.4)
			{
				dressCheckAcc = 0;
				CheckSnowmen();
			}

			// Snowmen are saved once they've settled, never mid-drag
			saveAcc += dt;
			// saveAcc keeps counting while nothing has changed, so the first change after a quiet
			// spell saves as soon as no ball is held.
			if (snowmenDirty && saveAcc > 2 && dragBall == null)
			{
				saveAcc = 0;
				snowmenDirty = false;
				SaveSnowmen();
			}
		}

		// Three balls at rest stacked on the ground, none much bigger than the one beneath it,
		// get dressed as a snowman.
		private void CheckSnowmen()
		{
			foreach (Ball top in balls)
			{
				if (top.Dragging || top.Vy != 0)
					continue;
				Ball topBox;
				// Only a ball with no ball under it starts the chain; the chain must be exactly
				// three long, with nothing on the third.
				Support(top, top.X, top.Y - 0.5, out topBox);
				if (topBox != null)
					continue;
				Ball middle = BallOn(top);
				if (middle == null)
					continue;
				Ball bottom = BallOn(middle);
				if (bottom == null || BallOn(bottom) != null)
					continue;
				if (top.Decor != 0 || middle.Decor != 0 || bottom.Decor != 0)
					continue;
				// Each link may be at most 5% and 10% larger than the previous one.
				if (bottom.R > middle.R * 1.05) continue;
				if (middle.R > top.R * 1.1) continue;
				// Without Pro only one snowman is dressed; further ones bring up the offer instead
				if (!License.IsPro && (App.Instance?.SnowmenCount ?? 0) >= 1) { App.Instance?.OfferPro(this, bottom.X, bottom.Y - bottom.R); continue; }
				// Both dressed balls face the same random way
				bool flip = rnd.NextDouble() < 0.5;
				bottom.Decor = 1;	// Scarf
				middle.Decor = 2;	// Hat
				bottom.Flip = middle.Flip = flip;
				// Consecutive snowmen get different styles
				int s = rnd.Next(4);
				if (s == lastStyle) s = (s + 1 + rnd.Next(3)) % 4;	// A different one, but among all four
				lastStyle = s;
				bottom.Style = middle.Style = s;
				bottom.DecorT = 0;
				middle.DecorT = 0;
				middle.Out = bottom.Out;	// Both share one outfit
				Sound.Play("nose_pop", 0.4);
				snowmenDirty = true;
			}
		}

		private List<Ball> StackFrom(Ball b)
		{
			List<Ball> stack = new List<Ball> { b };
			Ball cur = b;
			// At most seven balls, and the Contains check stops a loop in the BallOn chain.
			for (int i = 0; i < 6; i++)
			{
				Ball above = BallOn(cur);
				if (above == null || stack.Contains(above))
					break;
				stack.Add(above);
				cur = above;
			}
			return stack;
		}

		private void StartGroupDrag(List<Ball> stack, double x, double y)
		{
			dragGroup = stack;
			dragRel.Clear();
			for (int i = 0; i < stack.Count; i++)
			{
				Ball b = stack[i];
				b.Dragging = true;
				b.Vx = b.Vy = 0;
				b.DVx = b.DVy = 0;
				// bottom ball is the leader; others keep their offset from the ball beneath them
				dragRel.Add(i == 0 ? new Point(0, 0) : new Point(b.X - stack[i - 1].X, b.Y - stack[i - 1].Y));
			}
			dragBall = stack[0];
			dragOffset = new Point(dragBall.X - x, dragBall.Y - y);
			dragTarget = new Point(dragBall.X, dragBall.Y);
			Sound.Play("snowman_boing", 0.28);
		}

		private void MoveGroup(double dt)
		{
			List<Ball> stack = dragGroup;
			// Long frames are capped at 1/30 s and split into substeps, so the stiff springs stay
			// stable.
			dt = Math.Min(dt, 1.0 / 30.0);
			Ball bottom = stack[0];
			double gx = Clamp(dragTarget.X, bottom.R * 0.5, W - bottom.R * 0.5);
			double capG = Support(bottom, gx, Math.Min(dragTarget.Y, bottom.Y) - 1, out _);
			double sub = Substeps;
			double subdt = dt / sub;
			// Never above bottom.R, so the leader cannot be dragged past the top edge.
			double targetY = Math.Max(bottom.R, Math.Min(dragTarget.Y, capG));

			for (int t = 0; t < sub; t++)
			{
				bottom.DVx += ((gx - bottom.X) * GrabPull - bottom.DVx * GrabDamp) * subdt;
				bottom.DVy += ((targetY - bottom.Y) * GrabPull - bottom.DVy * GrabDamp) * subdt;
				bottom.X += bottom.DVx * subdt;
				bottom.Y += bottom.DVy * subdt;
				if (bottom.Y > capG)
				{
					bottom.Y = capG;
					if (bottom.DVy > 0)
						bottom.DVy = 0;	// Stops at the ground
				}

				// Each ball springs toward its place on the one below, a little looser further up
				for (int i = 1; i < stack.Count; i++)
				{
					Ball b = stack[i];
					Ball o = stack[i - 1];
					Point off = dragRel[i];
					double tx = o.X + off.X, ty = o.Y + off.Y;
					// Level 1 gets spring 180 and damping 11.5; level 2 gets 150 and 10.
					double spring = 210 - i * 30, damp = 13 - i * 1.5;
					b.DVx += ((tx - b.X) * spring - b.DVx * damp) * subdt;
					b.DVy += ((ty - b.Y) * spring - b.DVy * damp) * subdt;
					b.X += b.DVx * subdt;
					b.Y += b.DVy * subdt;

					double ddx = b.X - tx, ddy = b.Y - ty;
					double dist = Math.Sqrt(ddx * ddx + ddy * ddy);
					// A tether keeps each ball within a quarter of the two radii of its place;
					// radii 20 and 16 allow 9 pixels.
					double maxLocal = (o.R + b.R) * StackGap;
					if (dist > maxLocal)
					{
						b.X = tx + ddx / dist * maxLocal;
						b.Y = ty + ddy / dist * maxLocal;
					}
				}
			}

			for (int i = 0; i < stack.Count; i++)
			{
				Ball b = stack[i];
				if (i > 0)
				{
					Ball pa = stack[i - 1];
					double dx = (b.X - (pa.X + dragRel[i].X)) / Math.Max(10, b.R);
					// Sideways lag behind its place becomes a lean, capped at ±1.6.
					b.Wob += (Clamp(dx * 2.2, -1.6, 1.6) - b.Wob) * Math.Min(1, dt * 14);
					b.WobV = 0;
				}
				double spd = Math.Sqrt(b.DVx * b.DVx + b.DVy * b.DVy);
				double dir = spd < 1 ? 0 : (Math.Abs(b.DVy) - Math.Abs(b.DVx)) / spd;
				// dir is +1 for purely vertical motion and -1 for horizontal; the deformation tops
				// out at 14% once the speed reaches 364.
				double sq = 1 + Clamp(spd / 2600, 0, 0.14) * dir;
				b.Sq += (sq - b.Sq) * Math.Min(1, dt * 12);
			}
		}

		private void EndGroupDrag()
		{
			List<Ball> stack = dragGroup;
			dragGroup = null;
			dragBall = null;
			for (int i = 0; i < stack.Count; i++)
			{
				Ball b = stack[i];
				b.Dragging = false;
				b.SqV = 0;
				b.Vx = 0;
				// Only upward drag speed carries over, at a quarter; downward speed is dropped so
				// the stack settles by gravity.
				b.Vy = Math.Min(0, b.DVy * 0.25);
				// The bottom ball gets 40% of the sideways wobble, the balls above get all of it.
				b.WobV += Clamp(b.DVx / 260, -3, 3) * (i == 0 ? 0.4 : 1);
			}
			Sound.Play("snow_pat" + rnd.Next(0, 6), 0.25);
			snowmenDirty = true;
		}

		// `dir` is the side the stack is pushed toward; each ball further up wobbles a little less
		private void WobbleStack(Ball from, double dir)
		{
			Ball cur = from;
			for (int i = 0; i < 4 && cur != null; i++, cur = BallOn(cur))
				cur.WobV += dir * (2.2 - i * 0.3);
			Sound.Play("snowman_boing", 0.35);
		}

		private void RemoveBall(Ball b)
		{
			balls.Remove(b);
			for (int i = 0; i < 10; i++)
				SpawnClump(b.X + R(-b.R, b.R) * 0.6, b.Y + R(-b.R, b.R) * 0.5,
					R(-60, 60), -R(40, 160), R(3, 7), 0);
			Sound.Play("splat", 0.4);
			snowmenDirty = true;
		}

		// Hitting the ground from the air breaks a ball open into clumps instead of settling.
		private void Shatter(Ball b)
		{
			balls.Remove(b);
			Sound.Play("splat", 0.45);
			int n = (int)Math.Min(18, 5 + b.R / 3);
			for (int i = 0; i < n; i++)
				SpawnClump(b.X + R(-b.R, b.R) * 0.6, b.Y + R(-b.R, b.R) * 0.4,
					R(-170, 170), -R(80, 260), R(2.5, 5.5), 0);
			if (driftsOn)	// A little lands in the drift where it broke up
				for (int o = -2; o <= 2; o++)
					Deposit(b.X + o * 4 * 2, b.R * 0.25);
			snowmenDirty = true;
		}

		// --- Throwing snowballs at the desktop ---

		// The ball comes up from below the middle of the screen and flies to where the user clicked.
		// On landing it hits whatever is there: a star, the cat, the tree, a snowman, a windowsill drift or the glass.
		public void ThrowSnowball(double tx, double ty)
		{
			double x0 = W / 2 + R(-W * 0.2, W * 0.2);
			double y0 = H + 20;
			double d = Math.Sqrt((tx - x0) * (tx - x0) + (ty - y0) * (ty - y0));
			// 1400 pixels per second, held between 0.35 and 0.7 s; a 700-pixel throw takes 0.5 s.
			shots.Add(new Shot { X0 = x0, Y0 = y0, X1 = tx, Y1 = ty, T = 0, Dur = Clamp(d / 1400, 0.35, 0.7) });
			Sound.Play("throw", 0.4);
		}

		private void UpdateShots(double dt)
		{
			// Runs backwards so RemoveAt does not skip the next entry.
			for (int i = shots.Count - 1; i >= 0; i--)
			{
				Shot s = shots[i];
				s.T += dt;
				if (s.T >= s.Dur)
				{
					shots.RemoveAt(i);
					SnowballHit(s.X1, s.Y1);
				}
				else
					shots[i] = s;
			}
			for (int i = splats.Count - 1; i >= 0; i--)
			{
				// Sits still for its hold time, then slides down the glass and fades out.
				Splat s = splats[i];
				s.Age += dt;
				// The 0.7 here must match the slide-and-fade span in DrawBalls.
				if (s.Age > s.Hold + 0.7)
					splats.RemoveAt(i);
				else
					splats[i] = s;
			}
			for (int i = snowPuffs.Count - 1; i >= 0; i--)
			{
				SnowPuff p = snowPuffs[i];
				p.Age += dt;
				p.Vy += 300 * dt;
				p.Vx *= 1 - Math.Min(1, 2 * dt);
				p.X += p.Vx * dt;
				p.Y += p.Vy * dt;
				if (p.Age >= p.Life)
					snowPuffs.RemoveAt(i);
				else
					snowPuffs[i] = p;
			}
		}

		private void PuffAt(double x, double y, double vx, double vy, double r)
		{
			snowPuffs.Add(new SnowPuff { X = x, Y = y, Vx = vx, Vy = vy, Age = 0, Life = R(0.35, 0.7), R = r });
		}

		private void SnowballHit(double x, double y)
		{
			Sound.Play("splat", 0.4);
			// A little splash of powder where it landed, so the impact reads even when no other snow is there
			for (int i = 0; i < 22; i++)
			{
				double a = R(0, 6.28), sp = R(60, 220);
				PuffAt(x, y, Math.Cos(a) * sp, Math.Sin(a) * sp - 50, R(2.5, 6));
			}
			// Targets are tried in this order and the first hit ends it; splats and drift knocks
			// happen only when nothing else was hit.
			if (StarHit(x, y))
				return;
			if (CatHit(x, y))
				return;
			if (TreeHit(x, y))			// Presents, if the tree is there
				return;
			Ball b = TopBall(x, y);
			if (b != null)				// A snowman wobbles away from the hit
			{
				WobbleStack(b, x < b.X ? 1 : -1);
				return;
			}
			// Drops the oldest first, so the list holds at most MaxSplats + 1.
			if (splats.Count > MaxSplats)
				splats.RemoveAt(0);
			splats.Add(new Splat { X = x, Y = y, Age = 0, Hold = R(0.5, 1.0), Size = R(64, 84),
				Rot = R(-25, 25), Kind = rnd.Next(Spr.Splats.Length) });
			// A hit on a windowsill drift knocks snow off it
			if (windowSnowOn)
			{
				foreach (Pile p in piles.Values)
				{
					if (x < p.Left || x > p.Left + p.Width) continue;
					double surf = p.Surface(x);
					// The hit counts if it lands within 30 pixels of the drift surface at that x.
					if (!double.IsNaN(surf) && Math.Abs(y - surf) <= 30)
					{
						double dig = p.Knock(x, 26);
						// One clump per 3 units dug, at most 10.
						int n = (int)Math.Min(10, dig / 3);
						for (int i = 0; i < n; i++)
							SpawnClump(x + R(-14, 14), surf + R(-4, 4), R(-90, 90), -R(20, 120), R(2, 4), 0);
						return;
					}
				}
			}
			if (garlandOn && y < 70)
				garlandFlash = 1;
		}


		private void DrawBalls(IGfx g, bool snapshot)
		{
			// The snowballs in flight
			foreach (Shot s in shots)
			{
				double k = s.T / s.Dur;
				double x = s.X0 + (s.X1 - s.X0) * k;
				// The arc rises to 120 pixels above the straight path at its midpoint, and the
				// ball shrinks from radius 18 to 12 on the way.
				double y = s.Y0 + (s.Y1 - s.Y0) * k - Math.Sin(k * Math.PI) * 120;
				double r = 18 - 6 * k;
				g.Sprite(Spr.BallShade, (float)(x - r), (float)(y - r), (float)(r * 2), (float)(r * 2), 1, 0, 0, 0);
			}
			// Splats stuck to the glass, sliding down and fading once their hold is over
			foreach (Splat s in splats)
			{
				// Starts 18% larger and shrinks to full size over 0.09 s.
				double grown = s.Age < 0.09 ? 1.18 - (0.18 * (s.Age / 0.09)) : 1; // Pops slightly larger on impact
				double drop = Math.Min(1, Math.Max(0, s.Age - s.Hold) / 0.7);
				double cy = s.Y + 28 * drop * drop;
				double d = s.Size * grown * (1 - 0.08 * drop);
				float a = (float)(1 - drop * drop);
				if (pixelOn)
				{
					// Pixel art sticks to the squares it was drawn in, so the burst is made of whole
					// clumps spreading outwards rather than one sprite smeared between them.
					for (int k = 0; k < 7; k++)
					{
						double ang = k * 0.9 + s.Rot;
						double rr = k == 0 ? 0 : d * 0.22;
						double cs = d * (k == 0 ? 0.42 : 0.2);
						g.Sprite(Spr.Clump, (float)(s.X + (Math.Cos(ang) * rr) - cs / 2), (float)(cy + (Math.Sin(ang) * rr) - cs / 2),
							(float)cs, (float)cs, a, 0, 0, 0);
					}
				}
				else
					g.Sprite(Spr.Splats[s.Kind], (float)(s.X - d / 2), (float)(cy - d / 2), (float)d, (float)d, a, (float)s.Rot, (float)s.X, (float)cy);
			}
			foreach (SnowPuff p in snowPuffs)
			{
				double k = p.Age / p.Life;
				g.Sprite(Spr.Clump, (float)(p.X - p.R), (float)(p.Y - p.R), (float)(p.R * 2), (float)(p.R * 1.8), (float)(1 - k), 0, 0, 0);
			}
			if (balls.Count == 0)
				return;
			// Behind mode cuts the holes out of the balls, except in snapshots and while a ball is held.
			bool behind = !snapshot && behindOn && holes.Count > 0 && dragBall == null;
			if (behind) g.PushExclude(holes, (float)W, (float)H);
			// The finally always pops the exclusion that was pushed, even if drawing throws.
			try { DrawBallList(g); }
			finally { if (behind) g.PopExclude(); }
		}

		// A crease only reads with another ball actually pressed against it.
		private void UpdateCreases(double dt)
		{
			foreach (Ball b in balls)
			{
				// Reset first, because these flags are set from the other ball of each touching
				// pair.
				b.HasAbove = false;
				b.HasBelow = false;
			}
			foreach (Ball b in balls)
			{
				Ball under;
				Support(b, b.X, b.Y - SideGap, out under);
				if (under != null && !b.Dragging && b.Vy == 0)
				{
					b.HasBelow = true;
					under.HasAbove = true;
					under.AboveR = b.R;
					under.AboveDX = b.X - under.X;
					b.BelowR = under.R;
					b.BelowDX = under.X - b.X;
					b.BelowDY = b.Y - under.Y;
				}
			}
			double a = Math.Min(1, dt * 6);
			double inR = Math.Min(1, dt * 8);
			foreach (Ball b in balls)
			{
				double ct = b.HasAbove && !pixelOn ? 0.63 : 0;
				double cb = b.HasBelow && !pixelOn ? 0.27 : 0;
				double cf = b.HasBelow && !pixelOn ? 1 : 0;
				b.CB += (cb - b.CB) * a;
				b.CT += (ct - b.CT) * a;
				b.CF += (cf - b.CF) * a;
				// Snapping to exactly zero matters: BodyOf re-renders at once when a crease value
				// reaches exactly 0, and a value only decaying towards zero would never reach it.
				if (b.CB < 0.004 && cb == 0)
					b.CB = 0;
				if (b.CT < 0.004 && ct == 0)
					b.CT = 0;
				if (b.CF < 0.004 && cf == 0)
					b.CF = 0;
				// How far off the ground it sits, and therefore how soft its own shadow should be
				double h = GroundSupport(b, b.X, b.Y - 0.5) + b.R * 0.82;
				double far = Math.Min(1, Math.Max(0, h - (b.Y + b.R * 0.82)) / (b.R * 5 + 60));
				Ball box;
				Support(b, b.X, b.Y - 0.5, out box);
				// Full shadow is 0.3; it is cut to 60% on a ball and fades with height above the
				// ground.
				double shadow = pixelOn ? 0 : 0.1 * 3 * (1 - far) * (box != null && !b.Dragging ? 0.6 : 1);
				b.ShA += (shadow - b.ShA) * inR;
				double ground = box == null && !b.Dragging && b.Vy == 0 && !pixelOn ? 1 : 0;
				b.CG += (ground - b.CG) * a;
				if (b.CG < 0.004 && ground == 0)
					b.CG = 0;
			}
		}

		private Sprite BodyOf(Ball b, double r)
		{
			BallLook look = new BallLook
			{
				Rot = -b.Rot * Math.PI / 180,
				CreaseTop = b.CT, AboveR = b.AboveR, AboveDX = b.AboveDX,
				CreaseBottom = b.CB, Feather = b.CF,
				BelowR = b.BelowR, BelowDX = b.BelowDX, BelowDY = b.BelowDY
			};
			look.Ground = b.CG;
			look.Decor = b.Decor;
			look.Style = b.Out.Hat == "" ? b.Style : b.Out.Hat == "none" ? 0 : 1;
			look.Flip = b.Flip ? -1 : 1;
			look.DecorA = b.Decor == 0 ? 0 : Math.Max(0, Math.Min(1, (b.DecorT - DecorDelay) / DecorLife));
			// How far the scarf of the dressed ball resting on this one has come in
			if (b.HasAbove)
				foreach (Ball o in balls)
					if (o.Decor == 1 && o.HasBelow && Math.Abs(o.X - b.X - b.AboveDX) < 0.5 && o.Y < b.Y)
					{
						look.AboveScarf = o.Out.Neck == "none" || o.Out.Neck == "bowtie" ? 0 : Math.Max(0, Math.Min(1, (o.DecorT - DecorAboveFade) / (DecorLife / 2)));
						break;
					}
			bool grad = ballGradT != null && driftsOn;
			if (grad)
			{
				look.TintR = tR;
				look.TintG = tG;
				look.TintB = tB;
				look.TintBl = tBl;
				look.Height = GroundY - b.Y;
			}
			BallLook cached = b.BodyLook;
			// Thresholds stop the body being re-rendered for changes too small to see.
			if (!(b.Body == null || Math.Abs(r - b.BodyR) >= 0.75 || Math.Abs(look.Rot - cached.Rot) >= 0.1
				|| Math.Abs(look.CreaseTop - cached.CreaseTop) > 0.02 || Math.Abs(look.CreaseBottom - cached.CreaseBottom) > 0.02
				|| Math.Abs(look.Feather - cached.Feather) > 0.04 || (look.CreaseTop > 0 && (Math.Abs(look.AboveDX - cached.AboveDX) > 0.5 || Math.Abs(look.AboveR - cached.AboveR) > 0.5))
				|| (look.Feather > 0 && (Math.Abs(look.BelowDX - cached.BelowDX) > 0.5 || Math.Abs(look.BelowDY - cached.BelowDY) > 0.5 || Math.Abs(look.BelowR - cached.BelowR) > 0.5))
				|| (Math.Abs(look.TintBl - cached.TintBl) > 0.03 || Math.Abs(look.TintR - cached.TintR) + Math.Abs(look.TintG - cached.TintG) + Math.Abs(look.TintB - cached.TintB) > 0.03)
				|| (grad && Math.Abs(look.Height - cached.Height) > 2) || (look.CreaseTop == 0 && cached.CreaseTop != 0) || (look.CreaseBottom == 0 && cached.CreaseBottom != 0)
				|| (look.Feather == 0 && cached.Feather != 0) || (look.Ground == 0 && cached.Ground != 0) || Math.Abs(look.Ground - cached.Ground) > 0.04
				|| look.Decor != cached.Decor || look.Style != cached.Style || look.Flip != cached.Flip || Math.Abs(look.DecorA - cached.DecorA) > 0.05
				|| Math.Abs(look.AboveScarf - cached.AboveScarf) > 0.05))
			{
				// Small drifts in tint and creases are re-rendered only every 40th frame;
				// an unchanged look reuses the body as it is.
				if (look.TintBl == cached.TintBl && look.TintR == cached.TintR && look.TintG == cached.TintG && look.TintB == cached.TintB
					&& look.CreaseTop == cached.CreaseTop && look.CreaseBottom == cached.CreaseBottom && look.Feather == cached.Feather && look.Ground == cached.Ground)
				{
					b.BodyLag = 0;
					return b.Body;
				}
				if (++b.BodyLag < 40)
					return b.Body;
			}
			b.BodyLag = 0;
			byte[] pixels;
			// Never rendered below radius 2; the previous pixels are passed in to be reused.
			pixels = BallArt.RenderBody(Math.Max(2, r), b.Seed, look, out int size, b.Body?.Px);
			if (b.Body == null)
			{
				b.Body = new Sprite(size, size, pixels);
				// Registered only once, when the body is first created.
				withBody.Add(b);
			}
			else
				b.Body.Update(size, size, pixels);
			b.BodyLook = look;
			b.BodyR = Math.Max(2, r);
			return b.Body;
		}
	}
}
