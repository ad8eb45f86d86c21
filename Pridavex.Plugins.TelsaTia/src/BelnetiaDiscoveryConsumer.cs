/*
 * Handles a discovery result for one agent. If tempdata holds a 'GI-WR-Install' row for the agent
 * id, it makes sure a belnetia.clients row exists, removes the flag, and runs two belnetia scripts
 * on the agent in a fixed order. Agents without the flag change nothing, and the method returns
 * true. The request is deserialized before the try, so an unreadable payload throws out of Process
 * instead of returning false.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using Belnetia.Pridavex.Data;


namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaDiscoveryConsumer
    /// </summary>
    public class BelnetiaDiscoveryConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaDiscoveryConsumer).FullName);

        public override bool Process()
        {
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);

            try
            {
                Logger.Debug("Start - Belnetia Discovery consumer for agent[{0}]", reqDataObj.AgentGuid);

                DbParameter[] paramArr = new DbParameter[1];
                paramArr[0] = ADOGateway.CreateParameter("@id", DbType.String, reqDataObj.AgentGuid);

                //if the agent is flagged for install, add a client record with status set to 2 when none exists yet
                if (ADOGateway.ExecuteScalarInt("select count(*) from tempdata where tempname='GI-WR-Install' and tempvalue=@id", paramArr) > 0)
                {
                    paramArr = new DbParameter[1];
                    paramArr[0] = ADOGateway.CreateParameter("@id", DbType.String, reqDataObj.AgentGuid);
                    // The new row takes the agent's partition from machnametab and the portal id
                    // through machgroup, kasadmin.org and portalInfo. If any link in that join is
                    // missing, nothing is inserted. top 1 keeps a single row when the organization
                    // has several portals. The existence check leaves an existing client row
                    // untouched on a repeated discovery.
                    ADOGateway.ExecuteNonQuery(@"if not exists(select id from belnetia.clients where id=@id)
                                    insert belnetia.clients (id, statusid, installdate, partitionid, portalid, threatcount)
                                    select top 1 mt.agentguid, 2, getdate(), mt.partitionid, pi.id, 0 from machnametab mt 
                                            join machgroup mg on mt.machGroupGuid = mg.machGroupGuid
                                            join kasadmin.org ko on mg.orgFK=ko.id
                                            join belnetia.portalInfo pi on pi.orgid=mg.orgFK
                                            where mt.agentguid=@id", paramArr);

                    paramArr = new DbParameter[1];
                    paramArr[0] = ADOGateway.CreateParameter("@id", DbType.String, reqDataObj.AgentGuid);
                    // The flag is removed after the insert. A later discovery for the same agent
                    // then finds no flag and skips this whole block, including the scripts below.
                    ADOGateway.ExecuteNonQuery("delete tempdata where tempname='GI-WR-Install' and tempvalue=@id", paramArr);

                    // Bitness picks one script id from each pair. The first pair is run before the
                    // second.
                    bool is64bit = SQLHelper.IsOS64bit(reqDataObj.AgentGuid);
                    BelnetiaHelper.RunBelnetiaScriptNow(reqDataObj.AdminName, reqDataObj.AgentGuid, is64bit ? 1401400102 : 1401400103);
                    BelnetiaHelper.RunBelnetiaScriptNow(reqDataObj.AdminName, reqDataObj.AgentGuid, is64bit ? 1401400104 : 1401400105);
                }
                Logger.Debug("Finished Belnetia Discovery for Agent[{0}]", reqDataObj.AgentGuid);
                return true;        //Terminate and coding has completed successfully.
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed - processing belnetia discovery for agent[{1}]. Error [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj?.AgentGuid, e.Message);
                return false;       //Terminate with an error.
            }
        }

    }
}
