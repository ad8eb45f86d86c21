/*
 * Turns a macOS agent's plist status file into an ApplePlist and writes it into the client status
 * tables. ParsePlistStatus reads the PRODUCTSTATUS and HOSTINFO sections by reflection, and
 * ConsumePlistStatus gets the parsed report through the virtual ParseStatus. ConsumePlistStatus
 * then makes sure a clientstatus row exists, reads the stored threat count, may queue an
 * active-threats alert, and updates clientstatus and then clients. Each outcome is recorded
 * through BelnetiaHelper.SetDataStatus, with EndpointLocalDataOk on success and
 * EndpointLocalDataError on a missing file or any exception.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;

using Pridavex.Commons.DataAccess.ADO;

using Belnetia.Pridavex.Utlity.Helpers;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Managers;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model;

using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;

using NLog;
using System.Data.Common;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Holds no instance state apart from the static logger, so subclasses can override ParseStatus
    /// to supply the report from another source.
    /// </summary>
    public class ProcessPlist
    {
        private static readonly NLog.ILogger Logger = NLoggerFactory.LoggerInstance(typeof(ProcessPlist).FullName);

        /// <summary>
        /// Returns null when the file does not exist, and ConsumePlistStatus treats null as a
        /// failed consume. A plist key is copied only when it exactly matches a public property
        /// name on EndpointStatus or EndpointInfo, so keys with no matching property are dropped.
        /// </summary>
        public static ApplePlist ParsePlistStatus(string file)
        {
            ApplePlist applePlist = null;
            if (System.IO.File.Exists(file))
            {
                PList plist = new PList();
                plist.Load(file);
                applePlist = new ApplePlist();

                EndpointStatus status = new EndpointStatus();
                foreach (var key in plist["PRODUCTSTATUS"])
                {
                    var statusProperty = status.GetType().GetProperty(key.Key);
                    if (statusProperty != null)
                    {
                        // The value is assigned as stored in the plist, so a value whose type does
                        // not fit the property makes reflection throw; that exception reaches the
                        // caller.
                        statusProperty.SetValue(status, key.Value, null);
                    }
                }

                applePlist.ProductStatus = status;

                EndpointInfo endpoint = new EndpointInfo();
                // HOSTINFO fills the hostname, internal IP, firewall flag and MID values that the
                // later updates write to the database.
                foreach (var key in plist["HOSTINFO"])
                {
                    var endpointProperty = endpoint.GetType().GetProperty(key.Key);
                    if (endpointProperty != null)
                    {
                        endpointProperty.SetValue(endpoint, key.Value, null);
                    }
                }

                applePlist.HostInfo = endpoint;
            }
            return applePlist;
        }

        /// <summary>The status file's report; ProcessRegistry reads the Windows form.</summary>
        protected virtual ApplePlist ParseStatus(string file) => ParsePlistStatus(file);

        /// <summary>
        /// Returns true only after both database updates have run; every other path reports an
        /// error status and returns false.
        /// </summary>
        public bool ConsumePlistStatus(string agentGuid, string partitionId, string file)
        {
            bool returnedResult = false;
            try
            {
                // Any exception from parsing, number parsing or the database lands in the catch
                // below rather than reaching the caller.
                ApplePlist applePlist = ParseStatus(file);
                if (applePlist == null)
                {
                    BelnetiaHelper.SetDataStatus(agentGuid, AppConstants.EndpointLocalDataError, 1m);
                    Logger.Error($"Failed to consume MAC plist Status Log File: {file}");
                }
                else
                {
                    // The agent GUID from the caller replaces whatever the file contained and must
                    // be a decimal string, because it is parsed with Decimal.Parse for the group
                    // lookup, the SQL parameters and the alert.
                    applePlist.AgentGuid = agentGuid;
                    applePlist.EventDate = DateTime.UtcNow;

                    var endpoint = applePlist.ProductStatus;
                    var plistHostInfo = applePlist.HostInfo;

                    // Get the group guid
                    var helper = new AgentHelper();
                    // The group GUID is needed only when the clientstatus row is inserted; an
                    // existing row keeps its group.
                    var groupGuid = helper.GetMachGroupGuid(Decimal.Parse(applePlist.AgentGuid));

                    DbParameter[] parameters = new DbParameter[]
                    {
                        ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, applePlist.AgentGuid),
                        ADOGateway.CreateParameter("@groupGuid", DbType.Decimal, groupGuid)
                    };


                    // Makes sure a row exists before the read and the update below, so a first
                    // report for an agent also gets stored. The update then fills every status
                    // column of the new row.
                    ADOGateway.ExecuteNonQuery(@"if not exists(select id from belnetia.clientstatus where clientid=@agentGuid)
                                    insert into belnetia.clientstatus (id, clientid, eventdate, groupGuid)
                                    values(newid(), @agentGuid, getutcdate(), @groupGuid);", parameters);

                    // Runs before the update so it returns the count stored by the previous
                    // report, which is what the comparison below needs.
                    var prevActiveThreats = ADOGateway.ExecuteScalarInt(
                        $"SELECT ActiveThreats FROM belnetia.clientstatus WHERE ClientId = {Decimal.Parse(applePlist.AgentGuid)}");

                    // An alert is queued whenever the current report says infected, also for a
                    // newly inserted row or one that had zero threats.
                    if (endpoint.Infected > 0)
                    {
                        // With 2 threats stored and 3 reported this is true; with 2 and 2 it is
                        // false, and the alert is still attempted with that flag. When Infected is
                        // 0, no alert is queued, whatever ActiveThreats holds.
                        var threatCountChanged = endpoint.ActiveThreats != prevActiveThreats;

                        // The only alert variable passed is the latest threat name under the key
                        // "wr-lt".
                        var alertHelperEx = new AlertHelperEx(null);
                        var alertVariables = new Dictionary<string, string>
                            {
                                { "wr-lt", endpoint.LatestThreat }
                            };
                        // Partition ID and agent GUID are parsed as decimals here, so a
                        // non-numeric partitionId throws before any status update and the run ends
                        // as an error.
                        alertHelperEx.TryQueueBelnetiaAlert(
                            Decimal.Parse(partitionId), BelnetiaAlerts.ActiveThreatsId, Decimal.Parse(applePlist.AgentGuid), alertVariables, threatCountChanged);
                    }

                    // EventDate is set from the database clock with getutcdate() rather than from
                    // applePlist.EventDate. The date fields in the report are converted with
                    // Utility.FromUnixTime before they are written.
                    ADOGateway.ExecuteNonQuery(@"update belnetia.ClientStatus
                                set EventDate = getutcdate(),
                                DaysRemaining = @daysRemaining,
                                ExpirationDate = @expirationDate,
                                IsExpired = @isExpired,
                                ProtectionEnabled = @protectionEnabled,
                                IDShieldEnabled = @iDShieldEnabled,
                                PhishingShieldEnabled = @PhishingShieldEnabled,
                                WebThreatShieldEnabled = @webThreatShieldEnabled,
                                LastScan = @lastScan,
                                LastScanDuration = @lastScanDuration,
                                LastScanCount = @lastScanCount,
                                ScanCount = @scanCount,
                                ThreatsRemoved = @threatsRemoved,
                                ActiveThreats = @activeThreats,
                                ScheduledScansEnabled = @scheduledScansEnabled,
                                ScheduledScanTime = @scheduledScanTime,
                                WasJustInfected = @wasJustInfected,
                                Infected = @infected,
                                ThreatBlocked = @threatBlocked,
                                AttentionRequired = @attentionRequired,
                                FirewallEnabled = @firewallEnabled,
                                Version = @version,
                                UpdateTime = @updateTime,
                                InternalIP = @internalIP,
                                RemediationEnabled = @remediationEnabled,
                                HostName = @hostname,
                                LatestThreat = @latestThreat,
                                LastDeepScan = @lastDeepScan
                            where clientid=@agentGuid",
                        new DbParameter[]
                        {
                            ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, applePlist.AgentGuid),
		                    ADOGateway.CreateParameter("@activeThreats", DbType.Int32, endpoint.ActiveThreats),
		                    ADOGateway.CreateParameter("@attentionRequired", DbType.Int32, endpoint.AttentionRequired),
		                    ADOGateway.CreateParameter("@daysRemaining", DbType.Int32, endpoint.DaysRemaining),
		                    ADOGateway.CreateParameter("@expirationDate", DbType.DateTime, Utility.FromUnixTime(endpoint.ExpirationDate)),
		                    ADOGateway.CreateParameter("@iDShieldEnabled", DbType.Int32, endpoint.IDShieldEnabled),
		                    ADOGateway.CreateParameter("@infected", DbType.Int32, endpoint.Infected),
		                    ADOGateway.CreateParameter("@isExpired", DbType.Int32, endpoint.IsExpired),
		                    ADOGateway.CreateParameter("@lastScan", DbType.DateTime, Utility.FromUnixTime(endpoint.LastScan)),
		                    ADOGateway.CreateParameter("@firewallEnabled", DbType.Int32, plistHostInfo.OSFirewallEnabled),
		                    ADOGateway.CreateParameter("@lastScanCount", DbType.Int32, endpoint.LastScanCount),
		                    ADOGateway.CreateParameter("@lastScanDuration", DbType.Int32, endpoint.LastScanDuration),
		                    ADOGateway.CreateParameter("@PhishingShieldEnabled", DbType.Int32, endpoint.PhishingShieldEnabled),
		                    ADOGateway.CreateParameter("@protectionEnabled", DbType.Int32, endpoint.ProtectionEnabled),
		                    ADOGateway.CreateParameter("@scanCount", DbType.Int32, endpoint.ScanCount),
		                    ADOGateway.CreateParameter("@scheduledScanTime", DbType.String, endpoint.ScheduledScanTime),
		                    ADOGateway.CreateParameter("@scheduledScansEnabled", DbType.Int32, endpoint.ScheduleScansEnabled),
		                    ADOGateway.CreateParameter("@wasJustInfected", DbType.Int32, endpoint.WasJustInfected),
		                    ADOGateway.CreateParameter("@webThreatShieldEnabled", DbType.Int32, endpoint.WebThreatShieldEnabled),
		                    ADOGateway.CreateParameter("@threatsRemoved", DbType.Int32, endpoint.ThreatsRemoved),
                            ADOGateway.CreateParameter("@threatBlocked", DbType.Int32, endpoint.ThreatBlocked),
		                    ADOGateway.CreateParameter("@version", DbType.String, endpoint.Version),
		                    ADOGateway.CreateParameter("@updateTime", DbType.DateTime, Utility.FromUnixTime(endpoint.SystemStateUpdated)),
		                    ADOGateway.CreateParameter("@internalIP", DbType.String, plistHostInfo.InternalIP),
		                    ADOGateway.CreateParameter("@remediationEnabled", DbType.Int32, endpoint.RemediationEnabled),
		                    ADOGateway.CreateParameter("@hostname", DbType.String, plistHostInfo.Hostname),
		                    ADOGateway.CreateParameter("@latestThreat", DbType.String, endpoint.LatestThreat),
		                    ADOGateway.CreateParameter("@lastDeepScan", DbType.DateTime, Utility.FromUnixTime(endpoint.LastFullScan))
                        }
                    );

                    // Copies the active threat count onto the clients row as threatcount, next to
                    // the MID values from HOSTINFO, so both tables carry the same count after a
                    // success.
                    ADOGateway.ExecuteNonQuery(@"update belnetia.clients set laststatusdate=getutcdate(),
                                    threatcount=@activeThreats,
                                    InstanceMID = @instanceMID,
                                    DeviceMID = @deviceMID
                                    where id=@agentGuid",
                         new DbParameter[]
                         {
                             ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, applePlist.AgentGuid),
                             ADOGateway.CreateParameter("@activeThreats", DbType.Int32, endpoint.ActiveThreats),
                             ADOGateway.CreateParameter("@instanceMID", DbType.String, plistHostInfo.InstanceMID),
                             ADOGateway.CreateParameter("@deviceMID", DbType.String, plistHostInfo.DeviceMID)
                         });

                    returnedResult = true;
                    // The OK status is set only after both updates, so a failure in either update
                    // leaves the error status from the catch instead.
                    BelnetiaHelper.SetDataStatus(applePlist.AgentGuid, AppConstants.EndpointLocalDataOk, 1m);
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, and the method reports failure with its false return
                // rather than by rethrowing.
                BelnetiaHelper.SetDataStatus(agentGuid, AppConstants.EndpointLocalDataError, 1m);
                Logger.Error("Failed to consume MAC plist Status Log File. Error {0}", ex.Message);
            }
            return returnedResult;
        }
    }
}
