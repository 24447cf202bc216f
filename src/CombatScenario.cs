/*
 * Combat missions: only the elimination type builds a map, placing enemies, any allies and
 * consoles on the shared server according to difficulty and ship race. UpdateScore copies the
 * enemy and ally totals into the score, and those totals are used by GetScoreText. Enemies steer
 * with the base class's stationary pattern and turn round (180) once they have surrendered.
 */
using System;

namespace ArtemisAway
{
    public class CombatScenario:AwayTeamScenario
    {
        public const int SCENARIO_ELIMINATION=0;
        public const int SCENARIO_SCAVENGE=1;
        public const int SCENARIO_RESCUE=2;
        public const int SCENARIO_SABOTAGE=3;

        /// <summary>
        /// Records the type and ship race first. Types other than SCENARIO_ELIMINATION add nothing
        /// to the map.
        /// </summary>
        protected override void GenerateMap(int type,int ship_race)
        {
            scenario = type;
            this.ship_race = ship_race;
            if(type==SCENARIO_ELIMINATION)
            {
                GenerateElimination(ship_race);
            }
        }

        public override int GetCategory()
        {
            return CATEGORY_COMBAT;
        }

        private void GenerateElimination(int ship_race)
        {
            // Enemy count grows with difficulty, with an extra 14 at difficulty 11. For example,
            // difficulty 4 gives 9 enemies and difficulty 11 gives 30.
            num_enemies = 5+AwayTeamGame.GetDifficulty();
            if(AwayTeamGame.GetDifficulty()==11)
            {
                num_enemies += 14;
            }

            for(var i = 0; i<num_enemies; i++)
            {
                // When the ship race is outside the KRALIEN to SKARAAN range, every enemy uses the
                // same constructor. Otherwise, integer division splits the group between two
                // constructors. For example, 9 enemies give the first 4 to one and the other 5 to
                // the other.
                if(ship_race<EnemyObject.KRALIEN||ship_race>EnemyObject.SKARAAN)
                {
                    game.AddObjectToMap(new EnemyObject(25f,ship_race==-1,0));
                }
                else
                {
                    if(i<num_enemies/2)
                    {
                        game.AddObjectToMap(new EnemyObject(25f,ship_race==EnemyObject.TORGOTH,ship_race));
                    }
                    else
                    {
                        game.AddObjectToMap(new EnemyObject(25f,ship_race,false));
                    }
                }
            }
            // Allies are placed only for ship races outside KRALIEN to SKARAAN. Their count is 1
            // to 5, capped at the difficulty, so difficulty 2 allows at most 2.
            if(ship_race<EnemyObject.KRALIEN||ship_race>EnemyObject.SKARAAN)
            {
                num_allies = (int)(AwayTeamGame.Random()*5)+1;
                if(num_allies>AwayTeamGame.GetDifficulty())
                {
                    num_allies = AwayTeamGame.GetDifficulty();
                }
                // The random race is chosen once, so all allies share it.
                bool random = ship_race==-1||ship_race>5;
                var race = ship_race;
                if(random)
                {
                    race = (int)(AwayTeamGame.Random()*EnemyObject.MAX_TYPE);
                }

                for(var i = 0; i<num_allies; i++)
                {
                    game.AddObjectToMap(new EnemyObject(20f,race,random));
                }
            }

            // One resupply locker is placed at 180 on orbit 2. Above difficulty 3, six force field
            // generators follow on orbit 2.9 at 30, 90, 150, 210, 270 and 330, which are 60 apart.
            var orbit = 2f;
            var console = new ConsoleObject(180f,orbit,ConsoleObject.RESUPPLY_LOCKER,AwayTeamObject.SCANNED);
            game.AddObjectToMap(console);

            if(AwayTeamGame.GetDifficulty()>3)
            {
                orbit = 2.9f;
                for(var i = 0; i<6; i++)
                {
                    console = new ConsoleObject((i*60)+30,orbit,ConsoleObject.FORCE_FIELD_GENERATOR,AwayTeamObject.SCANNED);
                    game.AddObjectToMap(console);
                }
            }
        }

        public override void UpdateScore(AwayTeamScore score,AwayTeamClient client)
        {
            score.SetEnemies(num_enemies);
            score.SetAllies(num_allies);
        }

        public override bool IsElimination()
        {
            // Rescue counts as an elimination as well, even though GenerateMap builds nothing for
            // it.
            return scenario==SCENARIO_ELIMINATION||scenario==SCENARIO_RESCUE;
        }

        public override bool IsScenarioComplete(AwayTeamScore score)
        {
            return false;
        }

        public override bool IsDrawBloodScenario()
        {
            return false;
        }

        public override bool IsRadiationScenario()
        {
            return false;
        }

        public override void GameTimedOut(AwayTeamScore score)
        {
        }

        public override string[] GetMissionText()
        {
            return new string[]
            {
                "Enemies are attacking!",
                "Your team has to defeat them all.",
                "Hold position at any cost."
            };
        }

        public override string[] GetCargoText(AwayTeamScore score)
        {
            return null;
        }

        public override string[] GetScoreText(AwayTeamScore score)
        {
            // Kill and loss counts come from the score, and the totals come from what UpdateScore
            // copied in.
            var ret = new string[2];
            ret[0] = "You have killed "+score.GetEnemyKills().ToString()+"/"+score.GetEnemies().ToString()
                     +" enemies";
            ret[1] = "You have lost "+score.GetFriendlyKills().ToString()+"/"+score.GetAllies().ToString()
                     +" allies";
            return ret;
        }

        public override float GetEnemyMovementDirection(EnemyObject enemy)
        {
            if(enemy.IsSurrendered())
            {
                return 180f;
            }

            return GetEnemyMovementDirectionStationary(enemy);
        }
    }
}
