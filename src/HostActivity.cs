/*
 * Runs the host setup screen. It obtains or creates the shared AwayTeamServer and lets the host
 * pick a category with radio buttons and set difficulty, movement, scenario, terrain and race with
 * spinners. On start it generates the map and scenario, then opens RoleActivity as host.
 * Radio-button clicks set the category and refill the scenario spinner; spinner changes rebuild
 * the help text for the current category through BuildHelpText, which reads the spinners' current
 * positions. Lifecycle calls pause, resume and finally destroy the server, and ConnectionChanged
 * shows connection status text.
 */
using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Widget;
using Android.Content;
using Android.Media;
using Android.Views;
using Java.Lang;
using System.Collections.Generic;
using System;

namespace ArtemisAway
{
    [Activity (Label = "@string/app_name", Theme = "@style/AppTheme", MainLauncher = false)]
    public class HostActivity : AppCompatActivity {
        /// <summary>
        /// Shared game instance, also registered with AwayTeamGame. This activity owns it until
        /// OnDestroy destroys it and clears the registration.
        /// </summary>
        private AwayTeamServer server;
        /// <summary>
        /// Sound id returned by SoundPool.Load in OnPostCreate; it is -1 until then.
        /// </summary>
        private int uibeepID = -1;
        private readonly float uibeepVol = 0.4f;
        private SoundPool soundPool;
        private Button startButton;
        private TextView helpTextView;
        /// <summary>
        /// Values 0, 1 and 2 pick the torsafen, job and evan help and scenario arrays. Value 3 is
        /// set by atButton, and for it ItemSelected leaves the help text alone.
        /// </summary>
        private int category;
        private Spinner diffSpinner, moveSpinner, scenarioSpinner, terrainSpinner, raceSpinner;
        /// <summary>
        /// Stays false until raceSpinner reports a selection. Until then ItemSelected only records
        /// positions, so the selections spinners report when first laid out cause no beep and no
        /// help change.
        /// </summary>
        private bool callback_initialized;
        /// <summary>
        /// Last position seen for each spinner, used to ignore reselection of the same item.
        /// </summary>
        private int diff_pos, move_pos, scenario_pos, terrain_pos, race_pos;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);

            // Set our view from the "Host" layout resource
            SetContentView(Resource.Layout.layout_host);

            // There are three cases for the shared game. If there is none yet, a server is
            // created. A client left from joining is destroyed and replaced. An existing server is
            // reused, but paused and with its map cleared so that a new map can be generated on
            // start.
            if (AwayTeamGame.GetGame() == null)
            {
                server = new AwayTeamServer(Application.Context);
                AwayTeamGame.SetGame(server);
            }
            // Ensure connecting to new Artemis game properly intializes AwayTeamServer
            else if (AwayTeamGame.GetGame() is AwayTeamClient) {
                AwayTeamGame.GetGame().Destroy();
                AwayTeamGame.SetGame(null);
                server = new AwayTeamServer(Application.Context);
                AwayTeamGame.SetGame(server);
            }
            else
            {
                server = (AwayTeamServer)AwayTeamGame.GetGame();
                server.SetPaused(true);
                server.ClearMap();
            }

            startButton = FindViewById<Button>(Resource.Id.startButton);
            helpTextView = FindViewById<TextView>(Resource.Id.helpTextView);
            diffSpinner = FindViewById<Spinner>(Resource.Id.diffSpinner);
            moveSpinner = FindViewById<Spinner>(Resource.Id.moveSpinner);
            scenarioSpinner = FindViewById<Spinner>(Resource.Id.scenarioSpinner);
            terrainSpinner = FindViewById<Spinner>(Resource.Id.terrainSpinner);
            raceSpinner = FindViewById<Spinner>(Resource.Id.raceSpinner);

            // Volume keys adjust the music stream, matching the Music content type given to the
            // SoundPool.
            VolumeControlStream = Android.Media.Stream.Music;

