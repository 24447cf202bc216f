/*
 * Holds one mission's results and clock: kill tallies per race, counters for each action, resource
 * goals and scenario state, plus the timers that drive escalation and timeout. Update is called
 * each frame with the frame time. It starts the clock on its first call, may call game.Escalate,
 * and reports when the mission timer runs out. SetPaused shifts the start time so that paused time
 * is not counted. Clear resets everything between games, and DrawGameOverPane and
 * DrawCountdownTimer render the stored values on a Canvas.
 */
using System;
using Android.Content;
using Android.Graphics;

namespace ArtemisAway
{
    public class AwayTeamScore
    {
        public const int GAME_RUNNING=0;
        public const int GAME_OVER_END=1;
        public const int GAME_OVER_LOST=2;
        public const int GAME_OVER_WON=3;
        public const int GAME_OVER_TIMEOUT=4;
        public const int GAME_OVER_COMPLETE=5;

        /// <summary>
        /// Index of the extra slot in killed, past the race indices, that counts natives instead of
        /// a race.
        /// </summary>
        public const int NATIVE_RACE=6;

        public const int RES_BLOOD_SAMPLE=0;
        public const int RES_ALKALOIDS=1;
        public const int RES_GLYCOSIDES=2;
        public const int RES_PHENOLS=3;
        /// <summary>
        /// Race names with an "s" appended at indices 0, 2, 3 and 5 in the constructor, used as
        /// "&lt;name&gt; killed:" labels on the results pane.
        /// </summary>
        private readonly string[] race_array;

        private int reason;
        /// <summary>
        /// Seven slots: race indices, with NATIVE_RACE (6) as the natives' slot. Slots 0 and 1
        /// count as friendly in GetFriendlyKills, and slots 2 up to EnemyObject.MAX_TYPE count as
        /// enemies.
        /// </summary>
        private readonly int[] killed;
        private int num_enemies;
        private int num_allies;
        private int surrendered;

        private int shots_fired;
        private int grenades_thrown;
        private int boosts_used;
        private int stims_used;
        private int blood_drawn;
        private int cures_used;
        private int traps_disarmed_unlocked;
        private int consoles_repaired;
        private int consoles_destroyed;
        private int limpet_mines;
        private int mines_detonated;

        /// <summary>
        /// Tick time at which the clock started, shifted forward by pauses. A value of 0 means not
        /// yet started, which both Update and SetPaused check.
        /// </summary>
        private long game_start;
        private long game_paused;
        /// <summary>
        /// Mission length in seconds. A positive value counts down and can end the game, -1 shows
        /// the clock counting up, and 0 hides the clock.
        /// </summary>
        private int game_timer;
        private int game_elapsed;
        /// <summary>
        /// Seconds of elapsed time at which the next escalation fires. After each one it is moved
        /// on by escalation_increment.
        /// </summary>
        private int escalation_timer;
        private int escalation_increment;

        private int scenario_state;
        private int scenario_step;
        private int[] resources;
        private int[] resources_needed;
        private int last_resource;
        private bool resources_biologic;

        private string timeout_reason="the allotted time expired";
        private string complete_reason="the mission is complete";

        public AwayTeamScore(Context context)
        {
            race_array = context.Resources.GetStringArray(Resource.Array.ship_race_array);
            race_array[0] += "s";
            race_array[2] += "s";
            race_array[3] += "s";
            race_array[5] += "s";

            reason = GAME_RUNNING;
            killed = new int[7];
            for(var i = 0; i<7; i++)
            {
                killed[i] = 0;
            }

            resources = null;
            resources_needed = null;
            last_resource = 0;
            resources_biologic = false;
        }

