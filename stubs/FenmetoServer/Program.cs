// Starts the Fenmeto server stand-in from the command line: dotnet run --project stubs/FenmetoServer
using System.Threading.Tasks;

namespace FenmetoServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            await using Server server = Server.Start(args);
            await server.WaitForShutdownAsync();
        }
    }
}
