using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>The lines a program prints, taken in order by what waits for them.</summary>
    public sealed class PrintedLines
    {
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public void Add(string line)
        {
            lines.Add(line);
        }

        public string Expect(string pattern, int seconds = 15)
        {
            List<string> seen = Until(pattern, seconds);
            return seen[seen.Count - 1];
        }

        /// <summary>Every line printed up to and including the first matching the pattern.</summary>
        public List<string> Until(string pattern, int seconds = 15, string more = "")
        {
            List<string> seen = new List<string>();
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (lines.TryTake(out string line, end > DateTime.UtcNow ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                seen.Add(line);
                if (Regex.IsMatch(line, pattern))
                {
                    return seen;
                }
            }
            Assert.Fail("no line matched " + pattern + "; printed:\n" + string.Join("\n", seen) + more);
            return null;
        }

        /// <summary>The lines printed and not yet taken, without waiting.</summary>
        public List<string> Drain()
        {
            List<string> seen = new List<string>();
            while (lines.TryTake(out string line))
            {
                seen.Add(line);
            }
            return seen;
        }
    }
}