        public void Clear()
        {
            reason = GAME_RUNNING;
            for(var i = 0; i<7; i++)
            {
                killed[i] = 0;
            }
            num_enemies = 0;
            num_allies = 0;
            surrendered = 0;

            shots_fired = 0;
            grenades_thrown = 0;
            boosts_used = 0;
            stims_used = 0;
            blood_drawn = 0;
            cures_used = 0;
            traps_disarmed_unlocked = 0;
            consoles_repaired = 0;
            consoles_destroyed = 0;
            limpet_mines = 0;
            mines_detonated = 0;

            scenario_state = 0;
            scenario_step = 0;
            resources = null;
            resources_needed = null;
            last_resource = 0;
            resources_biologic = false;

            game_start = 0;
            game_paused = 0;
            game_timer = 0;
            game_elapsed = 0;
            escalation_timer = 0;
            escalation_increment = 0;
        }

        public bool IsGameRunning()
        {
            return this.reason==GAME_RUNNING;
        }

        public long GetStartTime()
        {
            return this.game_start;
        }

        public int GetElapsedTime()
        {
            return this.game_elapsed;
        }

        /// <summary>
        /// Back-dates the start so that Update goes on from the given elapsed time. For example, a
        /// frame time of 50000 with 20000 elapsed gives a start of 30000.
        /// </summary>
        public void SetElapsedTime(long start_frame_time,int game_elapsed)
        {
            this.game_start = start_frame_time-game_elapsed;
            this.game_elapsed = game_elapsed;
        }

        public int GetEnemies()
        {
            return this.num_enemies;
        }

        public int GetAllies()
        {
            return this.num_allies;
        }

        public void SetEnemies(int enemies)
        {
            this.num_enemies = enemies;
        }

        public void SetAllies(int allies)
        {
            this.num_allies = allies;
        }

        public int GetTimer()
        {
            return this.game_timer;
        }

        public void SetTimer(int timer,string timeout_message,string complete_message)
        {
            this.game_timer = timer;
            this.timeout_reason = timeout_message;
            this.complete_reason = complete_message;
        }

        /// <summary>
        /// Only a countdown that is running (positive) is extended. A deactivated (-1) or absent
        /// (0) timer stays as it is.
        /// </summary>
        public void ExtendTimer(int seconds)
        {
            if(this.game_timer>0)
            {
                this.game_timer += seconds;
            }
        }

        public void DeactivateTimer()
        {
            this.game_timer = -1;
        }

        public void SetEscalationTime(int timer,int increment)
        {
            this.escalation_timer = timer;
            this.escalation_increment = increment;
        }

        /// <summary>
        /// Does nothing before the clock has started. On resume, the paused span is added to
        /// game_start. For example, pausing at 10000 and resuming at 13000 moves the start 3000
        /// later, so elapsed time excludes the pause. A second pause request while already paused
        /// keeps the first pause time.
        /// </summary>
        public void SetPaused(bool paused,long tick_count)
        {
            if(this.game_start!=0)
            {
                if(paused)
                {
                    if(this.game_paused==0)
                    {
                        this.game_paused = tick_count;
                    }
                }
                else
                {
                    if(this.game_paused!=0)
                    {
                        var elapsed = (int)(tick_count-this.game_paused);
                        this.game_start += elapsed;
                    }
                    this.game_paused = 0;
                }
            }
        }

        public void SetGameOver(int game_over,int elapsed_time)
        {
            this.reason = game_over;
            this.game_elapsed = elapsed_time;
        }

        public int GetKilled(int race)
        {
            return killed[race];
        }

        /// <summary>
        /// The nativ flag overrides race, so a native kill always goes to the NATIVE_RACE slot
        /// whatever race is passed.
        /// </summary>
        public void TargetKilled(int race,bool nativ)
        {
            if(nativ)
            {
                killed[NATIVE_RACE]++;
            }
            else
            {
                killed[race]++;
            }
        }

        public void SetKilled(int race,int number,bool nativ)
        {
            if(nativ)
            {
                killed[NATIVE_RACE] = number;
            }
            else
            {
                killed[race] = number;
            }
        }

        /// <summary>
        /// Starts at index 2 because slots 0 and 1 are counted as friendly. NATIVE_RACE is included
        /// only if it is below EnemyObject.MAX_TYPE.
        /// </summary>
        public int GetEnemyKills()
        {
            var num_killed = 0;
            for(var i = 2; i<EnemyObject.MAX_TYPE; i++)
            {
                num_killed += killed[i];
            }

            return num_killed;
        }

