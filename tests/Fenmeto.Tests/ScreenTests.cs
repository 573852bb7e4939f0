/*
 * Checks the lines printed when the splash screen and the progress dialog are shown, updated and
 * hidden, and that the user agent reported at launch equals the browser's. No server is needed.
 */
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>What the plug-in shows on the phone's screen, and the browser's user agent.</summary>
    public class ScreenTests
    {
        [Fact]
        public void SplashScreenShowsAndHides()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.Equal("[popup] shown: image SplashScreenImage.jpg", app.Call("WLSplashScreen.show [\"\"]", "popup"));
            Assert.Equal("[popup] hidden: image SplashScreenImage.jpg", app.Call("WLSplashScreen.hide [\"\"]", "popup"));
        }

        [Fact]
        public void ProgressDialogShowsReceivedBytesAndPercentage()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.StartsWith("[popup] shown: Updating the application", app.Call("WLDirectUpdatePlugin.showProgressDialog [\"\"]", "popup"));
            // The arguments are bytes received and total bytes: 50 of 100 gives 50%.
            Assert.Equal("[popup] text: Downloading the update 50 bytes received, 50%", app.Call("WLDirectUpdatePlugin.updateProgressDialog [\"\",\"50\",\"100\"]", "popup"));
            Assert.StartsWith("[popup] hidden:", app.Call("WLDirectUpdatePlugin.hideProgressDialog [\"\"]", "popup"));
        }

        [Fact]
        public void UserAgentIsTakenFromTheBrowserAtLaunch()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            // Compared with WebBrowser.UserAgent read in the test process itself.
            Assert.Equal(Microsoft.Phone.Controls.WebBrowser.UserAgent, app.UserAgent);
        }
    }
}
