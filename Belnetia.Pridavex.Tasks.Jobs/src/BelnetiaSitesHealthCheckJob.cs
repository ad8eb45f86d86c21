/*
 * Runs as a Quartz job that checks stored portal sites against the site list returned by an API
 * helper and marks each one valid or invalid. Execute first collects the partitions whose Unity
 * API setting is enabled, then calls ValidateSites for each of them in turn. ValidateSites builds
 * a lookup of normalized account key codes from the API sites and reads the partition's PortalInfo
 * rows through GetPortalInfoList. Each portal whose normalized key matches gets the API's SiteId
 * and is set valid; every other portal with a key is set invalid. Failures while updating a single
 * portal are logged, and processing moves on to the next one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Quartz;

using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model.Domain;
using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    public sealed class BelnetiaSitesHealthCheckJob : IJob
    {
        //fields
        private readonly SettingsHelper _settingsHelper;
        private readonly PortalInfoHelper _portalInfoHelper;
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        //constructor
        public BelnetiaSitesHealthCheckJob()
        {
            _settingsHelper = new SettingsHelper();
            _portalInfoHelper = new PortalInfoHelper();
        }

        
        /// <summary>
        /// Returns an empty list instead of null, so Execute can loop over the result without a
        /// check. Partitions keep the order given by GetPartitionIdList.
        /// </summary>
        private IList<decimal> GetPartitionsWithUnityApiEnabled()
        {
            IList<decimal> partitions = new List<decimal>();
            IList<decimal> partitionIdList = _portalInfoHelper.GetPartitionIdList();

            // A null id list means there are no partitions to check, so no partition is validated.
            if (partitionIdList == null)
            {
                Logger.Info("No partitions have been found...Finished BelnetiaSitesHealthCheck.");
                return partitions;
            }

            foreach (decimal item in partitionIdList)
            {
                if (_settingsHelper.IsUnityApiEnabled(item))
                {
                    Logger.Info("API is Enabled for {0}.", item);
                    partitions.Add( item );
                }
             }

            return partitions;
        }

        /// <summary>
        /// Completes synchronously. Any exception that escapes ValidateSites ends the remaining
        /// partitions and is caught below. The job then returns a completed Task carrying false
        /// rather than a faulted Task.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started BelnetiaSitesHealthCheck...");
                var partitions = GetPartitionsWithUnityApiEnabled();

                foreach (decimal partitionId in partitions)
                {
                    ValidateSites(partitionId);
                }

                return Task.FromResult(true);
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to Execute BelnetiaSiteHealthCheck job...Error: [{0}]", exception.ToString());
                return Task.FromResult(false);
            }
        }



        /// <summary>
        /// Any failure, including a row whose Id is not a GUID, discards the whole list and returns
        /// null.
        /// </summary>
        public List<PortalInfo> GetPortalInfoList(decimal partitionId)
        {
            try
            {
                // The isnull calls turn missing installType and autoinstall into 0 in SQL, so the
                // DBNull checks below only matter if the query changes.
                const string queryString = @"SELECT id, portalkey, SiteId, orgId, isnull(installtype, 0) as installType, isnull(autoinstall, 0) as autoinstall 
                            from belnetia.PortalInfo 
                            WHERE partitionid = @partitionId";

                var partitionIdParameter = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId);

                // DataRow name lookups ignore case, so "Id" and "orgid" resolve to the selected
                // columns. A null SiteId becomes an empty string.
                var sites = ADOGateway.FillDataTable(queryString, new DbParameter[] { partitionIdParameter }).Rows
                    .Cast<DataRow>().Select(row => new PortalInfo
                    {
                        Id = Guid.Parse(row["Id"].ToString()),
                        PortalKey = row["PortalKey"].ToString(),
                        SiteId = row["SiteId"] != DBNull.Value ? row["SiteId"].ToString() : "",
                        OrgId = row["orgid"].ToString(),
                        AutoInstall = row["autoInstall"] != DBNull.Value ? Convert.ToInt32(row["autoInstall"]) : 0,
                        InstallType = row["installType"] != DBNull.Value ? Convert.ToInt32(row["installType"]) : 0
                    })
                    .ToList();

                return sites;
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to get PortalInfo data. Error: {0}", exception.ToString());
                return null;
            }
        }


        private void ValidateSites( decimal partitionId )
        {
            var belnetiaApiHelper = new BelnetiaApiHelper();

            SitesList siteList = belnetiaApiHelper.GetSites(partitionId);

            // With no sites returned, the method leaves before reading PortalInfo, so none of the
            // partition's portals are marked invalid.
            if ((siteList == null) || (siteList.TotalCount<=0))
            {
                return;
            }

            var sitesUnityInfo = new Dictionary<string, string>();

            //  create a list of siteId and accountKeyCode from siteInfo
            foreach (Site item in siteList.Sites)
            {
                //  workaround for the API call
                // to see if site is valid, the siteId must be replaced by the accountKeyCode
                if (!string.IsNullOrEmpty(item.AccountKeyCode))
                {
                    // Keys are normalized by removing dashes and lowercasing, so "AB-12-Cd"
                    // becomes "ab12cd". Two sites with the same normalized key make Add throw,
                    // which aborts the job.
                    string accountKeyCode = item.AccountKeyCode.Replace("-", "").ToLower(CultureInfo.InvariantCulture);
                    sitesUnityInfo.Add(accountKeyCode, item.SiteId);
                }
            }

            //  for each site in the Portalinfo
            // if the siteId is in the siteIdList
            // the siteId is still valid so we add this site to PortalInfoList
            foreach (PortalInfo item in GetPortalInfoList(partitionId) ?? new List<PortalInfo>())
            {
                // GetPortalInfoList returns null on failure, and that is treated as no portals. A
                // portal with an empty PortalKey is neither validated nor invalidated.
                if (!string.IsNullOrEmpty(item.PortalKey))
                {
                    // The key is normalized the same way as the account key codes, so both forms
                    // match.
                    string portalKey = item.PortalKey.Replace("-", "").ToLower(CultureInfo.InvariantCulture);
                    if (sitesUnityInfo.ContainsKey(portalKey))
                    {
                        // The stored SiteId is replaced with the API's current id before the
                        // update, so the update writes that id.
                        item.SiteId = sitesUnityInfo[portalKey];
                        try
                        {
                            //If the API returned a valid site exists for the portal site then update the site (in case the site is deprecated) and set as valid
                            _settingsHelper.UpdateSiteIdAndSetAsValid(item.PortalKey, partitionId, item.SiteId);

                        }
                        catch (Exception exception)
                        {
                            // The exception is caught for each portal, so one failed update does
                            // not stop the others.
                            Logger.Error("An Exception has been thrown while trying to update site data for partition[{0}], keyCode[{1}]; Error: [{2}]", partitionId, item.PortalKey, exception);
                        }

                    }
                    else
                    {
                        //if the API did not return a valid site for this portal, then set IsValid to false.
                        try
                        {
                           // Reached only when the portal's normalized key matches no account key
                           // code returned by the API for this partition.
                           _settingsHelper.SetSiteAsInvalid(item.PortalKey, partitionId);
                              
                        }
                        catch (Exception exception)
                        {
                            Logger.Error("An Exception has been thrown while trying to set site as invalid for partition[{0}], keyCode[{1}]; Error: [{2}]", partitionId, item.PortalKey, exception);
                        }

                    }
                }

            }

        }

    }
}
