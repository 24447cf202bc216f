/*
 * Sets up and scores the plague research scenario. GeneratePlague places patients and six
 * consoles, and UpdateScore loads the timer, escalation, four resources and a difficulty-based
 * starting step into the score. Escalate turns at most one calm patient hostile per call.
 * Completion counts every patient killed or cured against the patient total, and only
 * SCENARIO_PLAGUE builds a map or gives text here.
 */
using System;

namespace ArtemisAway
{
    public class ResearchScenario : AwayTeamScenario
    {
        public const int SCENARIO_SURVEY = 0;
        public const int SCENARIO_PLAGUE = 1;
        public const int SCENARIO_ARTIFACT = 2;

        /// <summary>
        /// States read by GetMissionStateText; only the last three produce text.
        /// </summary>
        public const int STATE_ANALYZE_BLOOD = 0;
        public const int STATE_SYNTHESIZE_CURE = 1;
        public const int STATE_TEST_CURE = 2;
        public const int STATE_ADMINISTER_CURE = 3;

        /// <summary>
        /// Resource slots read by GetCargoText; UpdateScore sets up four slots, one per constant.
        /// </summary>
        public const int RESOURCE_BLOOD = 0;
        public const int RESOURCE_ALKALOID = 1;
        public const int RESOURCE_GLYCOSIDE = 2;
        public const int RESOURCE_PHENOL = 3;

        protected override void GenerateMap(int type, int ship_race)
        {
            scenario = type;
            this.ship_race = ship_race;
            if (type == SCENARIO_PLAGUE)
            {
                GeneratePlague(ship_race);
            }
        }

        /// <summary>
        /// On timeout, every patient not yet killed is recorded as a friendly kill.
        /// </summary>
        public override void GameTimedOut(AwayTeamScore score)
        {
            if (scenario == SCENARIO_PLAGUE &&
                    score.GetEnemyKills() + score.GetFriendlyKills() < score.GetEnemies())
            {
                score.SetFriendlyKills(score.GetEnemies(), ship_race);
            }
        }

        /// <summary>
        /// Easier difficulties start further on: below 4 advances three steps, 4 to 6 two, 7 to 9
        /// one, and 10 or above none. The resulting step is then sent through game when one is
        /// attached.
        /// </summary>
        public override void UpdateScore(AwayTeamScore score, AwayTeamClient client)
        {
            if (scenario == SCENARIO_PLAGUE)
            {
                score.SetEnemies(num_enemies);
                score.SetTimer(300, "the plague is now terminal", "the plague was cured");
                score.SetEscalationTime(300, 60);
                score.InitResources(4, 3, true);
                if (AwayTeamGame.GetDifficulty() < 10)
                {
                    score.NextScenarioStep();
                }
                if (AwayTeamGame.GetDifficulty() < 7)
                {
                    score.NextScenarioStep();
                }
                if (AwayTeamGame.GetDifficulty() < 4)
                {
                    score.NextScenarioStep();
                }
                if (game != null)
                {
                    game.UpdateScoreCommand(53,
                        score.GetScenarioStep());
                }
            }
        }

        /// <summary>
        /// Scans patient slots from NON_COVER_INDEX and turns the first one that is neither cured
        /// nor hostile hostile, also marking it cured, then stops. It relies on patients occupying
        /// consecutive slots and stops at the first slot that holds no EnemyObject.
        /// </summary>
        public override void Escalate()
        {
            int inf_index = 0;
            while (inf_index < num_enemies)
            {
                EnemyObject enemy = game.GetMapObject(AwayTeamGame.NON_COVER_INDEX + inf_index) as EnemyObject;
                if (enemy != null)
                {
                    if (!enemy.IsPlagueCured() && !enemy.IsHostile())
                    {
                        enemy.SetPlagueCured();
                        enemy.SetHostile(true);
                        break;
                    }
                    inf_index++;
                }
                else
                {
                    break;
                }
            }
        }

        public override bool IsDrawBloodScenario()
        {
            return scenario == SCENARIO_PLAGUE;
        }

        public override bool IsRadiationScenario()
        {
            return false;
        }

        public override string[] GetMissionText()
        {
            string[] text = new string[9];
            if (scenario == SCENARIO_PLAGUE)
            {
                if (ship_race != -1)
                {
                    text[0] = "A disease infects this ship.";
                }
                else
                {
                    text[0] = "A plague infects this planet.";
                }
                text[1] = "Patients will come to you.";
                text[2] = "Hail again for more instructions.";
                text[3] = "Use Boosts to gain time.";
                text[4] = "Collect blood from the infected.";
                text[5] = "Use samples in Centrifuge.";
                text[6] = "Gather plants from Hydroponics.";
                text[7] = "Use Analyzer to find cure.";
                text[8] = "Hail again when Analyzer used.";
            }
            return text;
        }

