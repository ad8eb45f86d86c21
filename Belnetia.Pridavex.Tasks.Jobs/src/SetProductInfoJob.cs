/*
 * Quartz job that first clears duplicate Belnetia ProductInfo rows for partition 1 and then
 * upserts a single row from the version read off the web DLL. FixProductInfoDuplicate counts
 * matching rows through GetRecordsCount and, when more than one exists,
 * DeleteProductInfoDuplicates removes them, so the later IF NOT EXISTS branch inserts a fresh row.
 * Errors in the count or delete are logged and swallowed there; errors in the file read or upsert
 * end the run in Execute's catch.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Quartz;
using System.Threading.Tasks;
using Belnetia.RMM.Common.Paths;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    /// <summary>
    /// Reads the installed web DLL's product version and stores it as the "Belnetia" ProductInfo
    /// row for partition 1.
    /// </summary>
    public class SetProductInfoJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Debug("Started SetProductInfoJob Task...");

                // Must run before the upsert: with two or more rows the UPDATE would change them
                // all and the duplicates would remain.
                FixProductInfoDuplicate(1);

                //Get Version from File;

                var BelnetiaWebDLLPath = Path.Combine(PathHelper.GetBelnetiaRootPath(), @"Web\Belnetia\bin\Belnetia.Pridavex.Web.dll");
                // GetVersionInfo throws if the file is missing, which skips the upsert for this
                // run.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(BelnetiaWebDLLPath);
                string version = fileVersionInfo.ProductVersion;

                DbParameter[] dbParameters =
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, 1),
                    ADOGateway.CreateParameter("@version", DbType.String, version),
                };
                
                // Insert-or-update in one batch: a new row gets Id 1005, an empty keyLic, no dates
                // and licenseType 1; an existing row only has its latestVersion and keyType
                // refreshed.
                string sql = "\r\n" + @"IF NOT EXISTS (SELECT 1 FROM belnetia.productInfo WHERE keyName = 'Belnetia' AND [partitionId] = @partitionId)
								BEGIN
									INSERT INTO [belnetia].[ProductInfo]
                                       ( [Id], [partitionId], [keyName], [keyLic], [keyType], [latestVersion], [effectiveDate], 
                                            [expirationDate], [licenseType] )
                                    VALUES ( 1005, @partitionId, 'Belnetia', '', 'Belnetia', @version, null, null, 1 )
								END
							ELSE
								BEGIN
									UPDATE [belnetia].[ProductInfo] 
                                    SET 
										[latestVersion] = @version, 
										[keyType] = 'Belnetia'
                                    WHERE 
										[keyName] = 'Belnetia' AND [partitionId] = @partitionId
								END";

                ADOGateway.ExecuteNonQuery(sql, dbParameters);

                Logger.Debug("Finished SetProductInfoJob Task...");

                return Task.FromResult(0);
            }
            catch (System.Exception ex)
            {
                Logger.Error("Failed SetProductInfoJob Task.... Error: [{0}]", ex);
                return Task.FromResult(0);
            }
        }

        private int GetRecordsCount(int partitionId) {
            try {
                DbParameter[] dbParameters =
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                };

                // Counts rows for the given partition; on any error it returns -1, which fails the
                // greater-than-one test so nothing is deleted.
                return ADOGateway.ExecuteScalarInt("SELECT COUNT(Id) FROM belnetia.productInfo WHERE keyName = 'Belnetia' AND [partitionId] = @partitionId",dbParameters);
            }
            catch (Exception ex) {
                Logger.Error("Failed Get Count for ProductInfo... Error: [{0}]", ex);
                return -1;
            }
        }
        private void FixProductInfoDuplicate(int partitionId) {
            if (GetRecordsCount(1) > 1) {
                DeleteProductInfoDuplicates(1);
            }
        }

        private void DeleteProductInfoDuplicates(int partitionId) {
            try {
                DbParameter[] dbParameters =
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                };
                // Deletes every matching row, not only the extras; for example, three rows become
                // zero and the upsert then inserts one.
                ADOGateway.ExecuteNonQuery("DELETE FROM belnetia.productInfo WHERE keyName = 'Belnetia' AND [partitionId] = @partitionId",dbParameters);
            }
            catch (Exception ex) {
                Logger.Error("Failed to delete duplicates from ProductInfo... Error: [{0}]", ex);
            }
        }
    }
}
