/*
 * Static catalog of the fixed alert kinds. Each id constant keys one entry in a private
 * dictionary, and that entry holds the alert's name, default rearm minutes and default email
 * subject and body templates. Callers can read the whole catalog through the read-only property,
 * or look up one definition by id or by exact name. MonitorAlertProfile copies every entry into a
 * new profile, so adding a definition here adds a detail to each new profile.
 */
using System.Collections.Generic;
using System.Linq;

namespace Belnetia.Pridavex.Model
{
    public static class BelnetiaAlerts
    {
        public const int DefaultModuleId = 3;

        /// <summary>
        /// These ids are also the dictionary keys below, so each must be distinct. A repeated key
        /// makes the collection initializer throw, and that fails the static initialization of the
        /// whole class.
        /// </summary>
        public const int InstallFailedId = 6201;
        public const int UninstallFailedId = 6202;

        public const int ActiveThreatsId = 6203;

        public const int ScanRegistryFailedId = 6204;
        public const int BelnetiaUninstalledId = 6205;

        public const int DuplicateMidDetectedId = 6206;

        public const int UnityApiFailedId = 6207;

        /// <summary>
        /// Placeholder names as they appear between angle brackets in the templates, e.g. "id" in
        /// "Install Failed on &lt;id&gt;".
        /// </summary>
        public const string MachineNameParam = "id";
        public const string TimeStampParam = "ts";
        public const string LatestThreatParam = "wr-lt";

        public static readonly decimal DefaultPartitionId = decimal.One;


        /// <summary>
        /// Typed as read-only, so callers get no Add or Remove through this view of the shared
        /// dictionary.
        /// </summary>
        public static IReadOnlyDictionary<int, BelnetiaAlertDefinition> BelnetiaAlertDefinitions
        {
            get
            {
                return belnetiaAlertDefinitions;
            }
        }

        /// <summary>
        /// Returns null for an unknown id, because TryGetValue leaves alertDef at its default when
        /// the key is missing.
        /// </summary>
        public static BelnetiaAlertDefinition GetBelnetiaAlertDefinitionById(int alertId)
        {
            belnetiaAlertDefinitions.TryGetValue(alertId, out var alertDef);

            return alertDef;
        }

        /// <summary>
        /// Linear scan of the definitions using exact, case-sensitive string equality on Name.
        /// Returns null when nothing matches. The names shown are all distinct, so at most one
        /// definition matches.
        /// </summary>
        public static BelnetiaAlertDefinition GetBelnetiaAlertDefinitionByName(string alertName)
        {
            return belnetiaAlertDefinitions.Values.FirstOrDefault(wad => wad.Name == alertName);
        }

        /// <summary>
        /// Rearm defaults in minutes: 0 for install, uninstall and removal; 120 for active threats;
        /// 10080 (7 × 24 × 60, one week) for not responding; 1440 (24 × 60, one day) for duplicate
        /// id and Unity API failure.
        /// </summary>
        private static readonly Dictionary<int, BelnetiaAlertDefinition> belnetiaAlertDefinitions =
            new Dictionary<int, BelnetiaAlertDefinition>
            {
                {
                    InstallFailedId,
                    new BelnetiaAlertDefinition(
                        InstallFailedId,
                        "Belnetia-Install Failure",
                        0,
                        "Install Failed on <id>",
                        "Installation of Belnetia failed on <id> at <ts>"
                    )
                },
                {
                    UninstallFailedId,
                    new BelnetiaAlertDefinition(
                        UninstallFailedId,
                        "Belnetia-Uninstall Failure",
                        0,
                        "Uninstall Failed on <id>",
                        "Uninstall of Belnetia failed on <id> at <ts>"
                    )
                },
                {
                    ActiveThreatsId,
                    new BelnetiaAlertDefinition(
                        ActiveThreatsId,
                        "Belnetia-Active Threats",
                        120,
                        "Active Threats on <id>",
                        "Active Threats on <id> at <ts> \nLatest Threat: <wr-lt>"
                    )
                },
                {
                    ScanRegistryFailedId,
                    new BelnetiaAlertDefinition(
                        ScanRegistryFailedId,
                        "Belnetia-Not Responding",
                        10080,
                        "Collection of data on <id> is not working",
                        "Collection of status data is failing for <id> at <ts>"
                    )
                },
                {
                    BelnetiaUninstalledId,
                    new BelnetiaAlertDefinition(
                        BelnetiaUninstalledId,
                        "Belnetia was Uninstalled or removed",
                        0,
                        "Belnetia was Uninstalled or removed from <id>",
                        "Belnetia was Uninstalled or removed from <id> at <ts>"
                    )
                },
                {
                    DuplicateMidDetectedId,
                    new BelnetiaAlertDefinition(
                        DuplicateMidDetectedId,
                        "WSAB Endpoint has duplicate Id",
                        1440,
                        "WSAB Endpoint (<id>) has duplicate Id.",
                        "WSAB Endpoint has duplicate Id for <id> at <ts>"
                    )
                },
                {
                    UnityApiFailedId,
                    new BelnetiaAlertDefinition(
                        UnityApiFailedId,
                        "Belnetia-Unity API Failure",
                        1440,
                        "Connecting to the Unity API failed",
                        "Connecting to the Belnetia Unity API failed at <ts> \nURL: <wr-url> \nError: <wr-err>"
                    )
                }
            };

        /// <summary>
        /// Values are fixed once built: the setters are private and only the constructor assigns
        /// them.
        /// </summary>
        public sealed class BelnetiaAlertDefinition
        {
            public int AlertId { get; private set; }
            public string Name { get; private set; }
            public int DefaultRearmMinutes { get; private set; }
            public string DefaultEmailSubjectTemplate { get; private set; }
            public string DefaultEmailBodyTemplate { get; private set; }

            /// <summary>
            /// Stores the arguments exactly as given. No argument is checked, so a null name or
            /// template is kept as null.
            /// </summary>
            public BelnetiaAlertDefinition(int alertId, string name, int defaultRearmMinutes,
                string defaultEmailSubjectTemplate, string defaultEmailBodyTemplate)
            {
                this.AlertId = alertId;
                this.Name = name;
                this.DefaultRearmMinutes = defaultRearmMinutes;
                this.DefaultEmailSubjectTemplate = defaultEmailSubjectTemplate;
                this.DefaultEmailBodyTemplate = defaultEmailBodyTemplate;
            }
        }
    }
}
