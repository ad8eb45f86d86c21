/*
 * Describes a software license found on an agent and a counted list of them in the ResultInfo
 * envelope.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class License
    {
        public string Publisher { get; set; }
        public string ProductName { get; set; }
        public string LicenseCode { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// InstallDate is a string, not a DateTime, so sorting by it is textual unless it is parsed
        /// first.
        /// </summary>
        public string InstallDate { get; set; }
        public string ProductKey { get; set; }
        public string AgentGuid { get; set; }
    }

    public class LicenseList : ResultInfo
    {
        public int Total { get; set; }
        public IList<License> Licenses { get; set; }
    }
}
