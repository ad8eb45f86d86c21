/*
 * Describes the network shares of an agent and the permission entries on them, with a counted list
 * of shares in the ResultInfo envelope; permissions have no list wrapper of their own.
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
    public class SharePerm
    {
        /// <summary>
        /// SharePerm carries no AgentGuid, so ShareName is its only link back to a Share.
        /// </summary>
        public string ShareName { get; set; }
        public string Domain { get; set; }
        public string TrusteeName { get; set; }
        public int AccessFlags { get; set; }
    }

    public class Share
    {
        public string ShareName { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public int Type { get; set; }
        public string AgentGuid { get; set; }
    }

    public class ShareList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Share> Shares { get; set; }
    }
}
