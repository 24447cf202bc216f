/*
 * Shows the five role buttons and the connection status, and keeps them in step with the shared
 * game. The host reuses the game already made and shows its address. A joiner makes a client for
 * the address in the intent and registers it as the shared game, or keeps the existing client when
 * the screen is recreated. Picking a role tells the game and opens the game screen, and coming
 * back here releases that role. Back closes a joiner's connection but does not destroy the host's
 * game.
 */
using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Widget;
using Android.Content;
using System;

namespace ArtemisAway
{
    [Activity (Label = "@string/app_name", Theme = "@style/AppTheme", MainLauncher = false)]
    public class RoleActivity : AppCompatActivity {
        private AwayTeamGame game;
        private bool is_host;
        /// <summary>
        /// -1 while no role is held; otherwise the index of the button chosen, kept so OnResume can
        /// release it.
        /// </summary>
        private int role = -1;
        private string connection = "";
        private string[] roleNames;
        private Button[] roleButtons;
        private TextView statusTextView;

        protected override void OnCreate (Bundle savedInstanceState) {
            base.OnCreate (savedInstanceState);
            SetContentView (Resource.Layout.layout_role);

            roleNames = Resources.GetStringArray (Resource.Array.role_names);
            statusTextView = FindViewById<TextView> (Resource.Id.statusTextView);
            // The button order must match role_names, because the array index is the role number
            // passed to SelectRole and IsRoleAvailable and used to pick each button's label.
            roleButtons = new Button[] {
                FindViewById<Button> (Resource.Id.leaderButton),
                FindViewById<Button> (Resource.Id.scoutButton),
                FindViewById<Button> (Resource.Id.marineButton),
                FindViewById<Button> (Resource.Id.doctorButton),
                FindViewById<Button> (Resource.Id.technicianButton)
            };
            foreach (Button button in roleButtons) {
                button.Click += RoleClicked;
            }

            is_host = Intent.GetBooleanExtra (MainActivity.IS_HOST_MESSAGE, false);
            if (is_host) {
                game = AwayTeamGame.GetGame ();
                // The host's shared game is cast to the server so that its address becomes the
                // status text.
                connection = ((AwayTeamServer)game).GetIpAddress ();
                game.SetActivity (this);
            } else if (savedInstanceState != null && AwayTeamGame.GetGame () is AwayTeamClient client) {
                // the screen was made again (a rotation): the joiner keeps its connection
                game = client;
                game.SetActivity (this);
            } else {
                string address = Intent.GetStringExtra (MainActivity.ADDRESS_MESSAGE);
                connection = "Connecting to " + address;
                game = new AwayTeamClient (address, AwayTeamGame.SERVER_SOCKET_PORT, Application.Context);
                AwayTeamGame.SetGame (game);
                game.SetActivity (this);
                game.CheckConnection ();
            }
        }

        protected override void OnResume () {
            base.OnResume ();
            game.SetActivity (this);
            // Coming back from the game screen releases the role
            if (role != -1) {
                // Player 0 drops its role (-1) and the role is marked available again, so the
                // OnGameUpdated call below enables its button.
                game.SelectRole (0, -1);
                game.SetRoleAvailable (role);
                role = -1;
            }
            OnGameUpdated ();
        }

        public override void OnBackPressed () {
            if (!is_host) {
                // Only a joiner's client is destroyed here. Clearing the shared game makes the
                // next OnCreate build a fresh client instead of reusing this one.
                game.Destroy ();
                AwayTeamGame.SetGame (null);
            }
            base.OnBackPressed ();
        }

        public void RoleClicked (object sender, EventArgs e) {
            // IndexOf gives 0 for the leader button through 4 for the technician button, and that
            // index is the role sent to the game and to GameActivity.
            role = Array.IndexOf (roleButtons, sender);
            game.SelectRole (0, role);

            Intent intent = new Intent (this, typeof(GameActivity));
            intent.PutExtra (GameActivity.ROLE_MESSAGE, role);
            StartActivity (intent);
        }

        // called on the UI thread with the server's welcome or the state of the connection
        public void OnGameConnected (string response) {
            connection = response;
            OnGameUpdated ();
        }

        // called on the UI thread when the roles taken have changed
        public void OnGameUpdated () {
            for (int i = 0; i < roleButtons.Length; i++) {
                bool available = game.IsRoleAvailable (i);
                roleButtons[i].Text = roleNames[i] + (available ? " - Available" : " - Taken");
                roleButtons[i].Enabled = available;
            }
            string status = connection;
            if (game is AwayTeamServer server) {
                // Each connected client adds a line below the connection text, so two clients give
                // three lines in all.
                for (int i = 0; i < server.GetClientCount (); i++) {
                    status = status + "\n" + server.GetClientInfo (i, roleNames);
                }
            }
            statusTextView.Text = status;
        }

        public void ConnectionChanged (string ipAddressText) {
            connection = ipAddressText;
            OnGameUpdated ();
        }
    }
}
