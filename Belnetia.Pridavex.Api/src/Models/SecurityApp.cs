/*
 * Describes one security product found on an agent and a counted list of them in the ResultInfo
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
    public class SecurityApp
    {
        public int ProductType { get; set; }
        public string ProductName { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// IsActive, IsUpToDate and ProductState are ints, not bools or enums, and nothing here
        /// maps their values to names.
        /// </summary>
        public int IsActive { get; set; }
        public int IsUpToDate { get; set; }
        public int ProductState { get; set; }
        public string AgentGuid { get; set; }
        public int Locked { get; set; }
    }

    public class SecurityAppList : ResultInfo
    {
        public int Total { get; set; }
        public IList<SecurityApp> SecurityApps { get; set; }
    }
}
