/*
 * Holds the shared state and screen helpers behind every away-team game variant; concrete
 * subclasses supply the simulation, networking and scoring through the abstract members. One
 * static instance, registered with SetGame, is reached through GetGame and the static accessors,
 * and owns the per-role health, stun and regen arrays, the object map and the five player views.
 * Per-role health doubles as a seat state: NaN marks a free role, -1 a claimed role still waiting
 * for data, and zero or more the live health value. WiFi changes flow from Xamarin.Essentials
 * through CheckConnectivity into the subclass's ConnectionChanged, while UI-thread work is posted
 * through ActivityCallback and MakeToast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net.Wifi;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Xamarin.Essentials;

namespace ArtemisAway
{
    public abstract class AwayTeamGame
    {
		public const string TAG = "AwayTeamGame";

        /// <summary>
        /// Role indices run 0 to 4 and index every five-slot per-role array below, including the
        /// views array.
        /// </summary>
        public const int LEADER   = 0;
        public const int SCOUT    = 1;
        public const int MARINE   = 2;
        public const int DOCTOR   = 3;
        public const int TECHNICIAN = 4;

        /// <summary>
        /// Start index handed to GetMapEnumerable when scanning for resupply lockers in
        /// SetResupplied.
        /// </summary>
        public const int NON_COVER_INDEX = 100;

        public const int SERVER_SOCKET_PORT = 2020;

        public const float MAX_DIST      = 35.0f;   // maximum distance in a game sector
        public const float ENEMY_SPEED   =  0.5f;   // units of distance per second
        public const float PLAYER_SPEED  =  3.0f;   // units of distance per second
        public const long  FIRE_RATE     = 2000;    // Minimum ms between blaster firings
        public const long  THROW_RATE    = 30000;   // Minimum ms between grenade throws
        public const long  TAUNT_DELAY   = 15000;   // Minimum ms between various enemy commands
        public const float INTERACT_RANGE =  3.0f;  // Minimum distance where you can interact with the console
        public const float SHORT_RANGE   =  5.0f;   // maximum short range combat distance
        public const float LONG_RANGE    = 10.0f;   // maximum combat distance
        public const float COVER_RANGE   =  0.5f;   // maximum distance to cover to be under attackers radar
        public const long  COVER_DELAY   = 10000;   // Time for an enemy tracking you to lose track
        public const float PLAYER_DAMAGE = 14.0f;
        public const float BLASTER_ANGLE = 10.0f;   // maximum angle for a blaster shot to hit an enemy
        public const float GRENADE_DAMAGE= 80.0f;
        public const float STUN_RECOVERY =  5.0f;
        public const float DOCTOR_HEAL   =  5.0f;

        private Context appContext;
        /// <summary>
        /// Stays null until SetGame registers a game; the constructor also resets it, so a newly
        /// built game is not reachable through GetGame on its own.
        /// </summary>
        private static AwayTeamGame instance = null;
        private static string version = null;
        /// <summary>
        /// Stored zero-based with -1 meaning unset; GetDifficulty adds one, so it reports 0 after
        /// the constructor or ClearMap.
        /// </summary>
        private static int difficulty;
        private static Color accentColor;
        private static Color textColor;

        private static AwayTeamView[] views = new AwayTeamView[5];

        private bool wifi_available = false;

        protected readonly List<AwayTeamObject> map = new List<AwayTeamObject>();
        protected long last_enemy_grenade = -1;

        private static Random rand = new Random();
        protected static AwayTeamScenario scenario = null;
        protected static AwayTeamScore score = null;
        protected static float breach_damage = 2.0f;
        protected static Activity activity = null;

        /// <summary>
        /// Starts true, so a game is paused until a subclass clears it through SetPausedImpl.
        /// </summary>
        private bool paused = true;

        /// <summary>
        /// Per-role health, also used as seat state: NaN means free, -1 means taken but not yet
        /// initialized, and zero or more is live health.
        /// </summary>
        private readonly float[] hit_points;
        private readonly float[] stun_level;
        private readonly bool[] regen_active;
        private EnemyObject regen_ally;

        // status flags
        private bool under_cover;
        private bool resupplied;

        // simulation control variables
        protected bool last_enemy_grenade_emp;
        protected string[] buttons_text;
        /// <summary>
        /// Hit rectangles for the simulation-control buttons, one per entry of buttons_text,
        /// created lazily on the first draw and then reused for touch tests.
        /// </summary>
        private RectF[] bounds;
        private AlertDialog.Builder helpDialog;

        /// <summary>
        /// Takes the application context rather than the activity, and loads the colours and
        /// version string from resources once into static fields.
        /// </summary>
        protected AwayTeamGame(Context context)
        {
            appContext = context.ApplicationContext;
            instance = null;
            difficulty = -1;
            accentColor = new Color(AndroidX.Core.Content.ContextCompat.GetColor(context, Resource.Color.colorAccent));
            textColor = new Color(AndroidX.Core.Content.ContextCompat.GetColor(context, Resource.Color.colorPrimary));
            version = context.Resources.GetString(Resource.String.artemis_version);

            hit_points      = new float[5];
            stun_level      = new float[5];
            regen_active    = new bool[5];
            regen_ally      = null;

            under_cover = false;
            resupplied  = false;

            // Every role starts free (NaN health) with no stun and no regeneration.
            for (int role = 0; role < 5; role++)
            {
                hit_points[role]     = float.NaN;
                stun_level[role]     = 0.0f;
                regen_active[role]   = false;
            }

            buttons_text = GetSimulationControlButtonsText();
            // Sized from the subclass's button list, so GetSimulationControlButtonsText must
            // already return a non-null array while the base constructor is running.
            bounds = new RectF[buttons_text.Length];
        }

        // Abstract Methods
        public abstract void Destroy();
        public abstract bool Update(long fps, long startFrameTime, ref long last_hit_taken);
        public abstract bool UpdateEnemyGrenades(long startFrameTime);
        public abstract void SelectRole(int team, int role);
        public abstract void BlasterFired(float damage, AwayTeamObject obj, int setting);
        public abstract void PowerCellCommand(int command, int role);
        public abstract void UpdateScoreCommand(int category, int number);
        public abstract void PlayerGrenadeExplodes(int type, float targetX, float targetY, float targetDist);
        public abstract void MedikitUsed(int type, int role, EnemyObject enemy);
        public abstract void ObjectScanned(AwayTeamObject obj);
        public abstract void SetObjectActive(AwayTeamObject obj, bool active);
        public abstract void CommsMessageSent(int type, int state);
        public abstract void CommsMessageSent(int type, EnemyObject target, AwayTeamObject destination);
        public abstract void CommsMessageSent(int type, EnemyObject target, int direction);
        public abstract void ObjectAnalyzed(AwayTeamObject obj, float hit_points, Instruction instr);
        public abstract void ObjectRepaired(AwayTeamObject obj, int current_instruction);
        protected abstract bool ProcessQuitButton(bool game_over);
        protected abstract string GetSimulationControlTitle();
        protected abstract string[] GetSimulationControlButtonsText();
        protected abstract void ConnectionChanged(string ipAddress);

        public static AwayTeamGame GetGame()
        {
            return instance;
        }

        public static AwayTeamScore GetScore(Context context)
        {
            // Created on first request and shared with AwayTeamObject, so every later caller gets
            // the same score object whatever context it passes.
            if (score == null)
            {
                score = new AwayTeamScore(context);
                AwayTeamObject.SetScore(score);
            }
            return score;
        }

        public static int GetMapSize()
        {
            // Reads the registered instance, so SetGame must have been called first.
            return instance.map.Count;
        }

        protected static string GetVersion()
        {
            return version;
        }

        public static int GetDifficulty()
        {
            return difficulty + 1;
        }

        public static Color GetAccentColor()
        {
            return accentColor;
        }

        public static Color GetTextColor()
        {
            return textColor;
        }

        public static double Random()
        {
            return rand.NextDouble();
        }

        /// <summary>
        /// Replacing a different game destroys all five current views, starts a fresh view array,
        /// drops the old game's context and unhooks its connectivity handler; passing the already
        /// registered game changes nothing.
        /// </summary>
        public static void SetGame(AwayTeamGame game)
        {
            if (instance != null && instance != game)
            {
                for (int i = 0; i < 5; i++)
                {
                    if (views[i] != null)
                    {
                        views[i].Destroy();
                    }
                }
                views = new AwayTeamView[5];
                instance.appContext = null;
                instance.PauseConnection();     // a game left behind no longer follows the WiFi
            }
            instance = game;
        }

        public static void SetVersion(string version)
        {
            AwayTeamGame.version = version;
        }

        public static void SetDifficulty(int difficulty)
        {
            AwayTeamGame.difficulty = difficulty;
            // Example: difficulty 4 gives 2 + 1 = 3 breach damage, difficulty 11 gives 2 + 2 + 1 =
            // 5; in C# the remainder keeps the sign, so -1 gives 2 - 1 = 1.
            breach_damage = 2.0f + (difficulty % 3);
            if (difficulty > 9)
            {
                breach_damage += 1.0f;
            }
        }

        public AwayTeamView GetPlayerView(int role)
        {
            return views[role];
        }

        /// <summary>
        /// Clears the help dialog so that InitHelpDialog builds a new one for the new view.
        /// </summary>
        public virtual void SetPlayerView(int role, AwayTeamView player)
        {
            helpDialog = null;
            views[role] = player;
        }

        public void SetActivity(Activity activity)
        {
            AwayTeamGame.activity = activity;
        }

        public bool IsWifiAvailable()
        {
            return wifi_available;
        }

        public virtual bool IsConnected()
        {
            return true;
        }

        public bool IsPaused()
        {
            return paused;
        }

        /// <summary>
        /// Does nothing here; subclasses that really pause override it and store the flag through
        /// SetPausedImpl.
        /// </summary>
        public virtual void SetPaused(bool paused)
        {
        }

        protected void SetPausedImpl(bool paused)
        {
            this.paused = paused;
        }

        public virtual bool IsElimination()
        {
            return false;
        }

        public virtual bool IsScenarioComplete()
        {
            return false;
        }

        public void Escalate()
        {
            scenario.Escalate();
        }

        /// <summary>
        /// Pauses the game, shows the result on the given role's view, and only a timeout also
        /// notifies the scenario together with the shared score.
        /// </summary>
        public virtual void SetGameOver(int reason, int elapsed_time, int role)
        {
            paused = true;

            GetPlayerView(role).SetGameOver(reason, elapsed_time);
            if (reason == AwayTeamScore.GAME_OVER_TIMEOUT)
            {
                scenario.GameTimedOut(score);
            }
        }

        public void PauseConnection()
        {
            Xamarin.Essentials.Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        public void ResumeConnection()
        {
            Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// Reports the current network state at once through ConnectionChanged, then subscribes so
        /// each later change is reported until PauseConnection removes the handler.
        /// </summary>
        public void CheckConnection()
        {
            IEnumerable<ConnectionProfile> profiles = Connectivity.ConnectionProfiles;
            NetworkAccess access = Connectivity.NetworkAccess;
            CheckConnectivity(access, profiles);

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

		/// <summary>
		/// Resets roles that hold live health (zero or more) to full health and full stun, and
		/// gives free or waiting roles zero stun while leaving their health marker as it is;
		/// difficulty also goes back to unset.
		/// </summary>
		public void ClearMap()
        {
            map.Clear();
            if (score != null)
            {
                score.Clear();
            }

            for (int role = 0; role < 5; role++)
            {
                if (!float.IsNaN (hit_points[role]) && hit_points[role] >= 0.0f)
                {
                    hit_points[role] = 100.0f;
                    stun_level[role] = 100.0f;
                }
                else
                {
                    stun_level[role] = 0.0f;
                }

                regen_active[role] = false;
            }
            regen_ally = null;

            difficulty = -1;
        }

        /// <summary>
        /// Demotes each live role to the waiting marker -1 and frees the rest (NaN or -1 become
        /// NaN), drops every view and the game-over button, then clears the map before asking the
        /// subclass to quit.
        /// </summary>
        public virtual bool EndGame()
        {
            // With bounds[0] null and bounds[1] already cleared by the game-over draw,
            // ProcessSimulationControlButtons stops reporting any touch.
            bounds[0] = null;
            helpDialog = null;
            for (int role = 0; role < 5; role++)
            {
                if (!float.IsNaN(hit_points[role]) && hit_points[role] >= 0.0f)
                {
                    hit_points[role] = -1.0f;
                }
                else
                {
                    hit_points[role] = float.NaN;
                }

                views[role] = null;
            }
            ClearMap();

            return ProcessQuitButton(true);
        }

        public IEnumerable<AwayTeamObject> GetMapEnumerable(int start_index)
        {
            // Wraps the live map list itself rather than a copy, starting the walk at start_index.
            return new GameMap(map, start_index);
        }

        public int GetMapObjectCount()
        {
            return map.Count;
        }

        public AwayTeamObject GetMapObject(int index)
        {
            // ElementAt on a List indexes directly, so an index outside 0 to Count-1 throws.
            return map.ElementAt (index);
        }
        public virtual void SetSelected(AwayTeamObject obj, bool selected, RoleSelection.Select role)
        {
            obj.SetSelected(selected, role);
        }

        public float GetHitPoints(int role)
        {
            return hit_points[role];
        }

        public float GetStunLevel(int role)
        {
            return stun_level[role];
        }
        
        public bool IsBehindCover()
        {
            return under_cover;
        }

        public bool HasResupplied()
        {
            return resupplied;
        }

        protected bool IsRegenActive(int role)
        {
            return regen_active[role];
        }

        protected EnemyObject GetRegenAlly()
        {
            return regen_ally;
        }

        /// <summary>
        /// Negative health is clamped to 0, so a role set through this method never goes back to
        /// the free (NaN) or waiting (-1) marker.
        /// </summary>
        public void SetHitPoints(float hit_points, int role)
        {
            if (hit_points < 0.0f)
            {
                hit_points = 0.0f;
            }
            this.hit_points[role] = hit_points;
        }

        /// <summary>
        /// Free means no player has claimed the role; a taken role waiting at -1 is not available.
        /// </summary>
        public bool IsRoleAvailable(int role)
        {
            return float.IsNaN(hit_points[role]);
        }

        public bool IsRoleAlive(int role)
        {
            if (float.IsNaN(hit_points[role]))
            {
                return false;
            }
            return hit_points[role] > 0.0f;
        }

        /// <summary>
        /// A role waiting at -1 counts as neither available nor taken here; a negative role index
        /// simply returns false.
        /// </summary>
        protected bool IsRoleTaken(int role)
        {
            if (role < 0 || float.IsNaN(hit_points[role]))
            {
                return false;
            }
            return hit_points[role] >= 0;
        }

        public void SetRoleAvailable(int role)
        {
            hit_points[role] = float.NaN;
        }

        public void SetRoleTaken(int role)
        {
            hit_points[role] = -1.0f;   // we expect more info from this player
        }

        /// <summary>
        /// Only free or waiting roles get full health and full stun; a role that already has
        /// health, including 0, keeps its values.
        /// </summary>
        public virtual void InitializeRole(int team, int role)
        {
            if (float.IsNaN(hit_points[role]) || hit_points[role] < 0.0f)
            {
                hit_points[role] = 100.0f;
                stun_level[role] = 100.0f;
            }
        }

        public void SetStunLevel(float stun_level, int role)
        {
            if (stun_level < 0.0f)
            {
                stun_level = 0.0f;
            }
            this.stun_level[role] = stun_level;
        }

        protected void SetCover(bool cover)
        {
            under_cover = cover;
        }

        /// <summary>
        /// Stores the flag and finds the nearest resupply locker closer than MAX_DIST, scanning
        /// from NON_COVER_INDEX; it is activated only when resupply is true, but it is returned
        /// either way, and null comes back if none lies within range.
        /// </summary>
        protected AwayTeamObject SetResupplied(bool resupply)
        {
            ConsoleObject resupplyObject = null;
            resupplied = resupply;
            float resupplyDist = MAX_DIST;
            foreach (AwayTeamObject map_obj in GetMapEnumerable(NON_COVER_INDEX))
            {
                ConsoleObject resupplier = map_obj as ConsoleObject;
                if (resupplier != null && resupplier.GetSubtype() == ConsoleObject.RESUPPLY_LOCKER && map_obj.Dist < resupplyDist)
                {
                    resupplyObject = resupplier;
                    resupplyDist = map_obj.Dist;
                }
            }
            if (resupplyObject != null && resupplied)
            {
                resupplyObject.SetActive(true);
            }
            return resupplyObject;
        }

        public virtual void SetRegenActive(bool active, int role)
        {
            regen_active[role] = active;
        }

        public virtual void SetRegenAlly(EnemyObject enemy)
        {
            regen_ally = enemy;
        }

        /// <summary>
        /// Draws a diamond for the role's health status plus stun and health bars; a bar's width is
        /// grid times value / 50, so 100 fills the 2 * grid frame, e.g. health 75 with grid 20
        /// fills 30 of 40 pixels.
        /// </summary>
        internal void DrawHealthIndicator(float x, float y, float grid, float strokeWidth, int role, Canvas canvas, Paint paint, bool tablet_mode)
        {
            // adjust for tablet
            float sx = x;
            float strokeTHK = strokeWidth;
            float vadjust = 0.0f;
            // In tablet mode the diamond moves three grids left, the bars spread vertically by
            // vadjust, and grid and stroke grow; the bars still start from the original x, not
            // from sx.
            if (tablet_mode)
            {
                sx -= grid * 3.0f;
                vadjust = (grid / 2.0f) + (strokeWidth * 4.0f);
                grid *= 2.0f;
                strokeTHK *= 1.6f;
            }

            // health indicator
            if (hit_points[role] > 50.0f)
            {
                paint.Color = Color.Cyan;
            }
            else if (hit_points[role] > 25.0f)
            {
                paint.Color = Color.Yellow;
            }
            else
            {
                // Red also covers NaN health, since both comparisons against NaN are false.
                paint.Color = Color.Red;
            }
            paint.StrokeWidth = strokeTHK * 4.0f;
            paint.StrokeCap = Paint.Cap.Square;
            canvas.DrawLine(sx, y - (strokeTHK * 8.0f), sx - (strokeTHK * 8.0f), y, paint);
            canvas.DrawLine(sx - (strokeTHK * 8.0f), y, sx, y + (strokeTHK * 8.0f), paint);
            canvas.DrawLine(sx, y + (strokeTHK * 8.0f), sx + (strokeTHK * 8.0f), y, paint);
            canvas.DrawLine(sx + (strokeTHK * 8.0f), y, sx, y - (strokeTHK * 8.0f), paint);

            // stun gauge
            paint.Color = Color.Yellow;
            paint.StrokeWidth = strokeWidth;
            paint.StrokeCap = Paint.Cap.Butt;
            paint.SetStyle(Paint.Style.Fill);
            paint.Alpha = 0xc0;
            x -= grid;
            // Stun bar sits above y and the health bar below it; on tablets vadjust pulls both
            // toward the middle.
            RectF r1 = new RectF(x, y - (grid * 0.6f) + vadjust, x + (grid * stun_level[role] / 50.0f), y - (grid * 0.4f) + vadjust);
            canvas.DrawRect(r1, paint);

            // health gauge
            paint.Color = accentColor;
            paint.Alpha = 0xc0;
            r1.Set(x, y + (grid * 0.4f) - vadjust, x + (grid * (hit_points[role]) / 50.0f), y + (grid * 0.6f) - vadjust);
            canvas.DrawRect(r1, paint);

            // gauge borders
            paint.SetStyle(Paint.Style.Stroke);
            paint.Color = Color.White;
            r1.Set(x, y - (grid * 0.6f) + vadjust, x + (grid * 2.0f), y - (grid * 0.4f) + vadjust);
            canvas.DrawRect(r1, paint);
            r1.Set(x, y + (grid * 0.4f) - vadjust, x + (grid * 2.0f), y + (grid * 0.6f) - vadjust);
            canvas.DrawRect(r1, paint);
        }

        /// <summary>
        /// Lays out the title, one column of buttons, a separator and the last button, whose label
        /// is the final entry of buttons_text, and returns the y just below that button.
        /// </summary>
        internal float DrawSimulationControlButtons(float charHeight, int y, float grid, int width, bool tablet_mode, Color foreground, Color background, Canvas canvas, Paint paint)
        {
            // adjust for tablet
            if (tablet_mode)
            {
                grid *= 1.6f;
                charHeight *= 1.6f;
            }

            // prompt
            int y1 = y;
            y += (int)(charHeight * 2.0f) + 50;
            paint.Color = Color.White;
            paint.SetStyle(Paint.Style.Fill);
            paint.FakeBoldText = true;
            paint.TextSize = charHeight * 2.0f;
            canvas.DrawText(GetSimulationControlTitle(), (grid * 2.2f), y, paint);

            // buttons
            y += (int)(grid * 0.8);
            paint.Color = background;
            for (int i = 0; i < (buttons_text.Length - 1); i++)
            {
                // Rectangles are fixed on the first draw, so later changes to grid or y do not
                // move buttons that already have bounds.
                if (bounds[i] == null)
                {
                    bounds[i] = new RectF((grid * 0.6f) + 2.0f, y, (grid * 5.8f) - 2.0f, y + grid * 1.0f);
                }
                canvas.DrawRect(bounds[i], paint);
                y += (int)(grid * 1.4);
            }

            // separator
            if (tablet_mode)
            {
                paint.Color = textColor;
                canvas.DrawLine (width / 2, y1, width / 2, y1 + (grid * 10.0f), paint);
            }
            else
            {
                paint.Color = textColor;
                canvas.DrawLine ((grid * 0.6f) + 2.0f, y, width - (grid * 0.6f) - 2.0f, y, paint);
            }

            // bottom button
            y += (int)(grid * 0.4);
            paint.Color = background;
            if (bounds[buttons_text.Length - 1] == null)
            {
                bounds[buttons_text.Length - 1] = new RectF((grid * 0.6f) + 2.0f, y, (grid * 5.0f) - 2.0f, y + grid * 1.0f);
            }
            canvas.DrawRect(bounds[buttons_text.Length - 1], paint);

            y += (int)(grid * 1.4f);

            // border
            paint.Color = foreground;
            paint.SetStyle(Paint.Style.Stroke);
            for (int i = 0; i < buttons_text.Length; i++)
            {
                canvas.DrawRect(bounds[i], paint);
            }

            // labels
            paint.Color = Color.White;
            paint.SetStyle(Paint.Style.Fill);
            paint.TextSize = charHeight * 1.12f;
            for (int i = 0; i < buttons_text.Length; i++)
            {
                canvas.DrawText(buttons_text[i], bounds[i].Left + grid, bounds[i].Top + charHeight + (grid * 0.3f), paint);
            }

            return y;
        }

        /// <summary>
        /// Switches to game-over mode: a filled layout (both first slots set) is wiped so that only
        /// an End Game button, right-aligned at the given y, lives in bounds[0].
        /// </summary>
        internal float DrawGameOverSimulationControlButtons(float charHeight, int y, float grid, int width, Color foreground, Color background, Canvas canvas, Paint paint)
        {
            paint.SetStyle(Paint.Style.Fill);
            paint.FakeBoldText = true;
            paint.TextSize = charHeight * 2.0f;

            // end game button
            paint.Color = background;
            if (bounds[0] != null && bounds[1] != null)
            {
                for (int i = 0; i < bounds.Length; i++)
                {
                    bounds[i] = null;
                }
            }
            // The local copy keeps drawing with a valid rectangle even if EndGame nulls bounds[0]
            // during this call.
            RectF end_bounds = bounds[0];   // ending the game on the UI thread clears it meanwhile
            if (end_bounds == null)
            {
                end_bounds = bounds[0] = new RectF(width - (grid * 5.8f) - 2.0f, y, width - (grid * 0.6f) + 2.0f, y + grid * 1.0f);
            }
            canvas.DrawRect(end_bounds, paint);

            // border
            paint.Color = foreground;
            paint.SetStyle(Paint.Style.Stroke);
            canvas.DrawRect(end_bounds, paint);

            // labels
            paint.Color = Color.White;
            paint.SetStyle(Paint.Style.Fill);
            paint.TextSize = charHeight * 1.12f;
            canvas.DrawText("End Game", end_bounds.Left + grid, end_bounds.Top + charHeight + (grid * 0.3f), paint);

            // Returns a y just below the given top, not below the button.
            return y + grid * 0.4f;
        }

        /// <summary>
        /// Returns whether the touch hit a button; game_over tells the caller to end the game.
        /// </summary>
        internal bool ProcessSimulationControlButtons(float x, float y, out bool game_over)
        {
            game_over = false;
            // bounds[1] is null only in game-over mode or before any normal draw; then only the
            // End Game rectangle in bounds[0] responds.
            if (bounds[1] == null)
            {
                if (bounds[0] != null && bounds[0].Contains(x, y))
                {
                    game_over = true;
                    return true;
                }
                return false;
            }

            // With two buttons there is no pause button: start_idx -1 maps quit to bounds[0] and
            // help to bounds[1]; with more, bounds[0] toggles pause, bounds[1] quits and bounds[2]
            // shows help.
            int start_idx = bounds.Length == 2 ? -1 : 0;
            // The start_idx check comes first so the two-button layout never reads bounds[-1].
            if (start_idx == 0 && bounds[start_idx].Contains (x, y))
            {
                if (IsPaused())
                {
                    SetPaused(false);
                }
                else
                {
                    SetPaused(true);
                }
                return true;
            }
            else if (bounds[start_idx + 1].Contains (x, y))
            {
                game_over = ProcessQuitButton(false);
                return true;
            }
            else if (bounds[start_idx + 2].Contains (x, y))
            {
                // Pauses before showing help; if Show throws, including when no dialog has been
                // built, the builder is dropped so a later InitHelpDialog builds a fresh one.
                try
                {
                    SetPaused(true);
                    helpDialog.Show();
                }
                catch (Exception)
                {
                    helpDialog = null;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the dialog only when none exists, so the guide text stays fixed until
        /// SetPlayerView, EndGame, the OK handler or a failed Show clears it.
        /// </summary>
        internal void InitHelpDialog(Context context, string roleHelpGuide)
        {
            if (helpDialog == null)
            {
                helpDialog = new AlertDialog.Builder(context);
                helpDialog.SetTitle("How To Play");
                var scroll = new ScrollView(context);
                var input = new TextView(context);
                input.Text = roleHelpGuide;
                input.SetPadding(32, 0, 16, 0);
                scroll.AddView(input);
                helpDialog.SetView(scroll);
                helpDialog.SetNegativeButton("OK", OnClick);
            }
        }

        /// <summary>
        /// Disposing and clearing the builder after OK means the next help request needs
        /// InitHelpDialog to run again.
        /// </summary>
        public void OnClick(object sender, DialogClickEventArgs e)
        {
            helpDialog.Dispose();
            helpDialog = null;
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            NetworkAccess access = e.NetworkAccess;
            IEnumerable<ConnectionProfile> profiles = e.ConnectionProfiles;

            CheckConnectivity(access, profiles);
        }

        /// <summary>
        /// Works out a status string for ConnectionChanged: the dotted WiFi address when WiFi is
        /// listed and access is known, or a text reason otherwise, setting wifi_available to match.
        /// </summary>
        private void CheckConnectivity(NetworkAccess access, IEnumerable<ConnectionProfile> profiles)
        {
            string ip = null;
            if (profiles.Contains(ConnectionProfile.WiFi))
            {
                if (access != NetworkAccess.None && access != NetworkAccess.Unknown)
                {
                    // Might not actually be connected, the wifi adapter may report an unusable address
                    WifiManager manager = (WifiManager)Application.Context.GetSystemService(Context.WifiService);
                    try
                    {
                        // The address is read from WifiManager as an int and widened through uint
                        // to form the IPAddress; any exception on the way falls back to a text
                        // reason.
                        IPAddress ipAddress = new IPAddress ((uint)manager.ConnectionInfo.IpAddress);
                        ip = ipAddress.ToString();
                        wifi_available = true;
                    }
                    catch (System.Exception e)
                    {
                        Log.Debug(TAG, "Unable to parse IP Address - Exception " + e.Message);
                        ip = "No IP Address";
                        wifi_available = false;
                    }
                }
                else
                {
                    ip = "No Connection";
                    wifi_available = false;
                }
            }
            else
            {
                ip = "No Wifi";
                wifi_available = false;
            }

            ConnectionChanged(ip);
        }

        /// <summary>
        /// Both helpers silently do nothing until SetActivity has supplied an activity.
        /// </summary>
        protected static void GameConnected (string response)
        {
            if (activity != null)
            {
                activity.RunOnUiThread(new ActivityCallback(activity, response));
            }
        }

        protected static void GameUpdated ()
        {
            if (activity != null)
            {
                activity.RunOnUiThread (new ActivityCallback (activity));
            }
        }

        protected static string toast_message;

        /// <summary>
        /// Safe to call from any thread: the toast is posted to the main thread, and the last
        /// message is kept in toast_message.
        /// </summary>
        protected static void MakeToast(string message)
        {
            toast_message = message;
            MainThread.BeginInvokeOnMainThread(() => ToastCallback(message));
        }

        private static void ToastCallback (string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Short).Show();
        }
    }

    // Forwards game connection and update notifications to the role activity on the UI thread
    internal class ActivityCallback : Java.Lang.Object, Java.Lang.IRunnable
    {
        private const int GAME_UPDATED = 0;
        private const int GAME_CONNECTED = 1;

        private Activity activity;
        private readonly string response;
        /// <summary>
        /// Chosen by the constructor: the one-argument form means an update, the form with a
        /// response means a connection.
        /// </summary>
        private readonly int type;

        internal ActivityCallback (Activity activity)
        {
            this.activity = activity;
            this.type = GAME_UPDATED;
        }

        internal ActivityCallback (Activity activity, string response)
        {
            this.activity = activity;
            this.response = response;
            this.type = GAME_CONNECTED;
        }

        /// <summary>
        /// Runs on the UI thread; activities that are not a RoleActivity ignore the callback.
        /// </summary>
        public void Run()
        {
            if (activity != null)
            {
                RoleActivity roleActivity = activity as RoleActivity;
                if (roleActivity != null)
                {
                    if (type == GAME_CONNECTED)
                    {
                        roleActivity.OnGameConnected(response);
                    }
                    else
                    {
                        roleActivity.OnGameUpdated();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Enumerable view over the shared map list starting at a chosen index; each GetEnumerator call
    /// returns a new GameEnumerator over it.
    /// </summary>
    internal class GameMap : IEnumerable<AwayTeamObject>
    {
        internal List<AwayTeamObject> map;
        internal int start_index;

        public GameMap (List<AwayTeamObject> map, int start_index)
        {
            this.map = map;
            this.start_index = start_index - 1;     // compensate for ++start_index
        }

        public IEnumerator<AwayTeamObject> GetEnumerator()
        {
            return new GameEnumerator(this);
        }

        /// <summary>
        /// Both the generic and the non-generic GetEnumerator route through here, so every
        /// enumeration uses the same GameEnumerator.
        /// </summary>
        private IEnumerator GetEnumeratorImpl()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumeratorImpl();
        }
    }
}
