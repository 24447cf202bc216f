/*
 * Draws a radar display onto an Android canvas: a wedge-shaped field centred at (offset + grid*5,
 * grid*8), range arcs, heading tick lines, and the away-team objects in range, each placed by
 * scaling its own coordinates by meterRange. The constructor fixes maxRange from grid and applies
 * zoom level 2. ZoomInOut later rescales blasterRange and meterRange, which both Draw and
 * FindSelectedObject read, so touches match what was drawn. Draw runs once per frame and advances
 * a sweeping scan ring on each call. Selected objects get role-tinted cursor icons from
 * DrawSelectionCursor.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using System.Collections.Generic;


namespace ArtemisAway
{
	public class RadarViewport
	{
		/// <summary>
		/// Shared by every drawing step. Style and alpha left set by one step carry over, so later
		/// steps set them again before drawing.
		/// </summary>
		protected Paint paint;
		private readonly int offset;
		/// <summary>
		/// Layout unit in pixels; the radar centre sits 5 grid right of offset and 8 grid down.
		/// </summary>
		private readonly float grid;
		/// <summary>
		/// Outer radius, grid*5*sqrt(2), about 7.07*grid; grid=100 gives 707.1.
		/// </summary>
		private readonly float maxRange;
		/// <summary>
		/// Zoom-dependent blaster ring radius; meterRange is a tenth of it and is the pixels per
		/// unit of object distance and coordinates.
		/// </summary>
		private float blasterRange;
		private float meterRange;
		private readonly float strokeWidth;
		private readonly float cursorSize;
		/// <summary>
		/// Radius of the sweeping ring, grown on each Draw call and wrapped to 0 past maxRange.
		/// </summary>
		private float radarScan;
		private Drawable d_leader;
		private Drawable d_scout;
		private Drawable d_marine;
		private Drawable d_doctor;
		private Drawable d_tech;
		protected Color radarBackgroundColor;
		protected Color radarForegroundColor;
		private bool show_arc = true;

		public RadarViewport (Context context, float gridx, int offset) {
			grid = gridx;
			this.offset = offset;
			paint = new Paint ();
			maxRange = (float)Math.Sqrt (grid * grid * 25 + grid * grid * 25);
			ZoomInOut (2);
			// cursorSize and strokeWidth are fixed from the zoom-2 meterRange, and later ZoomInOut
			// calls leave them unchanged. With grid=100: meterRange ≈ 28.28, cursor half-size ≈
			// 56.6, stroke ≈ 2.83, clamped to at least 1.
			cursorSize = meterRange * 2;
			strokeWidth = meterRange / 10f;
			if (strokeWidth < 1) {
				strokeWidth = 1;
			}
			paint.StrokeWidth = strokeWidth;
			// Starting at blasterRange makes the scan ring visible from the first frame, since it
			// is only drawn beyond that radius.
			radarScan = blasterRange;
			radarBackgroundColor = Color.Black;
			radarForegroundColor = AwayTeamGame.GetAccentColor();

			d_leader = ContextCompat.GetDrawable (context, 2131230831);
			d_scout = ContextCompat.GetDrawable (context, 2131230833);
			d_marine = ContextCompat.GetDrawable (context, 2131230832);
			d_doctor = ContextCompat.GetDrawable (context, 2131230830);
			d_tech = ContextCompat.GetDrawable (context, 2131230834);

			// DrawSelectionCursor relies on d_marine being red outside its own retinting.
			d_leader.SetTint ((int)Color.White);
			d_scout.SetTint ((int)Color.Green);
			d_marine.SetTint ((int)Color.Red);
			d_doctor.SetTint ((int)Color.Cyan);
			d_tech.SetTint ((int)Color.Yellow);
		}

		public float GetMeterRange() {
			return meterRange;
		}

		public float GetStrokeWidth() {
			return strokeWidth;
		}

		public bool IsShowArc() {
			return show_arc;
		}

		public void ShowArc(bool show) {
			show_arc = show;
		}

		/// <summary>
		/// Zoom 0 divides by .5, making blasterRange twice maxRange, which sends Draw into its
		/// branch without blaster rings; zoom 1 to 3 give maxRange/1.5, /2.5 and /3.5. Any other
		/// value keeps the previous blasterRange but still recomputes meterRange from it.
		/// </summary>
		public void ZoomInOut (int zoom) {
			switch (zoom) {
			case 0:
				blasterRange = maxRange / .5f;
				break;
			case 1:
				blasterRange = maxRange / 1.5f;
				break;
			case 2:
				blasterRange = maxRange / 2.5f;
				break;
			case 3:
				blasterRange = maxRange / 3.5f;
				break;
			}
			meterRange = blasterRange / 10;
		}

		public void Draw (Canvas canvas, float angle, RoleSelection.Select role, bool blaster_mode, bool cover, AwayTeamView view) {
			// The clip rectangle's bottom-right corner lies 10 pixels past the radar centre at
			// (offset + grid*5, grid*8).
			RectF bounds = new RectF (offset - grid * 4, -grid * 2, offset + grid * 5 + 10, grid * 8 + 10);
			canvas.DrawColor (radarBackgroundColor);
			// Rotating, clipping and rotating back leaves the clip as this rectangle turned 45
			// degrees about the centre, while later drawing stays unrotated; the matching Restore
			// ends Draw.
			canvas.Save ();
			canvas.Rotate (45, offset + grid * 5, grid * 8);
			canvas.ClipRect (bounds);
			canvas.Rotate (-45, offset + grid * 5, grid * 8);
			if (cover) {
				paint.Color = Color.Red;
			} else {
				paint.Color = radarForegroundColor;
			}
			paint.SetStyle (Paint.Style.Stroke);
			bounds.Set (offset - grid * 2, grid, offset + grid * 12, grid * 15);
			// Android angles run clockwise from 3 o'clock, so 225 to 315 is the quarter centred
			// straight up. This outline has radius 7*grid, includes both radii, and is red when
			// cover is set.
			canvas.DrawArc (bounds, 225, 90, true, paint);
			if (cover) {
				paint.Color = radarForegroundColor;
			}
			// Arc at three meterRange, the same margin that lets objects slightly beyond maxRange
			// pass the range test below.
			bounds.Set (offset + grid * 5 - meterRange * 3, grid * 8 - meterRange * 3, offset + grid * 5 + meterRange * 3, grid * 8 + meterRange * 3);
			canvas.DrawArc (bounds, 225, 90, false, paint);
			if (maxRange > blasterRange) {
				bounds.Set (offset + grid * 5 - blasterRange, grid * 8 - blasterRange, offset + grid * 5 + blasterRange, grid * 8 + blasterRange);
				// The 20-degree sector from 260 to 280 is drawn as a faint fill at alpha 48, then
				// outlined at 160, plus a half-range arc inside it.
				if (show_arc) {
					paint.Alpha = 48;
					paint.SetStyle (Paint.Style.Fill);
					canvas.DrawArc (bounds, 260, 20, true, paint);
					paint.SetStyle (Paint.Style.Stroke);
					paint.Alpha = 160;
					canvas.DrawArc (bounds, 260, 20, true, paint);
					canvas.DrawArc (bounds, 225, 90, false, paint);
					bounds.Set (offset + grid * 5 - blasterRange / 2, grid * 8 - blasterRange / 2, offset + grid * 5 + blasterRange / 2, grid * 8 + blasterRange / 2);
					canvas.DrawArc (bounds, 260, 20, false, paint);
				} else {
					paint.SetStyle (Paint.Style.Stroke);
					paint.Alpha = 160;
					canvas.DrawArc (bounds, 225, 90, false, paint);
				}
				// Scan step is half a stroke per frame, about 1.41 pixels at grid=100. The ring
				// shows only between blasterRange and maxRange.
				radarScan += strokeWidth / 2;
				if (radarScan > maxRange) {
					radarScan = 0;
				}
				if (radarScan > blasterRange) {
					bounds.Set (offset + grid * 5 - radarScan, grid * 8 - radarScan, offset + grid * 5 + radarScan, grid * 8 + radarScan);
					canvas.DrawArc (bounds, 225, 90, false, paint);
				}
				// Ticks every 30 degrees that move with angle. For angle 0 the base is 195%30-45 =
				// -30, giving lines at -30, 0 and 30 degrees from straight up. For angle 10 the
				// base is -20, giving -20, 10 and 40. For non-negative angle the base stays in
				// [-45, -15).
				float unnormalized_ang = (angle + 195) % 30 - 45;
				double ang_rad = unnormalized_ang * Math.PI / 180;
				// Sin for x and minus cos for y make 0 degrees point up and positive angles turn
				// clockwise. Each tick runs from blasterRange out to maxRange.
				float xline0 = offset + grid * 5 + (float)(blasterRange * Math.Sin (ang_rad));
				float yline0 = grid * 8 - (float)(blasterRange * Math.Cos (ang_rad));
				float xline1 = offset + grid * 5 + (float)(maxRange * Math.Sin (ang_rad));
				float yline1 = grid * 8 - (float)(maxRange * Math.Cos (ang_rad));
				canvas.DrawLine (xline0, yline0, xline1, yline1, paint);
				unnormalized_ang += 30;
				ang_rad = unnormalized_ang * Math.PI / 180;
				xline0 = offset + grid * 5 + (float)(blasterRange * Math.Sin (ang_rad));
				yline0 = grid * 8 - (float)(blasterRange * Math.Cos (ang_rad));
				xline1 = offset + grid * 5 + (float)(maxRange * Math.Sin (ang_rad));
				yline1 = grid * 8 - (float)(maxRange * Math.Cos (ang_rad));
				canvas.DrawLine (xline0, yline0, xline1, yline1, paint);
				ang_rad = (unnormalized_ang + 30) * Math.PI / 180;
				xline0 = offset + grid * 5 + (float)(blasterRange * Math.Sin (ang_rad));
				yline0 = grid * 8 - (float)(blasterRange * Math.Cos (ang_rad));
				xline1 = offset + grid * 5 + (float)(maxRange * Math.Sin (ang_rad));
				yline1 = grid * 8 - (float)(maxRange * Math.Cos (ang_rad));
				canvas.DrawLine (xline0, yline0, xline1, yline1, paint);
			} else {
				// Without a blaster ring, the sector spans the full maxRange and the ticks shrink
				// to short marks on the outer 5 percent.
				if (show_arc) {
					bounds.Set (offset + grid * 5 - maxRange, grid * 8 - maxRange, offset + grid * 5 + maxRange, grid * 8 + maxRange);
					paint.Alpha = 48;
					paint.SetStyle (Paint.Style.Fill);
					canvas.DrawArc (bounds, 260, 20, true, paint);
					paint.SetStyle (Paint.Style.Stroke);
					paint.Alpha = 160;
					canvas.DrawArc (bounds, 260, 20, true, paint);
				}
				float unnormalized_ang = (angle + 195) % 30 - 45;
				double ang_rad = unnormalized_ang * Math.PI / 180;
				float xline0 = offset + grid * 5 + (float)(maxRange * .95 * Math.Sin (ang_rad));
				float yline0 = grid * 8 - (float)(maxRange * .95 * Math.Cos (ang_rad));
				float xline1 = offset + grid * 5 + (float)(maxRange * Math.Sin (ang_rad));
				float yline1 = grid * 8 - (float)(maxRange * Math.Cos (ang_rad));
				canvas.DrawLine (xline0, yline0, xline1, yline1, paint);
				unnormalized_ang += 30;
				ang_rad = unnormalized_ang * Math.PI / 180;
				xline0 = offset + grid * 5 + (float)(maxRange * .95 * Math.Sin (ang_rad));
				yline0 = grid * 8 - (float)(maxRange * .95 * Math.Cos (ang_rad));
				xline1 = offset + grid * 5 + (float)(maxRange * Math.Sin (ang_rad));
				yline1 = grid * 8 - (float)(maxRange * Math.Cos (ang_rad));
				canvas.DrawLine (xline0, yline0, xline1, yline1, paint);
				ang_rad = (unnormalized_ang + 30) * Math.PI / 180;
				xline0 = offset + grid * 5 + (float)(maxRange * .95 * Math.Sin (ang_rad));
				yline0 = grid * 8 - (float)(maxRange * .95 * Math.Cos (ang_rad));
				xline1 = offset + grid * 5 + (float)(maxRange * Math.Sin (ang_rad));
				yline1 = grid * 8 - (float)(maxRange * Math.Cos (ang_rad));
				canvas.DrawLine (xline0, yline0, xline1, yline1, paint);
			}
			// Reset alpha and style so objects draw opaque whichever branch ran above.
			paint.Alpha = 255;
			paint.SetStyle (Paint.Style.Fill);
			// Cursor spin angle from the millisecond tick count: one turn every 3.6 seconds.
			float rotation = Environment.TickCount % (3600) / 10f;
			foreach (AwayTeamObject obj in view.GetMapEnumerable(0)) {
				// Visibility test shared with FindSelectedObject: the object must be in the
				// quadrant for this heading and within maxRange plus three meterRange.
				if (obj.IsWithinQuadrant(angle) && obj.Dist * meterRange < maxRange + meterRange * 3) {
					float objx = offset + grid * 5 + obj.GetX (angle) * meterRange;
					float objy = grid * 8 + obj.GetY (angle) * meterRange;
					obj.Draw (objx, objy, strokeWidth, meterRange, angle, canvas, paint);
					if (obj.IsSelected ()) {
						// Save and Restore keep the spin to the cursor alone, pivoting on the
						// object's centre.
						canvas.Save ();
						canvas.Rotate (rotation, objx, objy);
						DrawSelectionCursor ((int)(objx - cursorSize), (int)(objy - cursorSize), (int)(objx + cursorSize), (int)(objy + cursorSize), role, blaster_mode, canvas, obj);
						canvas.Restore ();
					}
				}
			}
			canvas.Restore ();
		}

		/// <summary>
		/// Stacks one tinted icon in the same square for each role that has selected obj. In
		/// blaster_mode, if the viewing role has selected obj, that role's own icon is skipped and
		/// d_marine is drawn in the role's colour instead.
		/// </summary>
		protected void DrawSelectionCursor (int left, int top, int right, int bottom, RoleSelection.Select role, bool blaster_mode, Canvas canvas, 
				AwayTeamObject obj) {
			RoleSelection.Select radarConsoleSelect = RoleSelection.Select.NONE;
			if (obj.IsSelected (role) && blaster_mode) {
				radarConsoleSelect = role;
			}
			if (obj.IsSelected(RoleSelection.Select.TECHNICIAN) && radarConsoleSelect != RoleSelection.Select.TECHNICIAN) {
				d_tech.SetBounds (left, top, right, bottom);
				d_tech.Draw (canvas);
			}
			if (obj.IsSelected(RoleSelection.Select.DOCTOR) && radarConsoleSelect != RoleSelection.Select.DOCTOR) {
				d_doctor.SetBounds (left, top, right, bottom);
				d_doctor.Draw (canvas);
			}
			if (obj.IsSelected(RoleSelection.Select.MARINE) && radarConsoleSelect != RoleSelection.Select.MARINE) {
				d_marine.SetBounds (left, top, right, bottom);
				d_marine.Draw (canvas);
			}
			if (obj.IsSelected(RoleSelection.Select.SCOUT) && radarConsoleSelect != RoleSelection.Select.SCOUT) {
				d_scout.SetBounds (left, top, right, bottom);
				d_scout.Draw (canvas);
			}
			if (obj.IsSelected(RoleSelection.Select.LEADER) && radarConsoleSelect != RoleSelection.Select.LEADER) {
				d_leader.SetBounds (left, top, right, bottom);
				d_leader.Draw (canvas);
			}
			// MARINE has no case, so it keeps red. The tint is set back to red afterwards because
			// d_marine also serves the marine icon above.
			if (obj.IsSelected(role) && blaster_mode) {
				switch (role) {
				case RoleSelection.Select.LEADER:
					d_marine.SetTint ((int)Color.White);
					break;
				case RoleSelection.Select.SCOUT:
					d_marine.SetTint ((int)Color.Green);
					break;
				case RoleSelection.Select.DOCTOR:
					d_marine.SetTint ((int)Color.Cyan);
					break;
				case RoleSelection.Select.TECHNICIAN:
					d_marine.SetTint ((int)Color.Yellow);
					break;
				}
				d_marine.SetBounds (left, top, right, bottom);
				d_marine.Draw (canvas);
				d_marine.SetTint ((int)Color.Red);
			}
		}

		/// <summary>
		/// Returns the visible object nearest to (x, y) within meterRange pixels, or null if none
		/// is that close or objects is empty. On equal distance, the earlier object is kept.
		/// </summary>
		internal AwayTeamObject FindSelectedObject(float angle, float x, float y, IEnumerable<AwayTeamObject> objects) {
			AwayTeamObject selectedObj = null;
			float mindist = meterRange;
			foreach (AwayTeamObject obj in objects) {
				if(obj.IsWithinQuadrant(angle) && obj.Dist * meterRange < maxRange + meterRange * 3) {
					// Positions here start at grid*5, not offset + grid*5 as in Draw, so x is
					// measured relative to offset.
					float objx = grid * 5 + obj.GetX (angle) * meterRange - x;
					float objy = grid * 8 + obj.GetY (angle) * meterRange - y;
					float objectDist = (float)Math.Sqrt (objx * objx + objy * objy);
					if (objectDist < mindist) {
						mindist = objectDist;
						selectedObj = obj;
					}
				}
			}
			return selectedObj;
		}

	}
}
