// The app's listeners for the library's native calls: each prints what reaches it.
using System;
using System.Linq;
using IBM.Fenmeto;

namespace PhoneApp
{
    /// <summary>Prints "&lt;name&gt; onSuccess &lt;response&gt;" or "&lt;name&gt; onFailure &lt;error code&gt; &lt;message&gt;".</summary>
    public class PrintingListener : WLResponseListener
    {
        private readonly string name;

        public PrintingListener(string name)
        {
            this.name = name;
        }

        public void onSuccess(WLResponse response)
        {
            string result = response is WLProcedureInvocationResult invocation ? invocation.getResult().ToString() : response.getResponseText();
            Console.WriteLine(name + " onSuccess " + Bridge.OneLine(result ?? ""));
        }

        public void onFailure(WLFailResponse response)
        {
            string errors = response is WLProcedureInvocationFailResponse invocation ? " " + string.Join("; ", invocation.getProcedureInvocationErrors()) : "";
            Console.WriteLine(name + " onFailure " + response.getErrorCode().toString() + " " + Bridge.OneLine(response.getErrorMsg() ?? "") + errors);
        }
    }
}
