/*
 * Drives the leader's communicator screen. A tapped hail button goes through HandleCommunicator to
 * the handler for the active channel. That handler either writes its own replies to the message
 * log or returns false, and then a default entry built from channel and button index is logged.
 * The communicator field picks both the handler and the label row; target selection, drawing and
 * the ally-direct and bargain sub-dialogs all switch it. Take Cover and resupply requests only set
 * their timestamps to 0; UpdatePlayerScanner stamps them with the frame time, runs their timers,
 * and also finishes pending defend or attack orders once another object is picked.
 */
using Android.Content;
using Android.Graphics;
using Android.Media;

namespace ArtemisAway
{
    public class LeaderView : AwayTeamView
    {
        /// <summary>
        /// Communicator channels. Each value is also the row index into hail_labels and the case
        /// used in HandleCommunicator. Channels below COMMUNICATOR_ALLY, plus
        /// COMMUNICATOR_BARGAIN_OFFERS, use the four wide buttons; the ally and ally-direct
        /// channels use the five inherited buttons.
        /// </summary>
        public const int COMMUNICATOR_SHIP = 0;
        public const int COMMUNICATOR_ENEMY = 1;
        public const int COMMUNICATOR_NATIVE = 2;
        public const int COMMUNICATOR_ALLY = 3;
        // advanced options dialog for ally communicator
        public const int COMMUNICATOR_ALLY_DIRECT = 4;
        public const int COMMUNICATOR_BARGAIN_OFFERS = 5;

        /// <summary>
        /// Button indices for the ship channel, matching the first row of hail_labels.
        /// </summary>
        public const int HAIL_MISSION = 0;
        public const int HAIL_RESUPPLY = 1;
        public const int HAIL_CARGO = 2;
        public const int HAIL_SCORE = 3;
        public const int HAIL_EXTRA = 4;
        /// <summary>
        /// Enemy-channel indices reuse 0 to 4, because a button index only has meaning together
        /// with the active channel.
        /// </summary>
        public const int HAIL_ENEMY_SURRENDER = 0;
        public const int HAIL_ENEMY_TAUNT = 1;
        public const int HAIL_ENEMY_BLUFF = 2;
        public const int HAIL_ENEMY_BARGAIN = 3;
        public const int HAIL_ENEMY_EXTRA = 4;
        /// <summary>
        /// Ally-channel indices. From HAIL_ALLY_ADVANCE on they are not button positions:
        /// HandleAllyDirectComms adds the tapped direct-dialog index to HAIL_ALLY_ADVANCE, so
        /// Advance is 5, Retreat 6, Left 7, Right 8 and Cancel 9.
        /// </summary>
        public const int HAIL_ALLY_REPORT = 0;
        public const int HAIL_ALLY_DEFEND = 1;
        public const int HAIL_ALLY_ATTACK = 2;
        public const int HAIL_ALLY_PROCEED = 3;
        public const int HAIL_ALLY_DIRECT = 4;
        // advanced options dialog for ally communicator
        public const int HAIL_ALLY_ADVANCE = 5;
        public const int HAIL_ALLY_RETREAT = 6;
        public const int HAIL_ALLY_LEFT = 7;
        public const int HAIL_ALLY_RIGHT = 8;
        /// <summary>
        /// Values for the Skaraan trait rolled during a bargain hail. HandleBargainOffersComms
        /// lowers the threshold of the matching offer from 0.75 to 0.25.
        /// </summary>
        public const int WEAKNESS_NONE = 0;
        public const int WEAKNESS_LOW_POWER = 1;
        public const int WEAKNESS_NO_UPGRADES = 2;

        /// <summary>
        /// Times are milliseconds and are compared against frame-time differences in
        /// UpdatePlayerScanner. ANALYZE_REPAIR is a number of hit points added to, or taken from,
        /// an enemy's health before that health is turned into a chance.
        /// </summary>
        public const int COVER_RECHARGE_TIME = 30000;
        public const int RESUPPLY_TIME = 30000;
        public const int RESUPPLY_RECHARGE_TIME = 90000;
        public const float ANALYZE_REPAIR = 25;

        /// <summary>
        /// Button labels indexed as [communicator][button]. Rows follow the COMMUNICATOR_
        /// constants, so row 2 is the native channel and row 5 the bargain offers. Four-button
        /// channels never draw the fifth entry of their row.
        /// </summary>
        static readonly string[][] hail_labels =
            {
                new string[]{ "Mission", "Resupply", "Cargo", "Score", "Extra" },
                new string[]{ "Surrender", "Taunt", "Bluff", "Bargain", "Extra" },
                new string[]{ "Advance", "Move To", "Attack", "Proceed", "Extra" },
                new string[]{ "Report", "Defend", "Attack", "Proceed", "Direct" },
                new string[]{ "Advance", "Retreat", "Left", "Right", "Cancel" },
                new string[]{ "Creds", "Energy", "Healing", "Tech", "Extra" }
            };
        private AwayTeamScenario scenario;
        /// <summary>
        /// Hit areas of the wide buttons used by four-button channels, laid out left to right
        /// across ten grid columns.
        /// </summary>
        private readonly Android.Graphics.RectF[] four_buttons = new Android.Graphics.RectF[4];

