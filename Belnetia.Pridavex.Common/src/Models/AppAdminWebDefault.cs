/*
 * Models a per-admin, per-partition key/value default scoped by application and page, plus a
 * result type that returns a list of them.
 */
using System;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Common.Models
{
    public class AppAdminWebDefault
    {
        public Guid Id { get; set; }
        public decimal AdminId { get; set; }
        public decimal PartitionId { get; set; }
        public string Application { get; set; }
        public string Page { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
    }

    /// <summary>
    /// Adds a list of these defaults to ResultInfo's success and message fields.
    /// </summary>
    public class AppAdminDefaultResult : ResultInfo
    {
        public IList<AppAdminWebDefault> AdminDefaults { get; set; }
    }
}
