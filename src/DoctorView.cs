/*
 * Implements the Doctor role's screen on top of ScanRoleView. The constructor lays out the target,
 * heal and hypo buttons and a column of hypo radio buttons. UpdateScenario and Resupply set the
 * per-scenario counts in hypos, and DrawControlArea dims buttons when the current target cannot be
 * treated. ProcessControlAreaDown starts a looping medikit sound and regeneration while the heal
 * button is held, and ProcessControlAreaLocked or ProcessControlAreaClick stop it; the click
 * handler also selects and applies hypos and starts diagnostic scans. player_selected 0 means the
 * selected game object is the target, and any other value is a role index plus one.
 */
using System;
using Android.Graphics;
using Android.Content;

namespace ArtemisAway
{
    //==============================================================================================================
    // Doctor role
    //==============================================================================================================
    public class DoctorView : ScanRoleView
    {
        /// <summary>
        /// Indices into hypos, radio_btns and label, and the values hypo_selected holds; the same
        /// value is passed to game.MedikitUsed to say which hypo was applied.
        /// </summary>
        public const int STIM_HYPO = 0;
        public const int BOOST_HYPO = 1;
        public const int DRAW_BLOOD_HYPO = 2;
        public const int CURE_HYPO = 3;
        public const int ANTIRAD_HYPO = 4;

        /// <summary>
        /// Hit rectangles for the hypo radio buttons, indexed like hypos; slot 4 is the same RectF
        /// instance as slot 2, so the antirad and blood sample buttons share one position and one
        /// object.
        /// </summary>
        private readonly RectF[] radio_btns = new RectF[5];

        // RectF objects
        RectF target_button;
        /// <summary>
        /// Applies the selected hypo to the current target when clicked.
        /// </summary>
        RectF hypo_button;
        /// <summary>
        /// Heals only while held down: the press starts regeneration, and release or the next click
        /// stops it.
        /// </summary>
        RectF heal_button;
        /// <summary>
        /// A count of -1 hides a hypo's radio button and excludes it from clicks; 0 or more shows
        /// it with that number. The blood sample slot is a tally of samples drawn rather than a
        /// supply, because using it adds one instead of removing one.
        /// </summary>
        private int[] hypos = new int[] { 20, 3, -1, -1, -1 };   // Stims, boosts, blood sample, cure serum, antirad
        /// <summary>
        /// Starts at 0, the stim, and changes only when a visible radio button is clicked.
        /// </summary>
        int hypo_selected;
        /// <summary>
        /// Last flag passed to Resupply, so a refill happens only on a change from false to true.
        /// </summary>
        private bool resupplied = false;
        /// <summary>
        /// Sample IDs returned by soundPool.Load; readonly fields can still be assigned in the
        /// constructor, which is where these are set.
        /// </summary>
        private readonly int medikitID = -1;    // Sound ID
        private readonly int hypoID = -1;       // Sound ID
        /// <summary>
        /// Stream ID of the looping heal sound while the heal button is held, or -1 when none
        /// plays; every path that stops the loop sets it back to -1, so it also marks a heal in
        /// progress.
        /// </summary>
        private int medikitLoopID = -1;         // regenerate loop
        private readonly float medikitVol = 1.0f;
        private readonly float hypoVol = 1.0f;

        /// <summary>
        /// Indexed by role (player_selected - 1); marks the roles whose sample was taken or who got
        /// the cure in the current scenario, and UpdateScenario clears both.
        /// </summary>
        private bool[] blood_drawn = new bool[5]; // blood drawn from player's roles
        private bool[] player_cured = new bool[5]; // cure given to player roles;


