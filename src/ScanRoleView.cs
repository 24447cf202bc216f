/*
 * Runs the timed scan and analyze actions shared by scanning roles: a sound loop ID other than -1
 * marks an action as running, and UpdatePlayerScanner checks it each frame against the selected
 * object and the elapsed time. A finished scan is reported through game.ObjectScanned, while a
 * finished analysis changes hit points by the target's resistance at the current frequency and
 * passes the result to IRepairable or GenerateRepairInstruction. DrawScanIndicator draws scan
 * progress and cancels the scan on pause, and SetGameOver and ProcessControlAreaLocked stop the
 * loops.
 */
using System;
using Android.Graphics;
using Android.Content;
using Android.Util;
using Android.Content.Res;
using Android.Widget;

namespace ArtemisAway {
    public abstract class ScanRoleView : AwayTeamView {

        public ScanRoleView(Context context, AwayTeamGame game, int x, int y, int team, int role, RoleSelection.Select selection)
        : base(context, game, x, y, team, role, selection) {
            player_selected = 0;

            // Each view starts on the gamma frequency, and frequency picks which resistance value
            // an analysis reads.
            frequency = FREQ_GAMMA;

            float top = controlAreaTop + (gridy * 4.2f);
            float scan_left = gridx * 6.9f;
            float scan_right = gridx * 9.4f;

            // Tablet layout moves the scan button up by 1.5 grid rows and widens it from 2.5 to
            // 3.8 grid columns, shifted right by the side offset.
            if (tablet_mode) {
                top -= gridy * 1.5f;
                scan_left = offset * 2 - offset / 2 + (gridx * 6.9f);
                scan_right = offset * 2 - offset / 2 + (gridx * 10.7f);
            }

            InitBlasterMode();

            progress_indicator = new RectF(offset + (gridx * 1.2f), controlAreaTop + gridy * 2.5f,
                                            offset + (gridx * 3.3f), controlAreaTop + gridy * 3.3f);

            scan_button = new RectF(scan_left, top, scan_right, top + gridy * 1.4f);

            analyzeID = soundPool.Load(context, Resource.Raw.analyze, 0);
            scanID = soundPool.Load(context, Resource.Raw.scan, 0);

            // The label array is static, so each construction reloads the same game_labels strings
            // shared by all instances.
            ScanRoleView.label = context.Resources.GetStringArray(Resource.Array.game_labels);
        }

        /// <summary>
        /// Stops any running analyze or scan loop and clears its timer so neither action can finish
        /// after the game ends.
        /// </summary>
        internal override void SetGameOver(int reason, int elapsed_time) {
            base.SetGameOver(reason, elapsed_time);

            if (analyzeLoopID != -1) {
                soundPool.Stop(analyzeLoopID);
                analyzeLoopID = -1;
                last_analyze_time = -1;
                last_analyze_target = null;
            }

            if (scanLoopID != -1) {
                soundPool.Stop(scanLoopID);
                scanLoopID = -1;
                last_scan_time = -1;
            }
        }

