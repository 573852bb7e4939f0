// Starts the Fenmeto server stand-in from the command line: dotnet run --project stubs/FenmetoServer
// [-- options], or packs a signed update package: dotnet run --project stubs/FenmetoServer -- pack <folder> <zip>
using System.Threading.Tasks;

namespace FenmetoServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "pack")
            {
                System.Console.WriteLine(args[2] + ": " + Server.Pack(args[1], args[2]));
                return;
            }
            await using Server server = Server.Start(args);
            await server.WaitForShutdownAsync();
        }
    }
}
