/*
 * Runs the technician role's screen. It extends the shared scan view with a repair mode, in which
 * the viewport shows a node grid, plus an Analysis button and a Recharge button for power cells.
 * Holding Analysis on a damaged, in-range repairable starts a looping sound and remembers the
 * target, and releasing the press clears that state. The GenerateRepairInstruction override adds
 * an instruction to the target and passes it to CheckForRepaired, as do clicks on grid nodes while
 * in repair mode. CheckForRepaired reports progress or completion to the game and score. The view
 * keeps its own repair_mode flag and empty_cells count, while frequency, power cells, sounds and
 * the analyze and scan timers come from the base class and are shared with it.
 */
using System;
using Android.Content;
using Android.Graphics;
using static ArtemisAway.RoleSelection;

namespace ArtemisAway {
    /**
	 * GIM: Gravitic Imaging and Maintenance device (Model SPA-N43R)
	 * The GIM is a hand held tool capable of reprogramming the controls on small devices. It is often the first
	 * pick of many repair crewmen who use the tool to aid their fellow engineers.
	 * 		--Terran Stellar Navy
	 */
    public class TechnicianView : ScanRoleView {
        /// <summary>
        /// The two radio-box captions, loaded from a resource array in the constructor. The field
        /// is static, so every instance shares the array and each new view replaces it.
        /// </summary>
        private static string[] cells_label;

        /// <summary>
        /// When true, the viewport draws the repair grid and viewport clicks pick nodes instead of
        /// going to the base scan view. It is set by the Repair button and cleared by a second
        /// Repair press, by the Blaster button or when a repair completes.
        /// </summary>
        private bool repair_mode = false;
        /// <summary>
        /// Two stacked boxes under Recharge that display the empty and charged cell counts. The
        /// click handlers never test them, so they work as labels only.
        /// </summary>
        private readonly Android.Graphics.RectF[] radio_btns = new Android.Graphics.RectF[2];
        private Android.Graphics.RectF recharge_button;
        private Android.Graphics.RectF analyze_button;

        /// <summary>
        /// Sound pool handle for the repair sound, assigned once the constructor loads it. Until
        /// then it holds -1.
        /// </summary>
        private readonly int repairID = -1;
        private readonly float repairVol = 1f;

        /// <summary>
        /// Count of empty power cells. TransferEmptyPowerCell raises it, and a successful or fried
        /// recharge lowers it. Recharge is refused while it is zero.
        /// </summary>
        private int empty_cells = 0;

        /// <summary>
        /// Lays out the three extra controls in grid units under the control area, then loads the
        /// repair sound, the help text and the cell labels. Phone layout places the recharge column
        /// from 0.6 to 3.1 grid units.
        /// </summary>
        public TechnicianView(Context context, AwayTeamGame game, int x, int y) : base(context, game, x, y, 0, AwayTeamGame.TECHNICIAN, Select.TECHNICIAN) {
            int analyze_left = (int)(gridx * 7.1f);
            float row_top = controlAreaTop + gridy * 4.2f;
            float col_left = gridx * 0.6f;
            float col_right = gridx * 3.1f;
            // Tablet layout moves the cell column up 1.5 rows and centres it on half the offset.
            // Analysis is placed between the Repair button and the scan column. For example, with
            // primary_button.Left 100, scan_left 300 and gridx 20, analyze_left is (100+300)/2+12
            // = 212.
            if (tablet_mode) {
                row_top -= gridy * 1.5f;
                col_left = offset / 2 - gridx * 0.7f;
                col_right = offset / 2 + gridx * 3.1f;
                float scan_left = (offset * 2 - offset / 2 + gridx * 6.9f); // left positions excluding padding
                analyze_left = (int)((primary_button.Left + scan_left) / 2 + gridx * 0.6f); // analyze is midway between repair and scan
            }

            // The Recharge box is 1.4 rows tall. The two cell boxes sit 2.2 and 4 rows below its
            // top and are each 0.8 to 0.9 rows tall, so the three never overlap.
            recharge_button = new RectF(col_left, row_top, col_right, row_top + gridy * 1.4f);
            analyze_button = new RectF(analyze_left, controlAreaTop + gridy * 2.2f, analyze_left + gridx * 2.5f, controlAreaTop + gridy * 3.6f);
            radio_btns[0] = new RectF(col_left, row_top + gridy * 2.2f, col_right, row_top + gridy * 3.1f);
            radio_btns[1] = new RectF(col_left, row_top + gridy * 4f, col_right, row_top + gridy * 4.8f);

            analyze_repair = 33f;

            // Loaded after base construction so that the inherited soundPool already exists.
            repairID = soundPool.Load(context, Resource.Raw.misfire, 0);
            AwayTeamView.roleHelpGuide = context.Resources.GetString(Resource.String.technician_charge);
            cells_label = context.Resources.GetStringArray(Resource.Array.cells);
        }