            // GetSize reports the size in the current orientation. After the swap X is the short
            // side and Y the long side, so the ratio Y/X is at least 1 whichever way the device is
            // held.
            Android.Graphics.Point size = new();
            this.WindowManager.DefaultDisplay.GetSize(size);
            if (size.X > size.Y) {
                // swap x and y
                var tmp = size.X;
                size.X = size.Y;
                size.Y = tmp;
            }
            // Worked ratios: 1200x1600 gives 1.33, below 1.556, so landscape is forced; 1080x2400
            // gives 2.22, above 2, so portrait is forced; 1080x1920 gives 1.78 and leaves the
            // orientation unchanged.
            if ((float)size.Y / (float)size.X < 1.556f) {
                RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape;
            }
            if ((float)size.Y / (float)size.X > 2f) {
                // Tall and thin
                RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            }
		}

        protected override void OnPostCreate (Bundle savedInstanceState) {
            base.OnPostCreate (savedInstanceState);

            AudioAttributes aa = new AudioAttributes.Builder()
                .SetContentType(AudioContentType.Music) // CONTENT_TYPE_MUSIC
                .SetUsage(AudioUsageKind.Game) // USAGE_GAME
                .Build();

            soundPool = new SoundPool.Builder()
                .SetMaxStreams (10)
                .SetAudioAttributes (aa)
                .Build ();
            // Play uses this returned id for every UI beep on this screen.
            uibeepID = soundPool.Load (this, Resource.Raw.beep10, 0);

            // The scenario spinner starts with the first entry of the category array, which
            // matches the default category 0.
            List<string> choices = new List<string> ();
            choices.Add (Resources.GetStringArray (Resource.Array.category)[0]);
            var adapter = new ArrayAdapter (this, Android.Resource.Layout.SimpleSpinnerItem, choices);
            adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
            scenarioSpinner.Adapter = adapter;
            // Reset before the handlers are attached so that the initial selection events are
            // ignored, as described in ItemSelected.
            callback_initialized = false;
            diffSpinner.ItemSelected += ItemSelected;
            moveSpinner.ItemSelected += ItemSelected;
            scenarioSpinner.ItemSelected += ItemSelected;
            terrainSpinner.ItemSelected += ItemSelected;
            raceSpinner.ItemSelected += ItemSelected;

            RadioButton torsafen_button = FindViewById<RadioButton> (Resource.Id.torsafenButton);
            RadioButton job_button = FindViewById<RadioButton> (Resource.Id.jobButton);
            RadioButton evan_button = FindViewById<RadioButton> (Resource.Id.evanButton);
            RadioButton at_button = FindViewById<RadioButton> (Resource.Id.atButton);
            startButton.Click += RoleMessage;
            torsafen_button.Click += RadioButtonClicked;
            job_button.Click += RadioButtonClicked;
            evan_button.Click += RadioButtonClicked;
            at_button.Click += RadioButtonClicked;

            // Registers this activity with the server before checking the connection.
            server.SetActivity(this);
            server.CheckConnection ();

            // A checked job or evan button is replayed through RadioButtonClicked so the category,
            // help text and scenario list match it. The torsafen button needs no replay, because
            // category 0 and its scenario list are already the defaults.
            if (job_button.Checked) {
                job_button.CallOnClick();
            }
            if (evan_button.Checked) {
                evan_button.CallOnClick();
            }
        }

        /// <summary>
        /// Destroys the server and clears AwayTeamGame, so the next HostActivity.OnCreate takes the
        /// create-new branch.
        /// </summary>
        protected override void OnDestroy () {
            base.OnDestroy ();
            server.Destroy ();
            AwayTeamGame.SetGame (null);
            soundPool.Release ();
        }

        protected override void OnPause () {
            base.OnPause ();

            server.PauseConnection ();
        }

        /// <summary>
        /// Re-enables start after RoleMessage disabled it, unless atButton is checked, which keeps
        /// it disabled.
        /// </summary>
        protected override void OnResume () {
            base.OnResume ();
            RadioButton at_button = FindViewById<RadioButton> (Resource.Id.atButton);
            startButton.Enabled = true;
            if (at_button.Checked) {
                startButton.Enabled = false;
            }

            server.ResumeConnection ();
        }

        /// <summary>
        /// Disables start until OnResume so a second tap cannot generate another map. The map is
        /// rebuilt from the current spinners: difficulty is the diffSpinner position, and terrain
        /// position 0 is passed to GenerateMap as true. The scenario is passed as the spinner's
        /// text, not its position.
        /// </summary>
        public void RoleMessage (object sender, EventArgs a) {
            startButton.Enabled = false;
            soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);

            int difficulty = diffSpinner.SelectedItemPosition;
            int terrain = terrainSpinner.SelectedItemPosition;

            server.ClearMap();
            server.GenerateMap (difficulty, terrain == 0);
            string scenario = scenarioSpinner.SelectedItem.ToString();

            // Passes -1 unless terrain position 0 is selected, in which case the raceSpinner
            // position is passed.
            int shipboardRace = -1;
            if (terrain == 0) {
                shipboardRace = raceSpinner.SelectedItemPosition;
            }
            server.GenerateScenario(scenario, shipboardRace);

            Intent intent = new Intent (this, typeof(RoleActivity));
            // Marks RoleActivity as started by the host; MainActivity passes false when joining.
            intent.PutExtra(MainActivity.IS_HOST_MESSAGE, true);
            StartActivity (intent);
        }

        /// <summary>
        /// Handles all five spinners. It records the new position for the spinner that fired and
        /// keeps the previous one for comparison; old_pos stays 0 for any other sender.
        /// </summary>
        public void ItemSelected (object sender, AdapterView.ItemSelectedEventArgs e) {
            Spinner spinner = (Spinner)sender;
            int new_pos = e.Position;
            int old_pos = 0;
            if (spinner == diffSpinner) {
                old_pos = diff_pos;
                diff_pos = new_pos;
            }
            if (spinner == moveSpinner) {
                old_pos = move_pos;
                move_pos = new_pos;
            }
            if (spinner == scenarioSpinner) {
                old_pos = scenario_pos;
                scenario_pos = new_pos;
            }
            if (spinner == terrainSpinner) {
                old_pos = terrain_pos;
                terrain_pos = new_pos;
            }
            if (spinner == raceSpinner) {
                old_pos = race_pos;
                race_pos = new_pos;
            }

            // Skipped while initializing or when the same item is reselected. Only raceSpinner's
            // event ends initialization, so the first events of the other spinners, and of
            // raceSpinner itself, make no sound.
            if (!callback_initialized || new_pos == old_pos) {
                if (spinner == raceSpinner) {
                    callback_initialized = true;
                }
            }
            else {
                soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);

                // Race applies only to shipboard terrain, so the race spinner is hidden otherwise.
                // The check compares the item text, not its position.
                if (spinner == terrainSpinner) {
                    string selected_terrain = spinner.GetItemAtPosition(new_pos).ToString();
                    if (selected_terrain == "Shipboard") {
                        raceSpinner.Visibility = ViewStates.Visible;
                    } else {
                        raceSpinner.Visibility = ViewStates.Invisible;
                    }
                }

                // Difficulty does not appear in the help, so diffSpinner changes skip the rebuild.
                if (spinner != diffSpinner) {
                    string[] scenario_roles;
                    string[] scenarios;
                    string item;
                    // Mirrors the arrays chosen in RadioButtonClicked. For category 3, or any
                    // value other than 0 to 2, the method returns and the current help text stays.
                    switch (category) {
                        case 0:
                            item = Resources.GetString(Resource.String.coop_help);
                            scenarios = Resources.GetStringArray(Resource.Array.coop_array);
                            scenario_roles = Resources.GetStringArray(Resource.Array.coop_roles_array);
                            break;
                        case 1:
                            item = Resources.GetString(Resource.String.sandbox_help);
                            scenarios = Resources.GetStringArray(Resource.Array.sandbox_array);
                            scenario_roles = Resources.GetStringArray(Resource.Array.sandbox_roles_array);
                            // The scenario spinner holds a single job entry at position 0. Copying
                            // index 1 into index 0 of these local arrays makes BuildHelpText,
                            // which indexes by that position, show the second entry.
                            scenarios[0] = scenarios[1];
                            scenario_roles[0] = scenario_roles[1];
                            break;
                        case 2:
                            item = Resources.GetString(Resource.String.challenge_help);
                            scenarios = Resources.GetStringArray(Resource.Array.challenge_array);
                            scenario_roles = Resources.GetStringArray(Resource.Array.challenge_roles_array);
                            break;
                        default:
                            return;
                    }
                    helpTextView.Text = BuildHelpText (item, scenarios, scenario_roles);
                }
            }
        }

        /// <summary>
        /// Unchecked buttons are ignored. Each category button beeps, stores the category, sets the
        /// start button's state and updates the help text. All but atButton also replace the
        /// scenario spinner's adapter with a one-entry list.
        /// </summary>
        public void RadioButtonClicked (object sender, EventArgs e) {
            RadioButton button = (RadioButton)sender;
            if (!button.Checked) {
                return;
            }

            switch (button.Id) {
                case Resource.Id.torsafenButton: {
                    soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                    category = 0;
                    startButton.Enabled = true;

                    string item = Resources.GetString(Resource.String.coop_help);
                    string[] scenarios = Resources.GetStringArray(Resource.Array.coop_array);
                    string[] scenario_roles = Resources.GetStringArray(Resource.Array.coop_roles_array);

                    helpTextView.Text = BuildHelpText (item, scenarios, scenario_roles);

                    List<string> choices = new List<string> ();
                    choices.Add (Resources.GetStringArray (Resource.Array.category)[0]);
                    var adapter = new ArrayAdapter (this, Android.Resource.Layout.SimpleSpinnerItem, choices);
                    adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
                    scenarioSpinner.Adapter = adapter;
                    break;
                }
                case Resource.Id.jobButton: {
                    soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                    category = 1;
                    startButton.Enabled = true;

                    string item = Resources.GetString(Resource.String.sandbox_help);
                    string[] scenarios = Resources.GetStringArray(Resource.Array.sandbox_array);
                    string[] scenario_roles = Resources.GetStringArray(Resource.Array.sandbox_roles_array);

                    // Same index-1 substitution as in ItemSelected.
                    scenarios[0] = scenarios[1];
                    scenario_roles[0] = scenario_roles[1];

                    helpTextView.Text = BuildHelpText (item, scenarios, scenario_roles);

                    List<string> choices = new List<string> ();
                    // Uses index 1 of sandbox_category, matching the index-1 entries copied above.
                    choices.Add (Resources.GetStringArray (Resource.Array.sandbox_category)[1]);
                    var adapter = new ArrayAdapter (this, Android.Resource.Layout.SimpleSpinnerItem, choices);
                    adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
                    scenarioSpinner.Adapter = adapter;
                    break;
                }
                case Resource.Id.evanButton: {
                    soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                    category = 2;
                    startButton.Enabled = true;

                    string item = Resources.GetString(Resource.String.challenge_help);
                    string[] scenarios = Resources.GetStringArray(Resource.Array.challenge_array);
                    string[] scenario_roles = Resources.GetStringArray(Resource.Array.challenge_roles_array);

                    helpTextView.Text = BuildHelpText (item, scenarios, scenario_roles);

                    List<string> choices = new List<string> ();
                    choices.Add (Resources.GetStringArray (Resource.Array.challenge_category)[0]);
                    var adapter = new ArrayAdapter (this, Android.Resource.Layout.SimpleSpinnerItem, choices);
                    adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
                    scenarioSpinner.Adapter = adapter;
                    break;
                }
                case Resource.Id.atButton: {
                    soundPool.Play (uibeepID, uibeepVol, uibeepVol, 0, 0, 1f);
                    // Category 3 has no scenario list, so start stays disabled and the help shows
                    // only at_message.
                    category = 3;
                    startButton.Enabled = false;
                    helpTextView.Text = Resources.GetString(Resource.String.at_message);
                    break;
                }
            }
        }
        /// <summary>
        /// Builds on the category help, separating parts with blank lines. It adds the movement
        /// help for moveSpinner (unlisted positions fall back to foot help), the scenario text at
        /// scenarioSpinner's position, the terrain help, and the required roles at that same
        /// position. Both arrays must have an entry at that position.
        /// </summary>
        private string BuildHelpText (string item, string[] scenarios, string[] scenario_roles) {
            switch (moveSpinner.SelectedItemPosition) {
            case 0:
            default:
                item = item + "\n\n" + Resources.GetString (Resource.String.foot_help);
                break;
            case 1:
                item = item + "\n\n" + Resources.GetString (Resource.String.hover_pads_help) + " (not working)";
                break;
            case 2:
                item = item + "\n\n" + Resources.GetString (Resource.String.four_wheel_help) + " (not working)";
                break;
            case 3:
                item = item + "\n\n" + Resources.GetString (Resource.String.tracked_help) + " (not working)";
                break;
            }

            item = item + "\n\n" + scenarios[scenarioSpinner.SelectedItemPosition];
            // Position 1 is planetary; every other terrain position gets deck help chosen by race
            // position. Positions 0 to 1 give two decks, 2 to 5 give four decks, and 6 and up give
            // six decks. For example, race position 3 gives four_deck_help with %race replaced by
            // the race's text.
            if (terrainSpinner.SelectedItemPosition == 1) {
                item = item + "\n\n" + Resources.GetString (Resource.String.planetary_help);
            } else {
                int race_selected = raceSpinner.SelectedItemPosition;
                if (race_selected < 2) {
                    item = item + "\n\n" + Resources.GetString (Resource.String.two_deck_help).Replace ("%race", raceSpinner.SelectedItem.ToString ());
                } else if (race_selected < 6) {
                    item = item + "\n\n" + Resources.GetString (Resource.String.four_deck_help).Replace ("%race", raceSpinner.SelectedItem.ToString ());
                } else {
                    item = item + "\n\n" + Resources.GetString (Resource.String.six_deck_help);
                }
            }
            item = item + "\n\nRequired Roles - " + scenario_roles[scenarioSpinner.SelectedItemPosition];
            return item;
        }

        /// <summary>
        /// Translates the two status strings to localized messages; any other text is shown as it
        /// is.
        /// </summary>
        public void ConnectionChanged (string ipAddressText) {
            TextView textView = FindViewById<TextView> (Resource.Id.addressTextView);
            if (ipAddressText == "No Connection") {
                textView.Text = Resources.GetString (Resource.String.no_wifi_message);
            } else if (ipAddressText == "No Wifi") {
                textView.Text = Resources.GetString (Resource.String.no_wifi_message_2);
            } else {
                textView.Text = ipAddressText;
            }
        }
    }
}
