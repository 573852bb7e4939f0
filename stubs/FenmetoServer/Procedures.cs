// Part of the Fenmeto server stand-in: the adapter procedures it serves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace FenmetoServer
{
    public sealed partial class Server
    {
        private delegate JsonObject Procedure(Session session, JsonArray parameters);

        /// <summary>The procedure table, by "adapter.procedure".</summary>
        private Dictionary<string, Procedure> Procedures() => new Dictionary<string, Procedure>
        {
            // The sum of the numbers it is given.
            ["Calculator.add"] = (session, parameters) => new JsonObject
            {
                ["isSuccessful"] = true,
                ["result"] = parameters.Sum(p => p.GetValue<double>()),
            },
            // Protected: the user logged in, once there is one.
            ["Account.whoami"] = (session, parameters) => session.User == null ? LoginRequired() : new JsonObject
            {
                ["isSuccessful"] = true,
                ["user"] = session.User,
            },
            ["AuthAdapter.submitAuthentication"] = SubmitAuthentication,
        };

        /// <summary>Adapter authentication: [user, password] logs the session in.</summary>
        private JsonObject SubmitAuthentication(Session session, JsonArray parameters)
        {
            return LogIn(session, parameters.Count > 0 ? (string)parameters[0] : null, parameters.Count > 1 ? (string)parameters[1] : null)
                ? new JsonObject { ["isSuccessful"] = true, ["authRequired"] = false, ["user"] = session.User }
                : LoginRequired();
        }

        /// <summary>The form login, POST &lt;app URL&gt;login with username and password.</summary>
        private Reply Login(Session session, string user, string password)
        {
            return LogIn(session, user, password)
                ? Json(200, new JsonObject { ["authRequired"] = false, ["user"] = user }, "logged in " + user)
                : Json(200, LoginRequired(), "login refused");
        }

        private bool LogIn(Session session, string user, string password)
        {
            if (user != null && options.Users.TryGetValue(user, out string known) && known == password)
            {
                session.User = user;
                return true;
            }
            return false;
        }

        /// <summary>What a protected resource answers until the session has logged in.</summary>
        private static JsonObject LoginRequired()
        {
            return new JsonObject { ["authRequired"] = true, ["errorMsg"] = "Login required" };
        }

        private Reply Query(Session session, string adapter, string procedure, string parameters)
        {
            if (!procedures.TryGetValue(adapter + "." + procedure, out Procedure run))
            {
                return Json(200, Failed("Procedure '" + procedure + "' of adapter '" + adapter + "' does not exist"), adapter + "." + procedure + " not found");
            }
            try
            {
                JsonArray arguments = (JsonArray)JsonNode.Parse(parameters ?? "[]");
                JsonObject result = run(session, arguments);
                return Json(200, result, adapter + "." + procedure + arguments.ToJsonString());
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is InvalidCastException || e is System.Text.Json.JsonException)
            {
                return Json(200, Failed("Bad parameters for " + adapter + "." + procedure + ": " + e.Message), adapter + "." + procedure + " bad parameters");
            }
        }

        private static JsonObject Failed(string error)
        {
            return new JsonObject { ["isSuccessful"] = false, ["errors"] = new JsonArray(error) };
        }
    }
}
