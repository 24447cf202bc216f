/*
 * Sets up and scores the core-breach repair scenario. GenerateMap places enemies, allies and six
 * consoles scaled by difficulty, and UpdateScore loads the counts, a difficulty-based timer and
 * repair-step totals into the score. The remaining overrides answer completion, timeout, movement
 * and text queries. Only SCENARIO_CORE_BREACH builds a map or mission text here. The repair-step
 * table appears in both GenerateCoreBreach and UpdateScore, so the two must change together.
 */
using System;

namespace ArtemisAway
{
    public class RepairScenario : AwayTeamScenario
    {

        public const int SCENARIO_CORE_BREACH = 0;
        public const int SCENARIO_RADIATION_LEAK = 1;
        public const int SCENARIO_SIEGE = 2;

        /// <summary>
        /// The score state that IsScenarioComplete treats as success.
        /// </summary>
        public const int STATE_CORE_BREACH_AVERTED = -1;
        public const int STATE_CORE_BREACH_CONSOLES = 4;

        protected override void GenerateMap(int type, int ship_race)
        {
            scenario = type;
            this.ship_race = ship_race;
            if (type == SCENARIO_CORE_BREACH)
            {
                GenerateCoreBreach(ship_race);
            }
        }

        public override int GetCategory()
        {
            return CATEGORY_REPAIR;
        }

        /// <summary>
        /// The enemy count is twice the difficulty above 4, plus 8 at difficulty 11: difficulty 7
        /// gives 6, 11 gives 22, and 4 or below gives none.
        /// </summary>
        private void GenerateCoreBreach(int ship_race)
        {
            num_enemies = AwayTeamGame.GetDifficulty() - 4;
            num_enemies *= 2;

            if (AwayTeamGame.GetDifficulty() == 11)
            {
                num_enemies += 8;
            }

            if (num_enemies > 0)
            {
                for (int i = 0; i < num_enemies; i++)
                {
                    // Races outside the KRALIEN..SKARAAN range use the other EnemyObject
                    // constructor, which is passed whether ship_race is -1.
                    if (ship_race < EnemyObject.KRALIEN || ship_race > EnemyObject.SKARAAN)
                    {
                        game.AddObjectToMap(new EnemyObject(25f,
                                                    ship_race == -1, 0));
                    }
                    else
                    {
                        game.AddObjectToMap(new EnemyObject(25f,
                                                    ship_race, false));
                    }
                }
            }

            // Allies appear only for races outside that range: 1 to 4 at random, capped by the
            // difficulty below 5 and by difficulty minus 4 from 5 up. For example, difficulty 6
            // caps them at 2 and difficulty 5 at 1.
            if (ship_race < EnemyObject.KRALIEN || ship_race > EnemyObject.SKARAAN)
            {
                num_allies = 1 + (int)(AwayTeamGame.Random() * 4);
                if (AwayTeamGame.GetDifficulty() < 5)
                {
                    if (num_allies > AwayTeamGame.GetDifficulty())
                    {
                        num_allies = AwayTeamGame.GetDifficulty();
                    }
                }
                else
                {
                    if (num_allies > AwayTeamGame.GetDifficulty() - 4)
                    {
                        num_allies = AwayTeamGame.GetDifficulty() - 4;
                    }
                }
                // A race of -1 or above 5 draws one random race, and every ally gets it.
                bool randomRace = (ship_race == -1) || (ship_race > 5);
                int race = ship_race;
                if (randomRace)
                {
                    race = (int)(AwayTeamGame.Random() * EnemyObject.MAX_TYPE);
                }
                for (int i = 0; i < num_allies; i++)
                {
                    game.AddObjectToMap(new EnemyObject(20f,
                                                    race, randomRace));
                }
            }

            // Resupply locker at 180 degrees and power core at 0, both 2 out; console still holds
            // the core for the step setup below.
            float dist = 2;
            ConsoleObject console = new ConsoleObject(180, dist, ConsoleObject.RESUPPLY_LOCKER, AwayTeamObject.SCANNED);
            game.AddObjectToMap(console);

            console = new ConsoleObject(0, dist, ConsoleObject.POWER_CORE, AwayTeamObject.SCANNED);
            game.AddObjectToMap(console);

            // Repair steps are 6 by default, 8 at difficulty 7 to 9 and 10 above 9.
            int steps = 6;
            if (AwayTeamGame.GetDifficulty() > 9)
            {
                steps = 10;
            }
            else if (AwayTeamGame.GetDifficulty() > 6)
            {
                steps = 8;
            }
            console.SetRepairSteps(steps);

            dist = 2.9f;
            // Four relays at 45, 135, 225 and 315 degrees, 2.9 out, with consecutive subtypes
            // starting at BEAM_RELAYS.
            for (int i = 0; i < 4; i++)
            {
                console = new ConsoleObject(i * 90 + 45, dist, ConsoleObject.BEAM_RELAYS + i, AwayTeamObject.SCANNED);
                console.SetRepairSteps(steps);
                game.AddObjectToMap(console);
            }
        }

