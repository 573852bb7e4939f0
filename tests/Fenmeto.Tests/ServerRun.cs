using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FenmetoServer;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>The server stand-in started in-process with the given options, and the lines it prints.</summary>
    public sealed class ServerRun : IDisposable
    {
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public ServerRun(params string[] args)
        {
            Server = Server.Start(args);
            Server.Printed += line => lines.Add(line);
        }

        public Server Server { get; }

        public string Expect(string pattern, int seconds = 15)
        {
            List<string> seen = Until(pattern, seconds);
            return seen[seen.Count - 1];
        }

        /// <summary>Every line printed up to and including the first matching the pattern.</summary>
        public List<string> Until(string pattern, int seconds = 15)
        {
            List<string> seen = new List<string>();
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (lines.TryTake(out string line, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                seen.Add(line);
                if (Regex.IsMatch(line, pattern))
                {
                    return seen;
                }
            }
            Assert.Fail("the server printed no line matching " + pattern + "; it printed:\n" + string.Join("\n", seen));
            return null;
        }

        /// <summary>The lines printed since the last Expect, without waiting.</summary>
        public List<string> Drain()
        {
            List<string> seen = new List<string>();
            while (lines.TryTake(out string line))
            {
                seen.Add(line);
            }
            return seen;
        }

        public void Dispose()
        {
            Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>Tests that start the server stand-in run one at a time: it has one port.</summary>
    [CollectionDefinition("server")]
    public class ServerCollection
    {
    }
}