        private ReadoutPanel readout_panel;
        /// <summary>
        /// Active channel. It defaults to COMMUNICATOR_SHIP and indexes both hail_labels and the
        /// HandleCommunicator switch.
        /// </summary>
        private int communicator;
        /// <summary>
        /// Next mission_text line to show. The mission hail advances it, and DrawControlArea
        /// compares it with mission_text.Length to dim that button.
        /// </summary>
        private int comms_mission_line;
        /// <summary>
        /// Roll from the most recent Skaraan bargain hail, read later by the offers dialog.
        /// </summary>
        private int skaraan_weakness;
        private string[] mission_text;
        /// <summary>
        /// Per-button dimming flags, rebuilt on every DrawControlArea call; only the four-button
        /// layout reads them.
        /// </summary>
        private bool[] disabled = new bool[5];
        protected Android.Graphics.RectF bounds = new Android.Graphics.RectF();
        private readonly Android.Graphics.RectF blaster_button;
        private readonly Android.Graphics.RectF progress_indicator;
        private readonly Android.Graphics.RectF forward_button;
        private readonly Android.Graphics.RectF reverse_button;
        private readonly Android.Graphics.RectF left_button;
        private readonly Android.Graphics.RectF right_button;
        /// <summary>
        /// Cover and resupply timers: -1 means ready, 0 means requested but not yet stamped, and
        /// any other value is the frame time the request was stamped with.
        /// </summary>
        private long last_cover_time = -1;
        private long last_resupply_time = -1;
        private System.Collections.Generic.List<Message> messages = new System.Collections.Generic.List<Message>();

        private readonly int hailID = -1;
        private readonly int alarmID = -1;
        private readonly float hailVol = 0.6f;
        private readonly float alarmVol = 1f;
        /// <summary>
        /// The ally or native that received a defend or attack order. It is kept while
        /// selecting_defend or selecting_attack waits for the player to pick that order's target.
        /// </summary>
        private AwayTeamObject last_object_target;
        private bool selecting_defend;
        private bool selecting_attack;

        /// <summary>
        /// Computes every hit area once from the grid units, so a layout change needs a new view.
        /// In tablet mode the blaster and arrow buttons are shifted right by xoffset and raised by
        /// 1.5 grid rows.
        /// </summary>
        public LeaderView(Android.Content.Context context, AwayTeamGame game, int x, int y)
            : base(context, game, x, y, 0, AwayTeamGame.LEADER, RoleSelection.Select.LEADER)
        {
            player_selected = 0;

            int xoffset = 0;
            float yoffset = controlAreaTop;
            float left = gridx * 6.9f;
            float right = gridx * 9.4f;
            if (tablet_mode)
            {
                xoffset = (offset * 2) - (offset / 2);
                yoffset -= gridy * 1.5f;
                left = xoffset + (gridx * 6.9f);
                right = xoffset + (gridx * 10.7f);
            }

            InitBlasterMode();

            if (tablet_mode)
            {
                // On tablets the readout panel gets pixel-based bounds; on phones it gets
                // grid-based bounds below the buttons.
                readout_panel = new ReadoutPanel(40, controlAreaTop + 40, offset - 10, controlAreaTop * 2 - 100, tablet_mode);
            }
            else
            {
                readout_panel = new ReadoutPanel(gridx * 0.4f, controlAreaTop + gridy * 3.8f, gridx * 3.9f, controlAreaTop + gridy * 9.6f, tablet_mode);
            }

            // The progress bar and the four wide buttons are placed relative to offset only, so
            // they do not move with the tablet xoffset.
            progress_indicator = new Android.Graphics.RectF(offset + gridx * 6.7f, controlAreaTop + gridy * 2.5f, offset + gridx * 8.8f, controlAreaTop + gridy * 3.3f);
            four_buttons[0] = new Android.Graphics.RectF(offset + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 2.5f - 10, controlAreaTop + gridy * 1.6f);
            four_buttons[1] = new Android.Graphics.RectF(offset + gridx * 2.5f + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 5f - 10, controlAreaTop + gridy * 1.6f);
            four_buttons[2] = new Android.Graphics.RectF(offset + gridx * 5f + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 7.5f - 10, controlAreaTop + gridy * 1.6f);
            four_buttons[3] = new Android.Graphics.RectF(offset + gridx * 7.5f + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 10f - 10, controlAreaTop + gridy * 1.6f);
            blaster_button = new RectF(left, yoffset + gridy * 4.2f, right, yoffset + gridy * 5.6f);

            if (tablet_mode)
            {
                forward_button = new RectF(xoffset + gridx * 7, yoffset + gridy * 5.3f, xoffset + gridx * 9, yoffset + gridy * 7.9f);
                reverse_button = new RectF(xoffset + gridx * 7, yoffset + gridy * 7.7f, xoffset + gridx * 9, yoffset + gridy * 10.3f);
                left_button = new RectF(xoffset + gridx * 5.9f, yoffset + gridy * 6.5f, xoffset + gridx * 7.9f, yoffset + gridy * 9.1f);
                right_button = new RectF(xoffset + gridx * 8.1f, yoffset + gridy * 6.5f, xoffset + gridx * 10.1f, yoffset + gridy * 9.1f);
            }
            else
            {
                forward_button = new RectF(xoffset + gridx * 7.2f, yoffset + gridy * 5.6f, xoffset + gridx * 8.8f, yoffset + gridy * 7.8f);
                reverse_button = new RectF(xoffset + gridx * 7.2f, yoffset + gridy * 7.8f, xoffset + gridx * 8.8f, yoffset + gridy * 10.0f);
                left_button = new RectF(xoffset + gridx * 6.2f, yoffset + gridy * 6.7f, xoffset + gridx * 7.8f, yoffset + gridy * 8.9f);
                right_button = new RectF(xoffset + gridx * 8.2f, yoffset + gridy * 6.7f, xoffset + gridx * 9.8f, yoffset + gridy * 8.9f);
            }

            // The hail sound plays for every button tap, resupply notice and order confirmation;
            // the alarm sound plays when cover is taken.
            hailID = soundPool.Load(context, Resource.Raw.destroy, 0);
            alarmID = soundPool.Load(context, Resource.Raw.cold_war_2, 0);
            roleHelpGuide = context.Resources.GetString(Resource.String.LeaderGuide);
            comms_mission_line = 0;
        }

