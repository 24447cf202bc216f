/*
 * Drives the scout's control area: five frequency buttons, an analysis button, a scan button, a
 * blaster toggle and a readout panel of repair instructions. Pressing analysis on a damaged
 * repairable object within range starts a looping sound and records the target, and the next click
 * stops it. GenerateRepairInstruction reports each analysis to the game and adds an instruction
 * only on the right frequency. Scan clicks start a looping scan and record its start time and
 * target. In blaster mode, drawing and input go to the base class's blaster handlers.
 */
using System;
using Android.Content;
using Android.Graphics;

namespace ArtemisAway
{
	public class ScoutView : ScanRoleView 
	{
		public ScoutView(Context context, AwayTeamGame game, int x, int y) : base(context, game, x, y, 0, AwayTeamGame.SCOUT, RoleSelection.Select.SCOUT)
		{
			// The tablet layout places the readout panel with fixed offsets, while the phone
			// layout scales it from the grid units.
			if(tablet_mode)
			{
				readout_panel = new ReadoutPanel(40.0f, controlAreaTop + 40, offset - 10, 
					controlAreaTop * 2 - 100, tablet_mode);
			}
			else
			{
				readout_panel = new ReadoutPanel(gridx * 0.4f, controlAreaTop + gridy * 3.8f,
					gridx * 3.9f, controlAreaTop + gridy * 9.6f, tablet_mode);
			}
			roleHelpGuide = context.Resources.GetString(Resource.String.scout_help_guide);
		}

		/// <summary>
		/// Lists repair instructions for the selected repairable target and handles their
		/// scrolling.
		/// </summary>
		private ReadoutPanel readout_panel;

		protected override void GenerateRepairInstruction(AwayTeamObject last_analyze_target, 
			float hit_points, bool frequency_ok) 
		{
			Instruction instr = null;
			// Only a correct frequency lets a repairable target add an instruction; otherwise
			// instr stays null.
			if(frequency_ok)
			{
				IRepairable r = last_analyze_target as IRepairable;
				if(r != null)
				{
					instr = r.AddInstruction();
					if(instr != null)
					{
						// After a new instruction is added, the target's instruction count drives
						// the panel's auto-scroll.
						int instruction_count = (last_analyze_target as ConsoleObject).GetInstructionCount();
						readout_panel.AutoScroll(instruction_count);
					}
				}
			}

			// The game is notified on every call, with instr null when no instruction was added.
			game.ObjectAnalyzed(last_analyze_target, hit_points, instr);
		}

