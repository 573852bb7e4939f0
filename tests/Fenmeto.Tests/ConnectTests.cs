using System.Linq;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>Connect, client registration and ids against the server stand-in.</summary>
    [Collection("server")]
    public class ConnectTests
    {
        private const string Registered = "^POST /fenmeto/authorization/v1/clients/instance 200 client ";

        [Fact]
        public void ConnectOnFreshInstallRegistersAndAnswersTheAntiXsrfChallenge()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send("connect");
            // Refused: the first connect is pending.
            app.Call("connect", "^connect onFailure UNEXPECTED_ERROR A connect is already in progress\\.$");
            string clientId = server.Expect(Registered).Split(' ').Last();
            server.Expect("/init 403 challenges wl_antiXSRFRealm$");
            server.Expect("/init 200$");
            app.Expect(PhoneAppProcess.Connected);
            Assert.DoesNotContain(app.Printed(), line => line.StartsWith("connect"));
            Assert.DoesNotContain(server.Drain(), line => line.Contains("/init"));

            Assert.Equal("OK " + clientId, app.Result("WLAuthorizationManagerPlugin.getClientId [\"\"]"));
            string signed = app.Result("WLAuthorizationManagerPlugin.getWlSignedClientId [\"\"]").Split(' ').Last();
            Assert.Equal(clientId, server.Server.CheckSignedClientId(signed));

            using PhoneAppProcess again = app.Restart();
            Assert.Equal("OK " + clientId, again.Result("WLAuthorizationManagerPlugin.getClientId [\"\"]"));
            signed = again.Result("WLAuthorizationManagerPlugin.getWlSignedClientId [\"\"]").Split(' ').Last();
            Assert.Equal(clientId, server.Server.CheckSignedClientId(signed));
            // The server checks the signed client id that every request carries.
            again.Call("connect", PhoneAppProcess.Connected);
        }

        [Fact]
        public void ClientInstanceIdHeaderRegistersAgainAfterDeleteAllAuthData()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            string first = app.Result("WLAuthorizationManagerPlugin.getClientInstanceIdHeader [\"\"]");
            Assert.Equal("OK " + server.Expect(Registered).Split(' ').Last(), first);
            string session = app.Result("WLAuthorizationManagerPlugin.getWlSessionId [\"\"]").Split(' ').Last();

            app.Result("WLAuthorizationManagerPlugin.deleteAllAuthData [\"\"]");
            Assert.NotEqual(session, app.Result("WLAuthorizationManagerPlugin.getWlSessionId [\"\"]").Split(' ').Last());
            string second = app.Result("WLAuthorizationManagerPlugin.getClientInstanceIdHeader [\"\"]");
            string secondId = server.Expect(Registered).Split(' ').Last();
            Assert.Equal("OK " + secondId, second);
            Assert.NotEqual(first.Split(' ').Last(), secondId);
        }

        [Fact]
        public void ConnectWithoutServerFails()
        {
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", "^connect onFailure ");
            Assert.StartsWith("ERROR ", app.Result("WLAuthorizationManagerPlugin.getClientInstanceIdHeader [\"\"]"));
            // Each failure is told once.
            Assert.DoesNotContain(app.Printed(), line => line.StartsWith("connect") || line.StartsWith("WLAuthorizationManagerPlugin"));
        }
    }
}
