/*
 * Reads installer and uninstaller logs to decide whether an install or removal succeeded. The two
 * general consumers scan every line for fixed success phrases and only return a flag, turning a
 * missing file or any exception into false. The two Mac consumers look only at the last line,
 * rename the log with a UTC timestamp, and then update belnetia.clients: on success they set the
 * status or delete the client, and on an exception they write a failure status instead of
 * rethrowing. ArchiveLogFile applies the same renaming on its own.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Data.Common;
using NLog;
using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Data
{
    public class LogFileConsumers
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public bool ConsumeUninstallLog(string uninstallLogFileFullName)
        {
            Logger.Info("Started consuming uninstall log...");

            var retVal = false;

            try
            {
                // A missing file returns false straight away, without the Finished log entry.
                if (!File.Exists(uninstallLogFileFullName))
                {
                    return false;
                }

                // Any one of these three phrases found anywhere in a line marks the removal as
                // successful; string.Contains matches ordinally and case-sensitively.
                var serverInstallation =
                    "Product: Belnetia SecureAnywhere -- Removal completed successfully";
                var workstationInstallation = "Removal success or error status: 0.";
                var macInstallation = "Successfully removed /usr/local/bin/WSDaemon";

                var uninstallLogContents = File.ReadAllLines(uninstallLogFileFullName, Encoding.UTF8);
                // The whole file is read into memory first; the loop stops at the first matching
                // line, so later lines are not examined.
                foreach (var line in uninstallLogContents)
                {
                    if(string.IsNullOrEmpty(line)) {continue;}

                    if (line.Contains(serverInstallation) || line.Contains(workstationInstallation) || line.Contains(macInstallation))
                    {
                        retVal = true;
                        break;
                    }
                }

                Logger.Info("Finished consuming uninstall log...");
                return retVal;
            }
            catch (Exception e)
            {
                // Read errors such as a locked file are logged and reported as false, the same
                // result as a log with no success line.
                Logger.Error(e);
                return false;
            }
        }

        public bool ConsumeInstallLog(string installLogFileFullName)
        {
            Logger.Info("Started Consuming installation log...");

            var retVal = false;

            try
            {
                if (!File.Exists(installLogFileFullName))
                {
                    return false;
                }

                var serverInstallation =
                    "Product: Belnetia SecureAnywhere -- Installation operation completed successfully";
                // Either phrase in any line counts as a successful install.
                var workstationInstallation = "Configuration completed successfully";

                var installLogContents = File.ReadAllLines(installLogFileFullName, Encoding.UTF8);
                foreach (var line in installLogContents)
                {
                    if (string.IsNullOrEmpty(line)) { continue; }

                    if (line.Contains(serverInstallation) || line.Contains(workstationInstallation))
                    {
                        retVal = true;
                        break;
                    }
                }

                Logger.Info("Finished Consuming installation log...");
                return retVal;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Only the last line of the file is checked. The log is archived whether or not that line
        /// shows success; the client rows are deleted only when it does.
        /// </summary>
        public bool ConsumeMacUninstallInstallLog(string agentGuid, string partitionId, string file)
        {
            var retVal = false;
            try
            {
                if (File.Exists(file))
                {
                    var success = "Successfully removed ";
                    // Last throws InvalidOperationException on an empty file, which lands in the
                    // catch below and sets status 4.
                    var last = File.ReadLines(file).Last();
                    if (last != null && last.Contains(success))
                    {
                        retVal = true;
                    }

                    //archive log
                    File.Move(file, file.Replace(".log",
                        $"-{DateTime.UtcNow.ToString("yyyyMMddHHmm")}.log"));

                    // The log was renamed above before any database work, so it is archived even
                    // if the deletes fail; the new name puts a -yyyyMMddHHmm UTC stamp in place of
                    // each .log, e.g. mac.log becomes mac-<stamp>.log.
                    if (retVal)
                    {
                        // delete client record since it was uninstalled
                        const string sql = "delete belnetia.clients where id=@agentguid";
                        var ps = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid) };
                        ADOGateway.ExecuteNonQuery(sql, ps);

                        // reset client status also since uninstalled
                        var statusPs = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid) };
                        ADOGateway.ExecuteNonQuery("DELETE belnetia.ClientStatus WHERE ClientId=@agentGuid", statusPs);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception from reading, renaming or deleting ends here; the client is marked
                // status 4 and false is returned, but an exception from this UPDATE itself is not
                // caught.
                const string sql = "update belnetia.clients set statusid=4 where id=@agentguid";
                var ps = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid) };
                ADOGateway.ExecuteNonQuery(sql, ps);

                Logger.Error("[{0}]: Failed to consume uninstall Log File for Agent[{1}]. Error[{2}]",
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    agentGuid,
                    exc.Message);
            }

            return retVal;
        }

        /// <summary>
        /// The last line decides success; the log is archived either way, and the client status is
        /// set to 2 only on success. Only an exception leads to status 3.
        /// </summary>
        public bool ConsumeMacInstallLog(string agentGuid, string partitionId, string file)
        {
            var retVal = false;
            try
            {
                if (File.Exists(file))
                {
                    const string serverInstallation = "Install completed successfully";
                    const string workstationInstallation = "Install completed";
                    // Only the last line is examined; an empty file makes Last throw, which sets
                    // status 3 in the catch.
                    var lastLine = File.ReadLines(file).Last();

                    if (!string.IsNullOrEmpty(lastLine))
                    {
                        if (lastLine.Contains(serverInstallation) || lastLine.Contains(workstationInstallation))
                        {
                            retVal = true;
                        }
                    }

                    //Now archive log file after consuming
                    File.Move(file, file.Replace(".log", $"-{DateTime.UtcNow.ToString("yyyyMMddHHmm")}.log"));

                    // The status is set to 2, the value CreateClientData inserts, only after the
                    // rename has succeeded; a log without a success line leaves the status
                    // unchanged.
                    if (retVal)
                    {
                        const string sql = "update belnetia.clients set statusid=2 where id=@agentguid";
                        var ps = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid) };
                        ADOGateway.ExecuteNonQuery(sql, ps);
                    }
                }
            }
            catch (Exception exc)
            {
                const string sql = "update belnetia.clients set statusid=3 where id=@agentguid";
                var ps = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid) };
                ADOGateway.ExecuteNonQuery(sql, ps);

                Logger.Error("[{0}]: Failed to consume install Log File. Error {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
            }

            return retVal;
        }

        public void ArchiveLogFile(string logFileFullName)
        {
            // Null or empty names return without doing anything, and so does a path that does not
            // exist; unlike the Mac consumers, errors from File.Move are not caught here and reach
            // the caller.
            if (string.IsNullOrEmpty(logFileFullName))
            {
                return;
            }

            if (File.Exists(logFileFullName))
            {
                File.Move(logFileFullName, logFileFullName.Replace(".log", $"-{DateTime.UtcNow:yyyyMMddHHmm}.log"));
            }
        }
    }
}
