/*
 * Transfer shapes for an alert profile: profile-wide delivery options plus per-alert detail
 * entries keyed by string. Each detail puts nullable overrides (enabled, rearm minutes, templates)
 * beside the non-null defaults, so an unset override stays null and can be told apart from a
 * chosen value.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Model.DTO
{
    public class MonitorAlertProfileDetailDTO
    {
        public string AlertName { get; set; }
        public bool? Enabled { get; set; }
        public int? RearmMinutes { get; set; }
        public string EmailSubjectTemplate { get; set; }
        public string EmailBodyTemplate { get; set; }

        public int DefaultRearmMinutes { get; set; }
        public string DefaultEmailSubjectTemplate { get; set; }
        public string DefaultEmailBodyTemplate { get; set; }
    }

    public class MonitorAlertProfileDTO
    {
        public string Id { get; set; }
        public bool SendEmail { get; set; }
        public string EmailAddresses { get; set; }
        public bool CreateAlarm { get; set; }
        public bool CreateTicket { get; set; }
        public bool RunScript { get; set; }
        public int ScriptId { get; set; }

        /// <summary>
        /// Keyed by string here, whereas the domain MonitorAlertProfile keys the same details by
        /// int alert id.
        /// </summary>
        public Dictionary<string, MonitorAlertProfileDetailDTO> AlertDetails { get; set; }
    }
}