        /// <summary>
        /// Override hook that banks one more empty cell for the Recharge button to fill.
        /// </summary>
        protected override void TransferEmptyPowerCell() {
            empty_cells++;
        }

        /// <summary>
        /// Reads the instruction index, then asks IsRepaired. On completion it plays the repair
        /// sound and reports the object with index -1. It then scores a console repair or a trap
        /// disarm, shows the banner and leaves repair mode. If not repaired, it compares the index
        /// read before IsRepaired with the one read after. When they differ, it reports the new
        /// index so the game learns of a partial step.
        /// </summary>
        public void CheckForRepaired(IRepairable repairable) {
            int old_index = repairable.GetCurrentInstructionIndex();
            if (repairable.IsRepaired()) {
                soundPool.Play(repairID, repairVol, repairVol, 0, 0, 1f);
                // The cast assumes every IRepairable passed here is also an AwayTeamObject.
                game.ObjectRepaired((AwayTeamObject)repairable, -1);
                // Consoles score through the console counter with 10. Anything else counts as a
                // disarmed trap and scores with 7.
                if (repairable is ConsoleObject) {
                    // This is a computer console
                    AwayTeamView.score.ConsoleRepaired();
                    game.UpdateScoreCommand(10, AwayTeamView.score.GetConsolesRepaired());
                    DisplayBigMessage("REPAIR COMPLETE");
                } else {
                    // This is a trap or special item
                    AwayTeamView.score.TrapDisarmed();
                    game.UpdateScoreCommand(7, AwayTeamView.score.GetTrapsDisarmed());
					DisplayBigMessage("TRAP DISARMED");
				}
                // Drops back to the scan viewport, because the grid has nothing left to repair.
                repair_mode = false;
            } else if (old_index != repairable.GetCurrentInstructionIndex()) {
                soundPool.Play(repairID, repairVol, repairVol, 0, 0, 1f);
                game.ObjectRepaired((AwayTeamObject)repairable, repairable.GetCurrentInstructionIndex());
            }
        }

        /// <summary>
        /// Called with the object last analyzed and the hit points found. An instruction is added
        /// only when the frequency matched and the target is repairable, and that path also runs
        /// the repaired check. The game is always told of the analysis, with the new instruction or
        /// null.
        /// </summary>
        protected override void GenerateRepairInstruction(AwayTeamObject last_analyze_target, float hit_points, bool frequency_ok) {
            Instruction last_instr = null;
            if (frequency_ok) {
                // must have analyzed a repairable object
                IRepairable repairable = last_analyze_target as IRepairable;
                if (repairable != null) {
                    last_instr = repairable.AddInstruction();
                    CheckForRepaired(repairable);
                }
            }
            game.ObjectAnalyzed(last_analyze_target, hit_points, last_instr);
        }

