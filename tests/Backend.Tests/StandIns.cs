using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.UnityApi;

namespace Backend.Tests
{
    /// <summary>Points the data layer's settings file (Belnetia.Pridavex.Data.dll.config) at stand-ins a test started.</summary>
    static class StandIns
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Writes the settings (key, value, key, value, ..) and drops what the data layer cached of them.</summary>
        public static void Settings(params string[] keyValues)
        {
            var pairs = Enumerable.Range(0, keyValues.Length / 2).Select(i => new { Key = keyValues[2 * i], Value = keyValues[2 * i + 1] }).ToList();
            File.WriteAllText(typeof(BelnetiaHelper).Assembly.Location + ".config", "<configuration><appSettings>" +
                string.Concat(pairs.Select(p => $"<add key='{p.Key}' value='{p.Value}'/>")) + "</appSettings></configuration>");
            foreach (var p in pairs) MemoryCache.Default.Remove("GetAppConfigSetting:" + p.Key);
            MemoryCache.Default.Remove("wrgsmkey-1");
            new SessionManager().ClearAuthTokenCache(1);
        }
    }
}
