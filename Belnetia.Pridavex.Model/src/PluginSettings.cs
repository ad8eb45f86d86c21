/*
 * Adds a client count, a version and an API-enabled flag to ResultInfo.
 */
namespace Belnetia.Pridavex.Model
{
    public class PluginSettings : Belnetia.Pridavex.Common.Models.ResultInfo
    {
        public int ClientCount { get; set; }

        public string Version { get; set; }

        public bool ApiEnabled { get; set; }
    }
}
