using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnetia.Pridavex.Model
{
    /// <summary>
    /// One pair of instance and device MIDs with how many endpoints in a partition share it.
    /// </summary>
    public class DuplicateMachineId
    {
        public decimal PartitionId { get; set; }
        public string InstanceMID { get; set; }

        public string DeviceMID { get; set; }

        public int Count { get; set; }
    }

    /// <summary>
    /// One endpoint whose MIDs collide with those of another endpoint.
    /// </summary>
    public class EndpointWithMidsCollision
    {
        public decimal Id { get; set; }
        public decimal PartitionId { get; set; }

        public string DeviceMid { get; set; }

        public string InstanceMid { get; set; }
    }


    /// <summary>
    /// Dedicated script ids for unique usage in execution
    /// </summary>
    public static class ScriptId
    {
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Install_Script = 1401400100;
        /// <summary>
        /// The install and uninstall ids differ only in the last digit; agent script numbers must
        /// stay unique across every constant in this class.
        /// </summary>
        public const int Belnetia_Uninstall_Script = 1401400101;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Registry_Status_64 = 1401400102;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Registry_Status_32 = 1401400103;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Registry_Active_Threats_64 = 1401400104;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Registry_Active_Threats_32 = 1401400105;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Run_Cleanup_64 = 1601600100;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Deep_Scan_64 = 1601600101;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Full_Scan_64 = 1601600102;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Update_64 = 1601600103;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Run_Cleanup_32 = 1601600104;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Deep_Scan_32 = 1601600105;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Full_Scan_32 = 1601600106;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Update_32 = 1601600107;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Check_Install_64 = 1601600108;

        /// <summary>
        /// Dedicatd for check the Belnetia Installation through DB check query rather than locally through software script
        /// </summary>
        public const int Belnetia_Check_Install_DB = 1601600109;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Check_Install_32 = 1601600110;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Check_IsUninstalled_64 = 1601600111;
        /// <summary>
        /// These two ids sit after WR_Mac_Install_03 in numeric order, so the numbering is not
        /// grouped by purpose and a new id must be checked against every constant here.
        /// </summary>
        public const int Belnetia_Check_IsUninstalled_641 = 1601600125;
        public const int Belnetia_Check_IsUninstalled_321 = 1601600126;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        public const int Belnetia_Check_IsUninstalled_32 = 1601600112;
        /// <summary>
        /// Order specific esp mac.
        /// </summary>
        public const int WR_Mac_Install_01 = 1601600113;
        /// <summary>
        /// Order specific esp mac.
        /// </summary>
        public const int Belnetia_Mac_Uninstall = 1601600114;
        /// <summary>
        /// Order specific esp mac.
        /// </summary>
        public const int Belnetia_Mac_Get_Scan_Status = 1601600115;
        /// <summary>
        /// Order specific esp mac.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public const int Belnetia_Mac_Check_Install = 1601600118;
        /// <summary>
        /// Dedicated script in ESP rdreg discovery script no. 64
        /// </summary>
        public const int Belnetia_Discovery_64 = 1601600119;
        /// <summary>
        /// Dedicated script in ESP rdreg discovery script no. 32
        /// </summary>
        public const int Belnetia_Discovery_32 = 1601600120;
        /// <summary>
        /// Dedicated script in ESP for discovery install db script Used in SQL file as  noted Distinguish from Discovery Initial>
        /// </summary>
        public const int Belnetia_Discovery_Install_DB = 1601600121;
        /// <summary>
        /// Dedicated script in ESP for discovery makac rdrg script.
        /// </summary>
        public const int Belnetia_Mac_Discovery = 1601600122;
        /// <summary>
        /// Order specific esp mac.
        /// </summary>
        public const int WR_Mac_Install_02 = 1601600123;
        /// <summary>
        /// Order specific esp mac.
        /// </summary>
        public const int WR_Mac_Install_03 = 1601600124;
        /// <summary>
        /// Order specific esp windows.
        /// </summary>
        [Obsolete]
        public const int WR_Service_HealthCheck_6432 = 1601600150;

        /// <summary>
        /// Dedicated script in ESP that checks MID duplication through registry query windows
        /// </summary>
        public const int WR_Service_HealthCheck_6432_01 = 1601600151;
        /// <summary>
        /// Still defined so stored references to this number keep resolving; do not reuse the
        /// value.
        /// </summary>
        [Obsolete]
        public const int WR_Service_HealthCheck_6432_1601600152 = 1601600152;
        /// <summary>
        /// The 6432 health check ids run from 1601600153 to 1601600156; only the first of them is
        /// in WR_Install_HealthChecks.
        /// </summary>
        public const int WR_Install_HealthCheck_6432 = 1601600153;
        public const int WR_Install_HealthCheck_6432_01 = 1601600154;
        public const int WR_Install_HealthCheck_6432_02 = 1601600155;
        public const int WR_Install_HealthCheck_6432_03 = 1601600156;
        /// <summary>
        /// original script id: 11601 from rdreg
        /// </summary>
        public const int WR_Mac_HealthCheck_IsInstalled = 1601600157;
        /// <summary>
        /// The is 10150 from rdreg mac
        /// </summary>
        public const int WR_Mac_HealthCheck_IsInstalled_01 = 1601600158;


        /// <summary>
        /// These two ids use a separate 1601604000 block, so a new id must stay clear of it as well
        /// as of the 16016001xx range.
        /// </summary>
        public const int WR_Install_Duplicated_UniqueDevice_6432 = 1601604000;
        public const int WR_Install_Duplicated_UniqueDevice_6432_01 = 1601604001;
        //for extra site key validation scripts
        public const int WR_SiteKeyValidation_6432 = 1601600160;
        /// <summary>
        /// Paired with WR_SiteKeyValidation_6432 in WR_SiteKeyValidation_Scripts, Windows first and
        /// Mac second.
        /// </summary>
        public const int WR_Mac_SiteKeyValidation = 1601600161;
        /// <summary>
        /// Not in any of the lists below, so it is run only where it is named directly.
        /// </summary>
        public const int WR_Win_Customer_Support_Diagnostics = 1601600162;
        /// <summary>
        /// Belnetia Install script id list. The list depends if the order of ids remains stable. If any script is missing the list must be updated or (if possible) the dependency to the script changed accordingly.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<int> Belnetia_Install_Scripts = new[] {
            Belnetia_Install_Script
            , WR_Mac_Install_01 };

        /// <summary>
        /// Belnetia Install health check list. The list depends if the order of ids remains stable. If any health check script is missing the list must be updated or (if possible) the dependency to the script changed accordingly.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<int> WR_Install_HealthChecks = new[] {
            WR_Install_HealthCheck_6432
            , WR_Mac_HealthCheck_IsInstalled};


        /// <summary>
        /// Belnetia Uninstall script id list.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<int> Belnetia_Uninstall_Scripts = new[] {
            Belnetia_Uninstall_Script
            , Belnetia_Mac_Uninstall };
        /// <summary>
        /// Dynamic site key validation script list.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<int> WR_SiteKeyValidation_Scripts = new[] {
            WR_SiteKeyValidation_6432,
            WR_Mac_SiteKeyValidation
        };

    }

    /// <summary>
    /// One MID found more than once within a partition.
    /// </summary>
    public class DuplicateMid
    {

        public decimal PartitionId { get; set; }
        public string MID { get; set; }
    }

    /// <summary>
    /// An endpoint with the plugin installed; Id is a string here, while Client.Id is a decimal.
    /// </summary>
    public class InstalledEndPoint
    {
        public string Id { get; set; }
        public string OsType { get; set; }
        public decimal PartitionId { get; set; }
    }
}
