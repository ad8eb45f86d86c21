/*
 * Alert settings for a profile: delivery options that apply to the whole profile, plus one detail
 * per catalog alert, keyed by alert id. The constructor builds the dictionary and copies each
 * BelnetiaAlerts definition into it. A new profile therefore starts with every alert at its
 * default rearm minutes and templates, and with every alert disabled. The get and set helpers
 * index the dictionary directly, so they only work for ids it holds.
 */
using System;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Model.Domain
{
    /// <summary>
    /// Monitor alert profile entity
    /// </summary>
    public class MonitorAlertProfile
    {
        public MonitorAlertProfile()
        {
            AlertDetails = new Dictionary<int, MonitorAlertProfileDetail>();

            // Must run after AlertDetails is assigned, because AddDetail adds to that dictionary
            // and would fail on null.
            AddDefaultDetails();
        }

        private void AddDefaultDetails()
        {
            foreach (BelnetiaAlerts.BelnetiaAlertDefinition details in BelnetiaAlerts.BelnetiaAlertDefinitions.Values)
            {
                // Enabled is not passed here. For example, the ActiveThreats definition becomes
                // detail 6203 with 120 rearm minutes, its two templates, and Enabled false.
                AddDetail(new MonitorAlertProfileDetail(details.AlertId, details.DefaultRearmMinutes,
                    details.DefaultEmailSubjectTemplate, details.DefaultEmailBodyTemplate));
            }
        }

        public decimal PartitionId { get; set; }

        public int OwnerId { get; set; }

        public int? ModifyUserId { get; set; }

        public DateTime? CreateDate { get; set; }

        public DateTime? ModifyDate { get; set; }

        public bool SendEmail { get; set; }

        public bool CreateAlarm { get; set; }

        public bool CreateTicket { get; set; }

        public bool RunScript { get; set; }

        public int ScriptId { get; set; }

        public string EmailAddresses { get; set; } = string.Empty;

        /// <summary>
        /// gets the enabled value for alert
        /// </summary>
        /// <param name="alertId"></param>
        /// <returns></returns>
        public bool GetAlertEnabled(int alertId)
        {
            // Throws KeyNotFoundException when alertId is not a key, e.g. an id outside the
            // catalog, or any id after AlertDetails has been replaced by a dictionary without it.
            return AlertDetails[alertId].Enabled;
        }

        /// <summary>
        /// sets whether an alert is enabled
        /// </summary>
        /// <param name="alertId"></param>
        /// <param name="value"></param>
        public void SetAlertEnabled(int alertId, bool value)
        {
            // Changes the shared detail object in place, so every reference to it sees the new
            // value. A missing id throws KeyNotFoundException.
            AlertDetails[alertId].Enabled = value;
        }

        /// <summary>
        /// gets the Rearm minutes for an alert
        /// </summary>
        /// <param name="alertId"></param>
        /// <returns></returns>
        public int GetAlertRearmMinutes(int alertId)
        {
            // Returns the stored minutes, which equal the catalog default until they are set. A
            // missing id throws KeyNotFoundException.
            return AlertDetails[alertId].RearmMinutes;
        }


        /// <summary>
        /// sets the Rearm minutes for an alert
        /// </summary>
        /// <param name="alertId"></param>
        /// <param name="value"></param>
        public void SetAlertRearmMinutes(int alertId, int value)
        {
            AlertDetails[alertId].RearmMinutes = value;
        }

        /// <summary>
        /// The setter is public. Assigning a new dictionary drops the seeded defaults, and the
        /// helpers then see only the keys that dictionary holds.
        /// </summary>
        public Dictionary<int, MonitorAlertProfileDetail> AlertDetails { get; set; }

        private void AddDetail(MonitorAlertProfileDetail detail)
        {
            // Dictionary.Add throws ArgumentException on a repeated alert id. The catalog keys are
            // distinct, so seeding adds each id once.
            AlertDetails.Add(detail.AlertId, detail);
        }
    }

    /// <summary>
    /// Monitor alert profile details entity
    /// </summary>
    public class MonitorAlertProfileDetail
    {
        /// <summary>
        /// Leaves every property at its default: id 0, disabled, 0 minutes and null templates.
        /// </summary>
        public MonitorAlertProfileDetail() { }

        public MonitorAlertProfileDetail(int alertId, int rearmMinutes, string emailSubjectTemplate,
            string emailBodyTemplate)
        {
            AlertId = alertId;
            RearmMinutes = rearmMinutes;
            EmailSubjectTemplate = emailSubjectTemplate;
            EmailBodyTemplate = emailBodyTemplate;
        }

        public int AlertId { get; set; }

        /// <summary>
        /// Neither constructor sets this, so it starts false.
        /// </summary>
        public bool Enabled { get; set; }

        public int RearmMinutes { get; set; }

        public string EmailSubjectTemplate { get; set; }

        public string EmailBodyTemplate { get; set; }
    }
}
