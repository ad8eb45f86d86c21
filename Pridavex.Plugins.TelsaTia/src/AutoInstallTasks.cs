/*
 * Runs one auto-install pass over every portal with autoinstall=1. For each portal it selects the
 * agents that have no belnetia.clients row in that portal's partition and passes their ids to
 * BelnetiaHelper.InsertBelnetiaByClientIdArray as "*system*". The installtype value sets the
 * scope: 0 matches every machine group of the portal's organization, and any other value compares
 * orgid directly with the machine group id. Any exception stops the remaining portals and returns
 * false. The method returns true when all portals finish and also when no portal is flagged.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia;
using Hermes;
using NLog;
using Belnetia.Pridavex.Data;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for AutoInstallTasks
    /// </summary>
    public class AutoInstallTasks : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(AutoInstallTasks).FullName);
        
        public override bool Process()
        {
            try
            {
                Logger.Debug("Started Auto-Install Tasks ....");
                BelnetiaHelper belnetiaHelper = new BelnetiaHelper();
                // isnull maps a missing installtype to 0. Convert.ToInt32 below therefore never
                // sees DBNull, and such portals fall through to the organization-wide query.
                string qry = @"SELECT id, portalkey, name, orgid, isnull(installtype, 0) as installType, partitionId
                                            from belnetia.portalinfo where autoinstall=1";
                DataTable dt = ADOGateway.FillDataTable(qry);
                // A null table ends the run as a success with nothing installed. An empty table
                // does the same, because the loop below then never runs.
                if (dt == null || dt.Rows == null)
                {
                    return true;
                }
                //iterate through the list of portals.
                foreach (DataRow dr in dt.Rows)
                {
                    // The list is created fresh for each portal, so agents found for one portal
                    // are never installed into another portal's partition.
                    ArrayList agentsList = new ArrayList();
                    // Portals whose portalkey is empty or DBNull are skipped, because DBNull also
                    // prints as an empty string.
                    if (dr["portalkey"].ToString().Length > 0)
                    {
                        int installType = Convert.ToInt32(dr["installtype"]);
                        decimal partitionId = Convert.ToDecimal(dr["partitionid"]);
                        decimal ownerId = Convert.ToDecimal(dr["orgid"]);
                        // One parameter array serves both query variants, since each of them
                        // references both @partitionId and @ownerId.
                        DbParameter[] prms = new DbParameter[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                                                                ADOGateway.CreateParameter("@ownerId", DbType.Decimal, ownerId) };
                        //Query for Auto Install configured "Organization and Machine Group" i.e. manual selected mode
                        qry = @"select mt.agentguid from machnametab mt 
                                    where mt.agentGuid not in (select id from belnetia.clients where partitionId=@partitionId)
                                    and mt.machgroupguid=@ownerId";

                        // If machine group is not set, means auto install set for lowest Orgnanization level. Fetch all machines under all
                        // the machine groups of that organization.
                        if (installType == 0)
                        {
                            qry = @"select mt.agentguid from machnametab mt 
                                    where mt.agentGuid not in (select id from belnetia.clients where partitionId=@partitionId)
                                    and mt.machgroupguid in (select machgroupguid from dbo.machgroup where orgfk=@ownerId)";
                        }
                        
                        //List of agents which does not have belnetia installed under this partition.
                        DataTable dtAgents = ADOGateway.FillDataTable(qry, prms);

                        foreach (DataRow dra in dtAgents.Rows)
                        {
                            agentsList.Add(dra["agentguid"].ToString());
                        }
                        
                        // The helper call is skipped when every matching agent already has a
                        // client row in this partition.
                        if (agentsList.Count > 0)
                        {
                            // ArrayList.ToArray(typeof(string)) returns an untyped Array. The cast
                            // to string[] holds because only strings are ever added to the list.
                            string[] agentsToInstall = (string[])agentsList.ToArray(typeof(string));
                            //Install belnetia on each agent.
                            belnetiaHelper.InsertBelnetiaByClientIdArray(agentsToInstall, partitionId, "*system*");
                        }
                    }
                }
                Logger.Debug("Finished Auto-Install Tasks ....");
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed in Auto-Install Tasks. Error [{1}]", MethodBase.GetCurrentMethod().Name, e.Message);
                return false;
            }
        }
    }
}
