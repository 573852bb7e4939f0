// The start: plays the Windows Phone app that hosts the plug-in. At launch it does what the app
// does, then reads one command a line from standard input: "Service.action [json-array]" goes to
// the plug-in through the bridge, the other commands call the library as native app code does.
// Typed lines run one at a time on the UI thread. The library's logs go to standard error.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IBM.Fenmeto;
using Microsoft.Phone.Notification;
using Microsoft.Phone.Shell;
using Newtonsoft.Json.Linq;

namespace PhoneApp
{
    public static class Program
    {
        /// <summary>
        /// One bridge serves every typed line, so each service keeps its command object and
        /// callback ids keep counting across services, for example "WLApp1" and then "WLApp2".
        /// </summary>
        private static readonly Bridge bridge = new Bridge();
        /// <summary>
        /// This one instance is registered with the client at launch and also receives the typed
        /// login commands, so a typed answer reaches the handler the client consults.
        /// </summary>
        private static readonly LoginChallengeHandler loginHandler = new LoginChallengeHandler();

        public static void Main()
        {
            // The phone app runs from its install folder.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            // Library traces go to standard error, which leaves standard output for results and
            // errors.
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));

            using (ManualResetEventSlim userAgentKnown = new ManualResetEventSlim())
            {
                // OnUiThread returns when these launch steps finish, but the user agent arrives
                // later through the callback, so a separate event tells Main when it is known.
                OnUiThread(() =>
                {
                    new HybridPluginInitializer.Initializer();
                    WL.createInstance();
                    StackPanel rootPanel = new StackPanel();
                    Application.Current.RootVisual = rootPanel;
                    // The callback stores the agent in the app's state and then signals
                    // userAgentKnown; Main's wait ends at that signal or after ten seconds.
                    UserAgentHelper.GetUserAgent(rootPanel, ua =>
                    {
                        PhoneApplicationService.Current.State["userAgent"] = ua;
                        Console.WriteLine("user agent: " + PhoneApplicationService.Current.State["userAgent"]);
                        userAgentKnown.Set();
                    });
                    WL.getInstance().addActionReceiver(new NativeActionReceiver());
                    WLClient.getInstance().registerChallengeHandler(loginHandler);
                    // The two listeners are separate PushPrinter instances.
                    WLClient.getInstance().getPush().onReadyToSubscribeListener = new PushPrinter();
                    WLClient.getInstance().getPush().notificationListener = new PushPrinter();
                });
                // The page is loaded before the user can type.
                userAgentKnown.Wait(TimeSpan.FromSeconds(10));
            }
            // This is printed even if the ten-second wait ran out, because the wait's result is
            // not checked.
            Console.WriteLine("ready");