		protected override void DrawControlArea(float charHeight)
		{
			DrawControlAreaBlaster(charHeight, blaster_mode, blaster_mode, true);
			if(blaster_mode)
				return;

			AwayTeamObject obj = GetObjectSelected();
			bool analysis_disabled = true;
			bool scan_disabled = true;
			// Analysis needs a repairable object within interact range, and scanning needs the
			// object inside the current heading's quadrant and not already fully scanned.
			if(obj != null && obj.Dist <= AwayTeamGame.INTERACT_RANGE)
			{
				analysis_disabled = (!(obj is IRepairable));
			}
			if(obj != null && obj.IsWithinQuadrant(GetHeading()))
			{
				scan_disabled = obj.IsScanComplete();
			}

			paint.Color = buttonBackgroundColor;
			paint.SetStyle(Paint.Style.Fill);
			for(int i=0;i<5;i++)
				canvas.DrawRect(buttons[i], paint);

			paint.Color = primaryColor;
			canvas.DrawRect(buttons[frequency], paint);

			paint.Color = buttonBackgroundColor;
			// Alpha is lowered only for a disabled button and restored before the next one, so
			// analysis and scan are each dimmed to 128 independently and the blaster button is
			// always drawn at full alpha.
			if(analysis_disabled)
				paint.Alpha = 128;
			canvas.DrawRect(primary_button, paint);
			
			if(scan_disabled)
				paint.Alpha = 128;
			else if(analysis_disabled)
				paint.Alpha = 255;

			canvas.DrawRect(scan_button, paint);

			if(scan_disabled)
				paint.Alpha = 255;

			canvas.DrawRect(back_button, paint);

			if(analyzeLoopID != -1 && last_analyze_time != -1)
			{
				paint.Color = primaryColor;
				// The progress fill grows leftward from the right edge over 5000 ms; at 2500 ms
				// elapsed it covers the right half of the indicator.
				bounds.Set(progress_indicator.Right - (progress_indicator.Right - progress_indicator.Left) *
					((Environment.TickCount - last_analyze_time) / 5000.0f), progress_indicator.Top, 
					progress_indicator.Right, progress_indicator.Bottom);
				canvas.DrawRect(bounds, paint);
			}

			paint.Color = buttonForegroundColor;

			// The second pass redraws the button rectangles in the foreground color with the same
			// dimming rules, after the panel.
			readout_panel.DrawPanel(canvas, paint, charHeight);

			for(int i=0;i<5;i++)
				canvas.DrawRect(buttons[i], paint);
			canvas.DrawRect(progress_indicator, paint);

			if(analysis_disabled)
				paint.Alpha = 128;
			canvas.DrawRect(primary_button, paint);
			
			if(scan_disabled)
				paint.Alpha = 128;
			else if(analysis_disabled)
				paint.Alpha = 255;

			canvas.DrawRect(scan_button, paint);

			if(scan_disabled)
				paint.Alpha = 255;

			canvas.DrawRect(back_button, paint);

			// Connector bars between the controls, placed differently in the tablet and phone
			// layouts.
			canvas.DrawRect(offset + gridx * 4.9f, buttons[0].Bottom + gridx * 0.15f, 
                offset + gridx * 5.1f, primary_button.Top, paint);
			if(tablet_mode)
			{
				canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, 
					(scan_button.Right + scan_button.Left) / 2.0f + gridx * 0.2f, 
					buttons[0].Bottom + gridx * 0.15f, paint);
				canvas.DrawRect((scan_button.Right + scan_button.Left) / 2.0f, buttons[0].Bottom + gridx * 0.15f, 
					(scan_button.Right + scan_button.Left) / 2.0f + gridx * 0.2f, scan_button.Top, paint);
				canvas.DrawRect(readout_panel.Right, (progress_indicator.Bottom + progress_indicator.Top) / 2.0f,
					progress_indicator.Left, (progress_indicator.Bottom + progress_indicator.Top) / 2.0f + gridx * 0.2f, paint);
			}
			else
			{
				canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, 
					buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
				canvas.DrawRect(offset + gridx * 7.9f, buttons[0].Bottom + gridx * 0.15f,
					offset + gridx * 8.1f, scan_button.Top, paint);
				canvas.DrawRect(offset + gridx * 1.9f, progress_indicator.Bottom, 
					offset + gridx * 2.1f, readout_panel.Top, paint);
			}

			paint.TextSize = charHeight;
			paint.Color = Color.White;
			paint.SetStyle(Paint.Style.Fill);

			paint.FakeBoldText = true;
			for(int i=0;i<5;i++)
				DrawButtonLabel(ScanRoleView.label[i], buttons[i]);
			if(analysis_disabled)
				paint.Alpha = 128;
			DrawButtonLabel("Analysis", primary_button);
			if(scan_disabled)
				paint.Alpha = 128;
			else if(analysis_disabled)
				paint.Alpha = 255;
			DrawButtonLabel("Scan", scan_button);
			if(scan_disabled)
				paint.Alpha = 255;
			DrawButtonLabel("Blaster", back_button);

			readout_panel.DrawInstructions(canvas, paint, primaryColor, charHeight, GetObjectSelected());

			DrawDeviceLabels("Model TR1-52NR", 
				                  "United Space Faring Planets", "Multipurpose Scanning, Analysis and Recording Device");
		}
		
		protected override void ProcessObjectSelected(AwayTeamObject obj)
		{
			// A new selection discards the previous target's readout scroll.
			readout_panel.ResetScroll();
		}

