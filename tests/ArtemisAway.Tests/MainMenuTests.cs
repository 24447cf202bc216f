/*
 * Walks the main menu: the version label, the credits dialog, and the checks the Join button makes
 * before it joins. Join is tried first with no address, then with no WiFi, then with WiFi but no
 * network access. Each of these attempts leaves the menu current, and phone.Shown holds the
 * message it showed. Once all three are in place, a join opens role selection.
 */
using Android.App;
using Android.Widget;
using Xunit;

namespace ArtemisAway.Tests {
    public class MainMenuTests {
        [Fact]
        public void MenuShowsVersionCreditsAndRefusesOrOpensAJoin() {
            using (var phone = new Phone()) {
                MainActivity main = phone.Start<MainActivity>();
                Assert.Equal("Version " + main.Resources.GetString(Resource.String.app_version),
                    phone.View<TextView>(Resource.Id.versionTextView).Text);

                phone.Tap(Resource.Id.creditsButton);
                Assert.Contains(main.Resources.GetString(Resource.String.credits), AlertDialog.Current.Text);
                Assert.True(AlertDialog.Current.Click("OK"));
                // Clicking OK closes the dialog, leaving no dialog current.
                Assert.Null(AlertDialog.Current);

                phone.Tap(Resource.Id.joinButton);
                Assert.Contains(main.Resources.GetString(Resource.String.no_ip_message), phone.Shown);
                // A refused join leaves the button enabled for another try.
                Assert.True(phone.View<Button>(Resource.Id.joinButton).Enabled);

                phone.View<EditText>(Resource.Id.editText).Text = "127.0.0.1";
                Xamarin.Essentials.Connectivity.SetWiFi(false, false);
                phone.Tap(Resource.Id.joinButton);
                Assert.Contains(main.Resources.GetString(Resource.String.no_connected_message), phone.Shown);
                // Without WiFi, the join stops on the menu.
                Assert.Same(main, phone.Current);

                Xamarin.Essentials.Connectivity.SetWiFi(true, false);   // joined, without network access
                phone.Tap(Resource.Id.joinButton);
                Assert.Contains(main.Resources.GetString(Resource.String.connected_no_ip_message), phone.Shown);
                Assert.Same(main, phone.Current);

                Xamarin.Essentials.Connectivity.SetWiFi(true, true);
                phone.Tap(Resource.Id.joinButton);
                // No wait here, so the join must open role selection within the tap.
                Assert.IsType<RoleActivity>(phone.Current);
            }
        }
    }
}
