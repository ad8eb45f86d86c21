/*
 * Describes one program set to start on an agent and a counted list of them in the ResultInfo
 * envelope.
 */
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class StartupApp
    {
        public string AppName { get; set; }
        /// <summary>
        /// AppCommand holds the command line as a string, and UserName ties the entry to an account
        /// by name only.
        /// </summary>
        public string AppCommand { get; set; }
        public string UserName { get; set; }
        public string AgentGuid { get; set; }
        public int Locked { get; set; }
    }

    public class StartupAppList : ResultInfo
    {
        public int Total { get; set; }
        public IList<StartupApp> StartupApps { get; set; }
    }
}
