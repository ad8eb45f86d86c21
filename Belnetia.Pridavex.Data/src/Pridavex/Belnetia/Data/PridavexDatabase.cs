/*
 * Gathers diagnostic figures about the server and one partition's clients through ADOGateway and
 * SQLHelper. GetPridavexServerInfo builds one server record from siteparams, a patch-version
 * lookup, the database file size and serverInfo; GetPridavexPluginInfo counts clients by status
 * and reads API, version and collision figures for a partition; GetPridavexDatabaseCounts returns
 * four table row counts. The first two catch everything, log it and return an empty model, while
 * the counts method lets exceptions reach the caller. Every query gets its own new parameter
 * array, so no DbParameter instance is shared between commands.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.Common;
using NLog;
using Belnetia.RMM.Metrics.Models;
using Pridavex.Commons.DataAccess.ADO;
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Model.Domain;

namespace Pridavex.Belnetia.Data
{
    public class PridavexDatabase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// On any failure this returns an empty PridavexServerInfo rather than null, so callers
        /// cannot tell a failed read from a server with no data.
        /// </summary>
        public PridavexServerInfo GetPridavexServerInfo(string partitionId)
        {
            try
            {
                string sql = @"select top 1 vsaversion, servername, webserveraddr, 
                                @@VERSION as sqlversion, ISNULL(CONVERT(char(10),serverproperty('ProductLevel')), '') AS sqlsplevel,
                                ISNULL(ostype, '') as ostype, ISNULL(osinfo, '') as osInfo, kserverguid from siteparams";

                // Only the first row is used; if siteparams has no rows, FirstOrDefault yields
                // null and the method returns null without running the later queries, unlike the
                // empty object returned on failure. A null vsaversion or kserverguid makes Convert
                // throw and ends in the catch.
                var kServerInfo = (from DataRow row in ADOGateway.FillDataTable(sql).Rows
                    select new PridavexServerInfo
                    {
                        // The ostype and osinfo pair is joined with a space and cut to 150
                        // characters, and the SQL version with its service-pack level to 400, by
                        // TrimResultString.
                        VsaVersion = Convert.ToInt32(row["vsaversion"]),
                        ServerName = row["servername"].ToString(),
                        WebServerAddress =
                            row["webserveraddr"].ToString(),
                        OsInfo = TrimResultString(row["ostype"] + " " + row["osinfo"], 150),
                        SqlVersion =
                            TrimResultString(row["sqlversion"] + " " + row["sqlsplevel"], 400),
                        KServerGuid = Convert.ToDecimal(row["kserverguid"])
                    }).FirstOrDefault();

                if (kServerInfo != null)
                {
                    // The latest PridavexSystemPatch entry by creationDate wins; a missing entry
                    // and a null value both come back as Not Available.
                    sql = @"IF EXISTS (SELECT 1 FROM dbo.tempData WHERE tempName = 'PridavexSystemPatch') 
                            SELECT TOP 1 ISNULL(tempValue, 'Not Available') AS PatchVersion 
                                FROM dbo.tempData WHERE tempName = 'PridavexSystemPatch' ORDER BY creationDate DESC 
                        ELSE
                            SELECT 'Not Available' AS PatchVersion;";
                    kServerInfo.VsaPatchLevel = ADOGateway.ExecuteScalarString(sql);

                    //Database size
                    kServerInfo.SqlDbSize = GetPridavexDbSize();

                    // The label defaults to the separate-machine text and is switched only when
                    // SQLHelper reports a match for the given argument; either way it is appended
                    // to the database server name.
                    var separatePridavexDbMachine = " (Seperate machine from KServer)";
                    if (SQLHelper.IsMachinePridavexDbServer("123456789"))
                    {
                        separatePridavexDbMachine = " (Same machine from KServer)";
                    }

                    kServerInfo.SqlServerName = SQLHelper.GetDatabaseServerName() + separatePridavexDbMachine;

                    sql = @"select top 1 activedesks, serverip, listenport, kserverpath, maxdesks, kserverlanipaddr,
                            kserverlancomputername, expiration from serverInfo";

                    // A second single-row read; if serverInfo is empty, the desk, address, port,
                    // path and licence fields keep their defaults while the siteparams values
                    // already set remain.
                    var sInfo = (from DataRow row in ADOGateway.FillDataTable(sql).Rows
                        select new PridavexServerInfo
                        {
                            ActiveDesks = Convert.ToInt32(row["activeDesks"]),
                            MaxDesks = Convert.ToInt32(row["maxdesks"]),
                            IpAddress = row["kserverlanipaddr"].ToString(),
                            ServerIp = row["serverip"].ToString(),
                            ListenPort = Convert.ToInt32(row["listenport"]),
                            KServerPath = row["kserverpath"].ToString(),
                            LicExpirationDate = Convert.ToDateTime(row["expiration"])
                        }).FirstOrDefault();

                    if (sInfo != null)
                    {
                        kServerInfo.ActiveDesks = sInfo.ActiveDesks;
                        kServerInfo.IpAddress = sInfo.IpAddress;
                        kServerInfo.ListenPort = sInfo.ListenPort;
                        kServerInfo.MaxDesks = sInfo.MaxDesks;
                        kServerInfo.ServerIp = sInfo.ServerIp;
                        kServerInfo.KServerPath = sInfo.KServerPath;
                        kServerInfo.LicExpirationDate = sInfo.LicExpirationDate;
                    }
                }

                return kServerInfo;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    "[{0}]: Failed - Get Pridavex Server Info. Error[{1}]: Trace[{2}]",
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message,
                    ex.StackTrace);

                // Callers get a fresh object with default values on any exception, including one
                // from the patch, size or serverInfo steps after the first query succeeded.
                return new PridavexServerInfo();
            }
        }

        /// <summary>
        /// Partition counts are keyed by client status. Any exception discards all partial results
        /// and returns an empty PridavexPluginInfo.
        /// </summary>
        public PridavexPluginInfo GetPridavexPluginInfo(decimal id, string partitionId)
        {
            try
            {
                var pluginInfo = new PridavexPluginInfo
                {
                    KServerGuid = id
                };

                var parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

                // The LEFT JOINs keep clients that have no ClientStatus or vagentlabel row, and
                // grouping by StatusId gives one count per status present in the partition.
                var sql = @"SELECT COUNT(*) AS [Count], C.[StatusId] FROM [belnetia].[Clients] C
                            LEFT JOIN [belnetia].[ClientStatus] CS ON C.id = CS.clientid 
                            LEFT JOIN dbo.[vagentlabel] val ON val.[agentGuid]= C.id 
                            WHERE C.partitionId=@partitionId GROUP BY C.[StatusId]";

                var rows = ADOGateway.FillDataTable(sql, parameters).Rows;

                // A status missing from the result leaves its property at its default, and a
                // status matching no case is ignored; for example rows (5, Installed) and (2,
                // Uninstalled) set only Installed=5 and Uninstalled=2.
                foreach (DataRow dr in rows)
                {
                    var count = Convert.ToInt32(dr[0]);
                    // The status is converted to short so it can be compared with the
                    // Client.StatusId_ constants in the switch; a value outside the short range
                    // throws and ends in the catch.
                    var status = Convert.ToInt16(dr[1]);
                    switch (status)
                    {
                        case Client.StatusId_InvalidSiteKey:
                            pluginInfo.InvalidSiteKeys = count;
                            break;
                        case Client.StatusId_NoSiteKey:
                            pluginInfo.NoSiteKeys = count;
                            break;
                        case Client.StatusId_Installing:
                            pluginInfo.Installing = count;
                            break;
                        case Client.StatusId_Installed:
                            pluginInfo.Installed = count;
                            break;
                        case Client.StatusId_InstallFailure:
                            pluginInfo.InstallFailures = count;
                            break;
                        case Client.StatusId_UninstallFailure:
                            pluginInfo.UninstallFailures = count;
                            break;
                        case Client.StatusId_Uninstalling:
                            pluginInfo.Uninstalling = count;
                            break;
                        case Client.StatusId_Uninstalled:
                            pluginInfo.Uninstalled = count;
                            break;
                        case Client.StatusId_RegistryFailure:
                            pluginInfo.RegistryFailures = count;
                            break;
                    }
                }

                parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

                // Counts clients in the partition whose ClientStatus datastatus is 101 or 201 and
                // whose vagentlabel transitionTime is within two days of the server's local clock;
                // the inner joins drop clients lacking either row.
                sql = @"select count(*) from belnetia.clientstatus cs
                            join belnetia.clients c on c.id = cs.clientid 
                            join dbo.vagentlabel val on val.agentGuid= c.id
                            where c.partitionId=@partitionId and cs.datastatus in(101, 201) and val.transitionTime > DateADD(day, -2, getdate())";
                pluginInfo.NotResponding = ADOGateway.ExecuteScalarInt(sql, parameters);

                parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

                sql = "select apienabled from belnetia.PortalApiSettings where partitionId=@partitionId";

                pluginInfo.ApiEnabled = ADOGateway.ExecuteScalarInt(sql, parameters);

                parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

                sql = "select apilaststatuscall from belnetia.PortalApiSettings where partitionId=@partitionId";

                // The stored value is read as a string and parsed with the current culture; if the
                // text does not parse, LastApiStatusCall keeps its default.
                var lastStatus = ADOGateway.ExecuteScalarString(sql, parameters);
                DateTime statusDate;
                if (DateTime.TryParse(lastStatus, out statusDate))
                {
                    pluginInfo.LastApiStatusCall = statusDate;
                }

                parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

                sql = "select latestversion from belnetia.productInfo where keyname='belnetia' and partitionId=@partitionId";
                pluginInfo.LatestVersion = ADOGateway.ExecuteScalarString(sql, parameters);

                parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

                // Check for MID/IID collisions: the number of MID pairs that more than one client
                // of this partition holds.
                sql =
                    "SELECT COUNT(*) FROM (SELECT C.DeviceMID FROM belnetia.Clients C WHERE C.PartitionId=@partitionId GROUP BY C.DeviceMID, C.InstanceMID HAVING COUNT(*) > 1) M";
                // The inner query groups clients by their DeviceMID and InstanceMID pair and keeps
                // pairs held by more than one client; the outer COUNT counts those pairs, so three
                // clients on pair A and two on pair B give 2, not 5.
                pluginInfo.MIDCollisions = ADOGateway.ExecuteScalarInt(sql, parameters);
                Logger.Info("Found {0} MID Collisions.", pluginInfo.MIDCollisions);

                return pluginInfo;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    "[{0}]: Failed - Get Pridavex Plugin Info. Error[{1}]: Trace[{2}]",
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message,
                    ex.StackTrace);

                return new PridavexPluginInfo();
            }
        }

        /// <summary>
        /// Returns four entries in a fixed order, keyed 1 to 4 for machnametab, machgroup,
        /// kasadmin.org and administrators, the last matched on currentpartitionId. No try block
        /// surrounds these queries, so any database error propagates.
        /// </summary>
        public IList<DbTableRowCounts> GetPridavexDatabaseCounts(string partitionId)
        {
            var resultCounts = new List<DbTableRowCounts>();
            int result;
            string sql;
            DbParameter[] parameters;

            parameters = new DbParameter[]
            {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };
            sql = "select count(*) from dbo.machnametab where partitionId=@partitionId";
            result = ADOGateway.ExecuteScalarInt(sql, parameters);
            resultCounts.Add(new DbTableRowCounts {Key = 1, Value = result});

            parameters = new DbParameter[]
            {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };
            sql = "select count(*) from dbo.machgroup where partitionId=@partitionId";
            result = ADOGateway.ExecuteScalarInt(sql, parameters);
            resultCounts.Add(new DbTableRowCounts {Key = 2, Value = result});

            parameters = new DbParameter[]
            {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };
            sql = "select count(*) from kasadmin.org where partitionId=@partitionId";
            result = ADOGateway.ExecuteScalarInt(sql, parameters);
            resultCounts.Add(new DbTableRowCounts { Key = 3, Value = result });

            parameters = new DbParameter[]
            {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };
            sql = "select count(*) from dbo.administrators where currentpartitionId=@partitionId";
            result = ADOGateway.ExecuteScalarInt(sql, parameters);
            resultCounts.Add(new DbTableRowCounts { Key = 4, Value = result });

            return resultCounts;
        }

        private string GetPridavexDbSize()
        {
            // sp_helpdb with a database name returns two result sets: the first describes the
            // database and the second lists its files. NextResult moves to the file list, where
            // column 4 is the size text of the file named ksubscribers_dat.
            using (var conn = ADOGateway.CreateConnection())
            using (var reader = ADOGateway.ExecuteDbDataReader("sp_helpdb ksubscribers", conn))
            {
                // If the first set has no rows or the file is not listed, the empty string is
                // returned; if that name appears more than once, the last row read wins.
                var size = "";
                if (reader.HasRows && reader.NextResult())
                {
                    while (reader.Read())
                    {
                        if (reader.GetString(0) == "ksubscribers_dat")
                            size = reader.GetString(4);
                    }
                }

                return size;
            }
        }

        /// <summary>
        /// Returns at most strLength characters from the start; for example a 160-character OS
        /// string with strLength 150 loses its last 10 characters. A null val throws.
        /// </summary>
        private string TrimResultString(string val, int strLength)
        {
            if (val.Length > strLength)
            {
                return val.Substring(0, strLength);
            }

            return val;
        }
    }
}