        /// <summary>
        /// The scan branch returns early when the selection has changed, so analysis is skipped for
        /// that frame.
        /// </summary>
        protected override void UpdatePlayerScanner(long startFrameTime) {
            if (scanLoopID != -1) {
                // Changing the selection cancels the scan and reports nothing.
                if (last_scan_target != GetObjectSelected()) {
                    soundPool.Stop(scanLoopID);
                    scanLoopID = -1;
                    last_scan_time = -1;
                    return;
                } else {
                    // After more than SCAN_TIME (3000) has passed since the scan began, the scan
                    // completes and its target is reported as scanned.
                    if (startFrameTime - last_scan_time > SCAN_TIME) {
                        soundPool.Stop(scanLoopID);
                        scanLoopID = -1;
                        last_scan_time = -1;
                        game.ObjectScanned(last_scan_target);
                    }
                }
            }
            if (analyzeLoopID != -1) {
                if (last_analyze_target != GetObjectSelected()) {
                    soundPool.Stop(analyzeLoopID);
                    analyzeLoopID = -1;
                    last_analyze_time = -1;
                } else {
                    // The first frame of an analysis only records its start time, so timing begins
                    // on the next frame.
                    if (last_analyze_time == -1) {
                        last_analyze_time = startFrameTime;
                        return;
                    }

                    if (startFrameTime - last_analyze_time > ANALYZE_TIME) {
                        soundPool.Stop(analyzeLoopID);
                        analyzeLoopID = -1;
                        last_analyze_time = -1;

                        bool repaired = false;
                        bool frequency_ok = false;

                        float hit_points = last_analyze_target.GetHitPoints();

                        // repaired records whether the target was at full health before this
                        // analysis, not after it.
                        if (hit_points == 100) {
                            repaired = true;
                        }

                        // Resistance at the current frequency picks the outcome: 0 and 1 heal
                        // toward a cap of 75, 2 changes nothing, 3 and any other value take hit
                        // points down to a floor of 1. With 60 hit points and the default repair
                        // of 25, resistance 0 gives 85 capped to 75 and resistance 1 gives 72.5.
                        switch (last_analyze_target.GetResistance(frequency)) {
                            case 0:
                                if (hit_points < 75) {
                                    hit_points += analyze_repair;
                                    if (hit_points > 75) {
                                        hit_points = 75;
                                    }
                                }
                            frequency_ok = true;
                            break;

                            case 1:
                                if (hit_points < 75) {
                                    hit_points += analyze_repair / 2;
                                    if (hit_points > 75) {
                                        hit_points = 75;
                                    }
                                }
                            frequency_ok = true;
                            break;

                            // Resistance 3 removes half the repair amount, and only resistance 0
                            // or 1 sets frequency_ok.
                            case 3:
                                hit_points -= analyze_repair / 2;
                                if (hit_points < 1)
                                {
                                    hit_points = 1;
                                }
                            break;

                            case 2: // (no change)
                            break;

                            default:
                                hit_points -= analyze_repair;
                                if (hit_points < 1) {
                                    hit_points = 1;
                                }
                            break;
                        }

                        // For a target that started at 100, an unchanged 100 on an IRepairable
                        // target completes the analysis, otherwise the new value is stored, so
                        // resistance 3 leaves 87.5. For other targets the computed value only goes
                        // to GenerateRepairInstruction and is not written back here.
                        if (repaired) {
                            IRepairable repairable = last_analyze_target as IRepairable;
                            if (hit_points == 100 && repairable != null) {
                                repairable.AnalysisComplete();
                            } else {
                                last_analyze_target.SetHitPoints(hit_points);
                            }
                        } else {
                            GenerateRepairInstruction(last_analyze_target, hit_points, frequency_ok);
                        }

                        last_analyze_target = null;
                    }
                }
            } else {
                // With no loop running but the same target still selected and a timer started, the
                // start time moves forward one frame's length each frame (20 at 50 fps), so time
                // without the loop does not count toward ANALYZE_TIME.
                if (last_analyze_target == GetObjectSelected() &&
                    fps > 0 && last_analyze_time != -1) {
                    last_analyze_time += 1000 / fps;
                }
            }
        }

        /// <summary>
        /// Does nothing here; it receives the computed hit points and whether the frequency healed,
        /// for targets that were not at full health.
        /// </summary>
        protected virtual void GenerateRepairInstruction(AwayTeamObject last_analyze_target, float hit_points, bool frequency_ok) {
        }

        protected override void DrawLeftOutputPane(float charHeight, float strokeWidth, bool paused) {
            base.DrawLeftOutputPane(charHeight, strokeWidth, paused);

            DrawScanIndicator(strokeWidth, paused, SCAN_TIME);
        }

