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

        private static readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>
        {
            // The sum of the numbers it is given.
            ["Calculator.add"] = (session, parameters) => new JsonObject
            {
                ["isSuccessful"] = true,
                ["result"] = parameters.Sum(p => p.GetValue<double>()),
            },
        };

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