        /// <summary>
        /// On timeout, every ally not already counted is recorded as a friendly kill.
        /// </summary>
        public override void GameTimedOut(AwayTeamScore score)
        {
            if (scenario == SCENARIO_CORE_BREACH &&
                            score.GetFriendlyKills() < score.GetAllies())
            {
                score.SetFriendlyKills(score.GetAllies(), ship_race);
            }
        }

        public override void UpdateScore(AwayTeamScore score, AwayTeamClient client)
        {
            score.SetEnemies(num_enemies);
            score.SetAllies(num_allies);
            if (scenario == SCENARIO_CORE_BREACH)
            {
                // Timer is 7 minutes up to difficulty 3, 10 for 4 to 6, 12 for 7 to 9, 15 at 10
                // and 30 above that.
                int seconds = 7 * 60;
                if (AwayTeamGame.GetDifficulty() > 10)
                {
                    seconds = 30 * 60;
                }
                else if (AwayTeamGame.GetDifficulty() > 9)
                {
                    seconds = 15 * 60;
                }
                else if (AwayTeamGame.GetDifficulty() > 6)
                {
                    seconds = 12 * 60;
                }
                else if (AwayTeamGame.GetDifficulty() > 3)
                {
                    seconds = 10 * 60;
                }
                score.SetTimer(seconds, "the power core exploded", "the core was repaired");

                // Applies the same step table as GenerateCoreBreach to the client's consoles whose
                // subtype lies from BEAM_RELAYS through POWER_CORE inclusive.
                if (client != null)
                {
                    int steps = 6;
                    if (AwayTeamGame.GetDifficulty() > 9)
                    {
                        steps = 10;
                    }
                    else if (AwayTeamGame.GetDifficulty() > 6)
                    {
                        steps = 8;
                    }
                    foreach (AwayTeamObject obj in client.GetMapEnumerable(AwayTeamGame.NON_COVER_INDEX))
                    {
                        ConsoleObject console = obj as ConsoleObject;
                        if (console != null && console.GetSubtype() >= ConsoleObject.BEAM_RELAYS &&
                                console.GetSubtype() <= ConsoleObject.POWER_CORE)
                        {
                            console.SetRepairSteps(steps);
                        }
                    }
                }
            }
        }

        public override bool IsElimination()
        {
            return false;
        }

        /// <summary>
        /// Only the averted state counts as completion.
        /// </summary>
        public override bool IsScenarioComplete(AwayTeamScore score)
        {
            if (score.GetScenarioState() == STATE_CORE_BREACH_AVERTED)
            {
                return true;
            }
            return false;
        }

        public override bool IsDrawBloodScenario()
        {
            return false;
        }

        public override bool IsRadiationScenario()
        {
            return scenario == SCENARIO_RADIATION_LEAK;
        }

        /// <summary>
        /// Other scenarios get an array of eight nulls; a ship_race of -1 switches the first line
        /// to the power-plant wording.
        /// </summary>
        public override string[] GetMissionText()
        {
            string[] text = new string[8];
            if (scenario == SCENARIO_CORE_BREACH)
            {
                if (ship_race != -1)
                {
                    text[0] = "The power core is overheating.";
                }
                else
                {
                    text[0] = "A power plant is malfunctioning.";
                }
                text[1] = "If attacked, hold your ground.";
                text[2] = "Hail again for more instructions.";
                text[3] = "Analyze Core to find bad system.";
                text[4] = "Repair system before it fails.";
                text[5] = "Return to core for next system.";
                text[6] = "Repeat until Core begins failing.";
                text[7] = "Repair Core to stop explosion.";
            }
            return text;
        }

        public override string[] GetCargoText(AwayTeamScore score)
        {
            return null;
        }

        public override string[] GetScoreText(AwayTeamScore score)
        {
            string[] text = new string[2];
            text[0] = "You repaired " + score.GetScenarioStep().ToString() + "/" +
                        score.GetScenarioStepsNeeded().ToString() + " systems";
            text[1] = "There have been " + score.GetConsolesDestroyed().ToString() + " failures";
            return text;
        }

        /// <summary>
        /// Surrendered enemies head at 180 degrees; all others follow the stationary rule.
        /// </summary>
        public override float GetEnemyMovementDirection(EnemyObject enemy)
        {
            if (enemy.IsSurrendered())
            {
                return 180;
            }
            return GetEnemyMovementDirectionStationary(enemy);
        }

    }
}