        protected void DrawScanIndicator(float strokeWidth, bool paused, int scanTime) {
            // Pausing during a scan cancels it rather than freezing it.
            if (scanLoopID != -1) {
                if (paused) {
                    soundPool.Stop(scanLoopID);
                    scanLoopID = -1;
                    last_scan_time = -1;
                    return;
                }

                RectF bar = new RectF();

                float offset = 20 + strokeWidth * 8;
                float topEdge;
                float barWidth = gridx;

                // Identified targets get a slightly lower bar, 8.4 instead of 8 grid columns down.
                if (last_scan_target.GetScanLevel() == AwayTeamObject.UNIDENTIFIED) {
                    topEdge = gridx * 8 + strokeWidth * 4;
                } else {
                    topEdge = gridx * 8.4f + strokeWidth * 4;
                }

                if (tablet_mode) {
                    barWidth *= 2;
                    strokeWidth *= 2;
                    offset = strokeWidth * 2;
                    if (last_scan_target.GetScanLevel() == AwayTeamObject.UNIDENTIFIED)
                    {
                        topEdge = leftAreaRect.Top + 20 + barWidth + strokeWidth * 2;
                    }
                    else
                    {
                        topEdge = leftAreaRect.Top + 20 + barWidth * 1.4f + strokeWidth * 2;
                    }
                }

                paint.Color = AwayTeamGame.GetAccentColor();
                paint.StrokeCap = Paint.Cap.Butt;
                paint.SetStyle(Paint.Style.Fill);
                paint.Alpha = 192;

                // The bar grows from zero to twice barWidth as the elapsed time reaches scanTime;
                // halfway through a 3000 scan it is one barWidth long. Elapsed time here comes
                // from Environment.TickCount, in milliseconds.
                bar.Set(offset + strokeWidth * 16, topEdge, offset + strokeWidth * 16 +
                    (barWidth * 2) * (Environment.TickCount - last_scan_time) / scanTime, topEdge + barWidth*0.2f);

                canvas.DrawRect(bar, paint);
                paint.SetStyle(Paint.Style.Stroke);
            }
        }

        protected override void ProcessControlAreaLocked() {
            base.ProcessControlAreaLocked();

            // Stops only the analyze sound and keeps last_analyze_time, so the else branch of
            // UpdatePlayerScanner holds the analysis progress instead of discarding it.
            if (analyzeLoopID != -1) {
                soundPool.Stop(analyzeLoopID);
                analyzeLoopID = -1;
            }
        }

        /// <summary>
        /// The selected value is passed to GetResistance when an analysis finishes.
        /// </summary>
        public const int FREQ_ALPHA = 0;
        public const int FREQ_BETA = 1;
        public const int FREQ_GAMMA = 2;
        public const int FREQ_DELTA = 3;
        public const int FREQ_OMEGA = 4;

        protected static String[] label = null;

        /// <summary>
        /// Durations compared against frame timestamps; ANALYZE_REPAIR is the default amount healed
        /// or removed by one full analysis.
        /// </summary>
        public const int SCAN_TIME = 3000;
        public const int ANALYZE_TIME = 5000;
        public const float ANALYZE_REPAIR = 25f;

        /// <summary>
        /// Per-instance repair amount; an analysis applies all or half of it depending on
        /// resistance.
        /// </summary>
        public float analyze_repair = ANALYZE_REPAIR;

        protected RectF bounds = new RectF();

        protected int frequency;

        /// <summary>
        /// -1 means no sound or no loop playing; each stop resets the loop IDs to -1, which is how
        /// the code tells that an action is running.
        /// </summary>
        protected readonly int analyzeID = -1;
        protected int analyzeLoopID = -1;
        protected readonly int scanID = -1;
        protected int scanLoopID = -1;

        protected readonly float analyzeVol = 1.0f;
        protected readonly float scanVol = 1.0f;

        protected readonly RectF progress_indicator, scan_button; // progress indicator for scanning

        protected AwayTeamObject last_scan_target;
        /// <summary>
        /// -1 means no timer has been started for that action.
        /// </summary>
        protected long last_scan_time = -1;
        protected AwayTeamObject last_analyze_target;
        protected long last_analyze_time = -1;
    }
}
