/*
 * Carries key/value messages that each have an expiry date; Notifications returns them as a list
 * alongside ResultInfo's success flag and message strings.
 */
using System;
using System.Collections.Generic;

namespace Belnetia.RMM.Metrics.Models
{
    public class Notification
    {
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public DateTime ExpireDate { get; set; }
        public string Message { get; set; }
    }

    public class Notifications : ResultInfo
    {
        public IList<Notification> Messages { get; set; }
    }
}
