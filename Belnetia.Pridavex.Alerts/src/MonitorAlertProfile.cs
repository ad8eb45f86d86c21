/*
 * Holds a monitor alert profile in two forms: typed, as the application reads it, and as a
 * transport object whose seven flags are text. The converting constructor parses those text flags
 * into booleans and copies the remaining fields across unchanged. Both types derive from
 * ResultInfo.
 */
using System;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Alerts
{
    public class MonitorAlertProfile : ResultInfo
    {
        public MonitorAlertProfile()
        {
        }

        /// <summary>
        /// Boolean.Parse accepts only "true" or "false" in any letter case, with optional
        /// surrounding whitespace. Other text such as "1" throws FormatException, and a null flag
        /// throws ArgumentNullException. Id is not copied and stays 0.
        /// </summary>
        public MonitorAlertProfile(MonitorAlertProfileDTO obj)
        {
            this.InstallFailed = Boolean.Parse(obj.InstallFailed);
            this.UninstallFailed = Boolean.Parse(obj.UninstallFailed);
            this.ActiveThreats = Boolean.Parse(obj.ActiveThreats);
            this.CreateAlarm = Boolean.Parse(obj.CreateAlarm);
            this.SendEmail = Boolean.Parse(obj.SendEmail);
            this.CreateTicket = Boolean.Parse(obj.CreateTicket);
            this.RunScript = Boolean.Parse(obj.RunScript);
            this.ScriptId = obj.ScriptId;
            this.EmailAddresses = obj.EmailAddresses;
            this.ScriptMachineId = obj.ScriptMachineId;
            this.ModuleId = obj.ModuleId;
            this.ProfileName = obj.ProfileName;
            this.SystemAlertRearmMinutes = obj.SystemAlertRearmMinutes;
        }
        public decimal Id { get; set; }
        public bool InstallFailed { get; set; }
        public bool UninstallFailed { get; set; }
        public bool ActiveThreats { get; set; }
        public bool CreateAlarm { get; set; }
        public bool SendEmail { get; set; }
        public bool CreateTicket { get; set; }
        public bool RunScript { get; set; }
        public int ScriptId { get; set; }
        public string EmailAddresses { get; set; }
        public decimal ScriptMachineId { get; set; }
        public int ModuleId { get; set; }
        public string ProfileName { get; set; }
        public int SystemAlertRearmMinutes { get; set; }
    }

    /// <summary>
    /// Same fields as MonitorAlertProfile except Id, with the seven flags held as text that the
    /// converting constructor parses.
    /// </summary>
    public class MonitorAlertProfileDTO : ResultInfo
    {
        public string InstallFailed { get; set; }
        public string UninstallFailed { get; set; }
        public string ActiveThreats { get; set; }
        public string CreateAlarm { get; set; }
        public string SendEmail { get; set; }
        public string CreateTicket { get; set; }
        public string RunScript { get; set; }
        public int ScriptId { get; set; }
        public string EmailAddresses { get; set; }
        public decimal ScriptMachineId { get; set; }
        public int ModuleId { get; set; }
        public string ProfileName { get; set; }
        public int SystemAlertRearmMinutes { get; set; }

        public MonitorAlertProfileDTO()
        {
        }
    }
}
