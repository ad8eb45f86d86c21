// Stand-in for the host's message engine (Hermes): does the engine's part for one event and no more. An event's
// endpoint is "belnetia.TelsaTia.<ClassName>" (the form the plug-in schedules its events in): the runner creates
// that consumer from the plug-in's assembly (Pridavex.Plugins.TelsaTia, beside the runner), hands it the request
// data and calls Process().
//   mono Hermes.exe belnetia.TelsaTia.<ClassName> ['<rows><kServerRow name="agentGuid" value=".."/></rows>']
// prints "<endpoint>: True|False" and exits 0 when Process returned true, 1 when false, 2 on an error.
using System;
using System.Linq;
using System.Reflection;

namespace Hermes
{
    public static class Runner
    {
        const string Prefix = "belnetia.TelsaTia.";
        const string PluginAssembly = "Pridavex.Plugins.TelsaTia";

        /// <summary>The consumer of the endpoint, with the request data set, ready for Process().</summary>
        public static TransactionGenericBase Create(string endpoint, string data)
        {
            if (endpoint == null || !endpoint.StartsWith(Prefix, StringComparison.Ordinal))
                throw new ArgumentException("Not an endpoint of the plug-in: " + endpoint);
            var name = endpoint.Substring(Prefix.Length);
            var type = Assembly.Load(PluginAssembly).GetExportedTypes()
                .SingleOrDefault(t => t.Name == name && typeof(TransactionGenericBase).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                throw new ArgumentException("No consumer for the endpoint: " + endpoint);
            var consumer = (TransactionGenericBase)Activator.CreateInstance(type);
            consumer.hermes.MTTransaction.Request.Data = data;
            return consumer;
        }

        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: Hermes.exe belnetia.TelsaTia.<ClassName> [request data]");
                return 2;
            }
            try
            {
                var done = Create(args[0], args.Length > 1 ? args[1] : null).Process();
                Console.WriteLine(args[0] + ": " + done);
                return done ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(args[0] + ": " + e);
                return 2;
            }
        }
    }
}