        /// <summary>
        /// Returns null for STATE_ANALYZE_BLOOD, unknown states and other scenarios, so callers
        /// must handle null.
        /// </summary>
        public override string[] GetMissionStateText(AwayTeamScore score)
        {
            string[] text = null;
            if (scenario == SCENARIO_PLAGUE)
            {
                switch (score.GetScenarioState())
                {
                    case STATE_SYNTHESIZE_CURE:
                        text = new string[4];
                        text[0] = "Gather samples needed for cure.";
                        text[1] = "Formula is shown on Cure";
                        text[2] = "Synthesizer. View Sample";
                        text[3] = "Analyzer for samples collected.";
                        break;
                    case STATE_TEST_CURE:
                        text = new string[2];
                        text[0] = "Test cure on Away Team.";
						text[1] = "If cure fails, start over.";
                        break;
                    case STATE_ADMINISTER_CURE:
                        text = new string[2];
                        text[0] = "Cure entire Team to stop timer.";
                        text[1] = "Distribute cure to all patients.";
                        break;
                }
            }
            return text;
        }

        /// <summary>
        /// One line per resource constant, in the same order.
        /// </summary>
        public override string[] GetCargoText(AwayTeamScore score)
        {
            return new string[]{
                "You have " + score.GetResourceCount(RESOURCE_BLOOD) + " blood samples",
                "You have " + score.GetResourceCount(RESOURCE_ALKALOID) + " alkaloid samples",
                "You have " + score.GetResourceCount(RESOURCE_GLYCOSIDE) + " glycoside samples",
                "You have " + score.GetResourceCount(RESOURCE_PHENOL) + " phenol samples",
            };
        }

        /// <summary>
        /// The killed total includes both enemy and friendly kills.
        /// </summary>
        public override string[] GetScoreText(AwayTeamScore score)
        {
            string[] text = new string[3];
            text[0] = "You drew " + score.GetBloodDrawn() + "/" + score.GetEnemies() + " blood samples";
            text[1] = "You have cured " + score.GetCuresUsed() + " patients";
            int killed = score.GetEnemyKills() + score.GetFriendlyKills();
            text[2] = "You have killed " + killed + " patients";
            return text;
        }

        public override int GetCategory()
        {
            return CATEGORY_RESEARCH;
        }

        /// <summary>
        /// The patient count is 5 plus the difficulty, plus 15 at difficulty 11: difficulty 3 gives
        /// 8 and 11 gives 31.
        /// </summary>
        private void GeneratePlague(int ship_race)
        {
            num_enemies = 5 + AwayTeamGame.GetDifficulty();
            if (AwayTeamGame.GetDifficulty() == 11)
            {
                num_enemies += 15;
            }

            // A race of -1 or above 5 draws one random race, which all patients in the first
            // branch share.
            bool randomRace = (ship_race == -1) || (ship_race > 5);
            int race = ship_race;
            if (randomRace)
            {
                race = (int)(AwayTeamGame.Random() * EnemyObject.MAX_TYPE);
            }

            for (int i = 0; i < num_enemies; i++)
            {
                // Races in the KRALIEN..SKARAAN range are built explicitly non-hostile; the other
                // branch leaves hostility to the EnemyObject constructor.
                if (ship_race < EnemyObject.KRALIEN || ship_race > EnemyObject.SKARAAN)
                {
                    game.AddObjectToMap(new EnemyObject(25f,
                                                race, randomRace));
                }
                else
                {
                    EnemyObject enemy = new EnemyObject(25f,
                                                          ship_race, false);
                    enemy.SetHostile(false);
                    game.AddObjectToMap(enemy);
                }
            }

            // Resupply locker at 180 degrees and hydroponics at 0, both 2 out; four more consoles
            // follow at 45, 135, 225 and 315 degrees, 2.9 out, with consecutive subtypes from
            // SAMPLE_ANALYZER.
            float dist = 2;
            ConsoleObject console = new ConsoleObject(180, dist, ConsoleObject.RESUPPLY_LOCKER, AwayTeamObject.SCANNED);
            game.AddObjectToMap(console);
            console = new ConsoleObject(0, dist, ConsoleObject.HYDROPONICS, AwayTeamObject.SCANNED);
            game.AddObjectToMap(console);

            dist = 2.9f;
            for (int i = 0; i < 4; i++)
            {
                console = new ConsoleObject(i * 90 + 45, dist,
                                            ConsoleObject.SAMPLE_ANALYZER + i, AwayTeamObject.SCANNED);
                game.AddObjectToMap(console);
            }
        }

        public override bool IsElimination()
        {
            return false;
        }

        /// <summary>
        /// The scenario ends once kills plus cures reach the patient total: 12 patients with 3
        /// killed and 9 cured completes it.
        /// </summary>
        public override bool IsScenarioComplete(AwayTeamScore score)
        {
            if (score.GetEnemyKills() + score.GetFriendlyKills() +
                        score.GetCuresUsed() >= score.GetEnemies())
            {
                return true;
            }
            return false;
        }

        public override float GetEnemyMovementDirection(EnemyObject enemy)
        {
            return GetEnemyMovementDirectionStationary(enemy);
        }

    }
}
