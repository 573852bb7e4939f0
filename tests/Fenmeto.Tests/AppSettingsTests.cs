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
            Assert.Equal("OK", app.Result("WLApp.writeUserPref [\"color\",\"blue\"]"));
            Assert.Equal("OK blue", app.Result("WLApp.readUserPref [\"color\"]"));
            Assert.Equal("OK", app.Result("WLApp.readUserPref [\"never\"]"));
            // A second write replaces the value without saving at once: it is saved at exit.
            app.Result("WLApp.writeUserPref [\"color\",\"green\"]");

            using PhoneAppProcess again = app.Restart();
            Assert.Equal("OK green", again.Result("WLApp.readUserPref [\"color\"]"));
        }

        [Fact]
        public void NullPreferenceCanBeReadAndOverwritten()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Result("WLApp.writeUserPref [\"color\",null]");
            Assert.Equal("OK", app.Result("WLApp.readUserPref [\"color\"]"));
            app.Result("WLApp.writeUserPref [\"color\",\"red\"]");
            Assert.Equal("OK red", app.Result("WLApp.readUserPref [\"color\"]"));
        }

        [Fact]
        public void ServerUrlDefaultsToPropertiesAndIsSetWithoutTrailingSlash()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.Equal("OK http://localhost:10080/fenmeto", app.Result("WLApp.getServerUrl [\"\"]"));
            string session = app.Result("WLAuthorizationManagerPlugin.getWlSessionId [\"\"]");
            app.Send("WLNativeXHRPlugin.addGlobalHeader [\"{\\\"headerName\\\":\\\"X-A\\\",\\\"headerValue\\\":\\\"1\\\"}\"]");

            app.Result("WLApp.setServerUrl [\"http://localhost:10081/other/\"]");
            Assert.Equal("OK http://localhost:10081/other", app.Result("WLApp.getServerUrl [\"\"]"));
            // Nothing tied to the old server carries over: a new session, no global headers of before.
            Assert.NotEqual(session, app.Result("WLAuthorizationManagerPlugin.getWlSessionId [\"\"]"));
            Assert.DoesNotContain("X-A", app.Result("WLNativeXHRPlugin.getGlobalHeaders [\"\"]"));
        }

        [Fact]
        public void ConfigurationFileIsReadIntoSettingsAtLaunch()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            Assert.Equal("OK <url>http://localhost:10080/fenmeto</url>", app.Result("WLApp.readUserPref [\"wl.url\"]"));
        }

        [Fact]
        public void CookiesAreSetListedAndDeletedByName()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Result("WLApp.setCookie [\"{\\\"name\\\":\\\"a\\\",\\\"value\\\":\\\"1\\\"}\"]");
            app.Result("WLApp.setCookie [\"{\\\"Name\\\":\\\"b\\\",\\\"Value\\\":\\\"2\\\"}\"]");
            string both = app.Result("WLApp.getCookies [\"\"]");
            Assert.Contains("\"name\":\"a\",\"value\":\"1\"", both);
            Assert.Contains("\"name\":\"b\",\"value\":\"2\"", both);

            app.Result("WLApp.deleteCookie [\"a\"]");
            string rest = app.Result("WLApp.getCookies [\"\"]");
            Assert.DoesNotContain("\"name\":\"a\"", rest);
            Assert.Contains("\"name\":\"b\"", rest);

            Assert.Equal("ERROR result:error", app.Result("WLApp.setCookie [\"{\\\"value\\\":\\\"1\\\"}\"]"));
            Assert.Equal("ERROR result:error", app.Result("WLApp.setCookie [\"{\\\"name\\\":\\\"c\\\",\\\"value\\\":\\\"1\\\",\\\"expires\\\":\\\"not a date\\\"}\"]"));
        }
    }
}