        public int GetFriendlyKills()
        {
            return killed[0]+killed[1]+killed[NATIVE_RACE];
        }

        /// <summary>
        /// A ship_race of 0 or 1 selects its own slot. Anything else, including -1 for not
        /// shipboard, stores the count in the natives' slot.
        /// </summary>
        public void SetFriendlyKills(int kills,int ship_race)
        {
            if(ship_race<0||ship_race>1)
            {
                killed[NATIVE_RACE] = kills;
            }
            else
            {
                killed[ship_race] = kills;
            }
        }

        public int GetSurrendered()
        {
            return surrendered;
        }

        public void Surrendered()
        {
            surrendered++;
        }

        public void SetSurrendered(int number)
        {
            surrendered = number;
        }

        public int GetShotsFired()
        {
            return this.shots_fired;
        }

        public void ShotFired()
        {
            this.shots_fired++;
        }

        public void SetShotsFired(int number)
        {
            this.shots_fired = number;
        }

        public int GetGrenadesThrown()
        {
            return this.grenades_thrown;
        }

        public void GrenadeThrown()
        {
            this.grenades_thrown++;
        }

        public void SetGrenadesThrown(int number)
        {
            this.grenades_thrown = number;
        }

        public int GetBoostsUsed()
        {
            return this.boosts_used;
        }

        public void BoostUsed()
        {
            this.boosts_used++;
        }

        public void SetBoostsUsed(int number)
        {
            this.boosts_used = number;
        }

        public int GetStimsUsed()
        {
            return this.stims_used;
        }

        public void StimUsed()
        {
            this.stims_used++;
        }

        public void SetStimsUsed(int number)
        {
            this.stims_used = number;
        }

        public int GetBloodDrawn()
        {
            return this.blood_drawn;
        }

        public void BloodDrawn()
        {
            this.blood_drawn++;
        }

        public void SetBloodDrawn(int number)
        {
            this.blood_drawn = number;
        }

        public int GetCuresUsed()
        {
            return this.cures_used;
        }

        public void CureUsed()
        {
            this.cures_used++;
        }

        public void SetCuresUsed(int number)
        {
            this.cures_used = number;
        }

        public int GetTrapsDisarmed()
        {
            return this.traps_disarmed_unlocked;
        }

        public void TrapDisarmed()
        {
            this.traps_disarmed_unlocked++;
        }

        public void SetTrapsDisarmed(int number)
        {
            this.traps_disarmed_unlocked = number;
        }

        public int GetConsolesRepaired()
        {
            return this.consoles_repaired;
        }

        public void ConsoleRepaired()
        {
            this.consoles_repaired++;
        }

        public void SetConsolesRepaired(int number)
        {
            this.consoles_repaired = number;
        }

        public int GetConsolesDestroyed()
        {
            return this.consoles_destroyed;
        }

        public void ConsoleDestroyed()
        {
            this.consoles_destroyed++;
        }

        public void SetConsolesDestroyed(int number)
        {
            this.consoles_destroyed = number;
        }

        public int GetMinesPlaced()
        {
            return this.limpet_mines;
        }

        public void MinePlaced()
        {
            this.limpet_mines++;
        }

        public void SetMinesPlaced(int number)
        {
            this.limpet_mines = number;
        }

        public int GetMinesDetonated()
        {
            return this.mines_detonated;
        }

        public void MineDetonated()
        {
            this.mines_detonated++;
        }

        public void SetMinesDetonated(int number)
        {
            this.mines_detonated = number;
        }

        /// <summary>
        /// Every resource type gets the same target, and the counts start at zero. The biological
        /// flag is set inside the loop, so it is updated only when resource_count is positive.
        /// </summary>
        public void InitResources(int resource_count,int needed,bool biological)
        {
            this.resources = new int[resource_count];
            this.resources_needed = new int[resource_count];
            for(var i = 0; i<resource_count; i++)
            {
                this.resources[i] = 0;
                this.resources_needed[i] = needed;
                this.resources_biologic = biological;
            }
        }

