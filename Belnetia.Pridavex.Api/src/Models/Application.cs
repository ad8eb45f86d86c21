/*
 * Describes one installed application as reported for a machine, plus a list wrapper that adds a
 * count to the shared ResultInfo envelope.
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
    public class Application
    {
        public string ProductName { get; set; }
        public string Version { get; set; }
        public string ApplicationName { get; set; }
        public string Manufacturer { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so a missing modification date stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? LastModifiedDate { get; set; }
        public int AppSizeMb { get; set; }
        public string DirPath { get; set; }
        public int Flags { get; set; }
        public int BaseAudit { get; set; }
        public int LastAudit { get; set; }
        public string AgentGuid { get; set; }
    }

    public class ApplicationList : ResultInfo
    {
        /// <summary>
        /// Total is a separate value, not derived from Applications.Count, so whoever fills the
        /// list sets both.
        /// </summary>
        public int Total { get; set; }
        public IList<Application> Applications { get; set; }
    }
}
