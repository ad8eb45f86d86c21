// Starts the console stand-in (see ConsoleServer.cs): Console.Stubs.exe [port] [data file]; by default the port of
// BELNETIA_CONSOLE_PORT and the file of BELNETIA_CONSOLE_DATA. Runs until stopped.
using System;
using System.Threading;

namespace Belnetia.Console.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BELNETIA_CONSOLE_PORT") ?? "8210");
            var dataFile = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("BELNETIA_CONSOLE_DATA");
            var server = new ConsoleServer(port, dataFile);
            server.Start();
            System.Console.WriteLine($"console stand-in on {server.Url}, data {dataFile}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
