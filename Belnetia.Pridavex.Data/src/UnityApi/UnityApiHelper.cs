using System;
using System.Reflection;

namespace Belnetia.Pridavex.Data.UnityApi
{
    public class UnityApiHelper
    {

        /// <summary>
        /// Builds the user agent value from the assembly version.
        /// </summary>
        /// <returns>The user agent value for OnPrem</returns>
        public string GetUserAgentValue()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            return string.Format("PridavexOnPrem/{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }
    }
}
