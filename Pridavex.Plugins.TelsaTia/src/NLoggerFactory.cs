/*
 * Builds named NLog loggers. Each call reloads the dispatchingPlugin_nlog.config file from the
 * common directory, replaces the global LogManager configuration, sets wrKPluginDir to the
 * belnetia root path and returns the logger for the given name.
 */
using System.Configuration;
using NLog;
using NLog.Config;
using NLog.Layouts;
using Belnetia.RMM.Common.Paths;

namespace Pridavex.Plugins.TelsaTia
{
    public static class NLoggerFactory
    {
        public static ILogger LoggerInstance(string name)
        {
            LogManager.Configuration = new XmlLoggingConfiguration(System.IO.Path.Combine(PathHelper.GetCommonDirectory(), "config\\dispatchingPlugin_nlog.config"));
            LogManager.Configuration.Variables["wrKPluginDir"] = new SimpleLayout(PathHelper.GetBelnetiaRootPath());
            
            return LogManager.GetLogger(name);
        }
    }
}