            string line;
            // ReadLine returns null at end of input, which ends the loop; blank lines are skipped.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0)
                {
                    // OnUiThread waits until Run returns, so typed lines run strictly in order and
                    // the captured line is not overwritten before Run reads it; results that
                    // arrive later through listeners print whenever they come.
                    OnUiThread(() => Run(line));
                }
            }
            // At end of input, what the UI thread already holds runs before the app exits.
            OnUiThread(() => { });
        }

        private static void Run(string line)
        {
            // The line splits into the command and the rest: "WLApp.foo [1,2]" gives command
            // "WLApp.foo" and rest "[1,2]", so dot is 5, the service is "WLApp" and the action is
            // "foo".
            string[] parts = line.Split(' ', 2);
            string command = parts[0];
            string rest = parts.Length > 1 ? parts[1].Trim() : null;
            int dot = command.IndexOf('.');
            // Only a prefix that names a command class goes to the bridge, so dotted library
            // commands such as "push.subscribe" fall through to the switch; dot > 0 rejects an
            // empty service name.
            if (dot > 0 && Bridge.ServiceType(command.Substring(0, dot)) != null)
            {
                bridge.Exec(command.Substring(0, dot), command.Substring(dot + 1), rest);
                return;
            }
            // Words are the first word and the remainder, or none without a rest; a missing word
            // throws, and OnUiThread prints that throw as an error.
            string[] words = rest == null ? new string[0] : rest.Split(' ', 2);
            switch (command)
            {
                case "sendActionToJS":
                    WL.getInstance().sendActionToJS(words[0], words.Length > 1 ? JObject.Parse(words[1]) : null);
                    break;
                case "connect":
                    WLClient.getInstance().connect(new PrintingListener("connect"));
                    break;
                case "invoke":
                    // The three parts are taken as the adapter, the procedure and an optional JSON
                    // array, for example "invoke A p [1,\"x\"]", where each array element becomes
                    // one parameter.
                    string[] invoke = rest.Split(' ', 3);
                    WLProcedureInvocationData invocationData = new WLProcedureInvocationData(invoke[0], invoke[1]);
                    invocationData.setParameters(invoke.Length > 2 ? JArray.Parse(invoke[2]).ToArray<object>() : null);
                    WLClient.getInstance().invokeProcedure(invocationData, new PrintingListener("invoke"), null);
                    break;
                case "logActivity":
                    WLClient.getInstance().logActivity(rest);
                    break;
                case "heartbeat":
                    // A non-numeric interval throws FormatException, which is printed as an error.
                    WLClient.getInstance().setHeartBeatInterval(int.Parse(rest));
                    break;
                case "login":
                    loginHandler.login(words[0], words[1]);
                    break;
                case "login.adapter":
                    loginHandler.loginWithAdapter(words[0], words[1]);
                    break;
                case "push.register":
                    // Three space-separated words are required, and the first also labels the
                    // printer's output.
                    string[] source = rest.Split(' ');
                    WLClient.getInstance().getPush().registerEventSourceCallback(source[0], source[1], source[2], new PushPrinter(source[0]));
                    break;
                case "push.subscribe":
                    WLClient.getInstance().getPush().subscribe(rest, null, new PrintingListener(command));
                    break;
                case "push.unsubscribe":
                    WLClient.getInstance().getPush().unsubscribe(rest, new PrintingListener(command));
                    break;
                case "push.subscribeTag":
                    WLClient.getInstance().getPush().subscribeTag(rest, null, new PrintingListener(command));
                    break;
                case "push.unsubscribeTag":
                    WLClient.getInstance().getPush().unsubscribeTag(rest, new PrintingListener(command));
                    break;
                case "push.state":
                    // Both checks use the same name, so one line shows both answers.
                    Console.WriteLine("push.state " + rest + " isSubscribed " + WLClient.getInstance().getPush().isSubscribed(rest) + " isTagSubscribed " + WLClient.getInstance().getPush().isTagSubscribed(rest));
                    break;
                case "push.toast":
                    // The push service hands the app's channel a toast, as key and value pairs.
                    Channel().DeliverToast(JObject.Parse(rest).Properties().ToDictionary(p => p.Name, p => (string)p.Value));
                    break;
                case "push.raw":
                    Channel().DeliverRaw(rest);
                    break;
                case "tap":
                    // Tap reports false when no open popup shows that text.
                    if (!System.Windows.Controls.Primitives.Popup.Tap(rest))
                    {
                        Console.WriteLine("error: no open popup shows " + rest);
                    }
                    break;
                default:
                    Console.WriteLine("error: unknown command " + command);
                    break;
            }
        }

        /// <summary>The push channel the library opened for the app.</summary>
        private static HttpNotificationChannel Channel()
        {
            // Before the library opens the channel named "WLPushChannel", push.toast and push.raw
            // fail here, and the message is printed as "error: no push channel is open".
            return HttpNotificationChannel.Find("WLPushChannel") ?? throw new InvalidOperationException("no push channel is open");
        }

        /// <summary>Runs the action on the UI thread and waits for it; an exception is printed.</summary>
        private static void OnUiThread(Action action)
        {
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // BeginInvoke only queues the action; done.Wait blocks the caller until it has
                // run, and the finally sets done even when the action throws, so the wait always
                // ends.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        // Only the message is printed; the exception does not reach the reading
                        // loop, which goes on to the next line.
                        Console.WriteLine("error: " + e.Message);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }
    }

    /// <summary>The app's native receiver of actions sent from the web layer.</summary>
    public class NativeActionReceiver : WLActionReceiver
    {
        public void onActionReceived(string action, JObject data)
        {
            // Null data prints as "null"; other data is compacted by Bridge.OneLine so the output
            // stays on one line.
            Console.WriteLine("[native receiver] " + action + " " + (data == null ? "null" : Bridge.OneLine(data.ToString())));
        }
    }
}
