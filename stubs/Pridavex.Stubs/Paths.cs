// Stand-in for the host vendor's Pridavex.Commons.Utility.Paths.PridavexPaths: the host's install folders.
// The host's folder is the one holding its server program, named by the registry value
// HKLM\SYSTEM\CurrentControlSet\Services\Kserver.exe\ImagePath (scripts/install.sh writes it into Mono's
// registry, so the folder is $BELNETIA_INSTALL); its web pages lie in WebPages below it.
// The agents' user-profile folder is the host's setting in dbo.serverInfo.
using System.IO;
using Microsoft.Win32;
using Pridavex.Commons.DataAccess.ADO;

namespace Pridavex.Commons.Utility.Paths
{
    public static class PridavexPaths
    {
        public static string GetPathPridavexRoot()
        {
            using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Kserver.exe\\"))
            {
                var imagePath = (string)key?.GetValue("ImagePath");
                if (string.IsNullOrEmpty(imagePath))
                    throw new DirectoryNotFoundException("The host's ImagePath registry value is not set");
                return imagePath.Substring(0, imagePath.Replace('/', '\\').LastIndexOf('\\'));
            }
        }

        /// <summary>The agents' user-profile folder of this server (dbo.serverInfo.userProfiles of siteParams' server).</summary>
        public static string GetPathUserProfiles()
        {
            return ADOGateway.ExecuteScalarString("select s.userProfiles from dbo.serverInfo s join dbo.siteParams p on p.servername = s.servername");
        }

        public static string GetPathWebPages()
        {
            return Path.Combine(GetPathPridavexRoot(), "WebPages");
        }
    }
}
