/*
 * Runs the launcher screen with host, join and credits buttons, a version label and a UI beep.
 * Host opens HostActivity. Join checks Wi-Fi, network access, a non-empty address and a successful
 * AwayTeamClient.PingServer before opening RoleActivity with the address and a false host flag.
 * Host and join disable their button on tap; join re-enables it on any failed check, and OnResume
 * re-enables both.
 */
using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Widget;
using Android.Content;
using Android.Media;
using Java.Lang;
using System.Linq;

namespace ArtemisAway
{
	[Activity (Label = "@string/app_name", Theme = "@style/AppTheme", MainLauncher = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Unspecified)]
    public class MainActivity : AppCompatActivity  
	{
        /// <summary>
        /// Intent extra keys. HostActivity sets IS_HOST_MESSAGE to true, and JoinMessage sets it to
        /// false along with the address.
        /// </summary>
        public const string IS_HOST_MESSAGE = "ArtemisAwayTeam.IS_HOST";
        public const string ADDRESS_MESSAGE = "ArtemisAwayTeam.ADDRESS";
        protected int uibeepID = -1;
        protected float uibeepVol = 0.4f;
        protected SoundPool soundPool;
        /// <summary>
        /// Builder kept between taps. A null value means it must be rebuilt together with its text
        /// view.
        /// </summary>
        private AlertDialog.Builder creditsDialog;

        protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			// Set our view from the "main" layout resource
			SetContentView(Resource.Layout.activity_main);

            Button hostButton = FindViewById<Button> (Resource.Id.hostButton);
            Button joinButton = FindViewById<Button> (Resource.Id.joinButton);
            Button creditsButton = FindViewById<Button> (Resource.Id.creditsButton);

            hostButton.Click += HostMessage;
            joinButton.Click += JoinMessage;
            creditsButton.Click += CreditsPopup;

            AudioAttributes aa = new AudioAttributes.Builder()
                .SetContentType(AudioContentType.Music) // CONTENT_TYPE_MUSIC
                .SetUsage(AudioUsageKind.Game) // USAGE_GAME
                .Build();

            soundPool = new SoundPool.Builder ()
                .SetMaxStreams (10)
                .SetAudioAttributes (aa)
                .Build ();
            uibeepID = soundPool.Load (this, Resource.Raw.beep10, 0);

            VolumeControlStream = Android.Media.Stream.Music;

            string version = "Version " + Resources.GetString (Resource.String.app_version);

            TextView textView = (TextView)FindViewById (Resource.Id.versionTextView);
            textView.Text = version;

            // Same orientation rule as HostActivity: with Y as the long side, Y/X below 1.556
            // forces sensor landscape and above 2 forces portrait.
            Android.Graphics.Point size = new();
            this.WindowManager.DefaultDisplay.GetSize(size);
            if (size.X > size.Y) {
                // swap x and y
                var tmp = size.X;
                size.X = size.Y;
                size.Y = tmp;
            }
            if ((float)size.Y / (float)size.X < 1.556f) {
                RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape;
            }
            if ((float)size.Y / (float)size.X > 2f) {
                // Tall and thin
                RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            }
        }

        /// <summary>
        /// Re-enables the buttons that the tap handlers left disabled after starting another
        /// activity.
        /// </summary>
        protected override void OnResume () {
            base.OnResume ();
            Button hostButton = FindViewById<Button> (Resource.Id.hostButton);
            Button joinButton = FindViewById<Button> (Resource.Id.joinButton);

            hostButton.Enabled = true;
            joinButton.Enabled = true;
        }

        protected override void OnDestroy () {
            base.OnDestroy ();
            soundPool.Release ();
        }

        /// <summary>
        /// Disabled so repeated taps cannot open several host screens; OnResume enables it again.
        /// </summary>
        public void HostMessage (object sender, System.EventArgs a) {
            FindViewById<Button> (Resource.Id.hostButton).Enabled = false;
            soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
            Intent intent = new Intent (this, typeof(HostActivity));
            StartActivity (intent);
        }

        public void JoinMessage (object sender, System.EventArgs a) {
            FindViewById<Button> (Resource.Id.joinButton).Enabled = false;
            soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);

            // First, check if a wifi connection is active
            var profiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;
            // Wi-Fi must be among the active profiles, and network access must be neither None nor
            // Unknown. Each failure shows a toast and re-enables the join button.
            if (profiles.Contains(Xamarin.Essentials.ConnectionProfile.WiFi)) {
                // Next, check if wifi connection has network access
                var access = Xamarin.Essentials.Connectivity.NetworkAccess;
                if (access == Xamarin.Essentials.NetworkAccess.None
                        || access == Xamarin.Essentials.NetworkAccess.Unknown) {
                    Toast.MakeText (Application.Context, Resource.String.connected_no_ip_message, ToastLength.Short).Show();
                    FindViewById<Button> (Resource.Id.joinButton).Enabled = true;
                    return;
                }
            } else {
                Toast.MakeText (Application.Context, Resource.String.no_connected_message, ToastLength.Short).Show();
                FindViewById<Button> (Resource.Id.joinButton).Enabled = true;
                return;
            }

            // The intent is started only when the address is non-empty and PingServer returns
            // true.
            Intent intent = new Intent (this, typeof(RoleActivity));

            string ipAddress = FindViewById<EditText> (Resource.Id.editText).Text;
            if (System.String.IsNullOrEmpty (ipAddress)) {
                Toast.MakeText (Application.Context, Resource.String.no_ip_message, ToastLength.Short).Show ();
                FindViewById<Button> (Resource.Id.joinButton).Enabled = true;
            } else if (!AwayTeamClient.PingServer (ipAddress)) {
                Toast.MakeText (Application.Context, Resource.String.valid_ip_message, ToastLength.Short).Show ();
                FindViewById<Button> (Resource.Id.joinButton).Enabled = true;
            } else {
                intent.PutExtra (ADDRESS_MESSAGE, ipAddress);
                intent.PutExtra (IS_HOST_MESSAGE, false);
                StartActivity (intent);
            }
        }

        public void CreditsPopup (object sender, System.EventArgs a) {
            if (creditsDialog == null) {
                creditsDialog = new AlertDialog.Builder (this);
                creditsDialog.SetTitle ("Artemis Away Team");

                var scroll = new ScrollView (this);
                var display_view = new TextView (this) {
                    Text = Resources.GetString (Resource.String.credits)
                };
                display_view.SetPadding (32, 0, 16, 0);
                scroll.AddView (display_view);
                creditsDialog.SetView (scroll);
                // OnClick disposes and clears the builder, so the next tap builds a fresh dialog.
                creditsDialog.SetNegativeButton ("OK", OnClick);
            }
            try {
                creditsDialog.Show ();
            } catch (System.Exception) {
                // If an exception gets thrown (such as if the activity goes into pause) the
                // view containing the display text needs to be re-initialized, otherwise
                // the popup has no text.
                creditsDialog = null;
            }
        }
        // called by Credits Dialog Negative close button
        public void OnClick(object sender, Android.Content.DialogClickEventArgs e) {
            // Dispose then clear the reference so CreditsPopup recreates the builder next time.
            creditsDialog.Dispose ();
            creditsDialog = null;
        }
	}
}