        protected override void DrawViewport(Canvas canvas, float charHeight, float angle, Select role_selection,
                    bool blaster_mode, bool cover, AwayTeamView view) {
            // Outside repair mode the base scan view draws the viewport unchanged.
            if (!repair_mode) {
                base.DrawViewport(canvas, charHeight, angle, role_selection, blaster_mode, cover, view);
                return;
            }

            // use default background
            canvas.DrawColor(Color.Black);

            // border and header
            if (cover) {
                paint.Color = Color.Red; // display warning
            } else {
                paint.Color = AwayTeamGame.GetAccentColor();
            }
            paint.SetStyle(Paint.Style.Stroke);
            // The tablet border runs to 7.5 grid units. On phones it stops at 7 minus two stroke
            // widths so it stays inside the viewport.
            if (tablet_mode) {
                bounds = new RectF(offset + 10, gridx, offset + gridx * 10f - 10f, gridx * 7.5f);
            } else {
                bounds = new RectF(offset + 10, gridx, offset + gridx * 10f - 10f, gridx * 7f - paint.StrokeWidth * 2);
            }
            canvas.DrawRect(bounds, paint);
            if (cover) {
                paint.Color = AwayTeamGame.GetAccentColor();
            }

            // Repair Interface
            if (GetObjectSelected() is IRepairable repairable) {
                // Draw Repair interface
                for (int i = 0; i < 5; i++) { // lines going up
                    canvas.DrawLine(offset + gridx * 2.5f, gridx * (i * 0.85f + 2.8f), offset + gridx * 6.75f, gridx * (i * 0.85f + 2.8f), paint);
                    canvas.DrawLine(offset + gridx * 2.5f, gridx * (i * 0.85f + 2.8f), offset + gridx * ((4 - i) * 0.85f + 2.5f), gridx * (6.2f), paint);
                    canvas.DrawLine(offset + gridx * 2.5f, gridx * ((4 - i) * 0.85f + 2.8f), offset + gridx * ((4 - i) * 0.85f + 2.5f), gridx * (2.8f), paint);
                    canvas.DrawLine(offset + gridx * (i * 0.85f + 3.35f), gridx * (6.2f), offset + gridx * 6.75f, gridx * (i * 0.85f + 2.8f), paint);
                    canvas.DrawLine(offset + gridx * (i * 0.85f + 3.35f), gridx * (2.8f), offset + gridx * 6.75f, gridx * ((4 - i) * 0.85f + 2.8f), paint);
                }
                canvas.DrawLine(offset + gridx * 2.5f, gridx * (6.2f), offset + gridx * 6.75f, gridx * (6.2f), paint);
                paint.SetStyle(Paint.Style.Fill);
                // The node dots form 6 columns by 5 rows, using the same 0.85 spacing from x 2.5
                // and y 2.8, with a radius of five stroke widths.
                for (int x = 0; x < 6; x++) { // dots
                    for (int y = 0; y < 5; y++) {
                        canvas.DrawCircle(offset + gridx * (x * 0.85f + 2.5f), gridx * (y * 0.85f + 2.8f), paint.StrokeWidth * 5f, paint);
                    }
                }
                paint.SetStyle(Paint.Style.Stroke);
                paint.Color = Color.White;
                // The thick white pen used for the signal path, at three times the mesh stroke.
                Paint thicker = new Paint(paint) {
                    StrokeWidth = paint.StrokeWidth * 3f
                };


                // Traces one path per input row. It starts with a stub left of column 0 and walks
                // column by column, asking the repairable for each node's state until the column
                // index reaches Instruction.NODE_COUNT, then ends with a stub to the right.
                for (int row = 0; row < 5; row++) { // draw line from start node
                    int node_x = 0;
                    int node_y = row;
                    canvas.DrawLine(offset + gridx * 2f, gridx * (row * 0.85f + 2.8f), offset + gridx * 2.5f, gridx * (row * 0.85f + 2.8f), thicker);
                    while (node_x < Instruction.NODE_COUNT) { // draw lines through middle
                        int next_x = node_x + 1;
                        int next_y = node_y;
                        // UP and DOWN draw a chevron above or below the node and move the next row
                        // by one. RIGHT draws a right-pointing chevron and keeps the row. Any
                        // other state draws no chevron and also keeps the row.
                        switch (repairable.GetNode(node_x, node_y)) {
                            case NodeState.UP: // traveling up if goes up
                                canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f), gridx * (node_y * 0.85f + 2.8f) - paint.StrokeWidth * 8f, offset + gridx * (node_x * 0.85f + 2.5f) - paint.StrokeWidth * 5f, gridx * (node_y * 0.85f + 2.8f) - paint.StrokeWidth * 3f, thicker);
                                canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f), gridx * (node_y * 0.85f + 2.8f) - paint.StrokeWidth * 8f, offset + gridx * (node_x * 0.85f + 2.5f) + paint.StrokeWidth * 5f, gridx * (node_y * 0.85f + 2.8f) - paint.StrokeWidth * 3f, thicker);
                                // The row is clamped at 0, so an UP in the top row runs flat
                                // instead of leaving the grid.
                                next_y--;
                                if (next_y < 0)
                                    next_y = 0;
                                break;
                            case NodeState.RIGHT: // traveling horizontally if goes right
                                canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f) + paint.StrokeWidth * 8f, gridx * (node_y * 0.85f + 2.8f), offset + gridx * (node_x * 0.85f + 2.5f) + paint.StrokeWidth * 3f, gridx * (node_y * 0.85f + 2.8f) - paint.StrokeWidth * 5f, thicker);
                                canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f) + paint.StrokeWidth * 8f, gridx * (node_y * 0.85f + 2.8f), offset + gridx * (node_x * 0.85f + 2.5f) + paint.StrokeWidth * 3f, gridx * (node_y * 0.85f + 2.8f) + paint.StrokeWidth * 5f, thicker);
                                break;
                            case NodeState.DOWN: // traveling down if goes down
                                canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f), gridx * (node_y * 0.85f + 2.8f) + paint.StrokeWidth * 8f, offset + gridx * (node_x * 0.85f + 2.5f) - paint.StrokeWidth * 5f, gridx * (node_y * 0.85f + 2.8f) + paint.StrokeWidth * 3f, thicker);
                                canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f), gridx * (node_y * 0.85f + 2.8f) + paint.StrokeWidth * 8f, offset + gridx * (node_x * 0.85f + 2.5f) + paint.StrokeWidth * 5f, gridx * (node_y * 0.85f + 2.8f) + paint.StrokeWidth * 3f, thicker);
                                next_y++;
                                // The row is clamped to NODE_COUNT - 1, so a DOWN at the bottom
                                // edge stays on the last row.
                                if (next_y >= Instruction.NODE_COUNT)
                                    next_y = Instruction.NODE_COUNT - 1;
                                break;
                        }
                        // Connects the current node to the next column at the row chosen above, so
                        // every step advances exactly one column.
                        canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f), gridx * (node_y * 0.85f + 2.8f), offset + gridx * (next_x * 0.85f + 2.5f), gridx * (next_y * 0.85f + 2.8f), thicker);
                        node_x = next_x;
                        node_y = next_y;
                    }
                    canvas.DrawLine(offset + gridx * (node_x * 0.85f + 2.5f), gridx * (node_y * 0.85f + 2.8f), offset + gridx * (node_x * 0.85f + 3f), gridx * (node_y * 0.85f + 2.8f), thicker); // draw end node
                }
                paint.SetStyle(Paint.Style.Fill);

                // on TABLET: slightly smaller text to fit on two columns
                if (tablet_mode) {
                    // Tablets shrink text by a factor of 1.25 so the source and destination labels
                    // fit beside the grid.
                    paint.TextSize = charHeight / 1.25f;
                } else {
                    paint.TextSize = charHeight;
                }
                paint.GetTextBounds("X", 0, 1, r);// get size of text
                // Instructions
                float textalgnY = (r.Height() / 2f - r.Bottom);
                // Fills a bar behind the third text line, where the current instruction is
                // written, only when one exists.
                if (repairable.GetCurrentInstruction(0) != null) {
                    paint.Color = primaryColor;
                    bounds = new RectF(offset + 12, gridx + charHeight * 3f - r.Height(), offset + gridx * 10f - 12f, gridx + charHeight * 4f - r.Height());
                    canvas.DrawRect(bounds, paint);
                }
                paint.Color = Color.White;
                paint.FakeBoldText = true;
                // Writes each row's source name at the left edge and its destination at 7.5 grid
                // units, aligned with the five path rows.
                for (int i = 0; i < 5; i++) {
                    canvas.DrawText(repairable.GetSource(i), offset + 30f, gridx * (i * 0.85f + 2.8f) + textalgnY, paint);
                    canvas.DrawText(repairable.GetDestination(i), offset + gridx * 7.5f, gridx * (i * 0.85f + 2.8f) + textalgnY, paint);
                }
                paint.FakeBoldText = false;

                // Instructions at positions 0, 1 and 2 are shown on text lines three, two and one
                // respectively.
                Instruction curr = repairable.GetCurrentInstruction(0);
                Instruction prev = repairable.GetCurrentInstruction(1);
                Instruction next = repairable.GetCurrentInstruction(2);
                if (next != null) {
                    // The top line turns red when it is incomplete and its connection differs from
                    // both lines below. The second line is red when it is incomplete and differs
                    // from the current one. The colour is reset to white after each.
                    if (next.IsNotComplete(repairable) && next.IsDifferentConnection(prev) && next.IsDifferentConnection(curr)) {
                        paint.Color = Color.Red;
                    }
                    canvas.DrawText(next.ToString(true), offset + 30f, gridx + charHeight, paint);
                    paint.Color = Color.White;
                }
                if (prev != null) {
                    if (prev.IsNotComplete(repairable) && prev.IsDifferentConnection(curr)) {
                        paint.Color = Color.Red;
                    }
                    canvas.DrawText(prev.ToString(true), offset + 30f, gridx + charHeight * 2f, paint);
                    paint.Color = Color.White;
                }
                // The current instruction is drawn with ToString(false), the others with true.
                // With no current instruction, a yellow prompt asks for analysis.
                if (curr != null) {
                    canvas.DrawText(curr.ToString(false), offset + 30f, gridx + charHeight * 3f, paint);
                } else {
                    paint.Color = Color.Yellow;
                    canvas.DrawText("Begin Analysis to generate instruction", offset + 30f, gridx + charHeight * 3f, paint);
                    paint.Color = Color.White;
                }
            }
            // Leaves the shared paint in fill style for whatever draws next.
            paint.SetStyle(Paint.Style.Fill);
        }

        /// <summary>
        /// Draws the shared blaster control area first. In blaster mode that is all. Otherwise it
        /// draws the frequency buttons, the Repair, Analysis, Scan, Recharge and Blaster buttons,
        /// the progress bar, the connector bars, the labels and the cell counts.
        /// </summary>
        protected override void DrawControlArea(float charHeight) {
            DrawControlAreaBlaster(charHeight, blaster_mode, true, true);
            // CONTROL AREA
            if (blaster_mode) {
                return;
            }

            // identify target status
            AwayTeamObject target = GetObjectSelected();
            bool repair_disabled = true;
            bool scan_disabled = true;
            bool recharge_disabled = true;
            // Repair and Analysis need a repairable target within interact range, and Recharge
            // needs an electronic one. With no target or too far away, all three stay dimmed.
            if (target != null && target.Dist <= AwayTeamGame.INTERACT_RANGE) {
                repair_disabled = !(target is IRepairable);
                recharge_disabled = !target.IsElectronic();
            }
            // Scan needs the target within the current heading's quadrant. It is dimmed if the
            // scan is already complete or the target is biological and not an enemy.
            if (target != null && target.IsWithinQuadrant(GetHeading())) {
                scan_disabled = target.IsScanComplete() || (!(target is EnemyObject) && target.IsBiological());
            }

            // set color of buttons
            paint.Color = buttonBackgroundColor;
            paint.SetStyle(Paint.Style.Fill);

            // draw background of buttons
            for (int i = 0; i < 5; i++) {
                canvas.DrawRect(buttons[i], paint);
            }
            paint.Color = primaryColor;
            canvas.DrawRect(buttons[frequency], paint);
            paint.Color = buttonBackgroundColor;
            // Paint alpha carries over between draws, so each dimming step sets 128 and the next
            // step restores 255 only if the previous button was dimmed. For example, with Repair
            // dimmed and Scan allowed, alpha goes 128 for Repair and Analysis, then 255 for Scan.
            // The final reset keeps the Blaster button at full strength.
            if (repair_disabled) {
                paint.Alpha = 128; // dim the option
            }
            canvas.DrawRect(primary_button, paint);
            canvas.DrawRect(analyze_button, paint);
            if (scan_disabled) {
                paint.Alpha = 128;
            } else if (repair_disabled) {
                paint.Alpha = 255;
            }
            canvas.DrawRect(scan_button, paint);
            if (recharge_disabled) {
                paint.Alpha = 128;
            } else if (scan_disabled) {
                paint.Alpha = 255;
            }
            canvas.DrawRect(recharge_button, paint);
            if (recharge_disabled) {
                paint.Alpha = 255;
            }
            canvas.DrawRect(back_button, paint);

            // draw view progress, repair progress, analyze progress
            if (target != null && target is IRepairable) {
                if (((IRepairable)target).HasMoreInstructions()) {
                    paint.Color = primaryColor;
                    bounds.Set(progress_indicator.Left, progress_indicator.Top, progress_indicator.Right, progress_indicator.Bottom);
                    canvas.DrawRect(bounds, paint);
                }
            }
            // While an analyze loop runs, the bar fills from its right end in proportion to
            // elapsed ticks over ANALYZE_TIME. At half the time, the right half is filled.
            if (analyzeLoopID != -1 && last_analyze_time != -1) {
                paint.Color = primaryColor;
                bounds.Set(progress_indicator.Right - ((progress_indicator.Right - progress_indicator.Left) * (Environment.TickCount - last_analyze_time) / ANALYZE_TIME), progress_indicator.Top,
                    progress_indicator.Right, progress_indicator.Bottom);
                canvas.DrawRect(bounds, paint);
            }

            // draw borders around buttons
            paint.Color = buttonForegroundColor;
            paint.SetStyle(Paint.Style.Stroke);
            for (int i = 0; i < 5; i++) {
                canvas.DrawRect(buttons[i], paint);
            }
            canvas.DrawRect(progress_indicator, paint);
            // The borders repeat the same alpha sequence as the backgrounds, so each outline
            // matches its button's dimming.
            if (repair_disabled) {
                paint.Alpha = 128; // dim the option
            }
            canvas.DrawRect(primary_button, paint);
            canvas.DrawRect(analyze_button, paint);
            if (scan_disabled) {
                paint.Alpha = 128;
            } else if (repair_disabled) {
                paint.Alpha = 255;
            }
            canvas.DrawRect(scan_button, paint);
            if (recharge_disabled) {
                paint.Alpha = 128;
            } else if (scan_disabled) {
                paint.Alpha = 255;
            }
            canvas.DrawRect(recharge_button, paint);
            if (recharge_disabled) {
                paint.Alpha = 255;
            }
            canvas.DrawRect(back_button, paint);
            for (int i = 0; i < 2; i++) {
                canvas.DrawRect(radio_btns[i], paint);
            }
            // Connecting lines
            canvas.DrawRect(primary_button.Right, primary_button.Top + primary_button.Height() / 2f - gridx * 0.1f, analyze_button.Left, primary_button.Top + primary_button.Height() / 2f + gridx * 0.1f, paint);
            canvas.DrawRect((analyze_button.Right + analyze_button.Left) / 2f, buttons[0].Bottom + gridx * 0.15f, (analyze_button.Right + analyze_button.Left) / 2 + gridx * 0.2f, analyze_button.Top, paint);
            // On tablets the bar under the frequency row stops at the scan column and drops to
            // Scan. On phones it spans all five frequency buttons, and a second bar links Analysis
            // down to Scan.
            if (tablet_mode) {
                canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, (scan_button.Right + scan_button.Left) / 2 + gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
                canvas.DrawRect((scan_button.Right + scan_button.Left) / 2, buttons[0].Bottom + gridx * 0.15f, (scan_button.Right + scan_button.Left) / 2 + gridx * 0.2f, scan_button.Top, paint);
            } else {
                canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
                canvas.DrawRect((analyze_button.Right + analyze_button.Left) / 2, analyze_button.Bottom, (analyze_button.Right + analyze_button.Left) / 2 + gridx * 0.2f, scan_button.Top, paint);
            }

            // set text size for buttons
            paint.TextSize = charHeight;
            paint.Color = Color.White;
            paint.SetStyle(Paint.Style.Fill);
            paint.FakeBoldText = true;

            // draw text in buttons
            for (int i = 0; i < 5; i++) {
                DrawButtonLabel(label[i], buttons[i]);
            }
            // Labels repeat the dimming sequence so text fades together with its button.
            if (repair_disabled) {
                paint.Alpha = 128;
            }
            DrawButtonLabel("Repair", primary_button);
            DrawButtonLabel("Analysis", analyze_button);
            if (scan_disabled) {
                paint.Alpha = 128;
            } else if (repair_disabled) {
                paint.Alpha = 255;
            }
            DrawButtonLabel("Scan", scan_button);
            if (recharge_disabled) {
                paint.Alpha = 128;
            } else if (scan_disabled) {
                paint.Alpha = 255;
            }
            DrawButtonLabel("Recharge", recharge_button);
            if (recharge_disabled) {
                paint.Alpha = 255;
            }
            DrawButtonLabel("Blaster", back_button);
            for (int i = 0; i < 2; i++) {
                DrawButtonLabel(cells_label[i], radio_btns[i]);
            }
            // The first cell box shows empty cells and the second shows charged power cells.
            DrawItemButtonCount(empty_cells, radio_btns[0]);
            DrawItemButtonCount(power_cells, radio_btns[1]);

            DrawDeviceLabels("Model SPA-N43R", "Terran Stellar Navy", "Gravitic Imaging and Maintenance Device");
        }

        /// <summary>
        /// Outside repair mode the base view handles viewport taps. In repair mode a tap snaps to
        /// the nearest node within one grid unit, checking only columns 0 to 4 and rows 0 to 4.
        /// </summary>
        protected override void ProcessViewportClick(float x, float y) {
            if (!repair_mode) {
                base.ProcessViewportClick(x, y);
                return;
            }

            // Select Repair Node
            float bestDist = gridx;
            int best_x = -1, best_y = -1;
            for (int node_x = 0; node_x < 5; node_x++) {
                for (int node_y = 0; node_y < 5; node_y++) {
                    float dx = offset + gridx * (node_x * 0.85f + 2.5f) - x; // location of repair node clicked
                    float dy = gridx * (node_y * 0.85f + 2.8f) - y;
                    float distFromControl = (float)Math.Sqrt((dx * dx) + (dy * dy));
                    if (distFromControl < bestDist) {
                        bestDist = distFromControl;
                        best_x = node_x;
                        best_y = node_y;
                    }
                }
            }
            if (best_x > -1) {
                // The chosen node is passed to the repairable with a beep, and the repaired check
                // then reports any progress or completion.
                if (GetObjectSelected() is IRepairable repairable) {
                    soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                    repairable.NodeClicked(best_x, best_y);
                    CheckForRepaired(repairable);
                }
                return;
            }
        }

        /// <summary>
        /// Handles the press, not the release, of Analysis, so holding it starts the analyze loop.
        /// Pausing clears all analyze state instead of starting.
        /// </summary>
        protected override void ProcessControlAreaDown(float x, float y) {
            base.ProcessControlAreaDown(x, y);
            if (!blaster_mode && analyze_button.Contains(x, y)) {
                if (game.IsPaused()) {
                    analyzeLoopID = -1;
                    last_analyze_time = -1;
                    last_analyze_target = null;
                    return;
                } // paused

                AwayTeamObject target = GetObjectSelected();
                // Checks run in order: a repairable selection, then interact range, then damage,
                // then no pending instructions. Each failure plays the error sound, shows its own
                // warning and returns.
                if (target == null || !(target is IRepairable)) {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                    SetWarnMessage("Select equipment");
                    return;
                } else if (target.Dist > AwayTeamGame.INTERACT_RANGE) {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                    SetWarnMessage("Out of range");
                    return;
                } else {
                    IRepairable equipment = target as IRepairable;
                    if (equipment.IsUndamaged()) {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                        SetWarnMessage("Console undamaged");
                        return;
                    } else if (equipment.HasMoreInstructions()) {
                        soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                        if (equipment is ConsoleObject) { // repair first
                            SetWarnMessage("Begin repairs");
                        } else { // otherwise it must be an obstruction
                            SetWarnMessage("Clear obstruction");
                        }
                        return;
                    } else {
                        // start analyze loop
                        analyzeLoopID = soundPool.Play(analyzeID, analyzeVol, analyzeVol, 0, -1, 1f);
                        last_analyze_target = GetObjectSelected();
                    }
                }
            }
        }

        /// <summary>
        /// A release while the analyze loop runs only stops the sound and clears analyze state.
        /// Because it returns early, the same release never also triggers a button.
        /// </summary>
        protected override void ProcessControlAreaClick(float x, float y, bool paused) {
            if (analyzeLoopID != -1) {
                soundPool.Stop(analyzeLoopID); // stop looping the sound
                analyzeLoopID = -1;
                last_analyze_time = -1;
                last_analyze_target = null;
                return;
            }

            // In blaster mode the tap goes to the blaster controls, then to player selection, then
            // to the back control, and the handler returns whichever one took it.
            if (blaster_mode) {
                if (ProcessControlAreaClickBlaster(x, y)) {
                    return;
                } else if (ProcessControlAreaSelectPlayer(x, y)) {
                    return;
                } else {
                    ProcessControlAreaClickBack(x, y);
                }
                return;
            }

            // If several frequency buttons contain the point, the last one wins. Choosing one
            // beeps and ends the tap.
            int newfreq = -1;
            for (int i = 0; i < 5; i++) {
                if (buttons[i].Contains(x, y)) {
                    newfreq = i;
                }
            }
            if (newfreq != -1) {
                frequency = newfreq;
                soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                return;
            }

            // Repair checks for a repairable, in-range selection. If repair mode is already on,
            // this press only turns it off. Otherwise entry needs a resistance of 1 or less on the
            // current frequency.
            if (primary_button.Contains(x, y)) {
                AwayTeamObject target = GetObjectSelected();
                if (target == null || !(target is IRepairable)) {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                    SetWarnMessage("Select equipment");
                    return;
                } else if (target.Dist > AwayTeamGame.INTERACT_RANGE) {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                    SetWarnMessage("Out of range");
                    return;
                } else if (repair_mode) {
                    soundPool.Play(unloadID, unloadVol, unloadVol, 0, 0, 1f);
                    repair_mode = false;
                    return;
                } else {
                    // A wrong frequency reports a misfire analysis whose hit points fall by 25 per
                    // resistance step above 1, with a floor of 1. For example, 60 hit points at
                    // resistance 3 give 10, and 30 hit points give 1.
                    if (target.GetResistance(frequency) > 1) {
						float damage = target.GetHitPoints() - 25 * (target.GetResistance(frequency) - 1);
                        if (damage < 1f) {
                            damage = 1f;
                        }
						game.ObjectAnalyzed(target, damage, null);
						soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1f);
                        SetWarnMessage("Wrong Frequency");
                        return;
                    } else {
                        soundPool.Play(repairID, repairVol, repairVol, 0, 0, 1f);
                        repair_mode = true;
                        return;
                    }
                }
            }

            // Recharge is ignored while paused. It needs an electronic, in-range target and at
            // least one empty cell. A destroyed target, or one at 1 hit point or less, is refused
            // with a power warning.
            if (recharge_button.Contains(x, y)) {
                if (paused) {
                    return;
                }

                AwayTeamObject target = GetObjectSelected();
                if (target != null && target.IsElectronic() && empty_cells > 0 && target.Dist <= AwayTeamGame.INTERACT_RANGE) {
                    if (target.IsDestroyed()) {
                        soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1f);
                        SetWarnMessage("Not enough power");
                        return;
                    } else if (target.GetHitPoints() <= 1) {
                        soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1f);
                        SetWarnMessage("Not enough power");
                        return;
                    }
                    // The frequency is only checked for repairables. On a mismatch the cell may be
                    // lost when three times the random roll reaches 5 minus the resistance. At
                    // resistance 3 that means a product of at least 2.
                    if (target is IRepairable repairable && target.GetResistance(frequency) > 1) {
                        soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1f);
                        SetWarnMessage("Wrong Frequency");
                        if (AwayTeamGame.Random() * 3 >= 5 - target.GetResistance(frequency)) {
                            empty_cells--; // they fried the cell
                        }
                        return; // wrong wavelength
                    } else {
                        // A successful recharge turns one empty cell into one charged power cell.
                        soundPool.Play(repairID, repairVol, repairVol, 0, 0, 1f);
                        empty_cells--;
                        power_cells++;
                        return;
                    }
                } else {
                    // When the only failed condition is having no empty cells, the error sound
                    // plays with no warning text.
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
                    if (target == null) {
                        SetWarnMessage("Select electronic equipment");
                    } else if (!target.IsElectronic()) {
                        SetWarnMessage("Select electronic equipment");
                    } else if (target.Dist > AwayTeamGame.INTERACT_RANGE) {
                        SetWarnMessage("Out of range");
                    }
                    return;
                }
            }

            // Scan starts only when no scan is timing, shown by last_scan_time being -1, and the
            // target is in the heading's quadrant. The same tests that dim the button decide
            // whether it fails with an error.
            if (scan_button.Contains(x, y)) {
                if (paused) {
                    return;
                } // skip control area if paused
                AwayTeamObject target = GetObjectSelected();
                if (last_scan_time == -1 && target != null && target.IsWithinQuadrant(GetHeading())) {
                    if (target.IsScanComplete() || (!(target is EnemyObject) && target.IsBiological())) {
                     	soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1f);
						// Only biological targets get a warning. A completed scan of technology
						// just plays the error sound.
						if (target.IsBiological()) {
							SetWarnMessage("Not technology");
						}
                    } else {
						// start scan loop
						scanLoopID = soundPool.Play(scanID, scanVol, scanVol, 0, -1, 1f);
						last_scan_time = Environment.TickCount;
						last_scan_target = GetObjectSelected();
					}
                }
                return;
            }

            // Blaster leaves repair mode and switches the control area into blaster mode with the
            // reload sound.
            if (back_button.Contains(x, y)) {
                soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1f);
                repair_mode = false;
                blaster_mode = true;
                return;
            }
        }
    }
}