        //==============================================================================================================
        // DoctorView constructor
        //==============================================================================================================
        public DoctorView(Context context,
                            AwayTeamGame game,
                            int x, int y)
            : base(context, game, x, y, 0, AwayTeamGame.DOCTOR, RoleSelection.Select.DOCTOR)
        {
            float btntop;
            float btnleft;
            float btnright;

            // Positions are in grid units. On a phone with gridy 100 and controlAreaTop 1000,
            // btntop is 1450: the stim radio spans 1450-1530, boost 1580-1660, blood 1710-1790,
            // cure 1840-1920, and the hypo button sits above them at 1220-1360.
            btntop = controlAreaTop + gridy * 4.5f;
            btnleft = gridx * 0.8f;
            btnright = gridx * 3.1f;
            // On tablets the column moves up 1.5 rows and is centred around offset / 2, in the
            // space left of offset.
            if (tablet_mode)
            {
                btntop -= gridy * 1.5f;
                btnleft = offset / 2 - gridx * 0.4f;
                btnright = offset / 2 + gridx * 3.1f;
            }

            // The target button
            target_button = new RectF(offset + gridx * 3.55f, controlAreaTop + gridy * 1.6f + 20,
                                    offset + gridx * 6.45f, controlAreaTop + gridy * 3.0f + 20);

            // The heal button
            heal_button = new RectF(offset + gridx * 6.9f, controlAreaTop + gridy * 2.2f,
                                    offset + gridx * 9.4f, controlAreaTop + gridy * 3.6f);

            // The use hypo button
            hypo_button = new RectF(btnleft - gridx * 0.2f, btntop - gridy * 2.3f,
                                   btnright, btntop - gridy * 0.9f);

            // Stim button pos
            radio_btns[0] = new RectF(btnleft, btntop, btnright, btntop + gridy * 0.8f);

            // Boost button pos
            radio_btns[1] = new RectF(btnleft, btntop + gridy * 1.3f,
                                    btnright, btntop + gridy * 2.1f);

            // blood sample button pos
            radio_btns[2] = new RectF(btnleft, btntop + gridy * 2.6f,
                                    btnright, btntop + gridy * 3.4f);

            // cure serum button pos
            radio_btns[3] = new RectF(btnleft, btntop + gridy * 3.9f,
                                    btnright, btntop + gridy * 4.7f);

            // antirad button pos same as blood sample
            radio_btns[4] = radio_btns[2];

            // Sounds are loaded once so later Play calls need only the returned IDs; label comes
            // from a resource array and is indexed like hypos when the radio buttons are drawn.
            medikitID = soundPool.Load(context, Resource.Raw.medikit, 0);
            hypoID = soundPool.Load(context, Resource.Raw.hypo, 0);
            AwayTeamView.roleHelpGuide = context.Resources.GetString(Resource.String.helpDoctor);
            label = context.Resources.GetStringArray(Resource.Array.doctorSubsystems);
        }


        //==============================================================================================================
        // Update the role based on the type of the scenario
        //==============================================================================================================
        public override void UpdateScenario(AwayTeamScenario scenario)
        {
            // The base update runs first. The scenario hypos are then reset to -1, so a previous
            // scenario's buttons disappear, while stim and boost counts carry over unchanged.
            base.UpdateScenario(scenario);
            for (int i = 0; i < blood_drawn.Length; i++)
            {
                blood_drawn[i] = false;
            }

            hypos[DoctorView.DRAW_BLOOD_HYPO] = -1;
            hypos[DoctorView.CURE_HYPO] = -1;
            hypos[DoctorView.ANTIRAD_HYPO] = -1;

            // Blood and radiation scenarios are handled as exclusive branches, so at most one of
            // the two buttons sharing a rectangle is shown. A blood scenario starts the sample
            // tally and the cure count at 0, and a radiation scenario gives 20 antirad hypos.
            if (scenario.IsDrawBloodScenario())
            {
                // add blood sample hypo
                hypos[DoctorView.DRAW_BLOOD_HYPO] = 0;
                hypos[DoctorView.CURE_HYPO] = 0;
            }
            else if (scenario.IsRadiationScenario())
            {
                hypos[DoctorView.ANTIRAD_HYPO] = 20;
            }

            // reset doctor scenario state
            for (int i = 0; i < 5; i++)
            {
                blood_drawn[i] = false;
                player_cured[i] = false;
            }
        }


        //==============================================================================================================
        // Refill available stims and hypos
        //==============================================================================================================
        public override void Resupply(bool resupply)
        {
            // play sound effect
            if (resupply && !resupplied)
            {
                // Runs only when resupply turns true after being false, so repeated true calls
                // refill once. Stims always become 20 and boosts are raised to at least 3: 1 boost
                // becomes 3, 5 stay 5. The scenario hypos are not refilled.
                soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1);

                hypos[DoctorView.STIM_HYPO] = 20;  // set stims to max, 20
                                                        // set boosts to at least 3
                if (hypos[DoctorView.BOOST_HYPO] < 3)
                {
                    hypos[DoctorView.BOOST_HYPO] = 3;
                }
            }

            // Stored on every call, so a false call re-arms the next refill.
            resupplied = resupply;
        }


        //==============================================================================================================
        // Try to use a hypo
        //==============================================================================================================
        public bool TryUseHypo(int hypo)
        {
            // Refuses only at exactly zero and leaves the count unchanged; a positive count drops
            // by one and true is returned.
            if (hypos[hypo] == 0)    // out of stims
                return false;
            hypos[hypo]--;
            return true;
        }

        //==============================================================================================================
        // Add a hypo back into the active pool
        //==============================================================================================================
        public void AddHypo(int hypo)
        {
            // A returned cure serum restores three doses; any other hypo gets one back.
            if (hypo == DoctorView.CURE_HYPO)
            {
                hypos[hypo] += 3;
                return;
            }
            hypos[hypo]++;
        }


