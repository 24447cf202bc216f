/*
 * Models an interactive console in the away-team game, plus a wrapper that lets callers enumerate
 * a snapshot of a console's repair instructions. Constructors set per-subtype defaults and a point
 * 2.5 units behind the console, which force-field collision uses. Repair works like this:
 * AddInstruction fills a list of at most repair_steps instructions, players toggle nodes in a 5x5
 * grid, and IsRepaired advances current_instruction until RepairComplete resets the grid, hit
 * points and scenario state. Activation works like this: RightTextClick starts a timed action, and
 * DrawActivateButton, called on each draw, shows its progress and applies the subtype's effect to
 * the shared score after 3000 ms. Static label arrays are loaded lazily from Android resources by
 * GetLeftText and GetRightText, and DrawHealthIndicator reads the label array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Runtime;
using Android.Util;

namespace ArtemisAway
{
    /// <summary>
    /// Lets callers enumerate a console's instructions without exposing or locking its live list.
    /// </summary>
    public class InstructionEnumerable : IEnumerable<Instruction>
    {
        private List<Instruction> instructions;

        public InstructionEnumerable (List<Instruction> instructions)
        {
            // GetRange makes a shallow copy here, so a later Add or Clear on the console's list
            // neither changes what this enumerates nor invalidates an open enumerator; the
            // Instruction objects themselves are still shared.
            this.instructions = instructions.GetRange (0, instructions.Count);
        }

        public IEnumerator<Instruction> GetEnumerator ()
        {
            return instructions.GetEnumerator ();
        }

        /// <summary>
        /// The non-generic interface routes through GetEnumeratorImpl to the generic GetEnumerator,
        /// so both paths walk the same copied list.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator ()
        {
            return this.GetEnumeratorImpl ();
        }

        private IEnumerator GetEnumeratorImpl ()
        {
            return this.GetEnumerator ();
        }
    }

    public class ConsoleObject : AwayTeamObject, IRepairable
    {
        /// <summary>
        /// Subtype codes. Their order matters because the code tests ranges: 0 to 1 can be
        /// activated by any role, 2 to 5 only by science, and 7 to 11 have no activate button and
        /// take part in the core-breach scenario.
        /// </summary>
        public const int RESUPPLY_LOCKER 	 = 0;
        public const int FORCE_FIELD_GENERATOR 	  = 1;
        public const int SAMPLE_ANALYZER 	 = 2;
        public const int CENTRIFUGE 		 = 3;
        public const int BOOST_SYNTHESIZER 	= 4;
        public const int CURE_SYNTHESIZER 	= 5;
        public const int HYDROPONICS 		 = 6;
        public const int BEAM_RELAYS 		 = 7;
        public const int SENSOR_CONDUIT 	 = 8;
        public const int SHIELD_JUNCTION	   = 9;
        public const int DRIVE_COILS  	 = 10;
        public const int POWER_CORE  		 = 11;
        /// <summary>
        /// Holds the first character of each frequency name. It is shared by all consoles, is
        /// filled only in GetLeftText, and is indexed 0 to 4 by DrawHealthIndicator.
        /// </summary>
        private static string[] label = null;
        private static string[] console_array = null;
        private static string[] console_descrip_array = null;
        /// <summary>
        /// Read by GetSource through its index; source_array and destination_array each hold five
        /// entries, so valid indexes are 0 to 4.
        /// </summary>
        private static string[] source_array = new string[] {
            "Conduit", "P-Coils", "Pau-Grid", "Verniers", "Carpactor" };
        private static string[] destination_array = new string[] {
            "Quantum Flux", "Polyphase", "Compensator", "Regulator", "Protonics" };

        /// <summary>
        /// What this flag means depends on the subtype: the force field is on, the locker is
        /// stocked, or a timed action is running.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// The view that started the running timed action; the boost and cure branches cast it to
        /// DoctorView when the action completes.
        /// </summary>
        private AwayTeamView last_activated_view = null;
        /// <summary>
        /// Index of the next instruction IsRepaired checks; it ranges from 0 to instructions.Count,
        /// where Count means every instruction has been passed.
        /// </summary>
        private int current_instruction = 0;
        private List<Instruction> instructions = new List<Instruction>();

        /// <summary>
        /// Sets both the cap on generated instructions and the index IsRepaired must reach to
        /// finish; the default is 10, and the locker and force field use 6.
        /// </summary>
        private int repair_steps = 10;
        /// <summary>
        /// Set once by MarkDestroyed and cleared by RepairComplete, so each destruction is reported
        /// only once.
        /// </summary>
        private bool destroyed = false;

        private string active_label = "Activate";

        /// <summary>
        /// A 5x5 grid stored row-major as node_x * 5 + node_y; RepairComplete resets every cell to
        /// RIGHT.
        /// </summary>
        private NodeState [] node_grid = new NodeState[25];
        /// <summary>
        /// Reused by DrawActivateButton to measure the button label on every draw.
        /// </summary>
        private Rect r = new Rect ();
        /// <summary>
        /// Tick count when a hydroponics search began, or -1 when idle; both draw methods reset it
        /// to -1 once 10000 ms have passed.
        /// </summary>
        private long last_locked_time = -1;
        /// <summary>
        /// Tick count when the running timed action started, or -1 when none is running;
        /// DrawActivateButton completes the action after 3000 ms.
        /// </summary>
        private long last_activated_time = -1;

        /// <summary>
        /// These hold a second centre 2.5 units from the console, on the side opposite its facing;
        /// IsObstacleToEnemy tests enemies against it as well as against the console itself.
        /// </summary>
        private readonly float offset_x = float.NaN;
        private readonly float offset_y = float.NaN;

        /// <summary>
        /// subtype must be assigned before InitializeSubtype, because that switch reads it.
        /// </summary>
        public ConsoleObject (float minDist, int subtype) : base (minDist, AwayTeamGame.MAX_DIST)
        {
            this.subtype = subtype;

            InitializeSubtype ();

            // For example, with Angle 0 the sine is 0 and the cosine is 1, so the offset point is
            // (x, y - 2.5); with Angle 90 it is (x - 2.5, y).
            this.offset_x = GetX () - (float)Math.Sin (Angle * Math.PI / 180.0) * 2.5f;
            this.offset_y = GetY () - (float)Math.Cos (Angle * Math.PI / 180.0) * 2.5f;
        }

        public ConsoleObject (float angle, float dist, int subtype, int scan_level) : 
            base (angle, dist, scan_level)
        {
            this.subtype = subtype;

            InitializeSubtype ();

            this.offset_x = GetX () - (float)Math.Sin (Angle * Math.PI / 180.0) * 2.5f;
            this.offset_y = GetY () - (float)Math.Cos (Angle * Math.PI / 180.0) * 2.5f;
        }

        /// <summary>
        /// This constructor does not assign subtype itself, so InitializeSubtype reads whatever
        /// value subtype holds after the base constructor has run.
        /// </summary>
        public ConsoleObject (float angle, float dist, byte [] stats, byte [] resistance, int selection) : 
            base (angle, dist, stats, resistance, selection)
        {
            InitializeSubtype ();

            this.offset_x = GetX () - (float)Math.Sin (Angle * Math.PI / 180.0) * 2.5f;
            this.offset_y = GetY () - (float)Math.Cos (Angle * Math.PI / 180.0) * 2.5f;
        }

        /// <summary>
        /// Only the locker and the force field change anything here; every other subtype keeps 10
        /// repair steps and the "Activate" label.
        /// </summary>
        private void InitializeSubtype ()
        {
            switch (subtype)
            {
                case RESUPPLY_LOCKER:
                    this.repair_steps = 6;
                    this.active_label = "Open";
                    break;
                case FORCE_FIELD_GENERATOR:
                    // Sets quadrant to 90 for the force field only.
                    this.quadrant = 90;
                    this.repair_steps = 6;
                    break;
            }
        }

        public override int GetPacketType ()
        {
            return 4;
        }

        /// <summary>
        /// The flag alone is not enough: a console at 1 hit point or fewer reports itself inactive
        /// even while active is set.
        /// </summary>
        public bool IsActive ()
        {
            return this.active && this.hit_points > 1;
        }

        public override bool IsBiological ()
        {
            return false;
        }

        public override bool IsElectronic ()
        {
            return true;
        }

        public override bool IsScanComplete ()
        {
            return this.scan_level > IDENTIFIED;
        }

        /// <summary>
        /// Setting 0 yields 75% of PLAYER_DAMAGE, and any other setting yields the full amount.
        /// </summary>
        public override float GetHPDamage (int setting)
        {
            float ret = AwayTeamGame.PLAYER_DAMAGE;
            if (setting == 0)
                ret *= 0.75f;
            return ret;
        }

        public int GetRepairSteps ()
        {
            return this.repair_steps;
        }

        /// <summary>
        /// No range check is made here; a value below the current instruction count stops
        /// AddInstruction at once and lets IsRepaired finish sooner.
        /// </summary>
        public void SetRepairSteps (int steps)
        {
            this.repair_steps = steps;
        }

        public string GetSource (int index)
        {
            return source_array [index];
        }

        public string GetDestination (int index)
        {
            return destination_array [index];
        }

        /// <summary>
        /// Both coordinates must be 0 to 4; for example, (2, 3) reads cell 13.
        /// </summary>
        public NodeState GetNode (int node_x, int node_y)
        {
            return node_grid [node_x * 5 + node_y];
        }

        /// <summary>
        /// Cycles the node's state through RIGHT, then DOWN, then UP, then back to RIGHT. A RIGHT
        /// node with node_y 4 jumps straight to UP, and a DOWN node with node_y 0 jumps back to
        /// RIGHT, so edge nodes skip one state. Any state other than RIGHT or DOWN becomes RIGHT.
        /// </summary>
        public void NodeClicked (int node_x, int node_y)
        {
            switch (node_grid [node_x * 5 + node_y])
            {
                case NodeState.RIGHT:
                    if (node_y >= 4)
                        node_grid [node_x * 5 + node_y] = NodeState.UP;
                    else
                        node_grid [node_x * 5 + node_y] = NodeState.DOWN;
                    break;
                case NodeState.DOWN:
                    if (node_y < 1)
                        node_grid [node_x * 5 + node_y] = NodeState.RIGHT;
                    else
                        node_grid [node_x * 5 + node_y] = NodeState.UP;
                    break;
                default:
                    node_grid [node_x * 5 + node_y] = NodeState.RIGHT;
                    break;
            }
        }

        /// <summary>
        /// Checks the current instruction, and on success advances and calls itself, so a single
        /// call can pass several satisfied instructions in a row. It returns true only when the
        /// recursion reaches repair_steps and RepairComplete runs. If the list holds fewer than
        /// repair_steps instructions, passing them all still returns false.
        /// </summary>
        public bool IsRepaired ()
        {
            // Returns false when no instruction is pending; this is also how the recursion stops
            // after the last one.
            if (current_instruction >= instructions.Count)
                return false;
            if (instructions [current_instruction].IsNotComplete (this))
                return false;
            // The previous instruction is no longer satisfied. That blocks progress unless
            // IsDifferentConnection reports that it matches the current one.
            if (current_instruction > 0)
            {
                if (instructions [current_instruction - 1].IsNotComplete (this))
                {
                    if (instructions [current_instruction - 1].IsDifferentConnection (instructions [current_instruction]))
                        return false;
                }
            }
            // An instruction two steps back that is now unsatisfied blocks progress only if it
            // differs from both later instructions.
            if (current_instruction > 1)
            {
                if (instructions [current_instruction - 2].IsNotComplete (this))
                {
                    if (instructions [current_instruction - 2].IsDifferentConnection (instructions [current_instruction - 1]))
                    {
                        if (instructions [current_instruction - 2].IsDifferentConnection (instructions [current_instruction]))
                            return false;
                    }
                }
            }
            // Advance first, so the recursive call checks the next instruction. If that inner call
            // ran RepairComplete and returned true, it is not run again here.
            current_instruction++;
            if (IsRepaired ())
                return true;
            if (current_instruction >= repair_steps)
            {
                RepairComplete ();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns true exactly once per destruction: the hit points must be 1 or fewer and the
        /// flag not yet set.
        /// </summary>
        public bool MarkDestroyed ()
        {
            if (hit_points > 1)
                return false;
            else if (destroyed)
                return false;
            else
            {
                destroyed = true;
                return true;
            }
        }

        /// <summary>
        /// Requires no pending instructions and exactly 100 hit points. A power core also counts as
        /// damaged while the scenario state is 0.
        /// </summary>
        public bool IsUndamaged ()
        {
            return instructions.Count == 0 && 
                !(subtype == POWER_CORE && AwayTeamObject.score.GetScenarioState () == 0) && hit_points == 100;
        }

        /// <summary>
        /// Maps subtypes 7 to 11 onto scenario states 1 to 5 (subtype minus 6). For example, Beam
        /// Relays overheat in state 1 and the power core in state 5, matching the texts in
        /// DrawIntelPane.
        /// </summary>
        public bool IsOverheating ()
        {
            return subtype >= BEAM_RELAYS &&  
                subtype <= POWER_CORE && AwayTeamObject.score.GetScenarioState() == subtype - 6;
        }

        public IEnumerable<Instruction> GetInstructions ()
        {
            return new InstructionEnumerable (this.instructions);
        }

        /// <summary>
        /// Returns the instruction `previous` steps behind the current one, or null when that index
        /// falls outside the list. For example, with current 3, previous 1 gives instructions[2],
        /// previous 4 gives null, and previous 0 gives null once current equals Count.
        /// </summary>
        public Instruction GetCurrentInstruction (int previous)
        {
            if (current_instruction - previous >= instructions.Count)
                return null;
            else if (current_instruction - previous < 0)
                return null;
            else
                return instructions [current_instruction - previous];
        }

        public int GetInstructionCount ()
        {
            return instructions.Count;
        }

        public int GetCurrentInstructionIndex ()
        {
            return current_instruction;
        }

        public bool HasMoreInstructions ()
        {
            return current_instruction < instructions.Count;
        }

        public bool IsCurrentInstruction (Instruction inst)
        {
            return inst.IsIndex (current_instruction);
        }

        /// <summary>
        /// Accepts indexes up to and including Count, where Count means every instruction is done;
        /// larger values are ignored without error.
        /// </summary>
        public void SetCurrentInstruction (int index)
        {
            if (index <= instructions.Count)
                current_instruction = index;
        }

        /// <summary>
        /// Only the force field changes its button label with the state.
        /// </summary>
        public void SetActive (bool active)
        {
            if (active)
            {
                this.active = true;
                if (this.subtype == FORCE_FIELD_GENERATOR)
                    this.active_label = "Deactivate";
            }
            else
            {
                this.active = false;
                if (this.subtype == FORCE_FIELD_GENERATOR)
                    this.active_label = "Activate";
            }
        }

        /// <summary>
        /// Returns null once the list already holds repair_steps instructions. Source and
        /// destination are picked by scaling AwayTeamGame.Random by NODE_COUNT, and when both land
        /// on the same node the instruction is created with connect false. ToggleDuplicate sees the
        /// existing list before the new instruction is appended.
        /// </summary>
        public Instruction AddInstruction ()
        {
            if (instructions.Count > repair_steps - 1)
                return null;
            int src_i = (int)(AwayTeamGame.Random () * Instruction.NODE_COUNT);
            int dst_i = (int)(AwayTeamGame.Random () * Instruction.NODE_COUNT);
            bool connect = src_i != dst_i;
            Instruction instr = new Instruction (src_i, dst_i, connect, true, this);
            instr.ToggleDuplicate (instructions);
            instructions.Add (instr);

            return instr;
        }

        /// <summary>
        /// Builds an instruction from packet bytes: [0] is the source, [1] the destination, [2] the
        /// connect flag (1 means true) and [3] the expected index, so at least four bytes are
        /// required. An index mismatch is only logged, and the instruction is appended anyway.
        /// </summary>
        public void AddInstruction (byte [] instr)
        {
            bool connect = instr [2] == 1;
            if (instr [3] != instructions.Count)
                Log.Debug ("AwayTeamPacket", "Instruction messages out of sync");
            instructions.Add (new Instruction (instr [0], instr [1], connect, false, this));
        }

        /// <summary>
        /// Clears the repair progress and destroyed flag, then updates the core-breach scenario. A
        /// power core repaired after STATE_CORE_BREACH_CONSOLES sets STATE_CORE_BREACH_AVERTED,
        /// while subtypes 7 to 10 call ResetScenarioState with STATE_CORE_BREACH_CONSOLES. Each
        /// change is sent through UpdateScoreCommand. Finally every grid node is set to RIGHT and
        /// hit points to 100.
        /// </summary>
        public void RepairComplete ()
        {
            instructions.Clear ();
            current_instruction = 0;
            destroyed = false;
            if (subtype == POWER_CORE && score.GetScenarioState () > RepairScenario.STATE_CORE_BREACH_CONSOLES)
            {
                score.SetScenarioState (RepairScenario.STATE_CORE_BREACH_AVERTED);
                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_SCENARIO_STATE, score.GetScenarioState ());
            }
            else if (subtype >= BEAM_RELAYS && subtype < POWER_CORE)
            {
                score.ResetScenarioState (RepairScenario.STATE_CORE_BREACH_CONSOLES);
                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_SCENARIO_STATE, score.GetScenarioState ());
            }
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    node_grid [i * 5 + j] = NodeState.RIGHT;
                }
            }
            hit_points = 100;
        }

        /// <summary>
        /// Only a power core with no pending instructions starts a scenario, by picking a state
        /// through RandomScenarioState and sending it.
        /// </summary>
        public void AnalysisComplete ()
        {
            if (subtype == POWER_CORE && instructions.Count == 0)
            {
                score.RandomScenarioState (RepairScenario.STATE_CORE_BREACH_CONSOLES);
                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_SCENARIO_STATE, score.GetScenarioState ());
            }
        }

        /// <summary>
        /// adjust is the console's bearing relative to the view, normalised to -180..180; for
        /// example, newAngle 350 and Angle 10 give -340, which becomes 20.
        /// </summary>
        public override void Draw (float x, float y, float strokeWidth, float meterRange, float newAngle,
            Canvas canvas, Paint paint)
        {
            float adjust = newAngle - Angle;
            adjust += (adjust > 180) ? -360 : ((adjust < -180) ? 360 : 0);

            // Consoles closer than 0.25 are always drawn; others only when they lie within 45
            // degrees of the view direction.
            bool center_check = true;
            if (Dist >= 0.25)
                center_check = adjust >= -45 && adjust <= 45;
            if (center_check)
            {
                Color draw_color = Color.White;
                // While mined_flash is not -1, the circle is red for the first 250 ms of each
                // cycle. After 1000 ms mined_flash is moved to now, so the flash repeats about
                // once a second.
                if (mined_flash != -1)
                {
                    if (Environment.TickCount - mined_flash < 250)
                        draw_color = Color.Red;
                    else if (Environment.TickCount - mined_flash > 1000)
                    {
                        mined_flash = Environment.TickCount;
                    }
                }
                paint.Color = draw_color;
                canvas.DrawCircle (x, y, strokeWidth * 5, paint);
            }

            // Draws the force field as two arcs of radius meterRange * 5. The first is centred on
            // the console; the second is centred 2.5 * meterRange away, opposite the facing,
            // mirroring offset_x and offset_y. The radius of 5 matches the 4.6 to 5.4 band tested
            // in IsObstacleToEnemy.
            if (active && this.hit_points > 1 && subtype == FORCE_FIELD_GENERATOR)
            {
                paint.Color = Color.White;
                paint.SetStyle (Paint.Style.Stroke);
                canvas.DrawArc (x - meterRange * 5, y - meterRange * 5, 
                    x + meterRange * 5, y + meterRange * 5,
                    190 + newAngle - Angle, 160, false, paint);
                x -= (float)Math.Sin ((Angle - newAngle) * Math.PI / 180.0) * meterRange * 2.5f;
                y -= (float)Math.Cos ((Angle - newAngle) * Math.PI / 180.0) * meterRange * 2.5f;
                canvas.DrawArc (x - meterRange * 5, y - meterRange * 5, 
                    x + meterRange * 5, y + meterRange * 5,
                    165 + newAngle - Angle, 210, false, paint);
                paint.SetStyle (Paint.Style.Fill);
            }
        }

        /// <summary>
        /// Draws up to three overlays in turn: base health bars, frequency resistance bars once the
        /// console is scanned, and per-subtype status text for science and medical roles. The
        /// frequency labels come from the static label array, so GetLeftText must have run before a
        /// scanned console is drawn here.
        /// </summary>
        public override void DrawHealthIndicator (float x, float y, float grid, float strokeWidth, int role,
            Canvas canvas, Paint paint)
        {
            float half_point = x + strokeWidth * 12;
            float half_plus_point = x + strokeWidth * 18;
            float full_point = x + strokeWidth * 24;

            RectF rect = new RectF ();
            int test_role = role;
            // The locker and force field always pass ENGINEERING_ROLE to the base drawing,
            // whatever the viewer's role is.
            if (subtype <= FORCE_FIELD_GENERATOR)
                test_role = ENGINEERING_ROLE;

            // Show default health bars by calling base first
            base.DrawHealthIndicator (x, y, grid, strokeWidth, test_role, canvas, paint);

            // Show frequency labels and resistance bars once fully scanned
            if (scan_level == SCANNED && Dist <= 3.0)
            {
                if (role == ENGINEERING_ROLE || role == TACTICAL_ROLE || role == AwayTeamGame.LEADER)
                {
                    paint.Color = Color.White;
                    paint.SetStyle (Paint.Style.Fill);
                    canvas.DrawText ("Frequency", full_point, y + grid * 0.65f, paint);
                    y += grid * 0.82f;
                    // Each frequency i normally sits at column i * 0.65 * grid.
                    for (int i = 0; i < 5; i++)
                    {
                        float adjust = i * grid * 0.65f;
                        // Engineering sees only frequencies 0, 2 and 4, packed into columns 1, 2
                        // and 3.
                        if (role == ENGINEERING_ROLE)
                        {
                            if (i == 1 || i == 3)
                                continue;
                            else if (i == 0)
                                adjust = grid * 0.65f;
                            else if (i == 4)
                                adjust = 3 * grid * 0.65f;
                        }

                        // The leader skips frequencies 0 and 4 and sees only 1 to 3; every other
                        // allowed role sees all five.
                        if ((i != 0 && i != 4) | role != AwayTeamGame.LEADER)
                        {
                            canvas.DrawText (label [i], x + adjust, y + grid * 0.6f, paint);
                            int resistance = GetResistance (i);
                            // Green bars shrink as resistance rises: 0 spans 0 to 0.4 grid and 1
                            // spans 0.2 to 0.4. Red bars grow instead: 3 spans 0.34 to 0.6 grid.
                            if (resistance < 2)
                            {
                                paint.Color = Color.Green;
                                paint.Alpha = 172;
                                rect.Set (half_point + adjust, y + grid * 0.2f * resistance, half_plus_point + adjust, y + grid * 0.4f);
                            }
                            else
                            {
                                paint.Color = Color.Red;
                                paint.Alpha = 192;
                                rect.Set (half_point + adjust, y + grid * 0.34f, half_plus_point + adjust, y + grid * 0.2f * resistance);
                            }
                            canvas.DrawRect (rect, paint);
                            paint.Color = Color.White;
                        }
                    }
                }
            }

            // Show information about resources found by consoles when they are scanned
            if (Dist <= AwayTeamObject.SCANNER_DISTANCE && role == SCIENCE_ROLE)
            {
                paint.Color = Color.White;
                paint.SetStyle (Paint.Style.Fill);
                switch (subtype)
                {
                    case SAMPLE_ANALYZER:
                        canvas.DrawText ("Blood " + score.GetResourceCount (AwayTeamScore.RES_BLOOD_SAMPLE).ToString (),
                            full_point, y + grid * 0.65f, paint);
                        canvas.DrawText ("Alkaloids " + score.GetResourceCount (AwayTeamScore.RES_ALKALOIDS).ToString (),
                            full_point, y + grid * 1f, paint);
                        canvas.DrawText ("Glycoside " + score.GetResourceCount (AwayTeamScore.RES_GLYCOSIDES).ToString (),
                            full_point, y + grid * 1.35f, paint);
                        canvas.DrawText ("Phenols " + score.GetResourceCount (AwayTeamScore.RES_PHENOLS).ToString (),
                            full_point, y + grid * 1.7f, paint);
                        break;
                    case CENTRIFUGE:
                        canvas.DrawText ("Ready for", full_point, y + grid * 0.65f, paint);
                        canvas.DrawText ("Blood Draw", full_point, y + grid * 1.05f, paint);
                        break;
                    case BOOST_SYNTHESIZER:
                        canvas.DrawText ("Ready for", full_point, y + grid * 0.65f, paint);
                        canvas.DrawText ("Blood Draw", full_point, y + grid * 1.05f, paint);
                        break;
                    case CURE_SYNTHESIZER:
                        if (score.GetScenarioState () > ResearchScenario.STATE_ANALYZE_BLOOD)
                        {
                            canvas.DrawText ("Cure Formula:", full_point, y + grid * 0.3f, paint);
                            canvas.DrawText ("Blood 1", full_point, y + grid * 0.65f, paint);
                            canvas.DrawText ("Alkaloids " + score.GetResourceNeeded (AwayTeamScore.RES_ALKALOIDS).ToString (),
                                full_point, y + grid * 1f, paint);
                            canvas.DrawText ("Glycoside " + score.GetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES).ToString (),
                                full_point, y + grid * 1.35f, paint);
                            canvas.DrawText ("Phenols " + score.GetResourceNeeded (AwayTeamScore.RES_PHENOLS).ToString (),
                                full_point, y + grid * 1.7f, paint);
                        }
                        else
                            canvas.DrawText ("No Data", full_point, y + grid * 0.65f, paint);
                        break;
                    case HYDROPONICS:
                        paint.Color = Color.White;
                        paint.SetStyle (Paint.Style.Fill);
                        // Follows the hydroponics search over time. At -1 it prompts for a search,
                        // under 3000 ms it shows Searching, from 3000 to 6000 ms it names the last
                        // resource found, and past 6000 ms it asks the player to wait.
                        if (last_locked_time == -1)
                        {
                            canvas.DrawText ("Search for", full_point, y + grid * 0.65f, paint);
                            canvas.DrawText ("Plant Sample", full_point, y + grid * 1.05f, paint);
                        }
                        else if (Environment.TickCount - last_locked_time < 3000)
                        {
                            canvas.DrawText ("Searching...", full_point, y + grid * 0.65f, paint);
                        }
                        else if (Environment.TickCount - last_locked_time > 6000)
                        {
                            canvas.DrawText ("Please Wait...", full_point, y + grid * 0.65f, paint);
                        }
                        else if (score.GetLastResource () == AwayTeamScore.RES_ALKALOIDS)
                        {
                            canvas.DrawText ("Found Alkaloid", full_point, y + grid * 0.65f, paint);
                            canvas.DrawText ("Plant Sample", full_point, y + grid * 1.05f, paint);
                        }
                        else if (score.GetLastResource () == AwayTeamScore.RES_GLYCOSIDES)
                        {
                            canvas.DrawText ("Found Glycoside", full_point, y + grid * 0.65f, paint);
                            canvas.DrawText ("Plant Sample", full_point, y + grid * 1.05f, paint);
                        }
                        else if (score.GetLastResource () == AwayTeamScore.RES_PHENOLS)
                        {
                            canvas.DrawText ("Found Phenol", full_point, y + grid * 0.65f, paint);
                            canvas.DrawText ("Plant Sample", full_point, y + grid * 1.05f, paint);
                        }

                        // Clearing the lock after 10000 ms is what lets RightTextClick start a new
                        // search. DrawIntelPane applies the same reset, and whichever runs first
                        // clears it.
                        if (Environment.TickCount - last_locked_time > 10000)
                            last_locked_time = -1;
                        break;
                }
            }

            // Show resupply locker status
            if (Dist <= AwayTeamObject.SCANNER_DISTANCE && (role == SCIENCE_ROLE || role == MEDICAL_ROLE) &&
                subtype == RESUPPLY_LOCKER)
            {
                paint.Color = Color.White;
                paint.SetStyle (Paint.Style.Fill);
                if (active)
                {
                    canvas.DrawText ("Ready for", full_point, y + grid * 0.65f, paint);
                    canvas.DrawText ("Resupply", full_point, y + grid * 1.05f, paint);
                }
                else
                    canvas.DrawText ("Locker Empty", full_point, y + grid * 0.65f, paint);
            }
        }

        /// <summary>
        /// Draws power-core scenario text for tactical and engineering roles. It also shows the
        /// hydroponics result to engineering and the leader once the timed action has finished,
        /// between 3000 and 6000 ms after the search began.
        /// </summary>
        public void DrawIntelPane (float x, float y, int role, Canvas canvas, Paint paint)
        {
            if (role == TACTICAL_ROLE || role == ENGINEERING_ROLE)
            {
                if (subtype == POWER_CORE)
                {
                    paint.Color = Color.White;
                    paint.SetStyle (Paint.Style.Fill);
                    // Scenario states 0 to 5 each get their own text. State 0 asks for a core
                    // repair until hit points reach 100.
                    switch (score.GetScenarioState ())
                    {
                        case 0:
                            if (this.hit_points < 100)
                            {
                                canvas.DrawText ("Repair Core", x, y - paint.FontSpacing, paint);
                                canvas.DrawText ("before continuing", x, y, paint);
                            }
                            else
                                canvas.DrawText ("Ready for Analysis", x, y, paint);
                            break;
                        case 1:
                            canvas.DrawText ("Beam Relays", x, y - paint.FontSpacing, paint);
                            canvas.DrawText ("malfunctioning", x, y, paint);
                            break;
                        case 2:
                            canvas.DrawText ("Sensor Conduit", x, y - paint.FontSpacing, paint);
                            canvas.DrawText ("malfunctioning", x, y, paint);
                            break;
                        case 3:
                            canvas.DrawText ("Shield Junction", x, y - paint.FontSpacing, paint);
                            canvas.DrawText ("malfunctioning", x, y, paint);
                            break;
                        case 4:
                            canvas.DrawText ("Drive Coils", x, y - paint.FontSpacing, paint);
                            canvas.DrawText ("malfunctioning", x, y, paint);
                            break;
                        case 5:
                            canvas.DrawText ("Repair to Abort", x, y - paint.FontSpacing, paint);
                            canvas.DrawText ("Core Breach", x, y, paint);
                            break;
                    }
                    paint.Color = AwayTeamGame.GetTextColor ();
                    paint.SetStyle (Paint.Style.Fill);
                }
            }

            if (Dist <= AwayTeamObject.SCANNER_DISTANCE)
            {
                if (role == ENGINEERING_ROLE || role == AwayTeamGame.LEADER)
                {
                    if (subtype == HYDROPONICS)
                    {
                        if (last_locked_time != -1 && last_activated_time == -1 && 
                            Environment.TickCount - last_locked_time >= 3000 &&
                            Environment.TickCount - last_locked_time <= 6000)
                        {
                            paint.Color = Color.White;
                            paint.SetStyle (Paint.Style.Fill);
                            if (score.GetLastResource () == AwayTeamScore.RES_ALKALOIDS)
                            {
                                canvas.DrawText ("Found Alkaloid", x, y - paint.FontSpacing, paint);
                                canvas.DrawText ("Plant Sample", x, y, paint);
                            }
                            else if (score.GetLastResource () == AwayTeamScore.RES_GLYCOSIDES)
                            {
                                canvas.DrawText ("Found Glycoside", x, y - paint.FontSpacing, paint);
                                canvas.DrawText ("Plant Sample", x, y, paint);
                            }
                            else if (score.GetLastResource () == AwayTeamScore.RES_PHENOLS)
                            {
                                canvas.DrawText ("Found Phenol", x, y - paint.FontSpacing, paint);
                                canvas.DrawText ("Plant Sample", x, y, paint);
                            }
                            paint.Color = AwayTeamGame.GetTextColor ();
                            paint.SetStyle (Paint.Style.Fill);
                        }

                        if (Environment.TickCount - last_locked_time > 10000)
                            last_locked_time = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the activate button and also completes timed actions, so a running action only
        /// finishes while this is called for a viewer who can activate the console. Subtypes 7 to
        /// 11 never get a button.
        /// </summary>
        public void DrawActivateButton (float x, float y, float grid, int role, Canvas canvas, Paint paint)
        {
            if (subtype >= BEAM_RELAYS && subtype <= POWER_CORE)
                return;
            bool can_activate = role == ENGINEERING_ROLE || role == TACTICAL_ROLE;
            if (subtype <= FORCE_FIELD_GENERATOR)
                can_activate = true;
            if (subtype >= SAMPLE_ANALYZER && subtype < HYDROPONICS)
                can_activate = role == SCIENCE_ROLE;
            if (subtype == HYDROPONICS)
            {
                can_activate = role == SCIENCE_ROLE || role == ENGINEERING_ROLE || role == AwayTeamGame.LEADER;
                if (role == ENGINEERING_ROLE || role == AwayTeamGame.LEADER)
                {
                    // For engineering and the leader, the hydroponics button is hidden during
                    // roughly the same window in which DrawIntelPane shows the found sample.
                    if (last_locked_time != -1 && last_activated_time == -1 && 
                        Environment.TickCount - last_locked_time > 3000 &&
                        Environment.TickCount - last_locked_time < 6000)
                        return;
                }
            }

            RectF rect = new RectF ();
            if (Dist <= AwayTeamObject.SCANNER_DISTANCE & can_activate)
            {
                paint.SetStyle (Paint.Style.Fill);
                if (last_activated_time != -1)
                {
                    // A console at 1 hit point or fewer cancels the running action without
                    // applying its effect.
                    if (this.hit_points <= 1)
                    {
                        active = false;
                        last_activated_time = -1;
                        last_activated_view = null;
                    }
                    else if (Environment.TickCount - last_activated_time > 3000)
                    {
                        switch (subtype)
                        {
                            // Sets a cure formula of about five parts. The alkaloid count is
                            // first, then glycosides and phenols split the rest. For example,
                            // alkaloid 1 leaves 4; if Random() * 3.0 truncates to 1, glycosides
                            // become 2 and phenols 2. Any remainder other than 5, 4 or 3 falls to
                            // the default of one each.
                            case SAMPLE_ANALYZER:
                                score.SetScenarioState (ResearchScenario.STATE_SYNTHESIZE_CURE);
                                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_SCENARIO_STATE, score.GetScenarioState ());
                                int res_needed = 5;
                                int alkaloid = (int)(AwayTeamGame.Random () * 4.0);
                                score.SetResourceNeeded (AwayTeamScore.RES_ALKALOIDS, alkaloid);
                                res_needed -= alkaloid;
                                int glycosides;
                                switch (res_needed)
                                {
                                    case 5:
                                        glycosides = (int)(AwayTeamGame.Random () * 2.0) + 2;
                                        score.SetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES, glycosides);
                                        score.SetResourceNeeded (AwayTeamScore.RES_PHENOLS, res_needed - glycosides);
                                        break;
                                    case 4:
                                        glycosides = (int)(AwayTeamGame.Random () * 3.0) + 1;
                                        score.SetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES, glycosides);
                                        score.SetResourceNeeded (AwayTeamScore.RES_PHENOLS, res_needed - glycosides);
                                        break;
                                    case 3:
                                        glycosides = (int)(AwayTeamGame.Random () * 2.0) + 1;
                                        score.SetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES, glycosides);
                                        score.SetResourceNeeded (AwayTeamScore.RES_PHENOLS, res_needed - glycosides);
                                        break;
                                    default:
                                        score.SetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES, 1);
                                        score.SetResourceNeeded (AwayTeamScore.RES_PHENOLS, 1);
                                        break;
                                }
                                break;
                            // Adds one blood sample and sends the new count.
                            case CENTRIFUGE:
                                score.AddResource (AwayTeamScore.RES_BLOOD_SAMPLE, 1);
                                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_BLOOD_SAMPLE, score.GetResourceCount (AwayTeamScore.RES_BLOOD_SAMPLE));
                                break;
                            case BOOST_SYNTHESIZER:
                                ((DoctorView)last_activated_view).AddHypo (DoctorView.BOOST_HYPO);
                                break;
                            case CURE_SYNTHESIZER:
                                ((DoctorView)last_activated_view).AddHypo (DoctorView.CURE_HYPO);
                                score.SetScenarioState (ResearchScenario.STATE_TEST_CURE);
                                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_SCENARIO_STATE, score.GetScenarioState ());
                                break;
                            case HYDROPONICS:
                                // found serves both as the resource index and as an offset from
                                // SCORE_BLOOD_SAMPLE in the update command, so those constants
                                // must stay aligned.
                                int found = (int)(AwayTeamGame.Random () * 3.0) + 1;
                                score.AddResource (found, 1);
                                score.SetLastResource (found);
                                AwayTeamGame.GetGame ().UpdateScoreCommand (AwayTeamPacket.SCORE_BLOOD_SAMPLE + found, score.GetResourceCount (found));
                                break;
                        }
                        // Clears the timed action after its effect, so the button becomes idle on
                        // the next draw.
                        this.active = false;
                        last_activated_time = -1;
                        last_activated_view = null;
                    }
                    else
                    {
                        // Fills a progress bar in proportion to the elapsed time; for example,
                        // 1500 ms fills grid wide, half of the full 2 * grid. rect is then set to
                        // the full size for the outline below.
                        paint.Alpha = AwayTeamObject.STATUS_STATE;
                        rect.Set (x, y, x + grid * 2f * (Environment.TickCount - last_activated_time) / 3000f, y + grid * 0.8f);
                        canvas.DrawRect (rect, paint);
                        rect.Set (x, y, x + grid * 2f, y + grid * 0.8f);
                        paint.Color = Color.White;
                    }
                }
                // The idle button is drawn fully lit only when the console is active and working;
                // otherwise it is half transparent.
                if (last_activated_time == -1)
                {
                    if (active && this.hit_points > 1)
                        paint.Alpha = AwayTeamObject.STATUS_STATE;
                    else
                        paint.Alpha = 128;
                    rect.Set (x, y, x + grid * 2f, y + grid * 0.8f);
                    canvas.DrawRect (rect, paint);
                    paint.Color = Color.White;
                    // Dims the label for an empty locker or a console at exactly 1 hit point.
                    if ((!active && subtype == RESUPPLY_LOCKER) || hit_points == 1)
                        paint.Alpha = 192;
                    if (this.hit_points > 1)
                    {
                        paint.FakeBoldText = true;
                        paint.GetTextBounds (active_label, 0, active_label.Length, r);
                        // Centres the measured label text inside the 2 * grid by 0.8 * grid
                        // button.
                        float textX = x + grid - r.Width () / 2f - r.Left;
                        float textY = y + grid * 0.4f + r.Height () / 2f - r.Bottom;
                        canvas.DrawText (active_label, textX, textY, paint);
                    }
                }
                // Outlines whatever rect holds and restores the paint defaults the other draws
                // expect.
                paint.SetStyle (Paint.Style.Stroke);
                canvas.DrawRect (rect, paint);
                paint.Color = AwayTeamGame.GetTextColor ();
                paint.SetStyle (Paint.Style.Fill);
                paint.FakeBoldText = false;
            }
        }

        /// <summary>
        /// Returns a generic name until the console is identified. Otherwise it lazily loads the
        /// shared frequency initials and console names, and indexes the names by subtype.
        /// </summary>
        protected override string GetLeftText (Context context)
        {
            if (scan_level == UNIDENTIFIED)
                return "Tech Equipment";
            if (label == null)
            {
                string [] array = context.Resources.GetStringArray (ArtemisAway.Resource.Array.FrequencyArray);
                label = new string [array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    label [i] = array [i].Substring (0, 1);
                }
            }
            if (console_array == null)
                console_array = context.Resources.GetStringArray (ArtemisAway.Resource.Array.ConsoleArray);
            return console_array [subtype];
        }

        /// <summary>
        /// Returns the console description, indexed by subtype and loaded lazily, or a generic scan
        /// text while the console is unidentified.
        /// </summary>
        protected override string GetRightText (Context context)
        {
            if (scan_level == UNIDENTIFIED)
                return context.Resources.GetString (ArtemisAway.Resource.String.Scan_Generic);
            if (console_descrip_array == null)
                console_descrip_array = context.Resources.GetStringArray (ArtemisAway.Resource.Array.ConsoleDescripArray);
            return console_descrip_array [subtype];
        }

        /// <summary>
        /// Uses the same role rules as DrawActivateButton and returns the resulting action code.
        /// Subtypes 7 to 11 have no case here, so they fall through to NONE.
        /// </summary>
        public override int RightTextClick (int role, AwayTeamView view)
        {
            bool can_activate = role == ENGINEERING_ROLE || role == TACTICAL_ROLE;
            if (subtype <= FORCE_FIELD_GENERATOR)
                can_activate = true;
            if (subtype >= SAMPLE_ANALYZER && subtype < HYDROPONICS)
                can_activate = role == SCIENCE_ROLE;
            if (subtype == HYDROPONICS)
                can_activate = role == SCIENCE_ROLE || role == ENGINEERING_ROLE || role == AwayTeamGame.LEADER;
            if (this.hit_points > 1 & can_activate)
            {
                switch (subtype)
                {
                    // A stocked locker resupplies the view; an empty one returns a warning, whose
                    // text comes from GetWarnMessage.
                    case RESUPPLY_LOCKER:
                        if (active)
                        {
                            view.Resupply (true);
                            return AwayTeamObject.NONE;
                        }
                        else
                            return AwayTeamObject.ACTIVATE_WARN;
                    case FORCE_FIELD_GENERATOR:
                        SetActive (!active);
                        if (active)
                            return AwayTeamObject.POWER_UP;
                        else
                            return AwayTeamObject.POWER_DOWN;
                    // Starts a timed action only when the console is idle and the DoctorView check
                    // succeeds; view must be a DoctorView for these casts.
                    case SAMPLE_ANALYZER:
                        if (!active && ((DoctorView)view).TryAnalyzeSamples ())
                        {
                            last_activated_time = Environment.TickCount;
                            last_activated_view = view;
                            active = true;
                            return AwayTeamObject.ACTIVATE_CONSOLE;
                        }
                        else
                            return AwayTeamObject.ACTIVATE_WARN;
                    case CENTRIFUGE:
                        if (!active && ((DoctorView)view).TryUseHypo (MedicalObject.PREPARED_HYPO))
                        {
                            last_activated_time = Environment.TickCount;
                            last_activated_view = view;
                            active = true;
                            return AwayTeamObject.ACTIVATE_CONSOLE;
                        }
                        else
                            return AwayTeamObject.ACTIVATE_WARN;
                    case BOOST_SYNTHESIZER:
                        if (!active && ((DoctorView)view).TryUseHypo (MedicalObject.PREPARED_HYPO))
                        {
                            last_activated_time = Environment.TickCount;
                            last_activated_view = view;
                            active = true;
                            return AwayTeamObject.ACTIVATE_CONSOLE;
                        }
                        else
                            return AwayTeamObject.ACTIVATE_WARN;
                    case CURE_SYNTHESIZER:
                        if (!active && ((DoctorView)view).TryCreateCure ())
                        {
                            last_activated_time = Environment.TickCount;
                            last_activated_view = view;
                            active = true;
                            return AwayTeamObject.ACTIVATE_CONSOLE;
                        }
                        else
                            return AwayTeamObject.ACTIVATE_WARN;
                    case HYDROPONICS:
                        // A new search needs last_locked_time back at -1, which happens only 10000
                        // ms after the previous search began.
                        if (!active && last_locked_time == -1)
                        {
                            last_locked_time = Environment.TickCount;
                            last_activated_time = Environment.TickCount;
                            last_activated_view = view;
                            active = true;
                            return AwayTeamObject.ACTIVATE_CONSOLE;
                        }
                        else
                            return AwayTeamObject.ACTIVATE_WARN;
                }
            }
            return AwayTeamObject.NONE;
        }

        /// <summary>
        /// Explains an ACTIVATE_WARN result. While a console is active it asks for a repair
        /// (locker) or a wait. When inactive it reports the first unmet requirement in the order
        /// checked, and it returns null for subtypes with no case.
        /// </summary>
        public string GetWarnMessage ()
        {
            if (active)
            {
                if (subtype == RESUPPLY_LOCKER)
                    return "Repair needed";
                else
                    return "Please wait";
            }
            else
            {
                switch (subtype)
                {
                    case RESUPPLY_LOCKER:
                        return "Leader must resupply";
                    case SAMPLE_ANALYZER:
                        // Past the blood analysis stage the next step is synthesis. Otherwise the
                        // checks go in order: any blood, then enough blood, then one sample of
                        // each plant resource.
                        if (score.GetScenarioState () > ResearchScenario.STATE_ANALYZE_BLOOD)
                            return "Synthesize cure";
                        else if (score.GetResourceCount (AwayTeamScore.RES_BLOOD_SAMPLE) == 0)
                            return "Use blood in centrifuge";
                        else if (score.GetResourceCount (AwayTeamScore.RES_BLOOD_SAMPLE) < score.GetResourceNeeded (AwayTeamScore.RES_BLOOD_SAMPLE))
                            return score.GetResourceNeeded (AwayTeamScore.RES_BLOOD_SAMPLE).ToString () + " blood samples needed";
                        else if (score.GetResourceCount (AwayTeamScore.RES_ALKALOIDS) < 1)
                            return "Alkaloid sample needed";
                        else if (score.GetResourceCount (AwayTeamScore.RES_GLYCOSIDES) < 1)
                            return "Glycoside sample needed";
                        else
                            return "Phenol sample needed";
                    case CENTRIFUGE:
                        return "Blood draw needed";
                    case BOOST_SYNTHESIZER:
                        return "Blood draw needed";
                    case CURE_SYNTHESIZER:
                        // The cure formula must exist first; then one blood sample, then each
                        // plant resource count must reach what the formula needs.
                        if (score.GetScenarioState () == ResearchScenario.STATE_ANALYZE_BLOOD)
                            return "Cure formula needed";
                        else if (score.GetResourceCount (AwayTeamScore.RES_BLOOD_SAMPLE) < 1)
                            return "Blood sample needed";
                        else if (score.GetResourceCount (AwayTeamScore.RES_ALKALOIDS) < score.GetResourceNeeded (AwayTeamScore.RES_ALKALOIDS))
                            return score.GetResourceNeeded (AwayTeamScore.RES_ALKALOIDS).ToString () + " alkaloid samples needed";
                        else if (score.GetResourceCount (AwayTeamScore.RES_GLYCOSIDES) < score.GetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES))
                            return score.GetResourceNeeded (AwayTeamScore.RES_GLYCOSIDES).ToString () + " glycoside samples needed";
                        else
                            return score.GetResourceNeeded (AwayTeamScore.RES_PHENOLS).ToString () + " phenol samples needed";
                    case HYDROPONICS:
                        return "Please wait";
                }
                return null;
            }
        }

        /// <summary>
        /// Only an active, working force field blocks enemies. An enemy counts as blocked when it
        /// is within 66 degrees of the console's angle and its distance from either the console or
        /// the offset point lies strictly between 4.6 and 5.4. For example, an enemy 30 degrees off
        /// at distance 5.0 is blocked; one at 4.0 from both points is not.
        /// </summary>
        public bool IsObstacleToEnemy (EnemyObject enemy)
        {
            if (active && this.hit_points > 1 && subtype == FORCE_FIELD_GENERATOR)
            {
                float adjust = enemy.Angle - Angle;
                adjust += (adjust > 180) ? -360 : ((adjust < -180) ? 360 : 0);
                if (adjust >= -66 && adjust <= 66)
                {
                    double dist = GetDistanceTo (enemy);
                    if (dist > 4.6f && dist < 5.4f)
                        return true;
                    dist = enemy.GetDistanceTo (offset_x, offset_y);
                    if (dist > 4.6f && dist < 5.4f)
                        return true;
                }
            }
            return false;
        }
    }
}
