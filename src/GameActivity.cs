using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Views;

namespace ArtemisAway
{
    [Activity (Label = "@string/app_name", Theme = "@style/AppTheme", MainLauncher = false)]
    public class GameActivity : AppCompatActivity {
        public const string ROLE_MESSAGE = "ArtemisAwayTeam.ROLE";
        private AwayTeamView view;
        private bool hidden;

        protected override void OnCreate (Bundle savedInstanceState) {
            base.OnCreate (savedInstanceState);

            AwayTeamGame game = AwayTeamGame.GetGame ();
            // Without a role in the intent, the player gets the leader's view.
            int role = Intent.GetIntExtra (ROLE_MESSAGE, AwayTeamGame.LEADER);

            Android.Graphics.Point size = new();
            // The views are built for the full display size in pixels.
            this.WindowManager.DefaultDisplay.GetSize (size);
            switch (role) {
                case AwayTeamGame.SCOUT: view = new ScoutView (this, game, size.X, size.Y); break;
                case AwayTeamGame.MARINE: view = new MarineView (this, game, size.X, size.Y); break;
                case AwayTeamGame.DOCTOR: view = new DoctorView (this, game, size.X, size.Y); break;
                case AwayTeamGame.TECHNICIAN: view = new TechnicianView (this, game, size.X, size.Y); break;
                // Any role number not listed also gets the leader's view.
                default: view = new LeaderView (this, game, size.X, size.Y); break;
            }
            SetContentView (view);
            // The view is registered with the game before the joiner's ready message is sent again
            // below, so the scenario has a view to reach.
            game.SetPlayerView (role, view);
            game.SetActivity (this);
            // A joiner's view said it was ready before it was registered to take the scenario: say it again
            if (game is AwayTeamClient) {
                game.InitializeRole (0, role);
            }
        }

        protected override void OnResume () {
            base.OnResume ();
            view.Resume ();
            // A game that ended while the screen was away goes back to role selection
            view.ResetGameOver ();
        }

        protected override void OnPause () {
            base.OnPause ();
            view.Pause ();
        }

        public override void OnBackPressed () {
            // A finished game is cleared before leaving the game screen
            view.EndGame ();
            base.OnBackPressed ();
        }

        // Hides the system bars once while the options pane is open
        public void CallHideOnce () {
            // The flag lets only one hide request reach the UI thread until ResetHide clears it.
            if (!hidden) {
                hidden = true;
                RunOnUiThread (() => {
                    // The binding types this property as StatusBarVisibility, so the combined
                    // SystemUiFlags are cast to it.
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.Fullscreen
                        | SystemUiFlags.HideNavigation | SystemUiFlags.ImmersiveSticky);
                });
            }
        }

        // After a touch the bars may show again, so they are hidden once more
        public void ResetHide () {
            hidden = false;
        }
    }
}
