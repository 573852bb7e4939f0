/*
 * Checks adapter procedure calls, activity logging and heartbeats against the server, pairing each
 * app command with the answer it prints and the line the server prints for the request.
 */
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>Adapter procedures, activity and heartbeat requests against the server stand-in.</summary>
    [Collection("server")]
    public class RequestTests
    {
        [Fact]
        public void ProcedureResultOrItsErrors()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", PhoneAppProcess.Connected);
            // The procedure returns the sum: 2 and 3 give 5.
            Assert.Equal("invoke onSuccess {\"isSuccessful\":true,\"result\":5}", app.Call("invoke Calculator add [2,3]", "^invoke "));
            // An unknown procedure fails with the server's error code and message.
            Assert.Equal("invoke onFailure PROCEDURE_ERROR Procedure invocation errorCode. Procedure 'nothing' of adapter 'Calculator' does not exist",
                app.Call("invoke Calculator nothing [1]", "^invoke "));
        }

        [Fact]
        public void ProcedureAsAFreshInstallsFirstRequestRegistersThenRuns()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            // The caller hears only of the procedure, not of the registration before it.
            Assert.Equal("invoke onSuccess {\"isSuccessful\":true,\"result\":3}", app.Call("invoke Calculator add [1,2]", "^invoke "));
            // On the server the fresh install registers first, then its query is refused with a
            // 403 anti-XSRF challenge and retried successfully.
            server.Expect("/clients/instance 200 client ");
            server.Expect("/query 403 challenges wl_antiXSRFRealm$");
            server.Expect("/query 200 Calculator.add\\[1,2\\]$");
        }

        [Fact]
        public void ActivityAndHeartbeatsReachTheServer()
        {
            using ServerRun server = new ServerRun();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Call("connect", PhoneAppProcess.Connected);
            app.Send("logActivity started");
            server.Expect("/logactivity 200 activity: started$");

            // Heartbeat 1 starts heartbeats; two arriving within 3 seconds each show they repeat.
            app.Send("heartbeat 1");
            server.Expect("/heartbeat 200 heartbeat$", 3);
            server.Expect("/heartbeat 200 heartbeat$", 3);
            // Heartbeat 0 stops them; Printed returns only after the app has handled the line.
            app.Send("heartbeat 0");
            app.Printed();
            // A heartbeat sent just before may still arrive.
            System.Threading.Thread.Sleep(500);
            server.Drain();
            System.Threading.Thread.Sleep(2500);
            // In a further 2.5 seconds no heartbeat may arrive.
            Assert.DoesNotContain(server.Drain(), line => line.Contains("heartbeat"));
        }
    }
}
