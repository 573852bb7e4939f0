/*
 * Starts the server with options that turn on one realm or behaviour at a time and checks how the
 * app responds through what it prints: message boxes, popups, a browser opening and login prompts.
 * The server's printed lines confirm which challenges were sent, answered or failed.
 * PhoneAppProcess.Connected marks a successful connect, and Restart runs the program again on the
 * same install where kept state matters. Tests that start a second server dispose the first
 * beforehand, since both would need the one port.
 */
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>The server's security realms and the app's own login challenge, answered by the library.</summary>
    [Collection("server")]
    public class RealmTests
    {
        [Fact]
        public void NoticeIsShownOnceAcrossRestarts()
        {
            using ServerRun server = new ServerRun("--notice", "Maintenance tonight");
            using PhoneAppProcess app = new PhoneAppProcess();
            // The notice is shown before the connect succeeds.
            app.Send("connect");
            Assert.Equal("[message box] Maintenance tonight", app.Expect("^\\[message box\\]"));
            app.Expect(PhoneAppProcess.Connected);
            // The first connect ends with init answered 200 on the server.
            server.Expect("init 200$");

            app.Send("connect");
            // Until gathers every line up to the second connect's success, and none may be a
            // message box.
            Assert.DoesNotContain(app.Until(PhoneAppProcess.Connected), line => line.Contains("message box"));
            using PhoneAppProcess again = app.Restart();
            again.Send("connect");
            // After a restart on the same install the notice still isn't shown, so its having been
            // seen is kept in the install.
            Assert.DoesNotContain(again.Until(PhoneAppProcess.Connected), line => line.Contains("message box"));
            // These connects were met with the anti-XSRF and remote-disable realm challenges.
            server.Expect("challenges wl_antiXSRFRealm,wl_remoteDisableRealm$");

            // Another notice has another id: it is shown.
            server.Dispose();
            using ServerRun other = new ServerRun("--notice", "Maintenance again");
            // The running app connects to a new server whose notice differs, so it is shown.
            Assert.Equal("[message box] Maintenance again", again.Call("connect", "^\\[message box\\]"));
        }

        [Fact]
        public void DenialOffersUpgradeOnlyWithDownloadLink()
        {
            // The denial carries a download link, so the popup offers Upgrade.
            using (ServerRun server = new ServerRun("--deny", "Version retired", "--download-link", "http://localhost:10080/fenmeto/store"))
            using (PhoneAppProcess app = new PhoneAppProcess())
            {
                Assert.Equal("[popup] shown: Access denied | Version retired | [Upgrade] | [Close]", app.Call("connect", "^\\[popup\\]"));
                // Tapping Upgrade hides the popup, then opens the link in the browser.
                app.Send("tap Upgrade");
                Assert.StartsWith("[popup] hidden:", app.Expect("^\\[popup\\]"));
                Assert.Equal("[browser] opened http://localhost:10080/fenmeto/store", app.Expect("^\\[browser\\]"));
            }
            using (ServerRun server = new ServerRun("--deny", "Version retired"))
            using (PhoneAppProcess app = new PhoneAppProcess())
            {
                // Without a link only Close is offered.
                Assert.Equal("[popup] shown: Access denied | Version retired | [Close]", app.Call("connect", "^\\[popup\\]"));
            }
        }

        [Fact]
        public void AuthenticityAnswerPassesOnlyForTheAppIdItWasComputedWith()
        {
            using (ServerRun server = new ServerRun("--authenticity"))
            using (PhoneAppProcess app = new PhoneAppProcess())
            {
                // With the default app id the authenticity challenge is answered and the connect
                // succeeds.
                app.Call("connect", PhoneAppProcess.Connected);
                server.Expect("challenges wl_antiXSRFRealm,wl_authenticityRealm$");
            }
            using (ServerRun server = new ServerRun("--authenticity", "--app-id", "OtherApp"))
            using (PhoneAppProcess app = new PhoneAppProcess())
            {
                // The server expects another app id, so the answer fails. The pattern also accepts
                // the connect success line, so an unexpected success fails the equality instead of
                // timing out.
                Assert.Equal("[popup] shown: Initialization failed | Application authentication failed | [Close]", app.Call("connect", "^\\[popup\\]|" + PhoneAppProcess.Connected));
                server.Expect("failed wl_authenticityRealm$");
            }
        }

        [Fact]
        public void DeviceWithoutProvisioningAnswersWithTokenAndDeviceId()
        {
            using ServerRun server = new ServerRun("--device-provisioning");
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", PhoneAppProcess.Connected);
            // The device realm is challenged along with anti-XSRF, and init still succeeds.
            server.Expect("challenges wl_antiXSRFRealm,wl_deviceNoProvisioningRealm$");
            server.Expect("init 200$");
        }

        [Fact]
        public void LoginFormThenAdapterAuthenticationCompleteTheProtectedCall()
        {
            using ServerRun server = new ServerRun("--user", "alice:secret");
            // Both login commands run against the same server and user, each on a fresh app.
            foreach (string login in new[] { "login", "login.adapter" })
            {
                using PhoneAppProcess app = new PhoneAppProcess();
                app.Call("connect", PhoneAppProcess.Connected);
                // The protected procedure first asks for a login.
                Assert.Equal("[login] login needed: Login required", app.Call("invoke Account whoami", "^\\[login\\]|^invoke"));
                // A wrong password asks again.
                Assert.Equal("[login] login needed: Login required", app.Call(login + " alice wrong", "^\\[login\\]|^invoke"));
                Assert.Equal("[login] logged in", app.Call(login + " alice secret", "^\\[login\\]|^invoke"));
                // After logging in, the held invoke completes with the user's result.
                Assert.Equal("invoke onSuccess {\"isSuccessful\":true,\"user\":\"alice\"}", app.Expect("^invoke"));
            }
        }
    }
}
