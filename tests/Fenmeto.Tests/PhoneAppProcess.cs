using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>
    /// The start program run as the user runs it, on its own fresh install (an empty isolated
    /// store), typed into line by line. A restart keeps the install.
    /// </summary>
    public sealed class PhoneAppProcess : IDisposable
    {
        /// <summary>Init's answer to connect.</summary>
        public const string Connected = "^connect onSuccess \\{\"isSuccessful\":true,\"applicationVersion\"";

        private readonly Process process;
        private readonly PrintedLines lines = new PrintedLines();
        private readonly StringBuilder log = new StringBuilder();

        public PhoneAppProcess(string install = null)
        {
            Install = install ?? Directory.CreateTempSubdirectory("fenmeto-phone-").FullName;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PhoneApp.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The isolated store lives under XDG_DATA_HOME.
            start.Environment["XDG_DATA_HOME"] = Install;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            UserAgent = Expect("^user agent: ").Substring("user agent: ".Length);
            Expect("^ready$");
        }

        public string Install { get; }
        public string UserAgent { get; }

        /// <summary>Starts the program again on the same install, after this one has exited.</summary>
        public PhoneAppProcess Restart()
        {
            Exit();
            return new PhoneAppProcess(Install);
        }

        /// <summary>The bridge's calls so far: each Service.action line gets the callback id &lt;Service&gt;&lt;calls&gt;.</summary>
        private int calls;

        public void Send(string line)
        {
            if (Regex.IsMatch(line, "^[A-Z]\\w*\\.\\w+( |$)"))
            {
                calls++;
            }
            process.StandardInput.WriteLine(line);
        }

        /// <summary>Types the line and answers the first printed line matching the pattern.</summary>
        public string Call(string line, string pattern)
        {
            Send(line);
            return Expect(pattern);
        }

        /// <summary>Types a Service.action line and answers its first result without the callback id, as "OK blue".</summary>
        public string Result(string line)
        {
            string service = line.Substring(0, line.IndexOf('.'));
            Send(line);
            string result = Expect("^" + service + calls + " ");
            return result.Substring(result.IndexOf(' ') + 1);
        }

        /// <summary>Every line printed for what was typed so far, up to a marker that prints a line of its own.</summary>
        public List<string> Printed()
        {
            Send("WLApp.readUserPref [\"marker\"]");
            return Until("^WLApp\\d+ OK$");
        }

        public string Expect(string pattern, int seconds = 15)
        {
            List<string> seen = Until(pattern, seconds);
            return seen[seen.Count - 1];
        }

        /// <summary>Every printed line up to and including the first matching the pattern.</summary>
        public List<string> Until(string pattern, int seconds = 15)
        {
            return lines.Until(pattern, seconds, "\nlog:\n" + Log);
        }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        /// <summary>Ends input, as closing the app does, and waits for the program to exit.</summary>
        public void Exit()
        {
            if (!process.HasExited)
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
            }
        }

        public void Dispose()
        {
            Exit();
            process.Dispose();
            if (Directory.Exists(Install))
            {
                Directory.Delete(Install, true);
            }
        }
    }
}
