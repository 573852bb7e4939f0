/*
 * Tests the authorization manager plug-in. Code obtains an authorization code through the native
 * XHR send, and the tests trade it for tokens, then read the cached header and identities. Each
 * test connects first, and the first also logs in through a protected procedure. Restart shows
 * what the install keeps: with no policy set the tokens and identities survive; after NEVER they
 * do not.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>An authorization code got through native XHR, traded for tokens kept by the library.</summary>
    [Collection("server")]
    public class TokenTests
    {
        /// <summary>Asks for a code as the web layer does, and answers it.</summary>
        private static string Code(PhoneAppProcess app)
        {
            // The client id is the last space-separated word of the answer.
            string clientId = app.Result("WLAuthorizationManagerPlugin.getClientId [\"\"]").Split(' ').Last();
            string url = "/authorization/v1/authorization?response_type=code&client_id=" + clientId + "&redirect_uri=http%3A%2F%2Fmfpredirecturi&scope=profile";
            JObject answer = NativeXhrTests.Send(app, url, "GET", "{}");
            // The redirect isn't followed: the plug-in answers status 222 with this text and puts
            // the redirect location in wlFailureStatus.
            Assert.Equal(222, (int)answer["status"]);
            Assert.Equal("wl-oauth-prevent-redirect", (string)answer["statusText"]);
            string redirect = (string)answer["wlFailureStatus"];
            Assert.StartsWith("http://mfpredirecturi/?code=", redirect);
            // The code is everything after code=, whose length is 5.
            return redirect.Substring(redirect.IndexOf("code=") + 5);
        }

        [Fact]
        public void CodeIsTradedForTokensWhoseIdentitiesOutliveRestart()
        {
            // The user's "???" puts '_' into the id token's base64url body.
            using ServerRun server = new ServerRun("--user", "???:pw");
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", PhoneAppProcess.Connected);
            // The protected invoke asks for a login, and logging in completes it.
            app.Call("invoke Account whoami", "^\\[login\\]");
            app.Call("login ??? pw", "^invoke onSuccess");
            string header = app.Result("WLAuthorizationManagerPlugin.invokeTokenRequestWithGrantCode [\"" + Code(app) + "\"]");
            // A bearer header: 32 hex digits, then a token in three dot-separated parts.
            Assert.Matches("^OK Bearer [0-9a-f]{32} [^ .]+\\.[^ .]+\\.[^ .]+$", header);
            Assert.Equal(header, app.Result("WLAuthorizationManagerPlugin.getCachedAuthorizationHeader [\"\"]"));

            using PhoneAppProcess again = app.Restart();
            // The restarted program on the same install still has the header.
            Assert.Equal(header, again.Result("WLAuthorizationManagerPlugin.getCachedAuthorizationHeader [\"\"]"));
            Assert.Equal("OK {\"id\":\"???\",\"displayName\":\"???\"}", again.Result("WLAuthorizationManagerPlugin.getUserIdentity [\"\"]"));
            // The device id varies, so only its form is matched.
            Assert.Matches("^OK \\{\"id\":\"[^\"]+\",\"platform\":\"windowsphone8\",\"model\":\"Phone8\"\\}$", again.Result("WLAuthorizationManagerPlugin.getDeviceIdentity [\"\"]"));
            Assert.Equal("OK {\"id\":\"FenmetoSample\",\"version\":\"1.0\"}", again.Result("WLAuthorizationManagerPlugin.getAppIdentity [\"\"]"));
        }

        [Fact]
        public void CodeUsedBeforeOrNeverIssuedAnswersTheServersError()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", PhoneAppProcess.Connected);
            string code = Code(app);
            app.Result("WLAuthorizationManagerPlugin.invokeTokenRequestWithGrantCode [\"" + code + "\"]");
            // The code was already used above, so the server's invalid_grant error is answered.
            Assert.StartsWith("ERROR {\"error\":\"invalid_grant\"", app.Result("WLAuthorizationManagerPlugin.invokeTokenRequestWithGrantCode [\"" + code + "\"]"));
            // The error status is answered once, with no generic failure after it.
            Assert.DoesNotContain(app.Printed(), line => line.Contains(" ERROR"));
            // A code that was never issued gets the same error.
            Assert.StartsWith("ERROR {\"error\":\"invalid_grant\"", app.Result("WLAuthorizationManagerPlugin.invokeTokenRequestWithGrantCode [\"nevergiven\"]"));
        }

        [Fact]
        public void TokensKeptOnlyForTheRunWithPolicyNeverAndDeleted()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", PhoneAppProcess.Connected);
            string header = app.Result("WLAuthorizationManagerPlugin.invokeTokenRequestWithGrantCode [\"" + Code(app) + "\"]");
            // Setting NEVER after the tokens were got keeps them for this run.
            app.Result("WLAuthorizationManagerPlugin.setAuthorizationPersistencePolicy [\"NEVER\"]");
            Assert.Equal(header, app.Result("WLAuthorizationManagerPlugin.getCachedAuthorizationHeader [\"\"]"));
            app.Result("WLAuthorizationManagerPlugin.deleteTokens [\"\"]");
            // After deleteTokens the header answer is OK with nothing after it.
            Assert.Equal("OK", app.Result("WLAuthorizationManagerPlugin.getCachedAuthorizationHeader [\"\"]"));

            app.Result("WLAuthorizationManagerPlugin.invokeTokenRequestWithGrantCode [\"" + Code(app) + "\"]");
            using PhoneAppProcess again = app.Restart();
            // Tokens got under NEVER are gone after a restart.
            Assert.Equal("OK", again.Result("WLAuthorizationManagerPlugin.getCachedAuthorizationHeader [\"\"]"));
        }
    }
}
