/*
 * Holds shared string constants naming a license server host, a log configuration file and a log
 * output directory.
 */
namespace Belnetia.Pridavex.Common
{
    public class Constants
    {
        public const string GiLicenseServerUrl = "activation.example";
        public const string GiCoreServiceConfigName = "giCoreService_giLog4net.config";
        public const string GiCoreServiceLogOutputDirectoryName = "GiCoreService";
    }
}