        //==============================================================================================================
        // Try to analyze the drawn sample
        //==============================================================================================================
        public bool TryAnalyzeSamples()
        {
            // All requirements are checked before anything is spent, so a false return leaves the
            // score as it was: the blood samples must reach the needed count, and each resource
            // from index 1 to GetNumResources() - 1 needs at least one.
            if (AwayTeamView.score.GetResourceCount(AwayTeamScore.RES_BLOOD_SAMPLE) < AwayTeamView.score.GetResourceNeeded(AwayTeamScore.RES_BLOOD_SAMPLE))
                return false; // insufficient materials

            for (int i = 1; i < AwayTeamView.score.GetNumResources(); i++)
            {
                if (AwayTeamView.score.GetResourceCount(i) < 1)
                    return false; // not enough resources
            }

            // With 3 samples needed and 4 held, 3 are removed and the remaining 1 is sent; each
            // other resource then loses one, reported under packet id SCORE_BLOOD_SAMPLE + i.
            AwayTeamView.score.AddResource(AwayTeamScore.RES_BLOOD_SAMPLE, -AwayTeamView.score.GetResourceNeeded(AwayTeamScore.RES_BLOOD_SAMPLE)); // remove resources
            game.UpdateScoreCommand(AwayTeamPacket.SCORE_BLOOD_SAMPLE, AwayTeamView.score.GetResourceCount(AwayTeamScore.RES_BLOOD_SAMPLE)); // update score

            for (int i = 1; i < AwayTeamView.score.GetNumResources(); i++)
            {
                // remove resources
                AwayTeamView.score.AddResource(i, -1);
                game.UpdateScoreCommand(AwayTeamPacket.SCORE_BLOOD_SAMPLE + i, AwayTeamView.score.GetResourceCount(i)); // update score
            }
            return true;
        }

        //==============================================================================================================
        // Try to create the cure
        //==============================================================================================================
        public bool TryCreateCure()
        {
            // Same shape as TryAnalyzeSamples with the amounts swapped: one blood sample is
            // enough, but each other resource must reach its needed count, and that needed count
            // is what gets removed.
            if (AwayTeamView.score.GetResourceCount(AwayTeamScore.RES_BLOOD_SAMPLE) < 1)
                return false; // insufficient materials

            for (int i = 1; i < AwayTeamView.score.GetNumResources(); i++)
            {
                if (AwayTeamView.score.GetResourceCount(i) < AwayTeamView.score.GetResourceNeeded(i))
                    return false; // not enough resources
            }

            AwayTeamView.score.AddResource(AwayTeamScore.RES_BLOOD_SAMPLE, -1); // remove resources
            game.UpdateScoreCommand(AwayTeamPacket.SCORE_BLOOD_SAMPLE, AwayTeamView.score.GetResourceCount(AwayTeamScore.RES_BLOOD_SAMPLE)); // update score

            for (int i = 1; i < AwayTeamView.score.GetNumResources(); i++)
            {
                // remove resources
                AwayTeamView.score.AddResource(i, -AwayTeamView.score.GetResourceNeeded(i));
                game.UpdateScoreCommand(AwayTeamPacket.SCORE_BLOOD_SAMPLE + i, AwayTeamView.score.GetResourceCount(i)); // update score
            }
            return true;
        }

        //==============================================================================================================
        // Do whatever needs to be done if the game is over;
        //==============================================================================================================
        internal override void SetGameOver(int reason, int elapsed_time)
        {
            base.SetGameOver(reason, elapsed_time);
            // Stops a heal loop that is still playing when the game ends and clears the stream ID.
            if (medikitLoopID != -1)
            {
                soundPool.Stop(medikitLoopID);
                medikitLoopID = -1;
            }
        }


        //==============================================================================================================
        // Draw the left output pane in paused mode
        //==============================================================================================================
        protected override void DrawEmptyOutputPanes(float charHeight, float strokeWidth)
        {
            // Standard Role information with left and right panes
            if (player_selected != 0
                && !blaster_mode
                && player_selected - 1 != AwayTeamGame.DOCTOR
                && !IsRoleAvailable(player_selected - 1))
            {
                // Only a teammate role other than the doctor, for which IsRoleAvailable is false,
                // gets the indicator in paused mode; target mode, blaster mode and open roles
                // leave the pane empty.
                DrawTeammateIndicator(charHeight, strokeWidth);
            }
        }

        //==============================================================================================================
        // Draw the right output pane
        //==============================================================================================================
        protected override void DrawRightOutputPane(float charHeight, float strokeWidth)
        {
            // The exact negation of the test in DrawEmptyOutputPanes: anything other than an
            // active teammate falls back to the base pane.
            if (player_selected == 0
                || blaster_mode
                || player_selected - 1 == AwayTeamGame.DOCTOR
                || IsRoleAvailable(player_selected - 1))
            {
                base.DrawRightOutputPane(charHeight, strokeWidth);
                return;
            }
            DrawTeammateIndicator(charHeight, strokeWidth);

            // Leaves the paint filled and in the text colour for whatever is drawn after this
            // pane.
            paint.SetStyle(Paint.Style.Fill);
            paint.Color = AwayTeamGame.GetTextColor();
        }

