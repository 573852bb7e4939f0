// The app's listeners for the library's native calls: each prints what reaches it.
using System;
using System.Linq;
using IBM.Fenmeto;

namespace PhoneApp
{
    /// <summary>Prints "&lt;name&gt; onSuccess &lt;response&gt;" or "&lt;name&gt; onFailure &lt;error code&gt; &lt;message&gt;".</summary>
    public class PrintingListener : WLResponseListener
    {
        /// <summary>
        /// The label that starts every line this listener prints, so that output from several
        /// listeners can be told apart.
        /// </summary>
        private readonly string name;

        public PrintingListener(string name)
        {
            this.name = name;
        }

        public void onSuccess(WLResponse response)
        {
            // A procedure-invocation result is printed from getResult(), and any other response
            // from its raw response text. A null text becomes "" on the next line, because
            // Bridge.OneLine calls Trim on what it is given.
            string result = response is WLProcedureInvocationResult invocation ? invocation.getResult().ToString() : response.getResponseText();
            // Bridge.OneLine compacts JSON and folds line breaks into spaces, so each response
            // stays on one output line. For example, a result of "{\n  \"a\": 1\n}" prints as
            // {"a":1}.
            Console.WriteLine(name + " onSuccess " + Bridge.OneLine(result ?? ""));
        }

        public void onFailure(WLFailResponse response)
        {
            // Only procedure-invocation failures carry procedure errors. They are joined with "; "
            // behind a leading space, so the errors ["x", "y"] add " x; y". Any other failure adds
            // nothing.
            string errors = response is WLProcedureInvocationFailResponse invocation ? " " + string.Join("; ", invocation.getProcedureInvocationErrors()) : "";
            Console.WriteLine(name + " onFailure " + response.getErrorCode().toString() + " " + Bridge.OneLine(response.getErrorMsg() ?? "") + errors);
        }
    }
}

namespace PhoneApp
{
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The app's login handler: the server's login-required answer ({"authRequired":true}) is its
    /// challenge. It answers with the form login or with adapter authentication when typed.
    /// </summary>
    public class LoginChallengeHandler : ChallengeHandler
    {
        public LoginChallengeHandler() : base("SampleAppRealm")
        {
        }

        public override bool isCustomResponse(WLResponse response)
        {
            // The null-conditional chain treats a null response, a reply without a JSON body, or a
            // body without authRequired as no challenge instead of throwing.
            JToken authRequired = response?.getResponseJSON()?["authRequired"];
            // Only a JSON boolean true counts as a challenge; a string "true" or the number 1 does
            // not.
            return authRequired != null && authRequired.Type == JTokenType.Boolean && (bool)authRequired;
        }

        public override void handleChallenge(JObject challenge)
        {
            Console.WriteLine("[login] login needed: " + challenge?["errorMsg"]);
        }

        /// <summary>
        /// A success reply can still be the login-required answer, such as
        /// {"authRequired":true,"errorMsg":"Login required"} after wrong credentials. It is checked
        /// first and sent back to handleChallenge, and submitSuccess is then skipped.
        /// </summary>
        public override void onSuccess(WLResponse response)
        {
            if (isCustomResponse(response))
            {
                handleChallenge(response.getResponseJSON());
                return;
            }
            Console.WriteLine("[login] logged in");
            submitSuccess(response);
        }

        public override void onFailure(WLFailResponse response)
        {
            // After printing the code and message, the failure is still passed on to
            // submitFailure.
            Console.WriteLine("[login] failed " + response.getErrorCode().toString() + " " + response.getErrorMsg());
            submitFailure(response);
        }

        public void login(string user, string password)
        {
            // The user and password are sent as the form fields username and password to "login"
            // with POST.
            submitLoginForm("login", new Dictionary<string, string> { { "username", user }, { "password", password } }, null, 30000, "POST");
        }

        public void loginWithAdapter(string user, string password)
        {
            WLProcedureInvocationData invocationData = new WLProcedureInvocationData("AuthAdapter", "submitAuthentication");
            // The parameters are positional: user first, then password.
            invocationData.setParameters(new object[] { user, password });
            submitAdapterAuthentication(invocationData, null);
        }
    }
}

namespace PhoneApp
{
    /// <summary>The app's push listeners: each prints what reaches it.</summary>
    public class PushPrinter : WLOnReadyToSubscribeListener, WLNotificationListener, WLEventSourceListener
    {
        private readonly string alias;

        /// <summary>
        /// The alias is optional. Without one, onReceive prints "[push]  received …" with two
        /// spaces, because the null alias concatenates as empty.
        /// </summary>
        public PushPrinter(string alias = null)
        {
            this.alias = alias;
        }

        public void onReadyToSubscribe()
        {
            Console.WriteLine("[push] ready to subscribe");
        }

        /// <summary>
        /// Only the payload is printed, compacted by OneLine; the properties argument is ignored,
        /// and the same holds in onReceive.
        /// </summary>
        public void onMessage(string properties, string payload)
        {
            Console.WriteLine("[push] notification " + Bridge.OneLine(payload));
        }

        public void onReceive(string properties, string payload)
        {
            Console.WriteLine("[push] " + alias + " received " + Bridge.OneLine(payload));
        }
    }
}
