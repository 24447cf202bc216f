/*
 * Shared base for away-team missions: the static Initialize stores the server and loads the
 * scenario name lists once, and then one of the two Create factories picks a concrete scenario.
 * The name-based Create also calls GenerateMap, which subclasses use to fill the shared server's
 * map. The numeric Create only records scenario, movement and ship race. Subclasses supply
 * scoring, completion checks, text and enemy steering, and they can reuse the stationary steering
 * helper defined here.
 */
using System;

namespace ArtemisAway
{
    public abstract class AwayTeamScenario
    {
        public const int CATEGORY_COMBAT=0;
        public const int CATEGORY_RESEARCH=1;
        public const int CATEGORY_REPAIR=2;
        public const int CATEGORY_PVP=3;

        /// <summary>
        /// Loaded by Initialize and read by the name-based Create. A null combat array marks the
        /// whole set as not yet loaded.
        /// </summary>
        private static string[] combat_scenario_array;
        private static string[] research_scenario_array;
        private static string[] repair_scenario_array;
        private static string[] pvp_scenario_array;

        /// <summary>
        /// Static, so every scenario instance adds objects to the same server. Initialize must run
        /// before any GenerateMap that uses it.
        /// </summary>
        protected static AwayTeamServer game;
        protected int scenario;
        protected int movement;
        /// <summary>
        /// A value of -1 means the mission is not aboard a ship, as IsShipboard shows. Other values
        /// are compared with EnemyObject race constants.
        /// </summary>
        protected int ship_race;

        protected int num_enemies;
        protected int num_allies;

        public abstract int GetCategory();
        protected abstract void GenerateMap(int scenario,int ship_race);
        public abstract void UpdateScore(AwayTeamScore score,AwayTeamClient client);
        public abstract bool IsElimination();
        public abstract bool IsScenarioComplete(AwayTeamScore score);
        public abstract bool IsDrawBloodScenario();
        public abstract bool IsRadiationScenario();

        public abstract void GameTimedOut(AwayTeamScore score);

        public abstract string[] GetMissionText();
        public abstract string[] GetCargoText(AwayTeamScore score);
        public abstract string[] GetScoreText(AwayTeamScore score);

        public abstract float GetEnemyMovementDirection(EnemyObject enemy);

        /// <summary>
        /// The server is replaced on every call, but the string arrays are read from resources only
        /// on the first call, when the combat array is still null.
        /// </summary>
        public static void Initialize(Android.Content.Context context,AwayTeamServer parent)
        {
            game = parent;
            if(combat_scenario_array==null)
            {
                combat_scenario_array = context.Resources.GetStringArray(Resource.Array.combat_scenario_array);
                research_scenario_array = context.Resources.GetStringArray(Resource.Array.research_scenario_array);
                repair_scenario_array = context.Resources.GetStringArray(Resource.Array.repair_scenario_array);
                pvp_scenario_array = context.Resources.GetStringArray(Resource.Array.pvp_scenario_array);
            }
        }

        /// <summary>
        /// Walks indices 0 to 3. At each index it compares the name with combat, then research,
        /// then repair, so the first match found selects both the class and the scenario index
        /// passed to GenerateMap. Returns null when no name matches.
        /// </summary>
        public static AwayTeamScenario Create(string scenario,int ship_race)
        {
            for(var i = 0; i<4; i++)
            {
                if(scenario==combat_scenario_array[i])
                {
                    var ret = new CombatScenario();
                    ret.GenerateMap(i,ship_race);
                    return ret;
                }
                if(i<research_scenario_array.Length&&scenario==research_scenario_array[i])
                {
                    var ret = new ResearchScenario();
                    ret.GenerateMap(i,ship_race);
                    return ret;
                }
                if(i<repair_scenario_array.Length&&scenario==repair_scenario_array[i])
                {
                    var ret = new RepairScenario();
                    ret.GenerateMap(i,ship_race);
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the name-based overload, this one does not call GenerateMap, so no map objects
        /// are added. CATEGORY_PVP and any unknown category fall to the default case and return
        /// null.
        /// </summary>
        public static AwayTeamScenario Create(int category,int scenario,int movement,int ship_race)
        {
            AwayTeamScenario ret;
            switch(category)
            {
                case CATEGORY_COMBAT:
                    ret = new CombatScenario();
                    break;
                case CATEGORY_RESEARCH:
                    ret = new ResearchScenario();
                    break;
                case CATEGORY_REPAIR:
                    ret = new RepairScenario();
                    break;
                default:
                    return null;
            }
            ret.scenario = scenario;
            ret.movement = movement;
            ret.ship_race = ship_race;
            return ret;
        }

        public int GetScenario()
        {
            return scenario;
        }

        public int GetMovement()
        {
            return movement;
        }

        public int GetShipRace()
        {
            return ship_race;
        }

        public bool IsShipboard()
        {
            return ship_race!=-1;
        }

        public virtual void Escalate()
        {
        }

        public virtual string[] GetMissionStateText(AwayTeamScore score)
        {
            return null;
        }

        /// <summary>
        /// Returns a turn of 90, -90 or 0 as a random function of distance. For a uniform random
        /// value, farther enemies turn more often. Above 30 the odds are 40% left, 40% right and
        /// 20% none. Above 25 they are thirds. Above 20 they are 25%, 25% and 50%. Above 15 they
        /// are 10%, 10% and 80%. At 15 or less, or while forming up, the result is always 0.
        /// </summary>
        protected float GetEnemyMovementDirectionStationary(EnemyObject enemy)
        {
            float ret = 0;

            if(!enemy.IsFormingUp())
            {
                var rand = AwayTeamGame.Random();
                if(enemy.Dist>30)
                {
                    if(rand>0.6)
                    {
                        ret = 90;
                    }
                    else if(rand>0.2)
                    {
                        ret = -90;
                    }
                }
                else if(enemy.Dist>25)
                {
                    if(rand>0.66)
                    {
                        ret = 90;
                    }
                    else if(rand>0.33)
                    {
                        ret = -90;
                    }
                }
                else if(enemy.Dist>20)
                {
                    if(rand>0.75)
                    {
                        ret = 90;
                    }
                    else if(rand>0.5)
                    {
                        ret = -90;
                    }
                }
                else if(enemy.Dist>15)
                {
                    if(rand>0.9)
                    {
                        ret = 90;
                    }
                    else if(rand>0.8)
                    {
                        ret = -90;
                    }
                }
            }

            return ret;
        }
    }
}
