using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>WLApp's preferences, server URL and cookies, and the configuration read at launch.</summary>
    public class AppSettingsTests
    {
        [Fact]
        public void PreferenceWrittenIsReadBackAndOutlivesRestart()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.Equal("WLApp1 OK", app.Call("WLApp.writeUserPref [\"color\",\"blue\"]", "^WLApp1 "));
            Assert.Equal("WLApp2 OK blue", app.Call("WLApp.readUserPref [\"color\"]", "^WLApp2 "));
            Assert.Equal("WLApp3 OK", app.Call("WLApp.readUserPref [\"never\"]", "^WLApp3 "));
            // A second write replaces the value without saving at once: it is saved at exit.
            app.Call("WLApp.writeUserPref [\"color\",\"green\"]", "^WLApp4 OK");

            using PhoneAppProcess again = app.Restart();
            Assert.Equal("WLApp1 OK green", again.Call("WLApp.readUserPref [\"color\"]", "^WLApp1 "));
        }

        [Fact]
        public void NullPreferenceCanBeReadAndOverwritten()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("WLApp.writeUserPref [\"color\",null]", "^WLApp1 OK");
            Assert.Equal("WLApp2 OK", app.Call("WLApp.readUserPref [\"color\"]", "^WLApp2 "));
            app.Call("WLApp.writeUserPref [\"color\",\"red\"]", "^WLApp3 OK");
            Assert.Equal("WLApp4 OK red", app.Call("WLApp.readUserPref [\"color\"]", "^WLApp4 "));
        }

        [Fact]
        public void ServerUrlDefaultsToPropertiesAndIsSetWithoutTrailingSlash()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.Equal("WLApp1 OK http://localhost:10080/fenmeto", app.Call("WLApp.getServerUrl [\"\"]", "^WLApp1 "));
            app.Call("WLApp.setServerUrl [\"http://localhost:10081/other/\"]", "^WLApp2 OK");
            Assert.Equal("WLApp3 OK http://localhost:10081/other", app.Call("WLApp.getServerUrl [\"\"]", "^WLApp3 "));
        }

        [Fact]
        public void ConfigurationFileIsReadIntoSettingsAtLaunch()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.Equal("WLApp1 OK <url>http://localhost:10080/fenmeto</url>", app.Call("WLApp.readUserPref [\"wl.url\"]", "^WLApp1 "));
        }

        [Fact]
        public void CookiesAreSetListedAndDeletedByName()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("WLApp.setCookie [\"{\\\"name\\\":\\\"a\\\",\\\"value\\\":\\\"1\\\"}\"]", "^WLApp1 OK");
            app.Call("WLApp.setCookie [\"{\\\"Name\\\":\\\"b\\\",\\\"Value\\\":\\\"2\\\"}\"]", "^WLApp2 OK");
            string both = app.Call("WLApp.getCookies [\"\"]", "^WLApp3 ");
            Assert.Contains("\"name\":\"a\",\"value\":\"1\"", both);
            Assert.Contains("\"name\":\"b\",\"value\":\"2\"", both);

            app.Call("WLApp.deleteCookie [\"a\"]", "^WLApp4 OK");
            string rest = app.Call("WLApp.getCookies [\"\"]", "^WLApp5 ");
            Assert.DoesNotContain("\"name\":\"a\"", rest);
            Assert.Contains("\"name\":\"b\"", rest);

            Assert.Equal("WLApp6 ERROR result:error", app.Call("WLApp.setCookie [\"{\\\"value\\\":\\\"1\\\"}\"]", "^WLApp6 "));
        }
    }
}
