// Starts the metrics and notification server's stand-in (see MetricsServer.cs): Metrics.Stubs.exe [port] [data file]
// [posts folder]; by default BELNETIA_METRICS_PORT, BELNETIA_METRICS_DATA and BELNETIA_METRICS_POSTS. Runs until stopped.
using System;
using System.Threading;

namespace Belnetia.Metrics.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BELNETIA_METRICS_PORT") ?? "8310");
            var dataFile = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("BELNETIA_METRICS_DATA");
            var posts = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("BELNETIA_METRICS_POSTS");
            var server = new MetricsServer(port, dataFile, posts);
            server.Start();
            System.Console.WriteLine($"metrics stand-in on {server.Url}, notifications {dataFile}, posts in {posts}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