        /// <summary>
        /// Keeps the caller's array itself as the targets, so later SetResourceNeeded calls write
        /// into that array.
        /// </summary>
        public void InitResources(int[] needed,bool biological)
        {
            var resource_count = needed.Length;
            this.resources = new int[resource_count];
            this.resources_needed = needed;
            this.resources_biologic = biological;
            for(var i = 0; i<resource_count; i++)
            {
                this.resources[i] = 0;
            }
        }

        public int GetNumResources()
        {
            return resources==null?0:resources.Length;
        }

        /// <summary>
        /// Returns 0 when no resources were initialised. The array-backed methods below have no
        /// such check and need InitResources to have run first.
        /// </summary>
        public int GetResourceCount(int type)
        {
            return resources==null?0:resources[type];
        }

        public void AddResource(int type,int num)
        {
            this.resources[type] += num;
        }

        public void SetResourceCount(int type,int num)
        {
            this.resources[type] = num;
        }

        public int GetResourceNeeded(int type)
        {
            return this.resources_needed[type];
        }

        public void SetResourceNeeded(int type,int num)
        {
            this.resources_needed[type] = num;
        }

        public void SetLastResource(int type)
        {
            this.last_resource = type;
        }

        public int GetLastResource()
        {
            return this.last_resource;
        }

        public bool IsResourcesBiological()
        {
            return this.resources_biologic;
        }

        public int GetScenarioState()
        {
            return this.scenario_state;
        }

        public void SetScenarioState(int state)
        {
            this.scenario_state = state;
        }

        /// <summary>
        /// Scales the random value by num_states, truncates it and adds one, so states start at 1.
        /// For example, 0.5 with 4 states gives state 3. State 0 is left for the reset in
        /// ResetScenarioState.
        /// </summary>
        public void RandomScenarioState(int num_states)
        {
            this.scenario_state = (int)(AwayTeamGame.Random()*num_states)+1;
        }

        /// <summary>
        /// Counts a finished step. When the step total reaches GetScenarioStepsNeeded, the state
        /// becomes num_states+1, one past the random range. Otherwise it returns to 0. For example,
        /// with 3 steps needed, moving from step 2 to step 3 gives num_states+1.
        /// </summary>
        public void ResetScenarioState(int num_states)
        {
            var steps_needed = GetScenarioStepsNeeded();
            if(++this.scenario_step>=steps_needed)
            {
                this.scenario_state = num_states+1;
            }
            else
            {
                this.scenario_state = 0;
            }
        }

        public void NextScenarioStep()
        {
            this.scenario_step++;
        }

        public int GetScenarioStep()
        {
            return this.scenario_step;
        }

        public void SetScenarioStep(int number)
        {
            this.scenario_step = number;
        }

        /// <summary>
        /// Maps difficulty to steps: 3 up to difficulty 3, 4 for 4 to 6, 5 for 7 to 9, 6 at 10 and
        /// 10 above 10.
        /// </summary>
        public int GetScenarioStepsNeeded()
        {
            var steps_needed = 3;
            if(AwayTeamGame.GetDifficulty()>10)
            {
                steps_needed = 10;
            }
            else if(AwayTeamGame.GetDifficulty()>9)
            {
                steps_needed = 6;
            }
            else if(AwayTeamGame.GetDifficulty()>6)
            {
                steps_needed = 5;
            }
            else if(AwayTeamGame.GetDifficulty()>3)
            {
                steps_needed = 4;
            }

            return steps_needed;
        }

