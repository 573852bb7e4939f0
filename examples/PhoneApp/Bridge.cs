// Plays Cordova's bridge between the web layer and the plug-in's commands: one command object per
// service, reused; each call gets a fresh callback id, and every result the command dispatches,
// then or later, is printed as "<callbackId> OK|ERROR <message>", with " keep" when it keeps the
// callback.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WPCordovaClassLib.Cordova;
using WPCordovaClassLib.Cordova.Commands;

namespace PhoneApp
{
    public class Bridge
    {
        private readonly Dictionary<string, BaseCommand> commands = new Dictionary<string, BaseCommand>();
        private int calls;

        /// <summary>The command class of a service, or null when the plug-in has none.</summary>
        public static Type ServiceType(string service)
        {
            Type type = typeof(Cordova.Extension.Commands.WLApp).Assembly.GetType("Cordova.Extension.Commands." + service);
            return type != null && typeof(BaseCommand).IsAssignableFrom(type) ? type : null;
        }

        /// <summary>Calls service.action with the JSON array text, as cordova.exec does.</summary>
        public void Exec(string service, string action, string arguments)
        {
            if (!commands.TryGetValue(service, out BaseCommand command))
            {
                command = (BaseCommand)Activator.CreateInstance(ServiceType(service));
                command.OnCommandResult += (sender, result) => Console.WriteLine(Describe(result));
                commands.Add(service, command);
            }
            MethodInfo method = command.GetType().GetMethod(action, BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                Console.WriteLine("error: " + service + " has no action " + action);
                return;
            }
            command.CurrentCommandCallbackId = service + ++calls;
            try
            {
                method.Invoke(command, method.GetParameters().Length == 0 ? null : new object[] { arguments ?? "[]" });
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("error: " + command.CurrentCommandCallbackId + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
        }

        private static string Describe(PluginResult result)
        {
            string line = result.CallbackId + " " + result.Result;
            if (!string.IsNullOrEmpty(result.Message))
            {
                line += " " + OneLine(result.Message);
            }
            return result.KeepCallback ? line + " keep" : line;
        }

        /// <summary>JSON text is shown compact, so that each result stays on one line.</summary>
        public static string OneLine(string text)
        {
            string trimmed = text.Trim();
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                try
                {
                    return JToken.Parse(trimmed).ToString(Formatting.None);
                }
                catch (JsonReaderException)
                {
                }
            }
            return text.Replace("\r", "").Replace("\n", " ");
        }
    }
}