        //==============================================================================================================
        // Draw player indicator
        //==============================================================================================================
        private void DrawTeammateIndicator(float charHeight, float strokeWidth)
        {
            // Draws the role name at the top of the right pane, then a diamond coloured by hit
            // points, then two bars for stun level and hit points.
            float left = rightAreaRect.Left + 10;
            float top = rightAreaRect.Top;
            // Tablets get doubled stroke widths for the shapes; phones instead get text 12 percent
            // taller.
            if (tablet_mode)
            {
                strokeWidth *= 2;
            }
            else
            {
                charHeight *= 1.12f;
            }
            // Moved down one text height because DrawText places text by its baseline.
            top += charHeight;
            paint.TextSize = charHeight;
            paint.SetStyle(Paint.Style.Fill);
            paint.Color = AwayTeamGame.GetTextColor();
            canvas.DrawText(AwayTeamView.roleNames[player_selected - 1], left, top, paint);

            // Draw a singular HP indicator
            left += strokeWidth * 8;
            // The shapes use an absolute vertical position of gridx * 8 plus a margin, not an
            // offset inside rightAreaRect.
            top = gridx * 8 + strokeWidth * 4;
            // Above 50 hit points is cyan, 26 to 50 is yellow, and 25 or below is red.
            if (GetHitPoints(player_selected - 1) > 50)
            {
                paint.Color = Color.Cyan;
            }
            else if (GetHitPoints(player_selected - 1) > 25)
            {
                paint.Color = Color.Yellow;
            }
            else
            {
                paint.Color = Color.Red;
            }
            paint.StrokeWidth = strokeWidth * 2.0f;
            paint.StrokeCap = Paint.Cap.Square;
            // With s the stroke width, the four lines join (left+4s, top), (left, top+4s),
            // (left+4s, top+8s) and (left+8s, top+4s), outlining a diamond 8s wide; square caps
            // close the corners.
            canvas.DrawLine(left + strokeWidth * 4, top, left, top + strokeWidth * 4, paint);
            canvas.DrawLine(left, top + strokeWidth * 4, left + strokeWidth * 4, top + strokeWidth * 8, paint);
            canvas.DrawLine(left + strokeWidth * 4, top + strokeWidth * 8, left + strokeWidth * 8, top + strokeWidth * 4, paint);
            canvas.DrawLine(left + strokeWidth * 8, top + strokeWidth * 4, left + strokeWidth * 4, top, paint);

            // Show the stun meter
            RectF meter = new RectF();
            paint.Color = AwayTeamGame.GetAccentColor();
            paint.StrokeWidth = strokeWidth;
            paint.StrokeCap = Paint.Cap.Butt;
            paint.SetStyle(Paint.Style.Fill);
            // Fills are drawn at alpha 192, below the opaque frames drawn afterwards.
            paint.Alpha = 192;
            if (GetStunLevel(player_selected - 1) > 0)
            {
                // Bar length is gridx * level / 50 against a frame 2 gridx long, so a value of 100
                // fills the frame; 75 hit points gives 1.5 gridx.
                meter.Set(left + strokeWidth * 16, top, left + strokeWidth * 16 + gridx * GetStunLevel(player_selected - 1) / 50f, top + gridx * 0.2f);
                canvas.DrawRect(meter, paint);
            }
            // A dead role gets no hit point bar, only its empty frame.
            if (IsRoleAlive(player_selected - 1))
            {
                meter.Set(left + strokeWidth * 16, top + gridx * 0.4f, left + strokeWidth * 16 + gridx * GetHitPoints(player_selected - 1) / 50f, top + gridx * 0.6f);
                canvas.DrawRect(meter, paint);
            }

            paint.SetStyle(Paint.Style.Stroke);
            // Assigning a colour also replaces the alpha, so the frames are drawn in opaque white.
            paint.Color = Color.White;
            meter.Set(left + strokeWidth * 16, top, left + strokeWidth * 16 + gridx * 2, top + gridx * 0.2f);
            canvas.DrawRect(meter, paint);
            meter.Set(left + strokeWidth * 16, top + gridx * 0.4f, left + strokeWidth * 16 + gridx * 2, top + gridx * 0.6f);
            canvas.DrawRect(meter, paint);
        }

        //==============================================================================================================
        // Draw the left output pane
        //==============================================================================================================
        protected override void DrawLeftOutputPane(float charHeight, float strokeWidth, bool paused)
        {
            // Pausing stops the heal sound loop; the regeneration state is not touched here.
            base.DrawLeftOutputPane(charHeight, strokeWidth, paused);

            if (paused && medikitLoopID != -1)
            {
                soundPool.Stop(medikitLoopID);
                medikitLoopID = -1;
            }
        }

