// Part of the Fenmeto server stand-in: its start options. Each realm is off unless its option is given.
using System;
using System.Collections.Generic;

namespace FenmetoServer
{
    public sealed class Options
    {
        /// <summary>--notice "text": app-URL requests get this remote disable notice until answered.</summary>
        public string Notice;

        /// <summary>--deny "text", with --download-link url: app-URL requests are denied with this message.</summary>
        public string Deny;
        public string DownloadLink;

        /// <summary>--authenticity: the app authenticity challenge; --app-id id: the app id its answer
        /// must be computed with (by default the app id of the request's URL).</summary>
        public bool Authenticity;
        public string AppId;

        /// <summary>--device-provisioning: the device challenge, answered with its token and the device's id.</summary>
        public bool DeviceProvisioning;

        /// <summary>--user name:password, repeatable: who may log in.</summary>
        public readonly Dictionary<string, string> Users = new Dictionary<string, string>();

        /// <summary>--updates folder: the update packages served; --pace n: served at n bytes a second.</summary>
        public string Updates;
        public int Pace;

        public static Options Parse(string[] args)
        {
            Options options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--notice": options.Notice = args[++i]; break;
                    case "--deny": options.Deny = args[++i]; break;
                    case "--download-link": options.DownloadLink = args[++i]; break;
                    case "--authenticity": options.Authenticity = true; break;
                    case "--app-id": options.AppId = args[++i]; break;
                    case "--device-provisioning": options.DeviceProvisioning = true; break;
                    case "--updates": options.Updates = args[++i]; break;
                    case "--pace": options.Pace = int.Parse(args[++i]); break;
                    case "--user":
                        string[] user = args[++i].Split(':', 2);
                        options.Users[user[0]] = user[1];
                        break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            return options;
        }
    }
}
