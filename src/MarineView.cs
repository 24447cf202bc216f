/*
 * Implements the marine's control panel on top of AwayTeamView: blaster controls, five setting
 * buttons, four radio buttons that choose a grenade type, and a throw button. A throw spends one
 * grenade and records its time, type and target. UpdatePlayerGrenades later detonates the grenade,
 * or for a limpet mine arms the target, once more than 2000 ms have passed. Each frame it also
 * checks armed targets for nearby enemies. Only one throw can be pending at a time, and Resupply
 * refills the counts.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace ArtemisAway {
	public class MarineView : AwayTeamView {

        /// <summary>
        /// Indexes into grenades and radio_btns, and into grenade_label offset by one.
        /// </summary>
        public const int STUN_GRENADE = 0;
        public const int FRAG_GRENADE = 1;
        public const int EMP_GRENADE = 2;
        public const int LIMPET_MINE = 3;

        /// <summary>
        /// These are static, so each new MarineView reloads them. label covers the five setting
        /// buttons; grenade_label[0] labels the throw button and entries 1 to 4 label the grenade
        /// types.
        /// </summary>
        private static string[] label;
        private static string[] grenade_label;

        private int grenade_selected;
        private readonly RectF[] radio_btns = new RectF[4];


        /// <summary>
        /// Stock per grenade type, indexed by the constants above; the starting counts equal the
        /// Resupply counts.
        /// </summary>
        private readonly int[] grenades = new int[] { 4, 1, 2, 3 };
        /// <summary>
        /// Time of the pending throw in milliseconds, or -1 when none is pending. A new throw is
        /// accepted only at -1.
        /// </summary>
        private long last_grenade_thrown = -1;
        private int last_grenade_type;
        private AwayTeamObject last_grenade_target;

        /// <summary>
        /// Targets carrying an armed limpet mine; an entry is removed when its mine detonates.
        /// </summary>
        private List<AwayTeamObject> objects_mined;
        private bool resupplied;

        public MarineView (Context context, AwayTeamGame game, int x, int y) : base (context, game, x, y, 0, AwayTeamGame.MARINE, RoleSelection.Select.MARINE) {
            shots = 10;
            max_shots = 10;
            power_cells = 5;

            setting = 3;
            objects_mined = new List<AwayTeamObject> ();


            // Four radio rows, each 0.8 gridy tall with tops 1.3 gridy apart, start 4.5 gridy
            // below controlAreaTop. Tablet mode lifts them 1.5 gridy and places them around
            // offset/2.
            float ctrl_top = controlAreaTop + gridy * 4.5f;
            float btn_left = gridx * 0.8f;
            float btn_right = gridx * 3.1f;

            if (tablet_mode) {
                ctrl_top -= gridy * 1.5f;
                btn_left = offset / 2 - gridx * 0.4f;
                btn_right = offset / 2 + gridx * 3.1f;
            }

            InitMarineMode();

            radio_btns[0] = new RectF (btn_left, ctrl_top, btn_right, ctrl_top + gridy * 0.8f);
            radio_btns[1] = new RectF (btn_left, ctrl_top + gridy * 1.3f, btn_right, ctrl_top + gridy * 2.1f);
            radio_btns[2] = new RectF (btn_left, ctrl_top + gridy * 2.6f, btn_right, ctrl_top + gridy * 3.4f);
            radio_btns[3] = new RectF (btn_left, ctrl_top + gridy * 3.9f, btn_right, ctrl_top + gridy * 4.7f);

            AwayTeamView.roleHelpGuide = context.Resources.GetString(Resource.String.marine_help);
            label = context.Resources.GetStringArray(Resource.Array.marine_buttons);
            grenade_label = context.Resources.GetStringArray(Resource.Array.grenade_buttons);
        }

        public override void Resupply (bool resupply) {
            // Refills only when resupply turns true from false. Calls of true, true refill once,
            // while true, false, true refill twice.
            if (resupply && !resupplied) {
                soundPool.Play (reloadID, reloadVol, reloadVol, 0, 0, 1f);
                grenades[STUN_GRENADE] = 4;
                grenades[FRAG_GRENADE] = 1;
                grenades[EMP_GRENADE] = 2;
                grenades[LIMPET_MINE] = 3;
            }
            resupplied = resupply;
        }

        protected override void DrawControlArea (float charHeight) {
            DrawControlAreaBlaster(charHeight, true, false, false);

            paint.Color = buttonBackgroundColor;
            paint.SetStyle (Paint.Style.Fill);
            for (int i = 0; i < 5; i++) {
                canvas.DrawRect (buttons[i], paint);
            }
            canvas.DrawRect (back_button, paint);

            paint.Color = primaryColor;
            // setting runs from 1 to 5, so buttons[setting - 1] is the highlighted one.
            canvas.DrawRect (buttons[setting - 1], paint);

            paint.Color = buttonForegroundColor;
            paint.SetStyle (Paint.Style.Stroke);

            Paint thicker = new (paint) {
                StrokeWidth = paint.StrokeWidth * 2
            };

            for (int i = 0; i < 5; i++) {
                canvas.DrawRect (buttons[i], paint);
            }
            canvas.DrawRect (back_button, paint);

            // Each radio ring is a thick circle of radius 0.28 gridx, hollowed by a background
            // fill of radius 0.23 gridx. The selected type gets a dot of radius 0.16 gridx.
            for (int i = 0; i < 4; i++) {
                canvas.DrawRect (radio_btns[i], paint);
                canvas.DrawCircle (radio_btns[i].Left, radio_btns[i].Top + gridy * 0.65f - gridx * 0.15f, gridx * 0.28f, thicker);
            }
            // Draws a horizontal bar under the five buttons and a vertical bar from it down to
            // primary_button.
            canvas.DrawRect (buttons[0].Left + gridx * 0.2f, buttons[0].Bottom,
                             buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
            canvas.DrawRect (offset + gridx * 4.9f, buttons[0].Bottom + gridx * 0.15f,
                             offset + gridx * 5.1f, primary_button.Top, paint);

            paint.Color = backgroundColor;
            paint.SetStyle (Paint.Style.Fill);
            for (int i = 0; i < 4; i++) {
                canvas.DrawCircle (radio_btns[i].Left, radio_btns[i].Top + gridy * 0.65f - gridx * 0.15f, gridx * 0.23f, paint);
            }
            paint.Color = buttonForegroundColor;
            canvas.DrawCircle (radio_btns[grenade_selected].Left, radio_btns[grenade_selected].Top + gridy * 0.65f - gridx * 0.15f, gridx * 0.16f, paint);


            paint.TextSize = charHeight;
            paint.Color = Color.White;
            paint.SetStyle (Paint.Style.Fill);
            paint.FakeBoldText = true;
            for (int i = 0; i < 5; i++) {
                DrawButtonLabel(label[i], buttons[i]);
            }
            DrawButtonLabel(grenade_label[0], back_button);
            for (int i = 0; i < 4; i++) {
                DrawButtonLabel(grenade_label[i + 1], radio_btns[i]);
                DrawItemButtonCount(grenades[i], radio_btns[i]);
            }

            DrawDeviceLabels("Model BLA-573R", "Terran Stellar Navy", "Pulsed Plasma Weapon Mk VI");
        }

        protected override void ProcessControlAreaClick (float x, float y, bool paused) {
            // Blaster controls take precedence, followed by the setting buttons, the radio buttons
            // and then the throw button. Where rectangles overlap, the highest index wins because
            // the loops do not break.
            if (ProcessControlAreaClickBlaster(x, y)) {
                return;
            }

            int i = -1;
            for (int j = 0; j < 5; j++) {
                if (buttons[j].Contains (x, y)) {
                    i = j;
                }
            }
            if (i != -1) {
                setting = i + 1;
                soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                return;
            }

            for (int j = 0; j < 4; j++) {
                if (radio_btns[j].Contains (x, y)) {
                    i = j;
                }
            }
            if (i != -1) {
                grenade_selected = i;
                soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                return;
            }

            // FIRE!!
            if(back_button.Contains (x, y)) {
                // A throw is refused while paused, when the selected type has no stock, or
                // silently while an earlier throw is still pending. A limpet mine also needs a
                // selected object within 10 units that is not an EnemyObject.
                if (paused) {
                    return;
                }
                if (grenades[grenade_selected] < 1) {
                    soundPool.Play (misfireID, misfireVol, misfireVol, 0, 0, 1f);
                    return;
                }
                if (last_grenade_thrown == -1) {
                    if (grenade_selected == LIMPET_MINE) {
                        if (GetObjectSelected() == null || GetObjectSelected().Dist > 10f
                                || GetObjectSelected() is EnemyObject) {
                            soundPool.Play (misfireID, misfireVol, misfireVol, 0, 0, 1f);
                            return;
                        }
                        score.MinePlaced();
                        game.UpdateScoreCommand (8, score.GetMinesPlaced());
                    }

                    soundPool.Play (errorID, errorVol, errorVol, 0, 0, 1f);
                    score.GrenadeThrown ();
                    game.UpdateScoreCommand (2, score.GetGrenadesThrown ());

                    grenades[grenade_selected]--;
                    // The target is captured now and acted on once more than 2000 ms have passed.
                    // startFrameTime must use the same millisecond clock as TickCount for that
                    // delay to hold.
                    last_grenade_thrown = System.Environment.TickCount;
                    last_grenade_type = grenade_selected;
                    last_grenade_target = GetObjectSelected();
                }
            }
        }

        /// <summary>
        /// Returns true when a mine or grenade exploded this frame; placing a mine alone returns
        /// false.
        /// </summary>
        protected override bool UpdatePlayerGrenades (long startFrameTime) {
            bool triggersMapUpdate = false;

            // Detonate mines if an enemy is within range
            if (objects_mined.Count > 0) {
                for (int j = 0; j < objects_mined.Count; j++) {
                    AwayTeamObject mined = objects_mined[j];
                    float dist = mined.Dist;
                    // Converts polar to map coordinates with Angle in degrees: distance 5 at angle
                    // 90 gives x = -5 and y = 0.
                    float x = (float)(-(dist * Math.Sin(mined.Angle * System.Math.PI / 180)));
                    float y = (float)(-(dist * Math.Cos(mined.Angle * System.Math.PI / 180)));

                    foreach (AwayTeamObject o in GetMapEnumerable(100)) {
                        if (o is EnemyObject) {
                            float xd = x - o.GetX();
                            float yd = y - o.GetY();

                            // An enemy within 3 units sets off the mine at the mined object's
                            // position.
                            if (Math.Sqrt(xd * xd + yd * yd) < 3) {
                                game.PlayerGrenadeExplodes(LIMPET_MINE, x, y, dist);
                                score.MineDetonated();
                                game.UpdateScoreCommand (9, score.GetMinesDetonated());
                                triggersMapUpdate = true;

                                mined.SetMined (false);
                                objects_mined.Remove (mined);
                                j--;   // the next mine has moved to this index
                                // Stops scanning enemies for a mine that has already been removed.
                                break;
                            }
                        }
                    }
                }
            }

            // Thrown grenades detonate, and mines are placed, after 2s
            if (last_grenade_thrown != -1 && startFrameTime - last_grenade_thrown > 2000) {
                if (last_grenade_type == LIMPET_MINE) {
                    objects_mined.Add (last_grenade_target);
                    last_grenade_target.SetMined (true);

                } else {
                    // Non-mine grenades land 10 units along the heading. The distance is pulled in
                    // to the target's distance when that is under 10, and the angle turns to the
                    // target's when it lies in the heading's quadrant. For example, a target
                    // inside the quadrant at distance 6 and angle 40 explodes there, while one at
                    // distance 15 explodes 10 units along its angle.
                    float dist = 10f;
                    float angle = GetHeading();

                    lock (this) {
                        if (last_grenade_target != null) {
                            if (last_grenade_target.Dist < 10f) {
                                dist = last_grenade_target.Dist;
                            }
                            if (last_grenade_target.IsWithinQuadrant (angle)) {
                                angle = last_grenade_target.Angle;
                            }
                        }
                    }

                    float x = (float)(-(dist * Math.Sin(angle * System.Math.PI / 180)));
                    float y = (float)(-(dist * Math.Cos(angle * System.Math.PI / 180)));

                    game.PlayerGrenadeExplodes (last_grenade_type, x, y, dist);
                    triggersMapUpdate = true;
                }
                // Clears the pending throw so that the next one can be accepted.
                last_grenade_thrown = -1;
            }
            return triggersMapUpdate;
        }

	}
}