        /// <summary>
        /// Mission text is cached here so the mission hail and the dimming check read the same
        /// array; comms_mission_line is left unchanged.
        /// </summary>
        public override void UpdateScenario(AwayTeamScenario scenario)
        {
            base.UpdateScenario(scenario);
            this.scenario = scenario;
            mission_text = scenario.GetMissionText();
        }

        public System.Collections.Generic.IEnumerable<Message> GetMessages()
        {
            // Hands out a snapshot, so the readout can iterate while new messages are being added.
            return new MessageEnumerable(messages);
        }

        public int GetMessageCount()
        {
            return messages.Count;
        }

        /// <summary>
        /// Logs an entry built from channel and button index, leaving the Message type to turn it
        /// into text. Each entry gets its list position as its index, and the panel auto-scrolls to
        /// the new count.
        /// </summary>
        public void AddMessage(int comm, int choice)
        {
            messages.Add(new Message(comm, choice, messages.Count));
            readout_panel.AutoScroll(GetMessageCount());
        }

        public void AddMessage(int comm, string text)
        {
            messages.Add(new Message(comm, text, messages.Count));
            readout_panel.AutoScroll(GetMessageCount());
        }

        /// <summary>
        /// Only the list is cleared here; the readout panel's scroll state is not touched.
        /// </summary>
        public void ClearMessages()
        {
            messages.Clear();
        }

        /// <summary>
        /// Dispatches a tapped button to its channel's handler. A handler returns true when it has
        /// logged its own reply. On false, the default entry for this channel and button is logged,
        /// which is how failed rolls and plain orders still leave a line in the log.
        /// </summary>
        private void HandleCommunicator(int comm, int choice)
        {
            bool handled = false;
            switch (comm)
            {
                case COMMUNICATOR_SHIP:
                    handled = HandleShipComms(choice);
                    break;
                case COMMUNICATOR_ENEMY:
                    handled = HandleEnemyComms(choice);
                    break;
                case COMMUNICATOR_NATIVE:
                    handled = HandleNativeComms(choice);
                    break;
                case COMMUNICATOR_ALLY:
                    handled = HandleAllyComms(choice);
                    break;
                case COMMUNICATOR_ALLY_DIRECT:
                    handled = HandleAllyDirectComms(choice);
                    break;
                case COMMUNICATOR_BARGAIN_OFFERS:
                    handled = HandleBargainOffersComms(choice);
                    break;
            }
            if (!handled)
                AddMessage(comm, choice);
        }