        /// <summary>
        /// Returns true only when a positive mission timer has run out. Timers are in seconds and
        /// elapsed time in milliseconds, hence the *1000. On the first call it only records the
        /// start time and returns false.
        /// </summary>
        public bool Update(long startFrameTime,AwayTeamGame game)
        {
            if(this.game_start==0)
            {
                this.game_start = startFrameTime;
            }
            else
            {
                game_elapsed = (int)(startFrameTime-this.game_start);
                // At most one escalation per call. Moving the threshold on by the increment
                // schedules the next one. For example, a timer of 60 with an increment of 30
                // escalates at 60 s and then at 90 s.
                if(escalation_timer>0&&game_elapsed>=escalation_timer*1000)
                {
                    game.Escalate();
                    escalation_timer += escalation_increment;
                }
                if(game_timer>0&&game_elapsed>=game_timer*1000)
                {
                    return true;
                }
            }

            return false;
        }

        public void DrawCountdownTimer(float x,float y,Canvas canvas,Paint paint)
        {
            // Draws nothing when no timer is set. A positive timer shows the rounded seconds
            // remaining, and a negative one shows the elapsed seconds instead.
            if(game_timer!=0)
            {
                int elapsed;
                if(game_timer>0)
                {
                    // For example, a 90 s timer with 45400 ms elapsed rounds 44.6 up to 45, which
                    // is shown as 0:45.
                    elapsed = (int)Math.Round(game_timer-(game_elapsed/1000.0));
                }
                else
                {
                    elapsed = (int)Math.Round(game_elapsed/1000.0);
                }
                var minutes = elapsed/60;
                elapsed -= minutes*60;
                // Pads to two digits by prefixing "0" and keeping the last two characters, so 5
                // becomes "05" and 45 stays "45".
                var seconds = "0"+elapsed.ToString();
                seconds = seconds.Substring(seconds.Length-2,2);
                canvas.DrawText(minutes.ToString()+":"+seconds,x,y,paint);
            }
        }