		protected override void ProcessControlAreaDown(float x, float y)
		{
			base.ProcessControlAreaDown(x, y);

			if(!blaster_mode)
			{
				if(primary_button.Contains(x, y))
				{
					// Pressing analysis while paused clears any analysis state instead of starting
					// one.
					if(game.IsPaused())
					{
						analyzeLoopID = -1;
						last_analyze_time = -1;
						last_analyze_target = null;
						return;
					}

					AwayTeamObject obj = GetObjectSelected();
					// Checks run in order: repairable selection, then range, then damage. The
					// first failure plays the error sound, shows its warning and aborts.
					if(obj == null || !(obj is IRepairable))
					{
						soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1.0f);
						SetWarnMessage("Select equipment");
						return;
					}
					else if(obj.Dist > AwayTeamGame.INTERACT_RANGE)
					{
						soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1.0f);
						SetWarnMessage("Out of range");
						return;
					}
					else if(((IRepairable)obj).IsUndamaged())
					{
						soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1.0f);
						SetWarnMessage("Console undamaged");
						return;
					}
					else
					{
						// Loop count -1 repeats the analyze sound until it is stopped, and the
						// returned stream ID marks analysis as in progress.
						analyzeLoopID = soundPool.Play(analyzeID, analyzeVol, analyzeVol, 0, -1, 1.0f);
						last_analyze_target = GetObjectSelected();
					}
				}
				// Drag-scrolling of the readout only starts when a repairable object is selected.
				if(readout_panel.Contains(x, y) && GetObjectSelected() != null && GetObjectSelected() is IRepairable)
					readout_panel.StartScroll(y);
			}
		}
		
		protected override void ProcessControlAreaMove(float x, float y, float charHeight)
		{
			if(!blaster_mode)
			{
				if(readout_panel.Contains(x, y) && GetObjectSelected() != null)
				{
					IRepairable r = GetObjectSelected() as IRepairable;
					if(r != null)
						readout_panel.ScrollTo(y, r.GetInstructionCount(), charHeight);
				}
			}
		}

		protected override void ProcessControlAreaClick(float x, float y, bool paused)
		{
			// Any click while the analysis loop runs only ends the analysis: the sound stops, the
			// state is cleared and nothing else handles the click.
			if(analyzeLoopID != -1)
			{
				soundPool.Stop(analyzeLoopID);
				analyzeLoopID = -1;
				last_analyze_time = -1;
				last_analyze_target = null;
				return;
			}

			if(blaster_mode)
			{
				// In blaster mode, firing controls take priority, then player selection, then the
				// back control.
				if(ProcessControlAreaClickBlaster(x, y))
				{
				}
				else if(ProcessControlAreaSelectPlayer(x, y))
				{
					return;
				}
				else
				{
					ProcessControlAreaClickBack(x, y);
				}
			}
			else
			{
				int select = -1;
				// If several buttons contained the point, the highest index would win.
				for(int i=0;i<5;i++)
				{
					if(buttons[i].Contains(x, y))
						select = i;
				}

				if(select != -1)
				{
					// The chosen index becomes frequency, which DrawControlArea highlights in the
					// primary color.
					frequency = select;
					soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1.0f);
				}
				else if(scan_button.Contains(x, y))
				{
					if(paused)
						return;

					// A scan starts only when none is running (last_scan_time is -1), the
					// selection lies in the heading's quadrant and its scan is not yet complete; a
					// completed scan only gives the error sound.
					if(last_scan_time == -1 && GetObjectSelected() != null &&
						GetObjectSelected().IsWithinQuadrant(GetHeading()))
					{
						if(GetObjectSelected().IsScanComplete())
						{
							soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1.0f);
						}
						else
						{
							scanLoopID = soundPool.Play(scanID, scanVol, scanVol, 0, -1, 1.0f);
							last_scan_time = Environment.TickCount;
							last_scan_target = GetObjectSelected();
						}
					}
				}
				else if(back_button.Contains(x, y))
				{
					soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1.0f);
					// The back button switches into blaster mode after the reload sound.
					blaster_mode = true;
				}
			}
		}
	}
}