        //==============================================================================================================
        // Draw the navigation control area
        //==============================================================================================================
        protected override void DrawControlArea(float charHeight)
        {
            // Blaster controls are drawn first; in blaster mode they are all that appears.
            DrawControlAreaBlaster(charHeight, blaster_mode, true, true);
            if (blaster_mode)
            {
                return;
            }

            AwayTeamObject target = GetObjectSelected();
            // cantTakeSample dims the hypo and heal buttons. A selected role always enables them;
            // target mode needs a selected object within 3.0 distance, inside the heading's
            // quadrant and, if an enemy, not hostile. With no object selected it stays true.
            bool cantTakeSample = player_selected == 0;
            bool cantScan = true;
            if (cantTakeSample && target != null)
            {
                if (target as EnemyObject != null)
                {
                    cantTakeSample = ((EnemyObject)target).IsHostile()
                        || target.Dist > 3.0f
                        || !target.IsWithinQuadrant(GetHeading());
                }
                else
                {
                    cantTakeSample = target.Dist > 3.0f
                        || !target.IsWithinQuadrant(GetHeading());
                }
            }
            // cantScan is cleared only for an object in the heading quadrant that is biological
            // and not yet fully scanned.
            if (target != null && target.IsWithinQuadrant(GetHeading()))
            {
                cantScan = target.IsScanComplete() || !target.IsBiological();
            }

            // Draw the backgrounds
            paint.Color = buttonBackgroundColor;
            paint.SetStyle(Paint.Style.Fill);
            canvas.DrawRect(target_button, paint);
            // Alpha changes as buttons are drawn in order: hypo and heal at 128 if cantTakeSample,
            // scan at 128 if cantScan or back at 255 if only cantTakeSample applied, and the
            // blaster button back at 255 after a dimmed scan. Frames and labels repeat the same
            // sequence.
            if (cantTakeSample)
            {
                paint.Alpha = 128;
            }
            canvas.DrawRect(hypo_button, paint);
            canvas.DrawRect(heal_button, paint);
            if (cantScan)
            {
                paint.Alpha = 128;
            }
            else if (cantTakeSample)
            {
                paint.Alpha = 255;
            }
            canvas.DrawRect(scan_button, paint);
            if (cantScan)
            {
                paint.Alpha = 255;
            }
            canvas.DrawRect(back_button, paint);


            // Color the selected player or engineer
            paint.Color = primaryColor;
            // Assigning the colour resets alpha; the target button is filled with primaryColor
            // when the selected object, not a role, is the target.
            if (player_selected == 0)
            {
                canvas.DrawRect(target_button, paint);
            }

            // Draw the frames
            paint.Color = buttonForegroundColor;
            paint.SetStyle(Paint.Style.Stroke);
            // A copy with double stroke width draws the radio rings, so the frames keep the normal
            // width.
            Paint thicker = new Paint(paint);
            thicker.StrokeWidth = paint.StrokeWidth * 2;
            canvas.DrawRect(target_button, paint); // player button
            if (cantTakeSample)
            {
                paint.Alpha = 128;
            }
            canvas.DrawRect(hypo_button, paint);
            canvas.DrawRect(heal_button, paint);
            if (cantScan)
            {
                paint.Alpha = 128;
            }
            else if (cantTakeSample)
            {
                paint.Alpha = 255;
            }
            canvas.DrawRect(scan_button, paint);
            if (cantScan)
            {
                paint.Alpha = 255;
            }
            canvas.DrawRect(back_button, paint);
            // Only hypos with a count of 0 or more get a frame and a ring.
            for (int i = 0; i < hypos.Length; i++)
            {
                if (hypos[i] >= 0)
                {
                    canvas.DrawRect(radio_btns[i], paint);
                    canvas.DrawCircle(radio_btns[i].Left, radio_btns[i].Top + gridx * 0.26f, gridx * 0.28f, thicker);
                }
            }


            // Draw lines to connect the selected player's medikit or bio scanner to the selected player button
            canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
            // Vertical connector from the bar under the role buttons down to the heal button.
            canvas.DrawRect(offset + gridx * 7.9f, buttons[0].Bottom + gridx * 0.15f, offset + gridx * 8.1f, heal_button.Top, paint);
            // Tablets join the hypo column sideways at the bar's level; phones drop a vertical
            // connector to the top of the hypo button.
            if (tablet_mode)
            {
                canvas.DrawRect(hypo_button.Right, buttons[0].Bottom, buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
            }
            else
            {
                canvas.DrawRect(offset + gridx * 1.9f, buttons[0].Bottom + gridx * 0.15f, offset + gridx * 2.1f, hypo_button.Top, paint);
                canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
            }

            // Fill the holes in the radio buttons
            paint.Color = backgroundColor;
            // Each radio button is three layers: the thick ring at radius 0.28 gridx, a
            // background-coloured hole at 0.23, and a 0.16 dot for the selected hypo.
            paint.SetStyle(Paint.Style.Fill);
            for (int i = 0; i < hypos.Length; i++)
            {
                if (hypos[i] >= 0)
                {
                    canvas.DrawCircle(radio_btns[i].Left, radio_btns[i].Top + gridx * 0.26f, gridx * 0.23f, paint);
                }
            }

            // Draw the filled radio button
            paint.Color = buttonForegroundColor;
            canvas.DrawCircle(radio_btns[hypo_selected].Left, radio_btns[hypo_selected].Top + gridx * 0.26f, gridx * 0.16f, paint);


            //=====================================
            // Draw the button labels
            //=====================================
            paint.TextSize = charHeight;
            // Assigning white restores full alpha before the labels, which then follow the same
            // dimming pattern as the buttons.
            paint.Color = Color.White;
            paint.FakeBoldText = true;
            DrawButtonLabel("Heal Target", target_button);
            if (cantTakeSample)
            {
                paint.Alpha = 128;
            }
            DrawButtonLabel("Hypo", hypo_button);
            DrawButtonLabel("Heal", heal_button);
            if (cantScan)
            {
                paint.Alpha = 128;
            }
            else if (cantTakeSample)
            {
                paint.Alpha = 255;
            }
            DrawButtonLabel("Diagnose", scan_button);
            if (cantScan)
            {
                paint.Alpha = 255;
            }
            DrawButtonLabel("Blaster", back_button);
            for (int i = 0; i < hypos.Length; i++)
            {
                if (hypos[i] >= 0)
                {
                    DrawButtonLabel(label[i], radio_btns[i]);
                    // Shows the count next to each visible hypo; for the blood sample slot this is
                    // the number of samples drawn.
                    DrawItemButtonCount(hypos[i], radio_btns[i]);
                }
            }
            DrawDeviceLabels("Model MED-1K17",
                "United Space Faring Planets",
                "Medical Diagnostic and Treatment Device");
        }


        //==============================================================================================================
        // Process a raw onTouch Down event
        //==============================================================================================================
        protected override void ProcessControlAreaDown(float x, float y)
        {
            // A press on the heal button starts a looping medikit sound (loop -1 repeats until
            // stopped) together with regeneration; the stream ID kept in medikitLoopID lets
            // release or the next click stop both.
            base.ProcessControlAreaDown(x, y);
            if (!blaster_mode && heal_button.Contains(x, y))
            {
                if (player_selected == 0)
                {
                    if (GetObjectSelected() != null)
                    {
                        // Only a non-hostile enemy object within 3.0 and in the heading quadrant
                        // can be healed in target mode; any other object, or none, falls through
                        // to the "Select player or ally" error.
                        EnemyObject enemy = GetObjectSelected() as EnemyObject;
                        if (enemy != null)
                        {
                            if (enemy.IsHostile())
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Can't heal enemies");
                                return;
                            }
                            if (enemy.Dist > 3.0f || !enemy.IsWithinQuadrant(GetHeading()))
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Out of range");
                                return;
                            }
                            medikitLoopID = soundPool.Play(medikitID, medikitVol, medikitVol, 0, -1, 1);
                            SetRegenAlly(enemy);
                            return;
                        }
                    }

                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                    SetWarnMessage("Select player or ally");
                    return;
                }
                // A dead role cannot be healed; the press only plays the error sound, with no
                // message.
                if (IsRoleAlive(player_selected - 1))
                {
                    medikitLoopID = soundPool.Play(medikitID, medikitVol, medikitVol, 0, -1, 1);
                    SetRegenActive(true, player_selected - 1);
                }
                else
                {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                }
            }
        }

        //==============================================================================================================
        // Post target selected (when control area pointer is not pressed)
        //==============================================================================================================
        protected override void ProcessControlAreaLocked()
        {
            // Runs when the pointer is no longer down: ends a running heal by switching off role
            // regeneration or clearing the regenerating ally, depending on what is selected now.
            base.ProcessControlAreaLocked();
            if (medikitLoopID != -1)
            {
                soundPool.Stop(medikitLoopID);
                medikitLoopID = -1;
                if (player_selected > 0)
                {
                    SetRegenActive(false, player_selected - 1);
                }
                else
                {
                    SetRegenAlly(null);
                }
            }
        }

        //==============================================================================================================
        // Process a click in the control area
        //==============================================================================================================
        protected override void ProcessControlAreaClick(float x, float y, bool paused)
        {
            // Cancel a medikit or bio scan in progress
            if (medikitLoopID != -1)
            {
                // A click while a heal runs only cancels it; the click is otherwise ignored.
                soundPool.Stop(medikitLoopID);
                medikitLoopID = -1;
                if (player_selected > 0)
                {
                    SetRegenActive(false, player_selected - 1);
                }
                else
                {
                    SetRegenAlly(null);
                }
                return;
            }
            // In blaster mode the blaster and back handlers get the click first; role buttons are
            // still processed, and nothing below applies.
            if (blaster_mode && ProcessControlAreaClickBlaster(x, y))
            {
                return;
            }
            if (blaster_mode && ProcessControlAreaClickBack(x, y))
            {
                return;
            }
            if (ProcessControlAreaSelectPlayer(x, y) || blaster_mode)
            {
                return;
            }  // a player or engineer button clicked


            // The following will only be allowed if the game is not paused
            int hypo_clicked = -1;   // The hypo selected by new radio button press
            int selected_role;
            // If several visible rectangles contain the point, the highest index wins; this only
            // matters for the shared blood sample and antirad rectangle.
            for (int hypo = 0; hypo < hypos.Length; hypo++)
            {
                if (hypos[hypo] >= 0 && radio_btns[hypo].Contains(x, y))
                {
                    hypo_clicked = hypo;
                }
            }
            if (hypo_clicked != -1)
            {
                // Choosing a hypo works even while paused, as does role selection above.
                hypo_selected = hypo_clicked;
                soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                return;
            }


            // Player or engineer used the hypo
            if (hypo_button.Contains(x, y))
            {
                // Applying a hypo is refused while paused.
                if (paused)
                {
                    return;
                }
                // The blood sample slot skips the supply check because its count is a tally; any
                // other hypo misfires at zero.
                if (hypo_selected != DoctorView.DRAW_BLOOD_HYPO && hypos[hypo_selected] < 1)
                {
                    soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1);
                    return;
                }
                EnemyObject targetAlien = null;
                // Target mode needs a friendly enemy object in range, and then refuses a second
                // sample from the same target, a repeat cure, a cure while the scenario is in its
                // test-cure state, and antirad on allies.
                if (player_selected == 0)
                {
                    if (GetObjectSelected() != null)
                    {
                        EnemyObject enemy = GetObjectSelected() as EnemyObject;
                        if (enemy != null)
                        {
                            targetAlien = enemy;
                            if (targetAlien.IsHostile())
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Can't heal enemies");
                                return;
                            }
                            if (targetAlien.Dist > 3.0f || !targetAlien.IsWithinQuadrant(GetHeading()))
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Out of range");
                                return;
                            }
                            if (hypo_selected == DoctorView.DRAW_BLOOD_HYPO && enemy.IsBloodDrawn())
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Target sample taken");
                                return;
                            }
                            if (hypo_selected == DoctorView.CURE_HYPO && enemy.IsPlagueCured())
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Target already cured");
                                return;
                            }
                            if (hypo_selected == DoctorView.CURE_HYPO && AwayTeamView.score.GetScenarioState() == ResearchScenario.STATE_TEST_CURE)
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Test cure on self");
                                return;
                            }
                            if (hypo_selected == DoctorView.ANTIRAD_HYPO)
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                SetWarnMessage("Not for allies");
                                return;
                            }
                        }
                        else
                        {
                            soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                            SetWarnMessage("Select player to heal");
                            return;
                        }
                    }
                    else
                    {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                        SetWarnMessage("Select player to heal");
                        return;
                    }
                }
                else
                {
                    // Role mode rejects roles for which IsRoleAvailable is true, and refuses a
                    // second sample or cure on the same role.
                    selected_role = player_selected - 1;
                    if (IsRoleAvailable(selected_role))
                    {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                        return;
                    }
                    if (hypo_selected == DoctorView.DRAW_BLOOD_HYPO && blood_drawn[selected_role])
                    {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                        SetWarnMessage("Player sample taken");
                        return;
                    }
                    if (hypo_selected == DoctorView.CURE_HYPO && player_cured[selected_role])
                    {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                        SetWarnMessage("Player already cured");
                        return;
                    }
                }

                // target is valid; health meds or take a blood sample
                soundPool.Play(hypoID, hypoVol, hypoVol, 0, 0, 1);
                // The count drops before the switch; for the blood sample the case below adds one
                // instead.
                if (hypo_selected != DoctorView.DRAW_BLOOD_HYPO)
                {
                    hypos[hypo_selected]--;
                }
                // The role index passed is -1 in target mode, where targetAlien holds the enemy;
                // in role mode targetAlien stays null.
                game.MedikitUsed(hypo_selected, player_selected - 1, targetAlien);
                switch (hypo_selected)
                {
                    case DoctorView.STIM_HYPO:
                        AwayTeamView.score.StimUsed();
                        game.UpdateScoreCommand(4, AwayTeamView.score.GetStimsUsed());
                        break;
                    case DoctorView.BOOST_HYPO:
                        AwayTeamView.score.BoostUsed();
                        game.UpdateScoreCommand(3, AwayTeamView.score.GetBoostsUsed());
                        // Boosting a role while the blood sample slot is in use also adds 30 to
                        // the timer, which is reported with command 50.
                        if (player_selected != 0 && hypos[DoctorView.DRAW_BLOOD_HYPO] > -1)
                        {
                            AwayTeamView.score.ExtendTimer(30);
                            game.UpdateScoreCommand(50, 30);
                        }
                        break;
                    case DoctorView.DRAW_BLOOD_HYPO:
                        // Adds one; with no decrement above, the slot counts samples drawn.
                        hypos[hypo_selected]++;
                        if (player_selected == 0)
                        {
                            AwayTeamView.score.BloodDrawn();
                            game.UpdateScoreCommand(5, AwayTeamView.score.GetBloodDrawn());
                            // Marks the enemy, so a second draw from it is refused; roles are
                            // tracked in blood_drawn instead.
                            targetAlien.SetBloodDrawn();
                        }
                        else
                        {
                            blood_drawn[player_selected - 1] = true;
                        }
                        break;
                    case DoctorView.CURE_HYPO:
                        if (player_selected == 0)
                        {
                            AwayTeamView.score.CureUsed();
                            targetAlien.SetPlagueCured();
                            game.UpdateScoreCommand(6, AwayTeamView.score.GetCuresUsed());
                        }
                        else
                        {
                            player_cured[player_selected - 1] = true;
                            // In the test-cure state each cure given to a role is a trial: at step
                            // 0 the threshold is 0.0, at step 2 it is 0.5, and at steps 3 and
                            // later it is 1.0.
                            if (AwayTeamView.score.GetScenarioState() == ResearchScenario.STATE_TEST_CURE)
                            {
                                double test_result = 1.0; // successful unless reduced below
                                if (AwayTeamView.score.GetScenarioStep() < 3)
                                {
                                    if (AwayTeamView.score.GetScenarioStep() < 1) // first hypo always fails
                                        test_result = 0.0;

                                    else if (AwayTeamView.score.GetScenarioStep() == 2)
                                        test_result = 0.5;    // success is 50/50

                                } // on last step, success is 100% guaranteed
                                // At step 2 a draw of 0.7 exceeds 0.5, so the test fails: the step
                                // advances, the scenario returns to blood analysis, the role's
                                // cure mark is cleared and the cure count becomes 0, leaving no
                                // cure to give.
                                if (AwayTeamGame.Random() > test_result) // test failed
                                {
                                    AwayTeamView.score.NextScenarioStep();
                                    game.UpdateScoreCommand(53, AwayTeamView.score.GetScenarioStep()); // update new targets
                                    AwayTeamView.score.SetScenarioState(ResearchScenario.STATE_ANALYZE_BLOOD);
                                    game.UpdateScoreCommand(AwayTeamPacket.SCORE_SCENARIO_STATE, AwayTeamView.score.GetScenarioState());
                                    DisplayBigMessage("Cure Failed");
                                    player_cured[player_selected - 1] = false;
                                    hypos[hypo_selected] = 0;
                                    return;
                                }
                                // On success the scenario moves to the state for giving the cure
                                // to the rest of the team.
                                AwayTeamView.score.SetScenarioState(ResearchScenario.STATE_ADMINISTER_CURE);
                                AwayTeamGame.GetGame().UpdateScoreCommand(AwayTeamPacket.SCORE_SCENARIO_STATE, AwayTeamView.score.GetScenarioState());
                                bool healed = true;
                                // The team counts as cured when every role for which
                                // IsRoleAvailable is false has received the cure; the timer is
                                // then stopped and command 51 is sent.
                                for (int role = 0; role < 5; role++)
                                {
                                    if (!IsRoleAvailable(role) && !player_cured[role])
                                    {
                                        healed = false; // active player not yet cured
                                    }
                                }
                                if (healed)
                                {
                                    DisplayBigMessage("Away Team Cured");
                                    game.UpdateScoreCommand(51, 0);
                                    AwayTeamView.score.DeactivateTimer();
                                    return;
                                }
                                DisplayBigMessage("Cure Administered");
                            }
                        }
                        break;
                }
                return;
            }


            // player or engineer executed an onboard scan on a game object
            if (scan_button.Contains(x, y))
            {
                if (paused)
                {
                    return;
                }
                // A scan starts only when none is running (last_scan_time is -1) and the selected
                // object lies in the heading quadrant; otherwise the click does nothing.
                if (last_scan_time == -1 && GetObjectSelected() != null && GetObjectSelected().IsWithinQuadrant(GetHeading()))
                {
                    if (GetObjectSelected().IsScanComplete() || !GetObjectSelected().IsBiological())
                    {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                        // An object that has already been scanned gets only the error sound; a
                        // non-biological object also gets a message.
                        if (!GetObjectSelected().IsBiological())
                        {
                            SetWarnMessage("Not biological");
                        }
                    }
                    else
                    {
                        // The scan sound loops until stopped; recording the start tick and the
                        // target marks the scan as running, which blocks a second one.
                        scanLoopID = soundPool.Play(scanID, scanVol, scanVol, 0, -1, 1);
                        last_scan_time = Environment.TickCount;
                        last_scan_target = GetObjectSelected();
                    }
                }
                return;
            }

            // Player button
            if (target_button.Contains(x, y))
            {
                // Switches to target mode, where the selected game object is treated instead of a
                // role.
                player_selected = 0;
                soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                return;
            }

            // Blaster button
            if (back_button.Contains(x, y))
            {
                soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1);
                // Turns on blaster mode; the next draw shows only the blaster controls.
                blaster_mode = true;
            }
        }
    }
}
