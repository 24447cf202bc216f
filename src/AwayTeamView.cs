/*
 * An abstract Android SurfaceView that runs one player's away-team game screen, which concrete
 * subclasses complete by drawing and handling the lower control area. Resume starts a background
 * thread running RunGame. That thread loops until Pause clears the volatile playing flag. Each
 * pass updates the game through Update unless it is paused, and always renders through Draw.
 * Touches arrive separately on the UI thread in OnTouchEvent, and objectSelected, which both
 * threads read and change, is guarded by lock(this) in most places. The constructor computes every
 * layout rectangle once from the screen size, switching to a centred tablet_mode layout when the
 * width is at least the height. The score, role names and portrait cache are static and so shared
 * by every instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;

namespace ArtemisAway
{
    /// <summary>
    /// Subclasses must supply DrawControlArea and ProcessControlAreaClick, and may override the
    /// empty hooks (grenades, scanner, empty panes, power-cell transfer, object selection) that
    /// Update, Draw and the touch handlers call at fixed points.
    /// </summary>
    public abstract class AwayTeamView : SurfaceView
    {
        /// <summary>
        /// Labels for the six option toggles; index i matches options_bounds[i] and case i of the
        /// option switch in OnTouchEvent, and entries 3 and 4 are drawn half transparent when the
        /// compass reports no gyroscope.
        /// </summary>
        protected string[] options_text = new string[] { "Show Arc", "Auto Fire", "Hints", "Gyro", "Magntr", "Manual" };
        protected readonly Context context;
        /// <summary>
        /// Game model that nearly every query and command goes through; Destroy sets it to null, so
        /// RunGame, Draw and the touch handlers must have stopped (Pause) before that is called.
        /// </summary>
        protected AwayTeamGame game;
        private RadarViewport viewport;
        private GameCompass compass;
        /// <summary>
        /// When false the heading is no longer read from the compass but changed by horizontal
        /// drags across the upper half of the viewport; toggled by option 5.
        /// </summary>
        private bool use_compass = true;
        /// <summary>
        /// X position of the last drag point applied to the manual heading, so each Move event is
        /// measured from the previous applied point.
        /// </summary>
        private float compass_x;
        /// <summary>
        /// Static so every view shares one score; it is created by the first constructor only,
        /// which the static InitScore, UpdateScore and UpdateSurrender rely on.
        /// </summary>
        protected static AwayTeamScore score;
        /// <summary>
        /// Hints option (index 2); when false SetWarnMessage drops every message.
        /// </summary>
        private bool show_warn = true;
        private string warn_message = "";
        /// <summary>
        /// -1 means no warning is showing; otherwise the tick count when it was set, and Draw
        /// clears the warning once more than 1000 ms have passed.
        /// </summary>
        private long last_warn_time = -1;
        private string big_message = "";
        /// <summary>
        /// Draw shows big_message in place of the pause text and clears it once more than 3000 ms
        /// have passed since this time.
        /// </summary>
        private long last_message_set_time = -1;
        /// <summary>
        /// Read and written from both the game thread (Draw, ProcessBlasterButton,
        /// DestroyMapObject) and the UI thread (touch selection); changes are made under
        /// lock(this), and Draw copies it to a local before use.
        /// </summary>
        private AwayTeamObject objectSelected;
        protected static string[] roleNames;
        protected static string roleHelpGuide;
        private Thread gameThread;
        // Our SurfaceHolder. We will get the Surface 
        // from it amongst other things
        private ISurfaceHolder ourHolder;
        // A boolean which we will set and unset 
        // when the game is running- or not.
        private volatile bool playing;
        /// <summary>
        /// Recomputed on every loop pass in RunGame; while true Draw shows a black screen and
        /// touch-ups in the game area go to ProcessControlAreaLocked instead of the controls.
        /// </summary>
        private bool stun_locked;
        /// <summary>
        /// Toggled by the options icon and opened by SetGameOver; while true Draw renders the
        /// options or game-over pane and touches go to its buttons only.
        /// </summary>
        private bool optionsPaneOpen;
        /// <summary>
        /// Only valid between LockCanvas and UnlockCanvasAndPost inside Draw, so the Draw* helpers
        /// that use it must be called from within that window.
        /// </summary>
        protected Canvas canvas;

        protected Paint paint;

        protected static Drawable d_arrow;
        private static Drawable d_options;
        private static Drawable d_close;
        /// <summary>
        /// Lazy cache of six portrait bitmaps filled by getRaceBitmap; each constructor replaces it
        /// with an empty array.
        /// </summary>
        private static Bitmap[] b_portraits;
        protected Color primaryColor; 
        protected Color backgroundColor; 
        protected Color buttonForegroundColor; 
        protected Color buttonBackgroundColor;
        /// <summary>
        /// Frames per second from the last loop pass, e.g. a 25 ms pass gives 1000 / 25 = 40;
        /// integer division drops fractions. Passed to game.Update and shown in the options pane.
        /// </summary>
        protected long fps;
        private long timeThisFrame;
        /// <summary>
        /// True when the screen width is at least its height; the layout then becomes a centred
        /// square column with panes at its sides.
        /// </summary>
        protected bool tablet_mode;
        /// <summary>
        /// Left edge of the centred play column in tablet mode, added to every control x
        /// coordinate; it stays 0 in portrait.
        /// </summary>
        protected int offset;
        private readonly int screenX;
        private readonly int screenY;
        /// <summary>
        /// Y coordinate splitting the radar viewport above from the control area below.
        /// </summary>
        protected readonly int controlAreaTop;
        /// <summary>
        /// Layout units: gridx is one tenth of the play width and gridy one tenth of the
        /// control-area height, so positions are written as multiples of them.
        /// </summary>
        protected float gridx;
        protected float gridy;

        private readonly float strokeWidth;
        private readonly float charHeightRadar;
        private readonly float charHeightControl; 
        private readonly float charHeightSmall; 

        private RectF optionsIcon;
        protected RectF leftAreaRect;
        protected RectF rightAreaRect;

        /// <summary>
        /// Five role buttons in one row; index i stands for role i, while player_selected holds i +
        /// 1.
        /// </summary>
        protected RectF[] buttons = new RectF[5];

        /// <summary>
        /// Built on the first options-pane draw while the game runs and set back to null by
        /// SetGameOver; the touch handler only hit-tests it when non-null.
        /// </summary>
        private RectF[] options_bounds = null;

        private RectF zoom_out_button;
        private RectF zoom_in_button;
        private RectF reload_button;
        private RectF give_cell_button;

        private readonly RectF shot_indicator;
        private readonly RectF cells_indicator;

        protected RectF primary_button;
        /// <summary>
        /// auto_fire is the option (index 1); auto_fire_firing is true while the fire button is
        /// held, and while both are true Update calls ProcessBlasterButton each frame, limited by
        /// FIRE_RATE.
        /// </summary>
        private bool auto_fire = true;
        private bool auto_fire_firing = false;
        protected RectF back_button;

        /// <summary>
        /// Player role index 0-4, used to index buttons, roleNames and every per-role game query.
        /// </summary>
        protected int role;
        protected RoleSelection.Select role_selection;
        protected bool blaster_mode = false;
        /// <summary>
        /// Passed through to GetHPDamage and BlasterFired; only subclasses set it.
        /// </summary>
        protected int setting;

        protected Rect r = new Rect();
        /// <summary>
        /// Heading in degrees, roughly -180 to 180; NaN until Draw reads the compass, and while NaN
        /// every touch-up outside the options pane goes to ProcessControlAreaLocked.
        /// </summary>
        private float angle = float.NaN;

        /// <summary>
        /// Tick count of the last fire attempt, -1 before any; ProcessBlasterButton ignores
        /// attempts sooner than FIRE_RATE after it.
        /// </summary>
        protected long last_shot_fired = -1;
        /// <summary>
        /// Passed by ref to game.Update; once more than 1000 ms have passed since the recorded
        /// time, Update plays the hit sound and sets it back to -1.
        /// </summary>
        protected long last_hit_taken = -1;
        /// <summary>
        /// Blaster ammunition; a reload with a power cell refills it to max_shots, and
        /// UpdatePowerCells command 100 empties it.
        /// </summary>
        protected int shots = 20;
        protected int max_shots = 20;
        protected int power_cells = 3;
        /// <summary>
        /// 1-based index into buttons of the player chosen for a power-cell transfer; 0 means
        /// nobody is selected.
        /// </summary>
        protected int player_selected = 3;

        /// <summary>
        /// Radar zoom; the touch handler keeps it between 0 and 3 (out only while it is at most 2,
        /// in only while it is at least 1).
        /// </summary>
        protected int zoom = 2;
        /// <summary>
        /// Shared pool for every sound effect, limited to ten simultaneous streams; each ID below
        /// stays -1 until the constructor loads it.
        /// </summary>
        protected SoundPool soundPool;
        protected int uibeepID = -1;
        protected int blasterID = -1;
        protected int errorID = -1;
        protected int misfireID = -1;
        protected int ricochetID = -1;
        protected int reloadID = -1;
        protected int unloadID = -1;
        protected int grenadeID = -1;
        protected int playerHitID = -1;
        protected int enemyShotID = -1;
        protected int enemyGrenadeID = -1;

        /// <summary>
        /// Each volume is used for both the left and the right channel when its sound is played.
        /// </summary>
        protected float uibeepVol = 0.4f;
        protected float blasterVol = 0.8f;
        protected float errorVol = 1.0f;
        protected float misfireVol = 1.0f;
        protected float ricochetVol = 1.0f;
        protected float reloadVol = 1.0f;
        protected float unloadVol = 1.0f;
        protected float grenadeVol = 1.0f;
        protected float playerHitVol = 0.4f;
        protected float enemyShotVol = 1.0f;
        protected float enemyGrenadeVol = 1.0f;


        /// <summary>
        /// Builds the whole layout from the screen size x by y, sets up paints, colours, sounds and
        /// drawables, and leaves the game unpaused; the thread is not started until Resume.
        /// </summary>
        public AwayTeamView(Context context, AwayTeamGame game, int x, int y, 
            int team, int role, RoleSelection.Select selection) : base(context)
        {
            this.context = context;
            this.context = context;
            this.game = game;
            // Only the first view creates the shared score; later views keep counting into the
            // same one.
            if (score == null)
            {
                score = AwayTeamGame.GetScore(context);
            }
            this.role = role;
            this.role_selection = selection;

            // The game learns this player's team and role before any drawing or touch handling can
            // query it.
            game.InitializeRole(team, role);

            // Set the screens width and height
            screenX = x;
            screenY = y;

            // Portrait default: the radar is a square as wide as the screen, so the control area
            // starts at y = x.
            controlAreaTop = x;

            gridx = screenX / 10f;
            // Splits the height left below the square into ten rows, e.g. 1080x1920 gives gridx
            // 108 and gridy (1920 - 1080) / 10 = 84.
            gridy = (screenY - gridx * 10) / 10f;

            // Landscape: 60 px are taken off the usable height, the play column is a square of
            // half the height centred horizontally, and both grid units are one tenth of it; e.g.
            // 1920x1080 gives screenY 1020, controlAreaTop 540, offset 960 - 270 = 690, gridx =
            // gridy = 54.
            if (x >= y)
            {
                screenY = y - 60;
                controlAreaTop = y / 2;
                offset = screenX / 2 - y / 4;

                gridx = controlAreaTop / 10f;
                gridy = gridx;

                tablet_mode = true;
            }

            // The viewport is given the grid unit and column offset so its geometry matches the
            // controls laid out here.
            viewport = new RadarViewport(context, gridx, offset);

            // Get The holder and Context
            ourHolder = Holder;
            // Initialize paint
            paint = new Paint();

            primaryColor = new Color(ContextCompat.GetColor(context, Resource.Color.color_primaryText));
            backgroundColor = new Color(ContextCompat.GetColor(context, Resource.Color.color_background));
            buttonBackgroundColor = new Color(ContextCompat.GetColor(context, Resource.Color.color_blue5));
            buttonForegroundColor = new Color(ContextCompat.GetColor(context, Resource.Color.color_green0));

            roleNames =  context.Resources.GetStringArray(Resource.Array.role_names);

            // Text heights are whole pixels scaled from gridx, e.g. gridx 108 gives 45 for
            // controls, 41 for small text and 38 for the radar.
            charHeightControl = (float)Math.Floor(gridx * 0.42);
            charHeightSmall = (float)Math.Floor(gridx * 0.38);
            charHeightRadar = (float)Math.Floor(gridx * 0.36);

            // The viewport decides the line width, and the shared paint uses the same width for
            // every outline.
            strokeWidth = viewport.GetStrokeWidth();



            paint.StrokeWidth = strokeWidth;

            // In tablet mode the output panes are squares beside the column, with indent as their
            // side: the whole margin when it is narrower than controlAreaTop - gridx, the margin
            // minus one gridx when only slightly wider, else controlAreaTop. With offset 690,
            // controlAreaTop 540 and gridx 54 neither test holds, so indent is 540.
            if (tablet_mode)
            {
                int indent = controlAreaTop;
                if (offset < controlAreaTop - gridx)
                {
                    indent = offset;
                }
                else if (offset < controlAreaTop + gridx)
                {
                    indent = (int)(offset - gridx);
                }

                leftAreaRect = new RectF(10, controlAreaTop - indent, indent, controlAreaTop);
                rightAreaRect = new RectF(screenX - indent, controlAreaTop - indent,
                    screenX - 10, controlAreaTop);
                // The options icon is a 100 px square 10 px in from the top-right corner;
                // d_options and d_close are both drawn there.
                optionsIcon = new RectF(screenX - 110, 10, screenX - 10, 110);
            }
            else
            {
                // Portrait panes sit over the bottom of the radar square, from row 7 down to
                // controlAreaTop, leaving a gap between 3.5 and 6.5 gridx.
                leftAreaRect = new RectF(10, gridx * 7, gridx * 3.5f, controlAreaTop);
                rightAreaRect = new RectF(gridx * 6.5f, gridx * 7,
                    screenX - 10, controlAreaTop);
                optionsIcon = new RectF(screenX - 110, 10, screenX - 10, 110);
            }

            // Five role buttons, each two gridx wide with 10 px of inset on each side, in the
            // strip from 0.2 to 1.6 gridy below the radar; with gridx 108 buttons[0] spans x 10 to
            // 206.
            buttons[0] = new RectF(offset + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 2 - 10,
                controlAreaTop + gridy * 1.6f);
            buttons[1] = new RectF(offset + gridx * 2 + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 4 - 10,
                    controlAreaTop + gridy * 1.6f);
            buttons[2] = new RectF(offset + gridx * 4 + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 6 - 10,
                controlAreaTop + gridy * 1.6f);
            buttons[3] = new RectF(offset + gridx * 6 + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 8 - 10,
                controlAreaTop + gridy * 1.6f);
            buttons[4] = new RectF(offset + gridx * 8 + 10, controlAreaTop + gridy * 0.2f, offset + gridx * 10 - 10,
                controlAreaTop + gridy * 1.6f);

            // The fire button is centred, 3.4 gridx wide, and the shot counter sits directly to
            // its right.
            primary_button = new RectF(offset + gridx * 3.3f, controlAreaTop + gridy * 2.2f, offset + gridx * 6.7f,
                controlAreaTop + gridy * 3.6f);
            shot_indicator = new RectF(offset + gridx * 6.7f, controlAreaTop + gridy * 2.5f, offset + gridx * 8.8f,
                controlAreaTop + gridy * 3.3f);

            // Zoom arrows stacked in the middle column; in tablet mode their rectangles overlap
            // between 5.7 and 6.5 gridy, and a tap there hits zoom out because OnTouchEvent tests
            // that button first.
            if (tablet_mode)
            {
                zoom_in_button = new RectF(offset + gridx * 4, controlAreaTop + gridy * 3.9f, offset + gridx * 6,
                    controlAreaTop + gridy * 6.5f);
                zoom_out_button = new RectF(offset + gridx * 4, controlAreaTop + gridy * 5.7f, offset + gridx * 6,
                    controlAreaTop + gridy * 8.3f);
            }
            else
            {
                zoom_in_button = new RectF(offset + gridx * 4.2f, controlAreaTop + gridy * 4.2f, offset + gridx * 5.8f,
                    controlAreaTop + gridy * 6.4f);
                zoom_out_button = new RectF(offset + gridx * 4.2f, controlAreaTop + gridy * 7.3f, offset + gridx * 5.8f,
                    controlAreaTop + gridy * 9.5f);
            }
            // Power-cell counter position; in tablet mode it moves up 1.5 rows and its x uses
            // offset * 2 - offset / 2 with integer division, e.g. offset 690 gives 1380 - 345 =
            // 1035, then adds 6.3 and 10.1 gridx.
            float cells_y = controlAreaTop + gridy * 4.5f;
            float cells_x0 = gridx * 6.3f;
            float cells_x1 = gridx * 8.8f;
            if (tablet_mode)
            {
                cells_y -= gridy * 1.5f;
                cells_x0 = (offset * 2) - (offset / 2) + gridx * 6.3f;
                cells_x1 = (offset * 2) - (offset / 2) + gridx * 10.1f;
            }
            cells_indicator = new RectF(cells_x0,
                cells_y, 
                cells_x1,
                cells_y + gridy * 0.8f);

            // The compass text height matches the radar labels.
            compass = new GameCompass(context, charHeightRadar);
            // Sound effects are tagged as game audio so the system routes them as game sound.
            AudioAttributes aa = new AudioAttributes.Builder()
                .SetContentType(AudioContentType.Music)
                .SetUsage(AudioUsageKind.Game)
                .Build();
            soundPool = new SoundPool.Builder()
                .SetMaxStreams(10)
                .SetAudioAttributes(aa)
                .Build();
            // Each Load returns an ID right away while decoding continues in the background, so a
            // Play issued before decoding finishes may not be heard.
            uibeepID = soundPool.Load(context, Resource.Raw.uibeep, 0);
            blasterID = soundPool.Load(context, Resource.Raw.blaster, 0);
            errorID = soundPool.Load(context, Resource.Raw.error, 0);
            misfireID = soundPool.Load(context, Resource.Raw.misfire, 0);
            ricochetID = soundPool.Load(context, Resource.Raw.ricochet, 0);
            reloadID = soundPool.Load(context, Resource.Raw.reload, 0);
            unloadID = soundPool.Load(context, Resource.Raw.unload, 0);
            grenadeID = soundPool.Load(context, Resource.Raw.grenade, 0);
            playerHitID = soundPool.Load(context, Resource.Raw.playerhit, 0);
            enemyShotID = soundPool.Load(context, Resource.Raw.enemyshot, 0);
            enemyGrenadeID = soundPool.Load(context, Resource.Raw.enemygrenade, 0);

            // The drawables are static and shared by every view, so each constructor resets their
            // bounds to its own options icon.
            d_arrow = ContextCompat.GetDrawable(context, Resource.Drawable.arrow);
            d_options = ContextCompat.GetDrawable(context, Android.Resource.Drawable.IcMenuMore);
            d_close = ContextCompat.GetDrawable(context, Android.Resource.Drawable.IcMenuCloseClearCancel);
            d_options.SetBounds((int)optionsIcon.Left, (int)optionsIcon.Top, (int)optionsIcon.Right, (int)optionsIcon.Bottom);
            d_close.SetBounds((int)optionsIcon.Left, (int)optionsIcon.Top, (int)optionsIcon.Right, (int)optionsIcon.Bottom);

            // Emptying the cache makes getRaceBitmap reload portraits through this view's context.
            b_portraits = new Bitmap[6];

            // A new view always starts with the game unpaused.
            this.game.SetPaused(false);
        }


        /// <summary>
        /// Lazily loads and caches the portrait for subtype 0-5; subtype 1-5 picks a specific
        /// drawable and any other value in range the blank one. The array index limits subtype to
        /// 0-5, and a drawable that is not a BitmapDrawable leaves the slot null, so null is
        /// returned and the load is tried again next call. A view must have been constructed first
        /// so the cache exists.
        /// </summary>
        public static Bitmap getRaceBitmap(int subtype, Context context){
            if (b_portraits[subtype] == null)
            {
                Drawable d;
                switch (subtype)
                {
                    default:
                        d = ContextCompat.GetDrawable(context, Resource.Drawable.b_blank);
                        break;
                    case 1:
                        d = ContextCompat.GetDrawable(context, Resource.Drawable.b_leader);
                        break;
                    case 2:
                        d = ContextCompat.GetDrawable(context, Resource.Drawable.b_goblin);
                        break;
                    case 3:
                        d = ContextCompat.GetDrawable(context, Resource.Drawable.b_fatguy);
                        break;
                    case 4:
                        d = ContextCompat.GetDrawable(context, Resource.Drawable.b_stone_heart);
                        break;
                    case 5:
                        d = ContextCompat.GetDrawable(context, Resource.Drawable.b_ancient);
                        break;
                }
                if (d is BitmapDrawable bd)
                {
                    b_portraits[subtype] = bd.Bitmap;
                }

            }

            return b_portraits[subtype];
        }

        /// <summary>
        /// Lets the scenario update the shared score, passing the game as a client only when it is
        /// an AwayTeamClient and null otherwise.
        /// </summary>
        public virtual void UpdateScenario(AwayTeamScenario scenario){
            AwayTeamClient client = null;
            if (game is AwayTeamClient c)
            {
                client = c;
            }
            scenario.UpdateScore(score, client);
        }

        /// <summary>
        /// Applies a power-cell command: 0 adds a cell, 1 hands off to the TransferEmptyPowerCell
        /// hook, and 100 empties the blaster; any other command is ignored.
        /// </summary>
        public void UpdatePowerCells(int command){
            switch (command){
                // Give cell
                case 0:
                    power_cells += 1;
                    break;
                // Receive cell
                case 1:
                    TransferEmptyPowerCell();
                    break;
                // Use cell
                case 100:
                    shots = 0;
                    break;
            }
        }

        /// <summary>
        /// Starts a new score with the enemy and ally counts and the current tick count alongside
        /// the given elapsed time.
        /// </summary>
        public static void InitScore(int num_enemies, int num_allies, int elapsed_time){
            score.SetEnemies(num_enemies);
            score.SetAllies(num_allies);
            score.SetElapsedTime(Environment.TickCount, elapsed_time);
        }

        /// <summary>
        /// Routes a numbered score update into the shared score. Explicit case labels are matched
        /// first; then any category of 100 or more records kills for subtype category - 100 (e.g.
        /// 103 with 2 records 2 kills of subtype 3), and any category from SCORE_BLOOD_SAMPLE up to
        /// 99 sets resource count category - SCORE_BLOOD_SAMPLE. Any other category is ignored.
        /// </summary>
        public static void UpdateScore(int category, int number){
            switch (category)
            {
                case 0:
                    score.SetSurrendered(number);
                    break;
                case 1:
                    score.SetShotsFired(number);
                    break;
                case 2:
                    score.SetGrenadesThrown(number);
                    break;
                case 3:
                    score.SetBoostsUsed(number);
                    break;
                case 4:
                    score.SetStimsUsed(number);
                    break;
                case 5:
                    score.SetBloodDrawn(number);
                    break;
                case 6:
                    score.SetCuresUsed(number);
                    break;
                case 7:
                    score.SetTrapsDisarmed(number);
                    break;
                case 8:
                    score.SetMinesPlaced(number);
                    break;
                case 9:
                    score.SetMinesDetonated(number);
                    break;
                case 10:
                    score.SetConsolesRepaired(number);
                    break;
                case 11:
                    score.SetConsolesDestroyed(number);
                    break;
                case 50:
                    // Category 50 ignores number and always extends the timer by a fixed 30.
                    score.ExtendTimer(30);
                    break;
                case 51:
                    score.DeactivateTimer();
                    break;
                case AwayTeamPacket.SCORE_SCENARIO_STATE:
                    score.SetScenarioState(number);
                    break;
                case 53:
                    score.SetScenarioStep(number);
                    break;
                default:
                    if(category >= 100){
                        score.SetKilled(category - 100, number, false);
                    }else if(category >= AwayTeamPacket.SCORE_BLOOD_SAMPLE){
                        score.SetResourceCount(category - AwayTeamPacket.SCORE_BLOOD_SAMPLE, number);
                    }
                    break;
            }
        }

        public static void UpdateSurrender() {
            score.Surrendered();
        }



        /// <summary>
        /// Drops the game reference; call only after Pause has stopped the loop, since the game
        /// thread and touch handlers dereference game.
        /// </summary>
        public void Destroy(){
            game = null;
        }

        /// <summary>
        /// Draw shows the message in large text for about three seconds, in place of the pause
        /// banner.
        /// </summary>
        protected void DisplayBigMessage(string message){
            big_message = message;
            last_message_set_time = Environment.TickCount;
        }

        /// <summary>
        /// Lays out the blaster screen: give-cell button at top, reload and back two rows lower,
        /// tablet mode moving the rows up 1.5 gridy and the columns out to the margins. Reload's
        /// right edge is always offset / 2 + 3.5 gridx in both modes.
        /// </summary>
        protected void InitBlasterMode()
        {
            float top = controlAreaTop + gridy * 4.2f;
            float start0 = gridx * 1.0f;
            float end0 = gridx * 3.5f;
            float start1 = gridx * 6.3f;
            float end1 = gridx * 8.8f;

            if (tablet_mode)
            {
                top -= gridy * 1.5f;
                start0 = offset / 2 - gridx * 0.3f;
                end0 = offset / 2 + gridx * 3.5f;
                start1 = (offset * 2) - (offset / 2) + gridx * 6.3f;
                end1 = (offset * 2) - (offset / 2) + gridx * 10.1f;
            }
            back_button = new RectF(start1, top + gridy * 2, end1,
                top + gridy * 3.4f);
            reload_button = new RectF(start0, top + gridy * 2, 
                offset / 2 + gridx * 3.5f, top + gridy * 3.4f);

            give_cell_button = new RectF(start0, top,
                end0, top + gridy * 1.4f);
        }

        /// <summary>
        /// Lays out the marine screen: back button top-left and reload four rows lower on the
        /// right. It does not create give_cell_button, which only InitBlasterMode sets, so
        /// ProcessControlAreaClickBack and the non-marine blaster drawing need InitBlasterMode to
        /// have run.
        /// </summary>
        protected void InitMarineMode(){
            float top = controlAreaTop + gridy * 2.2f;
            float start0 = gridx * 0.4f; 
            float end0 = gridx * 2.9f;
            float start1 = gridx * 6.3f;
            float end1 = gridx * 8.8f;

            if (tablet_mode)
            {
                top -= gridy * 1.5f;
                start0 = offset / 2 - gridx * 0.9f;
                end0 = offset / 2 + gridx * 2.9f;
                start1 = (offset * 2) - (offset / 2) + gridx * 6.3f;
                end1 = (offset * 2) - (offset / 2) + gridx * 10.1f;
            }
            back_button = new RectF(start0, top,
                end0, top + gridy * 1.4f);
            reload_button = new RectF(start1, top + gridy * 4, end1,
                top + gridy * 5.4f);
        }

        /// <summary>
        /// Enumerates map objects starting at start_index, straight from the game.
        /// </summary>
        public IEnumerable<AwayTeamObject> GetMapEnumerable(int start_index){
            return game.GetMapEnumerable(start_index);
        }

        /*
         * Used by the server to determine if shots are provisioned to the calling client. 
         */
        public virtual void Resupply(bool resupply)
        {
            // The base class has no supplies: a true request only plays the error sound and shows
            // a warning, and subclasses override this to hand out supplies.
            if (resupply)
            {
                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                SetWarnMessage("No supplies for your role");
            }
        }

        protected AwayTeamObject GetObjectSelected()
        {
            return objectSelected;
        }
        protected bool IsRoleAvailable(int role)
        {
            return game.IsRoleAvailable(role);
        }

        protected bool IsRoleAlive(int role)
        {
            return game.IsRoleAlive(role);
        }

        protected float GetHitPoints(int role)
        {
            return game.GetHitPoints(role);
        }

        protected float GetStunLevel(int role)
        {
            return game.GetStunLevel(role);
        }

        /// <summary>
        /// May return NaN before the first compass reading.
        /// </summary>
        protected float GetHeading()
        {
            return angle;
        }

        protected void SetHitPoints(float hit_points, int role)
        {
            game.SetHitPoints(hit_points, role);
        }

        protected void SetStunLevel(float stun_level, int role)
        {
            game.SetStunLevel(stun_level, role);
        }

        protected void SetRegenActive(bool active, int role)
        {
            game.SetRegenActive(active, role);
        }

        protected void SetRegenAlly(EnemyObject enemy)
        {
            game.SetRegenAlly(enemy);
        }

        /// <summary>
        /// Ignored when hints are off or the message is null or empty; otherwise it replaces any
        /// current warning and restarts its one-second display.
        /// </summary>
        protected void SetWarnMessage(string message)
        {
            if (show_warn && !string.IsNullOrEmpty(message))
            {
                warn_message = message;
                last_warn_time = Environment.TickCount;
            }
        }

        /// <summary>
        /// Hook for UpdatePowerCells command 1; the base class does nothing.
        /// </summary>
        protected virtual void TransferEmptyPowerCell(){ }

        /// <summary>
        /// Marks the object destroyed by setting its hit points to NaN, records a kill for enemies,
        /// and if it was selected clears the selection in the game and locally under the lock so a
        /// touch cannot select it at the same time. Called from the game thread by Update and
        /// SetGameOver.
        /// </summary>
        public void DestroyMapObject(AwayTeamObject obj)
        {
            obj.SetHitPoints(float.NaN);
            if(obj is EnemyObject enemy){
              score.TargetKilled(obj.GetSubtype(), enemy.IsNative());
            }
            lock (this)
            {
                if (objectSelected == obj)
                {
                    game.SetSelected(objectSelected, false, role_selection);
                    objectSelected = null;
                }
            }
        }

        /// <summary>
        /// Stores the level and passes it on to the viewport so the radar scale changes.
        /// </summary>
        protected void ZoomInOut(int zoom) {
            this.zoom = zoom;
            viewport.ZoomInOut(zoom);
        }

        /// <summary>
        /// Game-thread loop that runs until Pause or the options pane's exit clears playing: update
        /// unless paused, draw, sleep, then measure fps.
        /// </summary>
        public void RunGame()
        {
            while (playing)
            {
                long startFrameTime = Environment.TickCount;

                // Cleared every pass, so while the game is paused or over the screen is never
                // stun-locked.
                stun_locked = false;
                if (!game.IsPaused())
                {
                    // Only the server turns a true result from score.Update into a timeout game
                    // over, using the elapsed milliseconds since the score started.
                    if (score.Update(startFrameTime, game))
                    {
                        if (game is AwayTeamServer)
                        {
                            // 4 is Timer Expired
                            game.SetGameOver(AwayTeamScore.GAME_OVER_TIMEOUT, 
                                (int)(startFrameTime - score.GetStartTime()), role);
                        }
                    }
                    // Runs on every unpaused pass, including after the game ends, where it only
                    // keeps the scanner refreshed.
                    Update(startFrameTime);
                    if (score.IsGameRunning())
                    {
                        // A random roll locks this frame: Random() * 100 minus 25 must exceed the
                        // stun level, e.g. a stun level of 50 locks the frame when Random() * 100
                        // exceeds 75; a dead role is always locked.
                        stun_locked = (AwayTeamGame.Random()*100 - 25 > game.GetStunLevel(role));
                        if (!game.IsRoleAlive(role))
                        {
                            stun_locked = true;
                        }
                    }
                }

                // Drawing happens even when paused so the pause banner and options pane stay live.
                Draw();

                // The 10 ms sleep limits how fast the loop spins and is counted in the measured
                // frame time.
                Thread.Sleep(10);

                // Frame time in ms; fps is only recomputed when it is at least 1, which avoids
                // dividing by zero.
                timeThisFrame = Environment.TickCount - startFrameTime;
                if (timeThisFrame >= 1)
                {
                    fps = 1000 / timeThisFrame;
                }
            }
        }

        /// <summary>
        /// Per-frame game logic on the game thread: removes destroyed objects, decides game-over
        /// conditions, advances the game, plays event sounds, refreshes the scanner and repeats
        /// auto fire.
        /// </summary>
        private void Update(long startFrameTime)
        {
            // Check to see if game is over
            bool intruders_all_down = true;
            // Scans every object from NON_COVER_INDEX on: objects ready to be destroyed are
            // removed, and any surviving hostile enemy means intruders_all_down stays false.
            for(int index = AwayTeamGame.NON_COVER_INDEX; index < game.GetMapObjectCount(); index++){
                AwayTeamObject obj = game.GetMapObject(index);
                if (!obj.HasBeenDestroyed())
                {
                    if (obj.CanBeDestroyed())
                    {
                        DestroyMapObject(obj);
                    }
                    else
                    {
                        if (obj is EnemyObject enemy)
                        {
                            if (enemy.IsHostile()){
                                intruders_all_down = false;
                            }
                        }
                    }
                }
            }
            // After game over only the scanner keeps running, with time 0, and held auto fire is
            // released.
            if (!score.IsGameRunning())
            {
                auto_fire_firing = false;

                // Keeps map active after game has ended
                UpdatePlayerScanner(0);
                return;
            }

            // Elimination games are won when no hostile enemy survives the scan above; other games
            // end when the scenario reports completion.
            if (game.IsElimination())
            {
                if (intruders_all_down)
                {
                    // 3 is Phasers Down
                    game.SetGameOver(AwayTeamScore.GAME_OVER_WON, 
                        (int)(startFrameTime - score.GetStartTime()), role);
                }
            }
            else if (game.IsScenarioComplete())
            {
                    // 5 is Mission Accomplished
                    game.SetGameOver(AwayTeamScore.GAME_OVER_COMPLETE, 
                        (int)(Environment.TickCount - score.GetStartTime()), role);
            }


            // game.Update advances the simulation and may record a hit time into last_hit_taken
            // through ref; a true result plays the enemy shot sound.
            if (game.Update(fps, startFrameTime, ref last_hit_taken))
            {
                soundPool.Play(enemyShotID, enemyShotVol, enemyShotVol, 0, 0, 1);
            }

            // The hit sound plays on the first frame more than one second after the recorded hit,
            // then the marker is reset so it plays once.
            if (last_hit_taken != -1)
            {
                if (startFrameTime - last_hit_taken > 1000)
                {
                    soundPool.Play(playerHitID, playerHitVol, playerHitVol, 0, 0, 1);
                    last_hit_taken = -1;
                }
            }

            // Enemy grenades are advanced by the game; player grenades go through the subclass
            // hook, and each true result plays its own sound.
            if (game.UpdateEnemyGrenades(startFrameTime))
            {
                soundPool.Play(enemyGrenadeID, enemyGrenadeVol, enemyGrenadeVol, 0, 0, 1);
            }

            if (UpdatePlayerGrenades(startFrameTime)){
                soundPool.Play(grenadeID, grenadeVol, grenadeVol, 0, 0, 1);
            }

            // Update map
            UpdatePlayerScanner(startFrameTime);

            // Held auto fire fires again each frame, ProcessBlasterButton limiting the rate; a
            // pause releases the hold.
            if (auto_fire && auto_fire_firing)
            {
                if (game.IsPaused())
                {
                    auto_fire_firing = false;
                }
                else
                {
                    ProcessBlasterButton();
                }
            }
            // Only the server checks for a loss: if none of the five roles 0-4 is alive the game
            // ends as lost.
            if (game is AwayTeamServer)
            {
                // Check for a game over
                bool players_all_down = true;
                for (int index = 0; index < 5; index++)
                {
                    if (game.IsRoleAlive(index))
                    {
                        players_all_down = false;
                    }
                }

                if (players_all_down)
                {
                    // 2 is Creature Feature
                    game.SetGameOver(AwayTeamScore.GAME_OVER_LOST, 
                        (int)(startFrameTime - score.GetStartTime()), role);
                }
            }
        }


        /// <summary>
        /// Records the ending in the score, opens the options pane (which now shows the game-over
        /// pane) and unlocks the screen. Clearing options_bounds stops the touch handler
        /// hit-testing the option toggles, which are no longer drawn, and any object ready to be
        /// destroyed is removed one last time.
        /// </summary>
        internal virtual void SetGameOver(int reason, int elapsed_time)
        {
            score.SetGameOver(reason, elapsed_time);
            // Open options pane
            optionsPaneOpen = true;
            // Unlock portal
            stun_locked = false;
            // Destroy unneeded map targets
            options_bounds = null;
            for (int index = AwayTeamGame.NON_COVER_INDEX; index < game.GetMapObjectCount(); index++)
            {
                AwayTeamObject obj = game.GetMapObject(index);
                if (!obj.HasBeenDestroyed())
                {
                    if (obj.CanBeDestroyed())
                    {
                        DestroyMapObject(obj);
                    }
                }
            }
        }

        /// <summary>
        /// Renders one frame when the surface is valid and the compass is ready, choosing the
        /// options pane, the stun or death screen, or the normal radar and control screen, then
        /// posts the canvas.
        /// </summary>
        private void Draw()
        {
            // Make sure our drawing surface is valid or we crash
            if (ourHolder.Surface.IsValid && compass.IsInitialized())
            {
                // Takes the heading from the compass unless manual heading is on; in tablet mode
                // it corrects for a rotated display. Rotation90 subtracts 90 and wraps below -180
                // (e.g. -120 becomes -210, then 150); Rotation270 adds 90 and wraps above 179
                // (e.g. 120 becomes 210, then -150).
                if (use_compass)
                {
                    angle = compass.GetOrientation();
                    if (tablet_mode)
                    {
                        IWindowManager wManager = context.GetSystemService(Context.WindowService).JavaCast<Android.Views.IWindowManager>();
                        SurfaceOrientation surfaceRotation = wManager.DefaultDisplay.Rotation;

                        if (surfaceRotation == SurfaceOrientation.Rotation90)
                        {
                            angle -= 90;
                            if (angle < -180)
                            {
                                angle += 360;
                            }
                        }
                        else if (surfaceRotation == SurfaceOrientation.Rotation270)
                        {
                            angle += 90;
                            if (angle > 179)
                            {
                                angle -= 360;
                            }
                        }
                    }
                }
                // Saving right after locking gives the unclipped state that the later Restore
                // calls return to.
                canvas = ourHolder.LockCanvas();
                canvas.Save();
                // Options screen: in tablet mode the strip to the right of screenX (including the
                // 60 px trimmed from the height) is blacked out first, then the top 150 px bar is
                // blacked out with the close icon, and DrawOptionsPane restores and clips to the
                // body below. The context must be a GameActivity for the cast.
                if (optionsPaneOpen)
                {
                    // Show background
                    canvas.DrawColor(backgroundColor);

                    // Close button
                    // Clip to upper bar area
                    RectF clipper;
                    if (tablet_mode)
                    {
                        clipper = new RectF(screenX, 0, screenX + 150, screenY + 60);
                        canvas.ClipRect(clipper);
                        canvas.DrawColor(Color.Black);
                        canvas.Restore();
                        canvas.Save();
                    }
                    // Clip to upper bar area
                    clipper = new RectF(0, 0, screenX, 150);
                    canvas.ClipRect(clipper);
                    canvas.DrawColor(Color.Black);
                    d_close.Draw(canvas);
                    DrawOptionsPane(charHeightRadar);
                    ((GameActivity)context).CallHideOnce();

                }
                else if (stun_locked)
                {
                    canvas.DrawColor(Color.Black);
                    d_options.Draw(canvas);
                    if (game.GetHitPoints(role) == 0)
                    {
                        // Dead message
                        string message = "YOU ARE DEAD...";
                        paint.Color = Color.White;
                        paint.SetStyle(Paint.Style.Fill);
                        paint.FakeBoldText = true;
                        paint.TextSize = charHeightControl * 2;
                        paint.GetTextBounds(message, 0, message.Length, r);
                        // Centres the text: half the screen minus half the text bounds, minus the
                        // bounds' left bearing; e.g. screen 1080, text width 400 and left 3 give x
                        // = 540 - 200 - 3 = 337.
                        float messageX = screenX / 2.0f - r.Width()/2.0f - r.Left;
                        float messageY = screenY / 2.0f + r.Height()/2.0f - r.Bottom;
                        canvas.DrawText(message, messageX, messageY, paint);
                        // Footnote
                        message = "Waiting on game to end";
                        paint.Color = Color.Cyan;
                        paint.TextSize = charHeightControl;
                        paint.GetTextBounds(message, 0, message.Length, r);
                        messageX = screenX / 2.0f - r.Width()/2.0f - r.Left;
                        // The footnote baseline sits two text heights plus 20 px below the death
                        // message.
                        messageY += r.Height() * 2 + 20;
                        canvas.DrawText(message, messageX, messageY, paint);
                    }
                }
                else
                {
                    AwayTeamObject selected = objectSelected;   // a touch may clear it meanwhile
                    if (selected != null)
                    {
                        // Update in case some other crew member is monitoring
                        if (!selected.IsSelected(role_selection))
                        {
                            selected.SetSelected(true, role_selection);
                        }
                    }
                    // Show background
                    canvas.DrawColor(backgroundColor);

                    RectF clip;
                    // Restricts radar drawing to the viewport area above the controls.
                    clip = new RectF(0, 0, screenX, controlAreaTop);
                    canvas.ClipRect(clip);
                    DrawViewport(canvas, charHeightRadar, angle, role_selection, blaster_mode,
                        game.IsBehindCover(), this);
                    paint.Color = AwayTeamGame.GetAccentColor();
                    paint.TextSize = charHeightSmall;
                    // Formats the heading as a five-character 0-360 bearing with one decimal:
                    // tenths are made positive, padded with "00", given ".0" when whole, then the
                    // last five characters kept. E.g. -12.3 gives -123, then 3477, then "00347.7",
                    // shown as "347.7"; 5 gives "005", then "005.0".
                    int an = (int)(angle * 10f);
                    if (an < 0) an += 3600;
                    string a = "00" + (an / 10.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (a[a.Length - 2] != '.') a += ".0";
                    canvas.DrawText("| " + a.Substring(a.Length - 5, 5) + " |", offset + gridx * 4.3f, charHeightRadar,
                        paint);
                    // Draw the countdown timer, if active

                    paint.TextSize = charHeightRadar * 2;

                    score.DrawCountdownTimer(offset + gridx * 7, charHeightRadar * 1.5f,
                        canvas, paint);

                    // Outline output panes
                    paint.Color = Color.White;
                    // Outlines the two output panes and joins them with a line along the top of
                    // the control area.
                    paint.SetStyle(Paint.Style.Stroke);
                    canvas.DrawRect(leftAreaRect, paint);
                    canvas.DrawRect(rightAreaRect, paint);
                    canvas.DrawLine(leftAreaRect.Right, controlAreaTop, rightAreaRect.Left,
                        controlAreaTop, paint);

                    // Health bar
                    game.DrawHealthIndicator(offset + gridx * 5, gridx * 9,
                        gridx, strokeWidth,
                        role, canvas, paint, tablet_mode);

                    // The warning is centred at row 7.8 in yellow and cleared once more than one
                    // second has passed; the clear happens after drawing, so it shows on that last
                    // frame too.
                    if (last_warn_time != -1)
                    {
                        paint.Color = Color.Yellow;
                        paint.SetStyle(Paint.Style.Fill);
                        paint.FakeBoldText = true;
                        paint.TextSize = charHeightRadar;
                        paint.GetTextBounds(warn_message, 0, warn_message.Length, r);
                        float messageX = screenX / 2.0f - r.Width()/2.0f - r.Left;
                        float messageY = gridx * 7.8f + r.Height()/2.0f - r.Bottom;
                        canvas.DrawText(warn_message, messageX, messageY, paint);
                        paint.SetStyle(Paint.Style.Stroke);

                        // Clear message after 1 second
                        if (Environment.TickCount - last_warn_time > 1000)
                        {
                            last_warn_time = -1;
                            warn_message = "";
                        }
                    }

                    // A big message replaces the pause banner; it is cleared once older than 3000
                    // ms, but the local copy is still drawn on that frame.
                    if (game.IsPaused() || (!string.IsNullOrEmpty(big_message)))
                    {
                        // Pause Game message
                        string message = "GAME PAUSED";
                        if (!string.IsNullOrEmpty(big_message))
                        {
                            message = big_message;
                            if (Environment.TickCount - last_message_set_time > 3000)
                            {
                                big_message = "";
                                last_message_set_time = -1;
                            }
                        }
                        paint.Color = Color.White;
                        paint.SetStyle(Paint.Style.Fill);
                        paint.FakeBoldText = true;
                        paint.TextSize = charHeightControl * 2;
                        paint.GetTextBounds(message, 0, message.Length, r);
                        float messageX = screenX / 2.0f - r.Width()/2.0f - r.Left;
                        float messageY = screenY / 4.0f + r.Height()/2.0f - r.Bottom;
                        canvas.DrawText(message, messageX, messageY, paint);
                        paint.SetStyle(Paint.Style.Stroke);
                    }

                    // The paused flag is passed on so the left pane can draw for a paused game.
                    DrawOutputPanes(charHeightRadar, strokeWidth, game.IsPaused());

                    // Tablet mode draws the sensor indicator in the black strip right of screenX,
                    // restoring first to escape the viewport clip and saving again so the restore
                    // at the control-area step has a state to pop; portrait draws it at the
                    // top-left inside the viewport.
                    if (tablet_mode)
                    {
                        canvas.Restore();
                        canvas.Save();
                        clip = new RectF(screenX, 0, screenX + 150, screenY + 60);
                        canvas.ClipRect(clip);
                        canvas.DrawColor(Color.Black);
                        if (use_compass)
                        {
                            compass.DrawSensorIndicator(canvas, screenX + 10, 10, tablet_mode);
                        }
                        canvas.Restore();
                        canvas.Save();
                    }
                    else
                    {
                        if (use_compass)
                        {
                            compass.DrawSensorIndicator(canvas, 10, 10, tablet_mode);
                        }
                    }
                    // Draw Options button
                    d_options.Draw(canvas);

                    // Clip from space below viewport upper bar between output panes and 
                    // above side margins
                    clip = new RectF(0, controlAreaTop + strokeWidth * 2, screenX, screenY + gridy * 2);
                    // Pops the last saved state and clips to the control area, starting two stroke
                    // widths below controlAreaTop so the divider line stays visible.
                    canvas.Restore();
                    canvas.ClipRect(clip);

                    // Draw control background boxes
                    paint.Color = buttonForegroundColor;
                    // Fills the control area with the button foreground colour before the subclass
                    // draws its buttons on top.
                    clip = new RectF(0, controlAreaTop + strokeWidth * 2,
                        screenX, screenY);
                    canvas.DrawRect(clip, paint);
                    // The subclass draws its controls with the control-area clip still active.
                    DrawControlArea(charHeightControl);
                }
                // Posting the canvas is required after LockCanvas to release the surface and show
                // the frame.
                ourHolder.UnlockCanvasAndPost(canvas);
            }
        }

        /// <summary>
        /// Overridable wrapper so subclasses can add to or replace the radar drawing.
        /// </summary>
        protected virtual void DrawViewport(Canvas canvas, float charHeightRadar, float angle, 
            RoleSelection.Select role_selection, bool blaster_mode, bool cover, AwayTeamView view)
        {
            viewport.Draw(canvas, angle, role_selection, blaster_mode, cover, view);
        }

        /// <summary>
        /// Called from Draw with the canvas clipped to the control area.
        /// </summary>
        protected abstract void DrawControlArea(float charHeight);

        /// <summary>
        /// Called on a touch-up below controlAreaTop while the game runs, the screen is not locked
        /// and the touch missed both zoom buttons.
        /// </summary>
        protected abstract void ProcessControlAreaClick(float x, float y, bool paused);

        /// <summary>
        /// Grenade hook called every frame while the game runs; returning true plays the grenade
        /// sound.
        /// </summary>
        protected virtual bool UpdatePlayerGrenades(long startFrameTime)
        {
            return false;
        }

        /// <summary>
        /// Scanner hook called every frame while the game runs, and with time 0 once it has ended.
        /// </summary>
        protected virtual void UpdatePlayerScanner(long startFrameTime) { }

        /// <summary>
        /// Draws both output panes for the selected object, doubling the text height and stroke
        /// width in tablet mode. It holds the lock so a touch cannot change the selection mid-draw;
        /// with nothing selected it calls the empty-panes hook instead. Text is drawn filled and
        /// the paint is returned to stroke.
        /// </summary>
        protected void DrawOutputPanes(float charHeight, float strokeWidth, bool paused)
        {
            if (tablet_mode)
            {
                charHeight *= 2;
                strokeWidth *= 2;
            }
            lock (this)
            {
                if (objectSelected == null)
                {
                    DrawEmptyOutputPanes(charHeight, strokeWidth);
                    return;
                }

                paint.Color = AwayTeamGame.GetTextColor();
                paint.TextSize = charHeight;
                paint.SetStyle(Paint.Style.Fill);

                DrawRightOutputPane(charHeight, strokeWidth);
                DrawLeftOutputPane(charHeight, strokeWidth, paused);
                paint.SetStyle(Paint.Style.Stroke);
            }
        }

        protected virtual void DrawEmptyOutputPanes(float charHeight, float strokeWidth) { }

        /// <summary>
        /// Writes the object's right-hand text inside the right pane; once its scan level exceeds 1
        /// an enemy also gets its intel pane, and a console gets an activate button above the
        /// bottom edge plus its intel pane. Tablet mode doubles the button height and uses a larger
        /// indent.
        /// </summary>
        protected virtual void DrawRightOutputPane(float charHeight, float strokeWidth)
        {
            int indent = 10;
            float bottom = gridx;
            if (tablet_mode)
            {
                bottom *= 2;
                indent = 30;
            }
            objectSelected.DrawRightText(rightAreaRect.Left + indent, rightAreaRect.Top + indent,
                leftAreaRect.Right - indent * 2.5f, charHeight, context, canvas, paint);
            if (objectSelected is EnemyObject && objectSelected.GetScanLevel() > 1)
            {
                ((EnemyObject)objectSelected).DrawIntelPane(rightAreaRect.Left + indent,
                    controlAreaTop - charHeight - 2,
                    role, canvas, paint);

            }
            else if (objectSelected is ConsoleObject && objectSelected.GetScanLevel() > 1)
            {
                ((ConsoleObject)objectSelected).DrawActivateButton(rightAreaRect.Left + strokeWidth * 22,
                    controlAreaTop - bottom - indent,
                    bottom,
                    role, canvas, paint);
                ((ConsoleObject)objectSelected).DrawIntelPane(rightAreaRect.Left + indent,
                    controlAreaTop - charHeight - 2,
                    role, canvas, paint);
            }
        }

        /// <summary>
        /// Writes the object's left-hand text in the left pane and, once it has any scan level, a
        /// health bar below that text.
        /// </summary>
        protected virtual void DrawLeftOutputPane(float charHeight, float strokeWidth, bool paused){
            int indent = 20;
            float bottom = gridx;
            if (tablet_mode)
            {
                bottom *= 2;
                indent = 40;
            }

            objectSelected.DrawLeftText(indent, leftAreaRect.Top + indent - 10,
                charHeight, context, canvas, paint);

            if (objectSelected.GetScanLevel() > 0)
            {
                objectSelected.DrawHealthIndicator(indent, leftAreaRect.Top + indent + bottom + strokeWidth * 4 - 20,
                    bottom, strokeWidth,
                    role, canvas, paint);
            }
        }

        /// <summary>
        /// Draws a blaster-style control area in three passes: filled backgrounds, outlines, then
        /// labels. In each pass role buttons are half transparent when IsRoleAvailable is true for
        /// that role, or when the role is this player's own in blaster mode. The chosen transfer
        /// target is filled with primaryColor.
        /// </summary>
        protected void DrawControlAreaBlaster(float charHeight, 
            bool blaster_mode, bool player_select, bool not_marine)
        {
            paint.Color = buttonBackgroundColor;
            paint.SetStyle(Paint.Style.Fill);
            if (blaster_mode){
                canvas.DrawRect(primary_button, paint);

                canvas.DrawRect(reload_button, paint);
                if (not_marine){
                    canvas.DrawRect(give_cell_button, paint);
                    canvas.DrawRect(back_button, paint);
                }
            }

            if (player_select){
                for (int i = 0; i < 5; i++)
                {
                    if (IsRoleAvailable(i) || (blaster_mode && (role == i)))
                    {
                        paint.Alpha = 128;
                    }
                    canvas.DrawRect(buttons[i], paint);
                    if (IsRoleAvailable(i) || (blaster_mode && (role == i)))
                    {
                        paint.Alpha = 255;
                    }
                }
                paint.Color = primaryColor;
                if (player_selected != 0)
                {
                    canvas.DrawRect(buttons[player_selected - 1], paint);
                }

            }

            paint.Color = buttonForegroundColor;
            paint.SetStyle(Paint.Style.Stroke);
            if (blaster_mode){
                canvas.DrawRect(primary_button, paint);
                canvas.DrawRect(shot_indicator, paint);
                canvas.DrawRect(cells_indicator, paint);
                canvas.DrawRect(reload_button, paint);

                if (not_marine){
                    canvas.DrawRect(give_cell_button, paint);
                    canvas.DrawRect(back_button, paint);
                    // A short vertical bar from the give-cell button up to the role row, plus a
                    // horizontal bar under the role buttons, join them visually.
                    canvas.DrawRect(give_cell_button.Right - gridx * 0.9f,
                            buttons[0].Bottom + gridx * 0.15f, 
                            give_cell_button.Right - gridx * 1.1f,
                            give_cell_button.Top,
                            paint);
                    if (tablet_mode)
                    {
                        canvas.DrawRect(give_cell_button.Right - gridx * 1.1f,
                            buttons[0].Bottom,
                            buttons[4].Right - gridx * 0.2f, 
                            buttons[0].Bottom + gridx * 0.15f, 
                            paint);
                    }
                    else
                    {
                        canvas.DrawRect(buttons[0].Left + gridx * 0.2f,
                            buttons[0].Bottom,
                            buttons[4].Right - gridx * 0.2f,
                            buttons[0].Bottom + gridx * 0.15f,
                            paint);
                    }
                }
            }
            if (player_select){
                for (int i = 0; i < 5; i++){
                    if (IsRoleAvailable(i) || (blaster_mode && (role == i)))
                    {
                        paint.Alpha = 128;
                    }
                    canvas.DrawRect(buttons[i], paint);
                    if (IsRoleAvailable(i) || (blaster_mode && (role == i)))
                    {
                        paint.Alpha = 255;
                    }
                }
            }
            // The one arrow drawable is drawn twice: pointing up for zoom in, then rotated 180
            // degrees about the zoom-out button's centre, with the canvas rotated back after.
            if (d_arrow != null)
            {
                d_arrow.SetBounds((int)zoom_in_button.Left, (int)zoom_in_button.Top,
                    (int)zoom_in_button.Right, (int)zoom_in_button.Bottom);
                d_arrow.Draw(canvas);
                d_arrow.SetBounds((int)zoom_out_button.Left, (int)zoom_out_button.Top,
                    (int)zoom_out_button.Right, (int)zoom_out_button.Bottom);
                canvas.Rotate(180.0f,
                    zoom_out_button.Left + ((zoom_out_button.Right - zoom_out_button.Left) / 2.0f),
                    zoom_out_button.Top + ((zoom_out_button.Bottom - zoom_out_button.Top) / 2.0f));
                d_arrow.Draw(canvas);
                canvas.Rotate(180.0f,
                    zoom_out_button.Left + ((zoom_out_button.Right - zoom_out_button.Left) / 2.0f),
                    zoom_out_button.Top + ((zoom_out_button.Bottom - zoom_out_button.Top) / 2.0f));
            }

            /*
             * Labels
             */

            paint.Color = Color.White;
            paint.SetStyle(Paint.Style.Fill);
            paint.FakeBoldText = true;

            // Blaster labels use a larger size for Fire, and the shot and cell counts appear
            // beside their indicators.
            if (blaster_mode){
                paint.TextSize = charHeight * 1.25f;
                DrawButtonLabel("Fire", primary_button);

                paint.TextSize = charHeight;
                DrawButtonLabel("Shots", shot_indicator);
                DrawButtonLabel("Power Cells", cells_indicator);

                DrawButtonLabel("Reload", reload_button);

                DrawItemButtonCount(shots, shot_indicator);
                DrawItemButtonCount(power_cells, cells_indicator);
            }
            else
            {
                paint.TextSize = charHeight;
            }
            // The zoom label is centred on the zoom-in button horizontally and midway between the
            // two buttons vertically; tablet mode moves it two gridx to the right.
            string label = "Zoom " + zoom;
            paint.GetTextBounds(label, 0, label.Length, r);
            float x = zoom_in_button.Left + zoom_in_button.Width()/2.0f - r.Width()/2.0f - r.Left;
            float y = zoom_in_button.Top + (zoom_out_button.Bottom - zoom_in_button.Top)/2.0f + r.Height()/2.0f - r.Bottom;
            if (tablet_mode)
            {
                canvas.DrawText(label, x + (gridx * 2), y, paint);
            }
            else
            {
                canvas.DrawText(label, x, y, paint);
            }

            // Role name labels follow the same half-transparency rule as their buttons.
            if (player_select){
                // Give Power Cells panel
                for (int i = 0; i < 5; i++){

                    // Gray out off the selected player
                    if (IsRoleAvailable(i) || (blaster_mode && (role == i)))
                    {
                        paint.Alpha = 128;
                    }
                    DrawButtonLabel(roleNames[i], buttons[i]);
                    if (IsRoleAvailable(i) || (blaster_mode && (role == i)))
                    {
                        paint.Alpha = 255;
                    }
                }
            }


            // Labels for inventory management
            if (not_marine & blaster_mode){
                DrawButtonLabel("Give Cell To", give_cell_button);
                DrawButtonLabel("Back", back_button);
                DrawDeviceLabels( "Model PI-570L", "Terran Stellar Navy",
                    "Pulsed Plasma Weapon Mk II");
            }
        }

        /// <summary>
        /// Centres the label in the button using its measured bounds; e.g. a 200 px button starting
        /// at 100, text width 80 and left bearing 2 give x = 100 + 100 - 40 - 2 = 158.
        /// </summary>
        protected void DrawButtonLabel(string label, RectF button){
            paint.GetTextBounds(label, 0, label.Length, r);
            float xx = button.Left + button.Width() / 2.0f - r.Width() / 2.0f - r.Left;
            float yy = button.Top + button.Height() / 2.0f + r.Height() / 2.0f - r.Bottom;
            canvas.DrawText(label, xx, yy, paint);
        }

        /// <summary>
        /// The count is drawn near the button's right edge, offset by 0.7 gridx and the text's
        /// right bearing, vertically centred.
        /// </summary>
        protected void DrawItemButtonCount(int count, RectF button){
            string label = count.ToString();
            paint.GetTextBounds(label, 0, label.Length, r);
            float xx = button.Right - r.Right + gridx * 0.7f;
            float yy = button.Top + button.Height() / 2.0f + r.Height() / 2.0f - r.Bottom;
            canvas.DrawText(label, xx, yy, paint);
        }

        /// <summary>
        /// Draws three small device labels below screenY: the first right-aligned at the right
        /// margin, the others left-aligned at the left margin on two lines. Alignment is set back
        /// to Left so later text is not affected.
        /// </summary>
        protected void DrawDeviceLabels(string serial_number, string manufacturer, string description){
            // Device labels
            paint.TextSize = charHeightSmall;
            paint.FakeBoldText = false;

            /*
             * Serial Number
             */
            paint.TextAlign = Paint.Align.Right;
            canvas.DrawText(serial_number, screenX - 20,
                    screenY + charHeightControl + 5,
                    paint);
            /*
             * Manufacturer
             */
            paint.TextAlign = Paint.Align.Left;
            canvas.DrawText(manufacturer, 20,
                    screenY + charHeightControl + 5,
                    paint);
            /*
             * Description
             */
            canvas.DrawText(description, 20,
                    screenY + charHeightControl * 2 + 10,
                    paint);
        }

        /// <summary>
        /// Fills the options body below the 150 px bar. While the game runs it shows simulation
        /// buttons, six option toggles with check marks, sensor diagnostics, connection status and,
        /// on a server, this device's address; once the game has ended it shows the score and
        /// game-over buttons.
        /// </summary>
        protected void DrawOptionsPane(float charHeight){
            paint.Color = buttonForegroundColor;
            paint.SetStyle(Paint.Style.Stroke);

            // Clip to body area
            RectF clip = new RectF(10, 150, screenX - 10, screenY);
            // Restore drops the top-bar clip set by Draw before clipping to the body.
            canvas.Restore();
            canvas.ClipRect(clip);
            // Draw border
            canvas.DrawRect(clip, paint);

            if (score.IsGameRunning()){
                // The returned y value is where the portrait layout places the option toggles.
                float y_val = game.DrawSimulationControlButtons(charHeight, 150, gridx,
                        screenX, tablet_mode,
                        buttonForegroundColor, buttonBackgroundColor, canvas, paint);

                // Toggle bounds are fixed on the first draw: two rows of three, in the right half
                // from y 200 in tablet mode (4.2 gridx wide, 4.9 gridx apart) or from y_val in
                // portrait (2.6 gridx wide, 3.1 gridx apart). For example, with gridx 108 the
                // second portrait toggle starts at 64.8 + 2 + 334.8 = 401.6.
                if (options_bounds == null)
                {
                    options_bounds = new RectF[options_text.Length];
                    if (tablet_mode)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            options_bounds[i] = new RectF(screenX / 2 + 50 + gridx * 4.9f * i, 200,
                            screenX / 2 + 50 + gridx * 4.2f + gridx * 4.9f * i, 200 + gridx * 1.6f);
                            options_bounds[i + 3] = new RectF(screenX / 2 + 50 + gridx * 4.9f * i, 200 + gridx * 4.5f,
                                screenX / 2 + 50 + gridx * 4.2f + gridx * 4.9f * i, 200 + gridx * 6.1f);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            options_bounds[i] = new RectF(gridx * 0.6f + 2 + gridx * 3.1f * i, y_val,
                            gridx * 3.2f + gridx * 3.1f * i, y_val + gridx * 1f);
                            options_bounds[i + 3] = new RectF(gridx * 0.6f + 2 + gridx * 3.1f * i,
                                y_val + gridx * 2.8f,
                            gridx * 3.2f + gridx * 3.1f * i, y_val + gridx * 3.8f);
                        }
                    }
                }

                // Show button backgrounds
                paint.Color = buttonBackgroundColor;
                // Gyro and magnetometer toggles (3 and 4) are half transparent without a
                // gyroscope, and alpha is restored right after each one.
                for (int i = 0; i < options_text.Length; i++)
                {
                    if ((i == 3) || (i == 4))
                    {
                        if (!compass.IsGyroscope())
                        {
                            paint.Alpha = 128;
                        }
                    }
                    canvas.DrawRect(options_bounds[i], paint);
                    if ((i == 3) || (i == 4))
                    {
                        if (!compass.IsGyroscope())
                        {
                            paint.Alpha = 255;
                        }
                    }
                }

                paint.Color = buttonForegroundColor;
                paint.SetStyle(Paint.Style.Stroke);
                for (int i = 0; i < options_text.Length; i++)
                {
                    if ((i == 3) || (i == 4))
                    {
                        if (!compass.IsGyroscope())
                        {
                            paint.Alpha = 128;
                        }
                    }
                    canvas.DrawRect(options_bounds[i], paint);
                    if ((i == 3) || (i == 4))
                    {
                        if (!compass.IsGyroscope())
                        {
                            paint.Alpha = 255;
                        }
                    }
                }

                paint.Color = Color.White;
                paint.SetStyle(Paint.Style.Fill);

                if (tablet_mode)
                {
                    paint.TextSize = charHeight  * 1.8f;
                }
                else
                {
                    paint.TextSize = charHeight * 1.12f;
                }
                for (int i = 0; i < options_text.Length; i++)
                {
                    if ((i == 3) || (i == 4))
                    {
                        if (!compass.IsGyroscope())
                        {
                            paint.Alpha = 128;
                        }
                    }
                    if (tablet_mode)
                    {
                        canvas.DrawText(options_text[i], options_bounds[i].Left + gridx * 1.2f,
                            options_bounds[i].Top + charHeight * 1.6f + gridx * 0.5f,
                            paint);
                    }
                    else
                    {
                        canvas.DrawText(options_text[i], options_bounds[i].Left + gridx * 0.8f,
                            options_bounds[i].Top + charHeight + gridx * 0.3f,
                            paint);
                    }
                    if ((i == 3) || (i == 4))
                    {
                        if (!compass.IsGyroscope())
                        {
                            paint.Alpha = 255;
                        }
                    }
                }

                // An active option gets a filled square inside the left part of its button, 14 px
                // in from the left and 24 px in from top and bottom; in portrait y_val then moves
                // down past the first row.
                if (tablet_mode)
                {
                    if (viewport.IsShowArc())
                    {
                        canvas.DrawRect(options_bounds[0].Left + 14, options_bounds[0].Top + 24,
                           options_bounds[0].Left + (gridx * 1.2f) - 14, options_bounds[0].Bottom - 24, paint);
                    }
                    if (auto_fire)
                    {
                        canvas.DrawRect(options_bounds[1].Left + 14, options_bounds[1].Top + 24,
                           options_bounds[1].Left + (gridx * 1.2f) - 14, options_bounds[1].Bottom - 24, paint);
                    }
                    if (show_warn)
                    {
                        canvas.DrawRect(options_bounds[2].Left + 14, options_bounds[2].Top + 24,
                           options_bounds[2].Left + (gridx * 1.2f) - 14, options_bounds[2].Bottom - 24, paint);
                    }
                }
                else
                {
                    if (viewport.IsShowArc())
                    {
                        canvas.DrawRect(options_bounds[0].Left + 14, options_bounds[0].Top + 24,
                           options_bounds[0].Left + (gridx * 0.8f) - 14, options_bounds[0].Bottom - 24, paint);
                    }
                    if (auto_fire)
                    {
                        canvas.DrawRect(options_bounds[1].Left + 14, options_bounds[1].Top + 24,
                           options_bounds[1].Left + (gridx * 0.8f) - 14, options_bounds[1].Bottom - 24, paint);
                    }
                    if (show_warn)
                    {
                        canvas.DrawRect(options_bounds[2].Left + 14, options_bounds[2].Top + 24,
                           options_bounds[2].Left + (gridx * 0.8f) - 14, options_bounds[2].Bottom - 24, paint);
                    }
                    y_val += gridx * 1.4f;
                }

                // If help dialog is open, close for applying settings
                game.InitHelpDialog(context, roleHelpGuide);

                // Diagnostics: fps, heading, gyro update count and sensor accuracies. Tablet shows
                // the raw heading, and portrait shows the compass reading floored to two decimals.
                paint.Color = AwayTeamGame.GetTextColor();
                string label;
                if (tablet_mode)
                {
                    paint.TextSize = charHeight * 1.6f;
                    y_val = options_bounds[0].Bottom + gridx * 1.4f;
                    label = "FPS = " + fps;
                    canvas.DrawText(label, screenX / 2 + 50, y_val, paint);
                    label = "DIR = " + angle;
                    canvas.DrawText(label, screenX / 2 + 50 + gridx * 2.9f, y_val, paint);
                    if (compass.IsGyroscope())
                    {
                        label = "Gyro Updates/Cycle = " + compass.GetMeasurementChanges();
                        canvas.DrawText(label, screenX / 2 + 50 + gridx * 7, y_val, paint);
                    }
                    else
                    {
                        canvas.DrawText("No Gyroscope", screenX / 2 + 50 + gridx * 7, 
                            y_val, paint);
                    }

                    y_val += charHeight * 1.6f;

                    label = "Accel Accuracy = " + compass.GetAccelerometerAccuracy();
                    canvas.DrawText(label, screenX / 2 + 50, y_val, paint);

                    label = "Mag Accuracy = " + compass.GetMagneticFieldAccuracy();
                    canvas.DrawText(label, screenX / 2 + 50 + gridx * 7, y_val, paint);

                    // Gyro and magnetometer check marks only appear with a gyroscope; toggle 5 is
                    // checked when the compass is off, i.e. the heading is manual.
                    paint.Color = Color.White;
                    if (compass.IsGyroscope())
                    {
                        if (compass.IsGyroActive())
                        {
                            canvas.DrawRect(options_bounds[3].Left + 14, options_bounds[3].Top + 24,
                               options_bounds[3].Left + (gridx * 1.2f) - 14, options_bounds[3].Bottom - 24, paint);
                        }
                        if (compass.IsMagActive())
                        {
                            canvas.DrawRect(options_bounds[4].Left + 14, options_bounds[4].Top + 24,
                               options_bounds[4].Left + (gridx * 1.2f) - 14, options_bounds[4].Bottom - 24, paint);
                        }
                    }

                    if (!use_compass)
                    {
                        canvas.DrawRect(options_bounds[5].Left + 14, options_bounds[5].Top + 24,
                           options_bounds[5].Left + (gridx * 1.2f) - 14, options_bounds[5].Bottom - 24, paint);
                    }
                }
                else
                {
                    paint.TextSize = charHeight;

                    canvas.DrawLine(gridx * 0.6f + 2, y_val,
                        screenX - gridx * 0.6f - 2, y_val, paint);

                    y_val += gridx * 0.65f;

                    label = "FPS = " + fps;
                    canvas.DrawText(label, gridx * 0.6f + 2, y_val, paint);
                    // Floors to two decimals, e.g. 123.456 becomes 12345.6, then 12345, shown as
                    // 123.45.
                    label = "DIR = " + Math.Floor(100.0f * compass.GetOrientation()) / 100.0;
                    canvas.DrawText(label, gridx * 2.4f, y_val, paint);

                    if (compass.IsGyroscope())
                    {
                        label = "Gyro Updates/Cycle = " + compass.GetMeasurementChanges();
                        canvas.DrawText(label, gridx * 5, y_val, paint);
                    }
                    else
                    {
                        canvas.DrawText("No Gyroscope", gridx * 5, y_val, paint);
                    }


                    y_val += charHeight* 1.12f;

                    label = "Accel Accuracy = " + compass.GetAccelerometerAccuracy();
                    canvas.DrawText(label, gridx * 0.6f + 2, y_val, paint);

                    label = "Mag Accuracy = " + compass.GetMagneticFieldAccuracy();
                    canvas.DrawText(label, gridx * 5, y_val, paint);

                    paint.Color = Color.White;
                    if (compass.IsGyroscope())
                    {
                        if (compass.IsGyroActive())
                        {
                            canvas.DrawRect(options_bounds[3].Left + 14, options_bounds[3].Top + 24,
                               options_bounds[3].Left + (gridx * 0.8f) - 14, options_bounds[3].Bottom - 24, paint);
                        }
                        if (compass.IsMagActive())
                        {
                            canvas.DrawRect(options_bounds[4].Left + 14, options_bounds[4].Top + 24,
                               options_bounds[4].Left + (gridx * 0.8f) - 14, options_bounds[4].Bottom - 24, paint);
                        }
                    }

                    if (!use_compass)
                    {
                        canvas.DrawRect(options_bounds[5].Left + 14, options_bounds[5].Top + 24,
                           options_bounds[5].Left + (gridx * 0.8f) - 14, options_bounds[5].Bottom - 24, paint);
                    }

                    y_val += gridx * 1.8f;
                    paint.TextSize = charHeight;

                    paint.Color = AwayTeamGame.GetTextColor();
                    canvas.DrawLine(gridx * 0.6f + 2, y_val,
                        screenX - gridx * 0.6f - 2, y_val, paint);

                    y_val += gridx * 0.65f;
                    // Portrait only: a server shows its socket state and one line per connected
                    // client; a client shows whether it is connected.
                    if (game is AwayTeamServer server)
                    {
                        if (server.IsListening())
                        {
                            canvas.DrawText("Listening for connections", gridx * 0.6f + 2, y_val, paint);
                        }
                        else
                        {
                            canvas.DrawText("Server socket has closed", gridx * 0.6f + 2, y_val, paint);
                        }
                        y_val += charHeight*1.12f;
                        canvas.DrawText("Clients connected:", gridx * 0.6f + 2, y_val, paint);
                        y_val += charHeight*1.12f;
                        paint.Color = Color.White;
                        for (int i = 0; i < server.GetClientCount(); i++)
                        {
                            canvas.DrawText(server.GetClientInfo(i, roleNames), 
                                gridx * 0.8f + 2, y_val, paint);
                            y_val += charHeight*1.12f;
                        }
                    }
                    else
                    {
                        if (game.IsConnected()){
                            canvas.DrawText("Connected to server", gridx * 0.6f + 2, y_val, paint);
                        }else{
                            canvas.DrawText("Lost connection to server", gridx * 0.6f + 2, y_val, paint);
                        }
                    }
                }

                // A server prints its address near the bottom, right-aligned by measured width,
                // larger in tablet mode.
                if (game is AwayTeamServer server2)
                {
                    /*
                     * Display server IP address
                     */
                    paint.Color = Color.Green;
                    if (tablet_mode)
                    {
                        paint.TextSize = charHeight * 1.8f;
                        canvas.DrawText("This Device's Address", screenX / 2 + 40,
                                    screenY - charHeight*5.2f - 20, paint);

                        paint.TextSize = charHeight * 2.8f;

                        label = server2.GetIpAddress();
                        paint.GetTextBounds(label, 0, label.Length, r);
                        canvas.DrawText(label, screenX - gridx*1.0f - 8 - r.Width(),
                                    screenY - charHeight*2.4f, paint);
                    }
                    else
                    {
                        paint.TextSize = charHeight*1.12f;
                        canvas.DrawText("This Device's Address", gridx *5.6f, 
                                screenY - charHeight*3.25f - 20, paint);

                        paint.TextSize = charHeight*1.75f;

                        label = server2.GetIpAddress();
                        paint.GetTextBounds(label, 0, label.Length, r);
                        canvas.DrawText(label, screenX - gridx*0.6f - 8 - r.Width(),
                                screenY - charHeight*1.5f, paint);
                    }
                }
            }
            else
            {
                // Show game over message and score
                score.DrawGameOverPane(charHeight, 150, gridx, tablet_mode, canvas, paint);

                // Game-over buttons sit near the bottom of the body, scaled up in tablet mode.
                if (tablet_mode)
                {
                    game.DrawGameOverSimulationControlButtons(charHeight * 1.6f,
                        screenY - (int)(gridx * 2.2f) - 50, gridx * 1.6f,
                            screenX, buttonForegroundColor, buttonBackgroundColor,
                            canvas, paint);
                }
                else
                {
                    game.DrawGameOverSimulationControlButtons(charHeight, 
                        screenY - (int)(gridx * 1.4f) - 50, gridx,
                            screenX, buttonForegroundColor, buttonBackgroundColor,
                            canvas, paint);
                }

            }
        }

        // If we are paused
        public void Pause()
        {
            // Clearing playing ends RunGame after its current pass, and Join waits for that. Any
            // exception from Join is swallowed, including the one raised when Pause runs before
            // any Resume has created the thread. Sensors and sounds are paused after the thread
            // has stopped.
            playing = false;
            optionsPaneOpen = false;
            try
            {
                gameThread.Join();
            }
            catch (Exception)
            {
            }
            compass.Pause();
            soundPool.AutoPause();
        }

        // If we have resumed
        public void Resume()
        {
            // playing must be true before the thread starts or RunGame would exit at once; a new
            // thread is created on every resume.
            playing = true;
            // Initialize the instance of Thread
            gameThread = new Thread(RunGame);

            gameThread.Start();
            compass.Resume();
            soundPool.AutoResume();
        }

        /// <summary>
        /// Only once the game is over does it clear the score and return the game's own EndGame
        /// result; while running it returns false.
        /// </summary>
        public bool EndGame()
        {
            if (!score.IsGameRunning())
            {
                score.Clear();
                return game.EndGame();
            }
            return false;
        }

        /// <summary>
        /// Once the game is over, sends a back press to the hosting GameActivity so it leaves the
        /// game screen.
        /// </summary>
        public void ResetGameOver()
        {
            if (!score.IsGameRunning())
            {
                // Finish active activity, exit to menu
                ((GameActivity)context).OnBackPressed();
            }
        }

        public override bool OnTouchEvent(MotionEvent motionEvent)
        {
            // The base handler runs first, but its result is ignored and every event is reported
            // as handled.
            base.OnTouchEvent(motionEvent);

            // The mask drops the pointer-index bits so multi-touch events still match these
            // actions.
            switch (motionEvent.Action & MotionEventActions.Mask)
            {
                // A pressed gesture has started
                case MotionEventActions.Down:
                    // A press in a running game with the options pane closed goes to the
                    // control-area hook; with manual heading, a press in the upper half of the
                    // viewport sets the drag reference.
                    if (!optionsPaneOpen)
                    {
                        if (score.IsGameRunning())
                        {
                            float xx = motionEvent.GetX();
                            float yy = motionEvent.GetY();
                            ProcessControlAreaDown(xx, yy);
                            if (!use_compass)
                            {
                                if (yy < controlAreaTop / 2)
                                {
                                    compass_x = xx;
                                }
                            }
                        }
                    }
                    break;
                // A change has happened during a press gesture
                case MotionEventActions.Move:
                    // Dragging in the upper half of the viewport turns the manual heading by a
                    // tenth of a degree per pixel once the drag passes 10 px; e.g. 50 px right
                    // adds 5 degrees, wrapping above 180 or below -179. Smaller moves leave
                    // compass_x alone so they build up.
                    if (!optionsPaneOpen)
                    {
                        if (score.IsGameRunning())
                        {
                            float xx = motionEvent.GetX();
                            float yy = motionEvent.GetY();
                            ProcessControlAreaMove(xx, yy, charHeightControl);
                            if (!use_compass)
                            {
                                if (yy < controlAreaTop / 2)
                                {
                                    float delta = xx - compass_x;
                                    if (Math.Abs(delta) > 10)
                                    {
                                        if (delta > 0)
                                        {
                                            angle += delta / 10;
                                            if (angle > 180)
                                            {
                                                angle -= 360;
                                            }
                                        }
                                        else
                                        {
                                            angle += delta / 10;
                                            if (angle < -179)
                                            {
                                                angle += 360;
                                            }
                                        }
                                        compass_x = xx;
                                    }
                                }
                            }
                        }
                    }
                    break;
                // A pressed gesture has finished
                case MotionEventActions.Up:
                    // Touch-up handling order: options icon, options pane, locked screen, control
                    // area, then output panes or the radar.
                    float x = motionEvent.GetX();
                    float y = motionEvent.GetY();

                    // The icon toggles the pane in every state, even when stunned or after game
                    // over.
                    if (optionsIcon.Contains(x, y))
                    {
                        // Toggle options pane
                        optionsPaneOpen = !optionsPaneOpen;
                        return true;
                    }
                    if (optionsPaneOpen)
                    {
                        // Handle score frame UI controls
                        bool authorized;
                        // A simulation control button beeps. When authorized, a running game is
                        // ended as aborted and paused; after game over the loop is stopped and the
                        // screen locked. The 200 ms sleep gives the game thread time to finish
                        // before the activity goes back.
                        if (game.ProcessSimulationControlButtons(x, y, out authorized))
                        {
                            soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                            if (authorized)
                            {
                                if (score.IsGameRunning())
                                {
                                    // 1 is Aborted game
                                    game.SetGameOver(AwayTeamScore.GAME_OVER_END, 
                                        (int)(Environment.TickCount - score.GetStartTime()), role);
                                    game.SetPaused(true);
                                }
                                else
                                {
                                    playing = false;
                                    optionsPaneOpen = false;
                                    stun_locked = true;
                                    // critical timing; ensure that other thread pauses
                                    Thread.Sleep(200);
                                    ((GameActivity) context).OnBackPressed();
                                }
                            }
                        }
                        // Now options panel stuff
                        if (options_bounds != null)
                        {
                            // Each toggle flips its setting and beeps; turning auto fire off also
                            // releases any held fire. Without a gyroscope the gyro toggle only
                            // plays the error sound and returns at once.
                            for (int i = 0; i < options_bounds.Length; i++)
                            {
                                if (options_bounds[i].Contains(x, y))
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            viewport.ShowArc(!viewport.IsShowArc());
                                            break;
                                        case 1:
                                            auto_fire = !auto_fire;
                                            auto_fire_firing = false;
                                            break;
                                        case 2:
                                            show_warn = !show_warn;
                                            break;
                                        case 3:
                                            if (!compass.IsGyroscope())
                                            {
                                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                                return true;
                                            }
                                            compass.SetGyroActive(!compass.IsGyroActive());
                                            break;
                                        case 4:
                                            compass.SetMagActive(!compass.IsMagActive());
                                            break;
                                        case 5:
                                            use_compass = !use_compass;
                                            break;
                                    }
                                    soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                                }
                            }
                        }
                        ((GameActivity)context).ResetHide();
                        return true;
                    }
                    // A stunned screen or an unknown heading sends every tap to the locked
                    // handler.
                    if (stun_locked || float.IsNaN(angle))
                    {
                        ProcessControlAreaLocked();
                        return true;
                    }
                    // Below controlAreaTop the zoom buttons come first, with zoom out allowed only
                    // up to 3 and zoom in only down to 0 (the error sound plays otherwise); other
                    // control-area taps go to the subclass only while the game runs.
                    if (y > controlAreaTop)
                    {
                        // Handle UI controls
                        if (zoom_out_button.Contains(x, y))
                        {
                            if (zoom > 2)
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                            }
                            else
                            {
                                soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                                zoom = zoom + 1;
                                ZoomInOut(zoom);
                            }
                            return true;
                        }
                        if (zoom_in_button.Contains(x, y))
                        {
                            if (zoom < 1)
                            {
                                soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                            }
                            else
                            {
                                soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                                zoom = zoom - 1;
                                ZoomInOut(zoom);
                            }
                            return true;
                        }

                        if (score.IsGameRunning())
                        {
                            ProcessControlAreaClick(x, y, game.IsPaused());
                        }
                    }
                    else
                    {
                        if (!game.IsPaused())
                        {
                            // On an unpaused radar, a tap in an output pane goes to the selected
                            // object's pane handler, and any other tap selects on the radar.
                            if (leftAreaRect.Contains(x, y) || rightAreaRect.Contains(x, y))
                            {
                                if (objectSelected != null)
                                {
                                    int state;
                                    if (leftAreaRect.Contains(x, y))
                                    {
                                        state = objectSelected.LeftTextClick(role, this);
                                    }
                                    else
                                    {
                                        state = objectSelected.RightTextClick(role, this);
                                    }
                                    // Pane results: 1 plays the error sound (with a console's
                                    // warning text), 3 reload-activates the object and 2
                                    // unload-deactivates it; other results do nothing.
                                    switch (state)
                                    {
                                        // Error
                                        case 1:
                                            if (objectSelected is ConsoleObject console)
                                            {
                                                SetWarnMessage(console.GetWarnMessage());
                                            }
                                            soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                                            break;
                                        // Reload
                                        case 3:
                                            soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1);
                                            game.SetObjectActive(objectSelected, true);
                                            break;
                                        // Unload
                                        case 2:
                                            soundPool.Play(unloadID, unloadVol, unloadVol, 0, 0, 1);
                                            game.SetObjectActive(objectSelected, false);
                                            break;

                                    }
                                }
                            }
                            else
                            {
                                // Hit-testing happens in viewport coordinates via
                                // ProcessViewportClick.
                                ProcessViewportClick(x, y);
                            }
                        }
                    }
                    break;



            }
            return true;
        }
        /// <summary>
        /// Under the lock: clears the old selection in the game, asks the viewport for the object
        /// at the tap (x shifted by offset into viewport space, possibly null), passes the result
        /// to the hook, then marks it selected.
        /// </summary>
        protected virtual void ProcessViewportClick(float x, float y)
        {
            lock (this)
            {
                if (objectSelected != null)
                {
                    game.SetSelected(objectSelected, false, role_selection);
                }
                objectSelected = viewport.FindSelectedObject(angle, x - offset, y,
                    GetMapEnumerable(0));
                ProcessObjectSelected(objectSelected);
                if (objectSelected != null)
                {
                    game.SetSelected(objectSelected, true, role_selection);
                }
            }

        }

        protected virtual void ProcessObjectSelected(AwayTeamObject obj) { }

        /// <summary>
        /// A tap while locked only releases held auto fire.
        /// </summary>
        protected virtual void ProcessControlAreaLocked()
        {
            if (auto_fire && auto_fire_firing)
            {
                auto_fire_firing = false;
            }
        }

        /// <summary>
        /// With auto fire on, pressing Fire in blaster mode or as a marine fires at once and then
        /// keeps firing from Update each frame until a touch-up or pause releases it.
        /// </summary>
        protected virtual void ProcessControlAreaDown(float x, float y)
        {
            if (auto_fire && primary_button.Contains(x, y))
            {
                if (blaster_mode || role == AwayTeamGame.MARINE)
                {
                    if (!game.IsPaused())
                    {
                        ProcessBlasterButton();
                        auto_fire_firing = true;
                    }
                }
            }
        }

        protected virtual void ProcessControlAreaMove(float x, float y, float charHeight)
        {
        }



        /// <summary>
        /// Maps a tap to a role button; if more than one contains the point the last wins. It
        /// stores the 1-based role and beeps, and returns false when no button was hit.
        /// </summary>
        protected bool ProcessControlAreaSelectPlayer(float x, float y)
        {
            int index = -1;
            for (int j = 0; j < 5; j++)
            {
                if (buttons[j].Contains(x, y))
                {
                    index = j;
                }
            }
            if (index != -1)
            {
                // update player selector
                player_selected = index + 1;
                soundPool.Play(uibeepID, uibeepVol, uibeepVol, 0, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles the give-cell and back buttons, returning true when either was hit. A transfer
        /// plays the error sound when no player is selected, the target is this player,
        /// IsRoleAvailable is true for the target, or no cell is left. Otherwise it spends one cell
        /// and sends command 0 for the target role. Taps while paused are swallowed, and back
        /// leaves blaster mode and releases auto fire.
        /// </summary>
        protected bool ProcessControlAreaClickBack(float x, float y)
        {
            if (give_cell_button.Contains(x, y))
            {
                if (game.IsPaused())
                {
                    return true;
                }
                // Transfer power cell
                if (player_selected == 0 || player_selected - 1 == role || IsRoleAvailable(player_selected - 1) || power_cells < 1)
                {
                    soundPool.Play(errorID, errorVol, errorVol, 0, 0, 1);
                }
                else
                {
                    soundPool.Play(unloadID, unloadVol, unloadVol, 0, 0, 1);
                    power_cells--;
                    game.PowerCellCommand(0, player_selected - 1);
                }
                return true;
            }
            if (back_button.Contains(x, y))
            {
                soundPool.Play(unloadID, unloadVol, unloadVol, 0, 0, 1);
                blaster_mode = false;
                auto_fire_firing = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any touch-up routed here releases held auto fire. Fire only shoots on tap when auto fire
        /// is off, since auto fire already shot on press. Reload plays a misfire when the blaster
        /// is full or no cell is left; otherwise it spends a cell, refills shots and sends command
        /// 1 for the technician role.
        /// </summary>
        protected bool ProcessControlAreaClickBlaster(float x, float y)
        {
            if (auto_fire && auto_fire_firing)
            {
                auto_fire_firing = false;
            }
            if (primary_button.Contains(x, y))
            {
                if (!auto_fire)
                {
                    if (!game.IsPaused())
                    {
                        ProcessBlasterButton();
                    }
                }
                return true;
            }
            if (reload_button.Contains(x, y))
            {
                if (game.IsPaused())
                {
                    return true;
                }
                if (shots == max_shots || power_cells < 1)
                {
                    soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1);
                }
                else
                {
                    soundPool.Play(reloadID, reloadVol, reloadVol, 0, 0, 1);
                    power_cells--;
                    shots = max_shots;
                    game.PowerCellCommand(1, AwayTeamGame.TECHNICIAN);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fires one blaster shot: rate-limits, spends ammunition, chooses a target in the firing
        /// arc, and applies damage unless cover causes a miss.
        /// </summary>
        private void ProcessBlasterButton()
        {
            // ensure that user cannot spam the fire button at speed
            if (last_shot_fired != -1)
            {
                long click_time = Environment.TickCount - last_shot_fired;
                if (click_time < AwayTeamGame.FIRE_RATE)
                {
                    return;
                }
            }

            // The time is stamped before the ammo check, so an empty click also starts the
            // FIRE_RATE wait.
            last_shot_fired = Environment.TickCount;
            if (shots < 1)
            {
                soundPool.Play(misfireID, misfireVol, misfireVol, 0, 0, 1);
                SetWarnMessage("Reload blaster");
                last_warn_time = Environment.TickCount;
                auto_fire_firing = false;
            }
            else
            {
                soundPool.Play(blasterID, blasterVol, blasterVol, 0, 0, 1);
                score.ShotFired();
                // Category 1 matches UpdateScore's shots-fired case, sending the new total to the
                // game.
                game.UpdateScoreCommand(1, score.GetShotsFired());
                shots -= 1;
                // If current object selected <10 and in angle, then apply shot
                // Otherwise, choose nearest in angle target
                lock (this)
                {
                    // The current target is kept only when it is an enemy within LONG_RANGE and
                    // inside the blaster angle; otherwise the map is searched, from index 0 when
                    // retargeting or from NON_COVER_INDEX when the selection is a non-enemy still
                    // in range.
                    bool retarget = (objectSelected == null || objectSelected.Dist > AwayTeamGame.LONG_RANGE || !objectSelected.IsWithinBlasterAngle(angle));
                    if (retarget || !(objectSelected is EnemyObject))
                    {
                        bool found = false;
                        float angleFound = AwayTeamGame.BLASTER_ANGLE;

                        IEnumerator<AwayTeamObject> enumerator = GetMapEnumerable(retarget ? 0 : AwayTeamGame.NON_COVER_INDEX).GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            AwayTeamObject obj = enumerator.Current;
                            // Cover and enemy objects within range and angle compete. Each new
                            // match must be at least as close to the heading as the best so far,
                            // and that best offset narrows the window. When a match sits at
                            // NON_COVER_INDEX the window widens back to BLASTER_ANGLE, so that
                            // object can replace better-aligned cover found earlier.
                            if (obj is CoverObject || obj is EnemyObject)
                            {
                                if ((obj.Dist < AwayTeamGame.LONG_RANGE) && obj.IsWithinBlasterAngle(angle))
                                {
                                    if (((GameEnumerator)enumerator).GetIndex() == AwayTeamGame.NON_COVER_INDEX)
                                    {
                                        angleFound = AwayTeamGame.BLASTER_ANGLE;
                                    }
                                    float angleCheck = obj.Angle - angle;
                                    // Wraps the bearing difference into -180 to 180, e.g. an
                                    // object at 170 with heading -170 gives 340, then -20.
                                    angleCheck += (angleCheck > 180) ? -360 : (angleCheck < -180) ? 360 : 0;
                                    if ((angleCheck >= -angleFound) && (angleCheck <= angleFound))
                                    {
                                        if (objectSelected != null)
                                        {
                                            game.SetSelected(objectSelected, false, role_selection);
                                        }
                                        game.SetSelected(obj, true, role_selection);
                                        objectSelected = obj;
                                        found = true;
                                        angleFound = Math.Abs(angleCheck);
                                    }
                                }
                            }
                        }
                        // With no target the method returns; the shot is still spent and counted.
                        if (!found){
                            return;
                        }
                    }
                    float damage = objectSelected.GetHPDamage(setting);

                    // An enemy behind cover is missed when beyond SHORT_RANGE, or otherwise when
                    // Random() exceeds 0.5, with a ricochet and warning. An enemy beyond
                    // SHORT_RANGE takes half damage, e.g. 10 becomes 5.
                    if (objectSelected is EnemyObject enemy)
                    {
                        if (enemy.IsBehindCover())
                        {
                            if (enemy.Dist > AwayTeamGame.SHORT_RANGE || AwayTeamGame.Random() > .5)
                            {
                                // Miss
                                soundPool.Play(ricochetID, ricochetVol, ricochetVol, 0, 0, 1);
                                SetWarnMessage("Enemy under cover");
                                return;
                            }
                        }
                        if (enemy.Dist > AwayTeamGame.SHORT_RANGE){
                            damage = damage/2;
                        }
                    }
                    game.BlasterFired(damage, objectSelected, setting);
                }
            }
        }
    }
}
