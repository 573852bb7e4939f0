using System;
using System.Collections.Generic;
using FenmetoServer;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>The server stand-in started in-process with the given options, and the lines it prints.</summary>
    public sealed class ServerRun : IDisposable
    {
        public ServerRun(params string[] args)
        {
            Server = Server.Start(args);
            Server.Printed += Lines.Add;
        }

        public Server Server { get; }

        public PrintedLines Lines { get; } = new PrintedLines();

        public string Expect(string pattern, int seconds = 15)
        {
            return Lines.Expect(pattern, seconds);
        }

        public List<string> Until(string pattern, int seconds = 15)
        {
            return Lines.Until(pattern, seconds);
        }

        public List<string> Drain()
        {
            return Lines.Drain();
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
