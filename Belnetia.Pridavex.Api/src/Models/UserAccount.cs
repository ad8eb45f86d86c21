/*
 * Describes one user account on an agent and wraps a counted list of accounts in the ResultInfo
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
    public class UserAccount
    {
        public string LogonName { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The Is... status fields are ints rather than bools, and no mapping of their values is
        /// defined here.
        /// </summary>
        public int IsDisabled { get; set; }
        public int IsLocked { get; set; }
        public int IsPasswordRequired { get; set; }
        public int IsPasswordExpired { get; set; }
        public int IsPasswordChangeable { get; set; }
        public string HomeDirectory { get; set; }
        public string AgentGuid { get; set; }
        /// <summary>
        /// Locked is a separate int from IsLocked, so the two are set independently.
        /// </summary>
        public int Locked { get; set; }
    }

    public class UserAccountList : ResultInfo
    {
        public int Total { get; set; }
        public IList<UserAccount> UserAccounts { get; set; }
    }
}