        public void DrawGameOverPane(float charHeight,int y,float grid,bool tablet_mode,Canvas canvas,Paint paint)
        {
            // On tablets both the column unit and the text height are scaled by 1.6, so the whole
            // layout grows together.
            if(tablet_mode)
            {
                grid *= 1.6f;
                charHeight *= 1.6f;
            }

            var y_step = charHeight*1.25f;
            var rect = new Rect();
            y += (int)(charHeight*2)+50;

            paint.Color = Color.White;
            paint.SetStyle(Paint.Style.Fill);
            paint.FakeBoldText = true;
            paint.TextSize = charHeight*2;

            var message = "GAME RESULTS";
            paint.GetTextBounds(message,0,message.Length,rect);
            // Centres the text on grid*5 using the measured bounds. Subtracting rect.Left corrects
            // for the glyphs' offset from the draw origin.
            float x = grid*5-rect.Width()/2f-rect.Left;
            canvas.DrawText(message,x,y,paint);

            message = "The game ended because ";
            // GAME_RUNNING matches no case, so the sentence is left without a reason.
            switch(this.reason)
            {
                case GAME_OVER_END:
                    message += "the simulation stopped";
                    break;
                case GAME_OVER_LOST:
                    message += "the away team was killed";
                    break;
                case GAME_OVER_WON:
                    message += "all enemies were killed";
                    break;
                case GAME_OVER_TIMEOUT:
                    message += timeout_reason;
                    break;
                case GAME_OVER_COMPLETE:
                    message += complete_reason;
                    break;
            }
            y += (int)(charHeight*1.12f)+10;
            paint.Color = Color.Cyan;
            paint.FakeBoldText = true;
            paint.TextSize = charHeight*1.12f;
            paint.GetTextBounds(message,0,message.Length,rect);
            x = grid*5-rect.Width()/2f-rect.Left;
            canvas.DrawText(message,x,y,paint);

            y += (int)(charHeight*2.38f)+10;
            paint.Color = AwayTeamGame.GetTextColor();
            paint.TextSize = y_step;
            paint.FakeBoldText = false;
            // Lists only races with kills. Counts for slots 0 and 1 are drawn in red, and so are
            // every race's counts once any blood has been drawn. The paint colour is restored
            // after each red value.
            for(var i = 0; i<EnemyObject.MAX_TYPE; i++)
            {
                if(killed[i]>0)
                {
                    canvas.DrawText(race_array[i]+" killed:",grid,y,paint);
                    if(i<2||blood_drawn>0)
                    {
                        paint.Color = Color.Red;
                    }
                    canvas.DrawText(killed[i].ToString(),grid*6,y,paint);
                    if(i<2||blood_drawn>0)
                    {
                        paint.Color = AwayTeamGame.GetTextColor();
                    }
                    y += (int)y_step;
                }
            }
            if(killed[NATIVE_RACE]>0)
            {
                canvas.DrawText("Natives killed:",grid,y,paint);
                paint.Color = Color.Red;
                canvas.DrawText(killed[NATIVE_RACE].ToString(),grid*6,y,paint);
                paint.Color = AwayTeamGame.GetTextColor();
                y += (int)y_step;
            }

            y += (int)y_step+10;
            if(surrendered>0)
            {
                canvas.DrawText("Enemies Surrendered:",grid,y,paint);
                canvas.DrawText(surrendered.ToString(),grid*6,y,paint);
                y += (int)y_step;
            }

            y += (int)y_step+10;
            canvas.DrawText("Shots fired:",grid,y,paint);
            canvas.DrawText(shots_fired.ToString(),grid*6,y,paint);

            if(grenades_thrown>0)
            {
                y += (int)y_step;
                canvas.DrawText("Grenades thrown:",grid,y,paint);
                canvas.DrawText(grenades_thrown.ToString(),grid*6,y,paint);
            }

            if(boosts_used>0)
            {
                y += (int)y_step;
                canvas.DrawText("Boosts used:",grid,y,paint);
                canvas.DrawText(boosts_used.ToString(),grid*6,y,paint);
            }

            if(stims_used>0)
            {
                y += (int)y_step;
                canvas.DrawText("Stims used:",grid,y,paint);
                canvas.DrawText(stims_used.ToString(),grid*6,y,paint);
            }

            if(blood_drawn>0)
            {
                y += (int)y_step;
                canvas.DrawText("Blood samples taken:",grid,y,paint);
                canvas.DrawText(blood_drawn.ToString(),grid*6,y,paint);
            }

            if(cures_used>0)
            {
                y += (int)y_step;
                canvas.DrawText("Cures administered:",grid,y,paint);
                canvas.DrawText(cures_used.ToString(),grid*6,y,paint);
            }

            if(traps_disarmed_unlocked>0)
            {
                y += (int)y_step;
                canvas.DrawText("Traps/Locks disabled:",grid,y,paint);
                canvas.DrawText(traps_disarmed_unlocked.ToString(),grid*6,y,paint);
            }

            if(consoles_repaired>0)
            {
                y += (int)y_step;
                canvas.DrawText("Equipment repaired:",grid,y,paint);
                canvas.DrawText(consoles_repaired.ToString(),grid*6,y,paint);
            }

            if(consoles_destroyed>0)
            {
                y += (int)y_step;
                canvas.DrawText("Equipment failed:",grid,y,paint);
                paint.Color = Color.Red;
                canvas.DrawText(consoles_destroyed.ToString(),grid*6,y,paint);
                paint.Color = AwayTeamGame.GetTextColor();
            }

            if(limpet_mines>0)
            {
                y += (int)y_step;
                canvas.DrawText("Limpet mines placed:",grid,y,paint);
                canvas.DrawText(limpet_mines.ToString(),grid*6,y,paint);
            }

            if(mines_detonated>0)
            {
                y += (int)y_step;
                canvas.DrawText("Mines detonated:",grid,y,paint);
                canvas.DrawText(mines_detonated.ToString(),grid*6,y,paint);
            }

            y += (int)y_step;
            // Elapsed milliseconds are rounded to whole seconds and split into minutes and
            // seconds. For example, 125600 ms gives 126 s, shown as 2 m 6 s.
            var seconds = (int)Math.Round(game_elapsed/1000.0);
            var minutes = seconds/60;
            seconds -= minutes*60;
            canvas.DrawText("Mission Duration:",grid,y,paint);
            canvas.DrawText(minutes.ToString()+" m "+seconds.ToString()+" s",grid*6,y,paint);
        }
    }
}