        private bool HandleShipComms(int choice)
        {
            // Without a scenario, every ship hail falls back to the default entry.
            if (scenario == null)
                return false;
            switch (choice)
            {
                case HAIL_MISSION:
                    // State text supplied by the scenario takes precedence over the static
                    // briefing lines.
                    string[] msg = scenario.GetMissionStateText(score);
                    if (msg != null)
                    {
                        for (int i = 0; i < msg.Length; i++)
                            AddMessage(COMMUNICATOR_SHIP, msg[i]);
                        return true;
                    }
                    // When the briefing is used up, returning false logs the default entry;
                    // DrawControlArea also dims this button in that case.
                    if (comms_mission_line >= mission_text.Length)
                        return false;
                    if (comms_mission_line == 0)
                    {
                        AddMessage(COMMUNICATOR_SHIP, mission_text[comms_mission_line++]);
                        AddMessage(COMMUNICATOR_SHIP, mission_text[comms_mission_line++]);
                        AddMessage(COMMUNICATOR_SHIP, mission_text[comms_mission_line++]);
                    }
                    else
                        AddMessage(COMMUNICATOR_SHIP, mission_text[comms_mission_line++]);
                    return true;
                case HAIL_RESUPPLY:
                    // This only starts the timer by setting it to 0, and UpdatePlayerScanner
                    // stamps it on the next frame. A second tap while the request is pending
                    // breaks out to the default entry.
                    if (last_resupply_time == -1)
                    {
                        AddMessage(COMMUNICATOR_SHIP, "Calling for resupply");
                        AddMessage(COMMUNICATOR_SHIP, "Delivery in 30 seconds");
                        last_resupply_time = 0;
                        return true;
                    }
                    break;
                case HAIL_CARGO:
                    // Cargo and score text come from the scenario; null means nothing to report,
                    // so the default entry is logged.
                    string[] cargo_msg = scenario.GetCargoText(score);
                    if (cargo_msg != null)
                    {
                        for (int i = 0; i < cargo_msg.Length; i++)
                            AddMessage(COMMUNICATOR_SHIP, cargo_msg[i]);
                        return true;
                    }
                    break;
                case HAIL_SCORE:
                    string[] score_msg = scenario.GetScoreText(score);
                    if (score_msg != null)
                    {
                        for (int i = 0; i < score_msg.Length; i++)
                            AddMessage(COMMUNICATOR_SHIP, score_msg[i]);
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Each successful case rolls AwayTeamGame.Random() against a threshold and reports the
        /// outcome to the game through CommsMessageSent with a numeric code.
        /// </summary>
        private bool HandleEnemyComms(int choice)
        {
            EnemyObject obj = (EnemyObject)GetObjectSelected();
            switch (choice)
            {
                case HAIL_ENEMY_SURRENDER:
                    double rand;
                    float hp = obj.GetHitPoints();
                    // Surrender needs the enemy to be ready, and the roll must beat its health as
                    // a fraction of 100. Arvonians shot by natives refuse outright; other species
                    // get ANALYZE_REPAIR added first. Example: a non-Arvonian at 40 hit points
                    // becomes 65, so only rolls above 0.65 succeed.
                    if (obj.IsReadyToSurrender())
                    {
                        if (obj.GetSubtype() == EnemyObject.ARVONIAN)
                        {
                            if (obj.IsNativeShot())
                            {
                                AddMessage(COMMUNICATOR_ENEMY, "No mercy for murderers!");
                                return true;
                            }
                        }
                        else
                            hp += ANALYZE_REPAIR;
                        rand = AwayTeamGame.Random();
                        if (rand > hp / 100f)
                        {
                            game.CommsMessageSent(2, obj, null);
                            AddMessage(COMMUNICATOR_ENEMY, "We will leave peacefully");
                            return true;
                        }
                        // A failed roll returns false, so the default surrender entry is logged.
                        return false;
                    }
                    break;
                case HAIL_ENEMY_TAUNT:
                    if (!obj.HasBeenTaunted())
                    {
                        // Taunting works once per enemy. Kraliens and Torgoth accept any roll
                        // above 0; every other subtype needs a roll above 0.2.
                        rand = 0.2f;
                        if (obj.GetSubtype() == EnemyObject.KRALIEN ||
                            obj.GetSubtype() == EnemyObject.TORGOTH)
                            rand = 0;
                        if (AwayTeamGame.Random() > rand)
                        {
                            AddMessage(COMMUNICATOR_ENEMY, "Prepare to die, scum!");
                            game.CommsMessageSent(3, obj, null);
                            return true;
                        }
                    }
                    break;
                case HAIL_ENEMY_BLUFF:
                    // Bluffing needs the enemy within 10 units and not yet bluffed. Thresholds are
                    // 0 for Arvonian and Torgoth, 0.2 for Ximni and 0.7 for every other subtype.
                    if (obj.Dist < 10f)
                    {
                        if (!obj.HasBeenBluffed())
                        {
                            rand = 0.2f;
                            if (obj.GetSubtype() == EnemyObject.ARVONIAN ||
                                obj.GetSubtype() == EnemyObject.TORGOTH)
                                rand = 0;
                            else if (obj.GetSubtype() != EnemyObject.XIMNI)
                                rand = 0.7f;
                            if (AwayTeamGame.Random() > rand)
                            {
                                AddMessage(COMMUNICATOR_ENEMY, "Grenades incoming! Retreat!");
                                game.CommsMessageSent(4, obj, null);
                                return true;
                            }
                        }
                    }
                    break;
                case HAIL_ENEMY_BARGAIN:
                    // Bargaining needs range under 10, readiness and a roll above 0.2. Only
                    // natives and Skaraan then open the offers dialog; other subtypes fall through
                    // to the default entry.
                    if (obj.Dist < 10f &&
                        obj.IsReadyToBargain() && AwayTeamGame.Random() > 0.2)
                    {
                        bool isNative = false;
                        if (obj.IsNative())
                            isNative = true;
                        if (isNative || obj.GetSubtype() == EnemyObject.SKARAAN)
                        {
                            if (isNative)
                                AddMessage(COMMUNICATOR_ENEMY, "Are you truly peaceful?");
                            else
                                AddMessage(COMMUNICATOR_ENEMY, "What is your offer?");
                            // The roll is kept for HandleBargainOffersComms, and the ship message
                            // tells the leader which offer is favoured. Natives ignore the roll.
                            skaraan_weakness = (int)System.Math.Floor(AwayTeamGame.Random() * 4);
                            if (isNative || skaraan_weakness == WEAKNESS_NONE)
                                AddMessage(COMMUNICATOR_SHIP, "We have these items to trade");
                            else if (skaraan_weakness == WEAKNESS_LOW_POWER)
                                AddMessage(COMMUNICATOR_SHIP, "Skaraan ship is low on power");
                            else
                                AddMessage(COMMUNICATOR_SHIP, "Skaraan ship has few upgrades");
                            // Switches the buttons to the offers row (Creds, Energy, Healing,
                            // Tech) for the next tap.
                            communicator = COMMUNICATOR_BARGAIN_OFFERS;
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// The native channel uses the row 2 labels. Advance and Proceed send their codes and
        /// return false, so the default entry doubles as confirmation. Move To arms a defend order
        /// for UpdatePlayerScanner. Attack arms only when the native is ready to bargain and a roll
        /// beats 0.5.
        /// </summary>
        private bool HandleNativeComms(int choice)
        {
            EnemyObject obj = (EnemyObject)GetObjectSelected();
            switch (choice)
            {
                case 0:
                    // Sends the direct-order code with HAIL_ALLY_ADVANCE, the same value the ally
                    // Advance direction sends.
                    game.CommsMessageSent(8, obj, HAIL_ALLY_ADVANCE);
                    break;
                case 1:
                    last_object_target = obj;
                    // Defend and attack selection exclude each other, so arming one clears the
                    // other.
                    selecting_defend = true;
                    if (selecting_attack)
                        selecting_attack = false;
                    break;
                case 2:
                    if (obj.IsReadyToBargain())
                    {
                        if (AwayTeamGame.Random() > 0.5)
                        {
                            AddMessage(COMMUNICATOR_NATIVE, "Select enemy to attack");
                            last_object_target = obj;
                            selecting_attack = true;
                            if (selecting_defend)
                                selecting_defend = false;
                            // Returning true suppresses the default entry, because the prompt was
                            // already logged here; a failed roll falls through to false.
                            return true;
                        }
                    }
                    break;
                case 3:
                    game.CommsMessageSent(7, obj, null);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Report answers from the ally's order state and returns true. The other choices set state
        /// or send a code and return false, so the default entry is logged.
        /// </summary>
        private bool HandleAllyComms(int choice)
        {
            EnemyObject obj = (EnemyObject)GetObjectSelected();
            switch (choice)
            {
                case HAIL_ALLY_REPORT:
                    if (!obj.IsFollowingOrders())
                        AddMessage(COMMUNICATOR_ALLY, "Heading in your direction");
                    else
                    {
                        switch (obj.GetLastOrder())
                        {
                            case HAIL_ALLY_DEFEND:
                                AddMessage(COMMUNICATOR_ALLY, "Defending selected target");
                                break;
                            case HAIL_ALLY_ATTACK:
                                AddMessage(COMMUNICATOR_ALLY, "Attacking selected target");
                                break;
                            default:
                                AddMessage(COMMUNICATOR_ALLY, "Following direction orders");
                                break;
                        }
                    }
                    return true;
                case HAIL_ALLY_DEFEND:
                    last_object_target = obj;
                    selecting_defend = true;
                    if (selecting_attack)
                        selecting_attack = false;
                    break;
                case HAIL_ALLY_ATTACK:
                    last_object_target = obj;
                    selecting_attack = true;
                    if (selecting_defend)
                        selecting_defend = false;
                    break;
                case HAIL_ALLY_PROCEED:
                    game.CommsMessageSent(7, obj, null);
                    break;
                case HAIL_ALLY_DIRECT:
                    // advance/back/left/right/cancel
                    communicator = COMMUNICATOR_ALLY_DIRECT;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Sends code 8 with HAIL_ALLY_ADVANCE plus the tapped index; Left at index 2, for example,
        /// becomes 7. It then returns to the normal ally buttons, so the dialog lasts one tap.
        /// </summary>
        private bool HandleAllyDirectComms(int choice)
        {
            EnemyObject obj = (EnemyObject)GetObjectSelected();
            game.CommsMessageSent(8, obj, HAIL_ALLY_ADVANCE + choice);
            communicator = COMMUNICATOR_ALLY;
            return false;
        }

        /// <summary>
        /// Resolves one offer from the bargain dialog and returns true on every path, since each
        /// path logs a reply. The channel is reset to enemy first, so each bargain allows a single
        /// offer. Refusals end without a roll; otherwise the offer succeeds when a roll beats rand,
        /// which starts at 0.5.
        /// </summary>
        private bool HandleBargainOffersComms(int choice) // HAIL_ENEMY_BARGAIN
        {
            EnemyObject obj = (EnemyObject)GetObjectSelected();
            bool isNative = false;
            if (obj.IsNative())
                isNative = true;
            communicator = COMMUNICATOR_ENEMY;

            float rand = 0.5f;
            switch (choice)
            {
                case 0:
                    if (isNative)
                    {
                        AddMessage(COMMUNICATOR_ENEMY, "You dare offer us money!");
                        return true;
                    }
                    break;
                case 1:
                    if (isNative)
                    {
                        AddMessage(COMMUNICATOR_ENEMY, "We cannot use such things!");
                        return true;
                    }
                    // Energy offer to a Skaraan: threshold 0.25 if the bargain roll was low power,
                    // otherwise 0.75.
                    if (skaraan_weakness == WEAKNESS_LOW_POWER)
                        rand = 0.25f;
                    else
                        rand = 0.75f;
                    break;
                case 2:
                    if (isNative)
                    {
                        // Natives accept healing more readily the healthier they are. At 75 hit
                        // points the threshold is (75 − 25) / 100 = 0.5; at 25 or below it is 0 or
                        // negative.
                        rand = (obj.GetHitPoints() - ANALYZE_REPAIR) / 100f;
                    }
                    else
                    {
                        AddMessage(COMMUNICATOR_ENEMY, "We can heal ourselves, thanks!");
                        return true;
                    }
                    break;
                case 3:
                    // Tech offer to a Skaraan: threshold 0.25 if the roll was few upgrades,
                    // otherwise 0.75. Natives keep 0.5.
                    if (!isNative)
                    {
                        if (skaraan_weakness == WEAKNESS_NO_UPGRADES)
                            rand = 0.25f;
                        else
                            rand = 0.75f;
                    }
                    break;
            }
            if (AwayTeamGame.Random() > rand)
            {
                if (isNative)
                    AddMessage(COMMUNICATOR_ENEMY, "We will make peace");
                else
                    AddMessage(COMMUNICATOR_ENEMY, "Thanks for your business");
                // A success sends the same code 2 that an accepted surrender sends.
                game.CommsMessageSent(2, obj, null);
                return true;
            }

            if (isNative)
                AddMessage(COMMUNICATOR_ENEMY, "Enough of your lies");
            else
                AddMessage(COMMUNICATOR_ENEMY, "Better luck next time");
            return true;
        }

        /// <summary>
        /// Runs once per frame with that frame's time. It advances the cover and resupply timers,
        /// then completes any armed defend or attack order once the player selects an object other
        /// than the ordered one.
        /// </summary>
        protected override void UpdatePlayerScanner(long startFrameTime)
        {
            if (last_cover_time != -1)
            {
                // On the first frame after Take Cover, the time is stamped and cover code (0,1) is
                // sent. While behind cover and more than 10 seconds in, (0,0) is sent every frame.
                // The 30-second recharge resets the timer to -1 only on frames where that branch
                // does not apply.
                if (last_cover_time == 0)
                {
                    last_cover_time = startFrameTime;
                    game.CommsMessageSent(0, 1);
                }
                else if (game.IsBehindCover() && startFrameTime - last_cover_time > 10000)
                    game.CommsMessageSent(0, 0);
                else if (startFrameTime - last_cover_time > COVER_RECHARGE_TIME)
                    last_cover_time = -1;
            }
            if (last_resupply_time != -1)
            {
                // A pending resupply is stamped on its first frame. After 30 seconds without
                // HasResupplied, the locker message, sound and code (1,1) are issued on that
                // frame. After 90 seconds, code (1,0) reports availability and the timer is
                // cleared, which also re-enables the Resupply button.
                if (last_resupply_time == 0)
                    last_resupply_time = startFrameTime;
                else if (!game.HasResupplied() && startFrameTime - last_resupply_time > RESUPPLY_TIME)
                {
                    soundPool.Play(hailID, hailVol, hailVol, 0, 0, 1);
                    AddMessage(COMMUNICATOR_SHIP, "Supply locker has been loaded");
                    AddMessage(COMMUNICATOR_SHIP, "Next resupply in one minute");
                    game.CommsMessageSent(1, 1);
                }
                else if (startFrameTime - last_resupply_time > RESUPPLY_RECHARGE_TIME)
                {
                    game.CommsMessageSent(1, 0);
                    soundPool.Play(hailID, hailVol, hailVol, 0, 0, 1);
                    AddMessage(COMMUNICATOR_SHIP, "Resupply is available");
                    last_resupply_time = -1;
                }
            }
            if (selecting_defend)
            {
                // The reply channel depends on whether the ordered unit is a native.
                // last_object_target is cast back to EnemyObject, since it was set from the
                // selected EnemyObject.
                bool isNative = ((EnemyObject)last_object_target).IsNative();
                int comm = COMMUNICATOR_ALLY;
                if (isNative)
                    comm = COMMUNICATOR_NATIVE;
                // Waits until a different, non-null object is picked; reselecting the ordered unit
                // keeps the order armed.
                if (GetObjectSelected() != null && last_object_target != GetObjectSelected())
                {
                    soundPool.Play(hailID, hailVol, hailVol, 0, 0, 1);
                    AwayTeamObject obj = GetObjectSelected();
                    // Natives refuse to defend any EnemyObject. For everyone else the reply names
                    // the kind of target, and code 5 carries the ordered unit and its target.
                    if (isNative && obj is EnemyObject)
                        AddMessage(comm, "We will not risk our lives");
                    else
                    {
                        if (obj is EnemyObject)
                        {
                            if (((EnemyObject)obj).IsHostile())
                                AddMessage(comm, "Moving to attack enemy");
                            else
                                AddMessage(comm, "Moving to defend ally");
                        }
                        else
                            AddMessage(comm, "Moving to defend location");
                        game.CommsMessageSent(5, (EnemyObject)last_object_target, obj);
                    }
                    // The order is cleared whether it was refused or sent.
                    last_object_target = null;
                    selecting_defend = false;
                }
            }
            if (selecting_attack)
            {
                bool isNative = ((EnemyObject)last_object_target).IsNative();
                int comm = COMMUNICATOR_ALLY;
                if (isNative)
                    comm = COMMUNICATOR_NATIVE;
                if (GetObjectSelected() != null && last_object_target != GetObjectSelected())
                {
                    // Only EnemyObject targets complete an attack order; any other selection
                    // leaves it armed.
                    EnemyObject tgt = GetObjectSelected() as EnemyObject;
                    if (tgt != null)
                    {
                        soundPool.Play(hailID, hailVol, hailVol, 0, 0, 1);
                        if (!tgt.IsHostile())
                        {
                            AddMessage(comm, "Cannot attack friendly target");
                        }
                        else
                        {
                            // A target more than 10 units away still gets code 6 sent; only the
                            // reply text differs.
                            if (last_object_target.GetDistanceTo(tgt) > 10)
                                AddMessage(comm, "Enemy is out of range");
                            else
                                AddMessage(comm, "Attacking selected enemy");
                            game.CommsMessageSent(6, (EnemyObject)last_object_target, tgt);
                        }
                        last_object_target = null;
                        selecting_attack = false;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the blaster controls first and stops there in blaster mode. Otherwise it
        /// re-derives the channel from the selected target and rebuilds the disabled flags. It then
        /// paints backgrounds, the cover bar, the readout panel, foreground shapes, arrows and
        /// labels, in that order, so each layer covers the one before.
        /// </summary>
        protected override void DrawControlArea(float charHeight)
        {
            DrawControlAreaBlaster(charHeight, blaster_mode, blaster_mode, true);
            if (blaster_mode)
                return;
            AwayTeamObject tgt = GetObjectSelected();
            // With no target the ship channel is forced, which also closes any ally-direct or
            // bargain dialog.
            if (tgt == null)
            {
                if (communicator != COMMUNICATOR_SHIP)
                    communicator = COMMUNICATOR_SHIP;
            }
            else if (tgt.GetScanLevel() > 0)
            {
                EnemyObject eo = tgt as EnemyObject; // need for handling commus switch 
                if (eo != null)
                    switch (communicator)
                    {
                        case COMMUNICATOR_SHIP:
                            if (eo.IsHostile())
                                communicator = COMMUNICATOR_ENEMY;
                            else if (eo.IsSurrendered())
                                communicator = COMMUNICATOR_SHIP;
                            else if (eo.IsNative())
                                communicator = COMMUNICATOR_NATIVE;
                            else
                                communicator = COMMUNICATOR_ALLY;
                            break;
                        // An enemy that stops being hostile without surrendering moves to the
                        // native channel; a surrendered one returns to the ship channel.
                        case COMMUNICATOR_ENEMY:
                            if (!eo.IsHostile() && !eo.IsSurrendered())
                                communicator = COMMUNICATOR_NATIVE;
                            else if (eo.IsSurrendered())
                                communicator = COMMUNICATOR_SHIP;
                            break;
                        case COMMUNICATOR_NATIVE:
                            if (eo.IsHostile())
                            {
                                communicator = COMMUNICATOR_ENEMY;
                            }
                            break;
                    }
            }
            // All flags are cleared every frame, so dimming from an earlier frame never carries
            // over.
            for (int i = 0; i < 5; i++)
                disabled[i] = false;
            switch (communicator)
            {
                case COMMUNICATOR_SHIP:
                    if (scenario == null)
                    {
                        for (int i = 0; i < 4; i++)
                            disabled[i] = true;
                    }
                    else
                    {
                        // The Mission button dims once the briefing is used up; Resupply dims
                        // while a request is pending or recharging.
                        if (mission_text == null || comms_mission_line >= mission_text.Length)
                            disabled[0] = true;
                        if (last_resupply_time != -1)
                            disabled[1] = true;
                    }
                    break;
                case COMMUNICATOR_ENEMY:
                    EnemyObject eo = (EnemyObject)GetObjectSelected();
                    // Beyond 10 units every enemy hail is dimmed. In range, Surrender dims at full
                    // health (100), and Taunt and Bluff dim once used; Bargain is never dimmed
                    // here.
                    if (eo.Dist >= 10f)
                    {
                        for (int i = 0; i < 5; i++)
                            disabled[i] = true;
                    }
                    else
                    {
                        disabled[0] = eo.GetHitPoints() == 100;
                        disabled[1] = eo.HasBeenTaunted();
                        disabled[2] = eo.HasBeenBluffed();
                    }
                    break;
                default:
                    break;
            }
            // draw background
            paint.Color = buttonBackgroundColor;
            paint.SetStyle(Android.Graphics.Paint.Style.Fill);
            // Ship, enemy, native and offers use the four-button layout; ally and direct use the
            // five inherited buttons. Dimmed buttons are drawn at half alpha (128), and alpha is
            // restored after each one.
            if (communicator < COMMUNICATOR_ALLY || communicator == COMMUNICATOR_BARGAIN_OFFERS)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (disabled[i])
                        paint.Alpha = 128;
                    canvas.DrawRect(four_buttons[i], paint);
                    if (disabled[i])
                        paint.Alpha = 255;
                }
            }
            else
            {
                for (int i = 0; i < 5; i++)
                    canvas.DrawRect(buttons[i], paint);
            }
            paint.Color = buttonBackgroundColor;
            paint.SetStyle(Android.Graphics.Paint.Style.Fill);
            // Take Cover is drawn dimmed whenever the cover timer is not at -1.
            if (last_cover_time != -1)
                paint.Alpha = 128;
            canvas.DrawRect(primary_button, paint);
            if (last_cover_time != -1)
                paint.Alpha = 255;
            canvas.DrawRect(blaster_button, paint);

            paint.Color = Android.Graphics.Color.Black;
            // The bar shrinks from full width to zero over COVER_RECHARGE_TIME. For example, 15000
            // ms elapsed gives percent 0.5 and a half-width bar.
            if (last_cover_time != 0 && last_cover_time != -1)
            {
                paint.Color = primaryColor;
                float percent = (System.Environment.TickCount - last_cover_time) / (float)COVER_RECHARGE_TIME;
                bounds.Set(progress_indicator.Left, progress_indicator.Top,
                    progress_indicator.Right - ((progress_indicator.Right - progress_indicator.Left) * percent), progress_indicator.Bottom);
                canvas.DrawRect(bounds, paint);
            }
            paint.Color = buttonForegroundColor;
            readout_panel.DrawPanel(canvas, paint, charHeight);

            // draw foreground
            if (communicator < COMMUNICATOR_ALLY || communicator == COMMUNICATOR_BARGAIN_OFFERS)
            {
                // The same rectangles are drawn again in the foreground colour, with the same
                // dimming.
                for (int i = 0; i < 4; i++)
                {
                    if (disabled[i])
                        paint.Alpha = 128;
                    canvas.DrawRect(four_buttons[i], paint);
                    if (disabled[i])
                        paint.Alpha = 255;
                }
            }
            else
            {
                for (int i = 0; i < 5; i++)
                    canvas.DrawRect(buttons[i], paint);
            }

            canvas.DrawRect(progress_indicator, paint);
            if (last_cover_time != -1)
                paint.Alpha = 128;
            canvas.DrawRect(primary_button, paint);
            if (last_cover_time != -1)
                paint.Alpha = 255;
            canvas.DrawRect(blaster_button, paint);

            // A divider bar runs under the buttons; the phone layout adds a vertical bar down to
            // the readout panel.
            if (tablet_mode)
            {
                canvas.DrawRect(readout_panel.Right, buttons[0].Bottom, buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
            }
            else
            {
                canvas.DrawRect(buttons[0].Left + gridx * 0.2f, buttons[0].Bottom, buttons[4].Right - gridx * 0.2f, buttons[0].Bottom + gridx * 0.15f, paint);
                canvas.DrawRect(offset + gridx * 1.9f, buttons[0].Bottom + gridx * 0.15f, offset + gridx * 2.1f, readout_panel.Top, paint);
            }
            // The arrow drawable is loaded once, on first draw, and shared by all four arrows,
            // which are drawn at alpha 96.
            if (d_arrow == null)
                d_arrow = AndroidX.Core.Content.ContextCompat.GetDrawable(context, Resource.Drawable.arrow_2R);
            d_arrow.SetAlpha(96);
            d_arrow.SetBounds((int)forward_button.Left, (int)forward_button.Top, (int)forward_button.Right, (int)forward_button.Bottom);
            d_arrow.Draw(canvas);
            d_arrow.SetBounds((int)reverse_button.Left, (int)reverse_button.Top, (int)reverse_button.Right, (int)reverse_button.Bottom);
            // Each arrow is rotated about its button's centre and the rotation is undone right
            // after (180+180, 270+90, 90+270), so later drawing uses an unrotated canvas.
            canvas.Rotate(180, reverse_button.Left + (reverse_button.Right - reverse_button.Left) / 2, reverse_button.Top + (reverse_button.Bottom - reverse_button.Top) / 2);
            d_arrow.Draw(canvas);
            canvas.Rotate(180f, reverse_button.Left + (reverse_button.Right - reverse_button.Left) / 2, reverse_button.Top + (reverse_button.Bottom - reverse_button.Top) / 2);
            d_arrow.SetBounds((int)left_button.Left, (int)left_button.Top, (int)left_button.Right, (int)left_button.Bottom);
            canvas.Rotate(270, left_button.Left + (left_button.Right - left_button.Left) / 2, left_button.Top + (left_button.Bottom - left_button.Top) / 2);
            d_arrow.Draw(canvas);
            canvas.Rotate(90, left_button.Left + (left_button.Right - left_button.Left) / 2, left_button.Top + (left_button.Bottom - left_button.Top) / 2);
            d_arrow.SetBounds((int)right_button.Left, (int)right_button.Top, (int)right_button.Right, (int)right_button.Bottom);
            canvas.Rotate(90, right_button.Left + (right_button.Right - right_button.Left) / 2, right_button.Top + (right_button.Bottom - right_button.Top) / 2);
            d_arrow.Draw(canvas);
            canvas.Rotate(270, right_button.Left + (right_button.Right - right_button.Left) / 2, right_button.Top + (right_button.Bottom - right_button.Top) / 2);
            d_arrow.SetAlpha(255);

            paint.TextSize = charHeight;
            paint.Color = Color.White;
            paint.SetStyle(Android.Graphics.Paint.Style.Fill);
            paint.FakeBoldText = true;
            // Labels come from the hail_labels row of the active channel; four-button channels
            // never show the fifth label.
            if (communicator < COMMUNICATOR_ALLY || communicator == COMMUNICATOR_BARGAIN_OFFERS)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (disabled[i])
                        paint.Alpha = 128;
                    DrawButtonLabel(hail_labels[communicator][i], four_buttons[i]);
                    if (disabled[i])
                        paint.Alpha = 255;
                }
            }
            else
            {
                for (int i = 0; i < 5; i++)
                    DrawButtonLabel(hail_labels[communicator][i], buttons[i]);
            }
            if (last_cover_time != -1)
                paint.Alpha = 128;
            DrawButtonLabel("Take Cover", primary_button);
            if (last_cover_time != -1)
                paint.Alpha = 255;
            DrawButtonLabel("Blaster", blaster_button);

            // The readout receives a snapshot of the log through GetMessages.
            readout_panel.DrawMessages(canvas, paint, primaryColor, charHeight, GetMessages());

            DrawDeviceLabels("Model COM-71NK", "Terran Stellar Navy", "Portable Ultrawave Communication Device");
        }

        /// <summary>
        /// Picks the channel when a target is selected: hostile goes to enemy, surrendered to ship,
        /// native to native, anything else to ally. Unscanned, null or non-EnemyObject targets use
        /// the ship channel.
        /// </summary>
        protected override void ProcessObjectSelected(AwayTeamObject obj)
        {
            if (obj != null && obj.GetScanLevel() > 0)
            {
                EnemyObject eo = GetObjectSelected() as EnemyObject;
                if (eo != null)
                {
                    if (eo.IsHostile())
                        communicator = COMMUNICATOR_ENEMY;
                    else if (eo.IsSurrendered())
                        communicator = COMMUNICATOR_SHIP;
                    else if (eo.IsNative())
                        communicator = COMMUNICATOR_NATIVE;
                    else
                        communicator = COMMUNICATOR_ALLY;
                }
                else
                    communicator = COMMUNICATOR_SHIP;
            }
            else
                communicator = COMMUNICATOR_SHIP;
        }

        protected override void ProcessControlAreaDown(float x, float y)
        {
            base.ProcessControlAreaDown(x, y);
            // Touching or dragging inside the readout panel scrolls the log, except in blaster
            // mode.
            if (!blaster_mode && readout_panel.Contains(x, y))
                readout_panel.StartScroll(y);
        }

        protected override void ProcessControlAreaMove(float x, float y, float charHeight)
        {
            if (!blaster_mode && readout_panel.Contains(x, y))
                readout_panel.ScrollTo(y, GetMessageCount(), charHeight);
        }

        protected override void ProcessControlAreaClick(float x, float y, bool paused)
        {
            // In blaster mode the tap goes first to the blaster controls, then to player
            // selection, then to the back button.
            if (blaster_mode)
            {
                if (ProcessControlAreaClickBlaster(x, y))
                    return;

                if (ProcessControlAreaSelectPlayer(x, y))
                    return;

                ProcessControlAreaClickBack(x, y);
                return;
            }
            int which = -1;
            // Only the button set the current layout draws is hit-tested; if several match, the
            // last matching index wins.
            if (communicator < COMMUNICATOR_ALLY || communicator == COMMUNICATOR_BARGAIN_OFFERS)
            {
                for (int i = 0; i < 4; i++)
                    if (four_buttons[i].Contains(x, y))
                        which = i;
            }
            else
            {
                for (int i = 0; i < 5; i++)
                    if (buttons[i].Contains(x, y))
                        which = i;
            }
            if (which != -1)
            {
                // While paused, hails and cover taps are ignored, but the blaster toggle below
                // still works.
                if (paused)
                    return;
                soundPool.Play(hailID, hailVol, hailVol, 0, 0, 1);
                HandleCommunicator(communicator, which);
                return;
            }
            if (primary_button.Contains(x, y))
            {
                if (paused)
                    return;
                // A cover request while not ready plays the error sound and shows a warning.
                // Otherwise the timer is set to 0 for UpdatePlayerScanner to stamp.
                if (last_cover_time != -1)
                {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                    SetWarnMessage("Wait for recharge");
                }
                else
                {
                    soundPool.Play(alarmID, alarmVol, alarmVol, 0, 0, 1);
                    last_cover_time = 0;
                }
                return;
            }
            // A tap on the forward arrow is consumed without action, so it never reaches the
            // blaster test.
            if (forward_button.Contains(x, y))
                return;
            if (blaster_button.Contains(x, y))
            {
                soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1);
                blaster_mode = true;
            }
        }
    }
}
