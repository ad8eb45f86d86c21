/*
 * Persists per-admin UI settings as key/value rows and reads them back, either every key of one
 * page or a single key. Each method builds a fresh DbParameter array, runs one parameterized
 * statement through ADOGateway and wraps the outcome: reads return AppAdminDefaultResult or a
 * string, and writes return ResultInfo. The two writers upsert by testing for an existing row and
 * then inserting or updating, so saving the same key again overwrites its value instead of adding
 * a row. SetAdminRowsPerPage is that same upsert fixed to page 'global' and key 'rowsperpage'.
 * Apart from the static logger, no state is shared across calls.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common.Models;
using System.Linq;

namespace Belnetia.Pridavex.Common.Helpers
{
        /// <summary>
        /// Reads and writes per-administrator page settings in belnetia.appadminwebdefaults, one
        /// row per admin, application, page and key name. Every method catches its own exceptions,
        /// so callers see failure only through the result object or an empty string.
        /// </summary>
        public class AdminHelper
        {
                /// <summary>
                /// One static NLog logger shared by all instances; every catch block in this class
                /// writes its formatted error here before returning a failure value.
                /// </summary>
                private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();


                /// <summary>
                /// Returns every key stored for one admin, application and page, taken from
                /// userInfo.AdminId plus adminDefault.Application and Page. adminDefault.KeyName
                /// and the partition are not part of the filter, so rows from any partition come
                /// back. A page with no saved keys yields Success true with an empty list;
                /// AdminDefaults is null only on failure.
                /// </summary>
                public AppAdminDefaultResult GetAppAdminWebDefaultsByPage(AdminSessionInfo userInfo, AppAdminWebDefault adminDefault)
                {
                        try
                        {
                                DbParameter[] parameters =
                                        {
                                                    ADOGateway.CreateParameter("@adminId", DbType.Decimal, userInfo.AdminId),
                                                    ADOGateway.CreateParameter("@page", DbType.String, adminDefault.Page),
                                                    ADOGateway.CreateParameter("@app",  DbType.String, adminDefault.Application)
                               };

                                string query = @"select id, adminid, application, page, keyname, keyvalue, partitionid from belnetia.appadminwebdefaults
                            where adminid=@adminId and application=@app and page=@page";

                                var response = ADOGateway.FillDataTable(query, parameters);
                                // Each DataRow is mapped in full. The id column must parse as a
                                // Guid, and adminid and partitionid must convert to decimal, so
                                // one malformed id or DBNull number throws, lands in the catch and
                                // fails the whole call rather than skipping that row. A DBNull
                                // keyname or keyvalue reads as an empty string.
                                var adminDefaults = response.Rows.Cast<System.Data.DataRow>().Select(row => new AppAdminWebDefault()
                                {
                                        Id = Guid.Parse(row["id"].ToString()),
                                        AdminId = Convert.ToDecimal(row["adminid"]),
                                        Application = row["application"].ToString(),
                                        Page = row["page"].ToString(),
                                        KeyValue = row["keyvalue"].ToString(),
                                        KeyName = row["keyname"].ToString(),
                                        PartitionId = Convert.ToDecimal(row["partitionid"])
                                }).ToList();

                                return new AppAdminDefaultResult()
                                {
                                        Success = true,
                                        AdminDefaults = adminDefaults
                                };
                        }
                        catch (Exception e)
                        {
                                // The text holds the method name from reflection, the admin id,
                                // the exception message and its stack trace; the same text is
                                // logged and returned in LogMessage.
                                string errMessage = string.Format("[{0}] Error loading admin defaults for Admin[{1}] : Error[{2}] : CallStack[{3}]",
                                        MethodBase.GetCurrentMethod().Name, userInfo.AdminId, e.Message, e.StackTrace);
                                Logger.Error(errMessage);
                                return new AppAdminDefaultResult()
                                {
                                        Success = false,
                                        AdminDefaults = null,
                                        LogMessage = errMessage
                                };
                        }
                }

                /// <summary>
                /// Returns the stored value of a single key, matching admin, application, page, key
                /// name and userInfo's partition, so unlike GetAppAdminWebDefaultsByPage the
                /// partition narrows the match. Any exception is logged and replaced by "", so a
                /// failure reaches the caller only as an empty string.
                /// </summary>
                public string GetAppAdminWebDefaultsByKeyName(AdminSessionInfo userInfo, AppAdminWebDefault adminDefault)
                {
                        try
                        {
                                DbParameter[] parameters =
                                        {
                                                    ADOGateway.CreateParameter("@adminId", DbType.Decimal, userInfo.AdminId),
                                                    ADOGateway.CreateParameter("@page", DbType.String, adminDefault.Page),
                                                    ADOGateway.CreateParameter("@app",  DbType.String, adminDefault.Application),
                                                    ADOGateway.CreateParameter("@key", DbType.String, adminDefault.KeyName),
                                                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)
                               };

                                string query = @"select keyvalue from belnetia.appadminwebdefaults
                            where adminid=@adminId and application=@app and page=@page and keyname=@key and partitionid=@partitionId";

                                return ADOGateway.ExecuteScalarString(query, parameters);
                        }
                        catch (Exception e)
                        {
                                string errMessage = string.Format("[{0}] Error querying admin defaults for Admin[{1}]: App[{2}] : Page[{3}] : KeyName[{4}] : Error[{5}] : CallStack[{6}]",
                                        MethodBase.GetCurrentMethod().Name, 
                                        userInfo.AdminId, 
                                        adminDefault.Application, 
                                        adminDefault.Page, 
                                        adminDefault.KeyName, 
                                        e.Message, 
                                        e.StackTrace);
                                Logger.Error(errMessage);
                                return "";
                        }
                }

                /// <summary>
                /// Saves one key for the admin and page. The admin id and partition come from
                /// userInfo and the rest from adminDefault, so adminDefault.Id, AdminId and
                /// PartitionId play no part. Example: saving KeyName "sort" with "asc" and then
                /// "desc" inserts a row with a server-generated newid() on the first call and
                /// updates that row on the second, leaving one row holding "desc".
                /// </summary>
                public ResultInfo SetAppAdminWebDefaultsByPage(AdminSessionInfo userInfo, AppAdminWebDefault adminDefault)
                {
                        try
                        {
                                DbParameter[] parameters =
                                        {
                                                            ADOGateway.CreateParameter("@adminId", DbType.Decimal, userInfo.AdminId),
                                                            ADOGateway.CreateParameter("@page", DbType.String, adminDefault.Page),
                                                            ADOGateway.CreateParameter("@app",  DbType.String, adminDefault.Application),
                                                            ADOGateway.CreateParameter("@key",  DbType.String, adminDefault.KeyName),
                                                            ADOGateway.CreateParameter("@keyValue",  DbType.String, adminDefault.KeyValue),
                                                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)
                               };

                                // The existence test and the update use the same five-column
                                // match, and that is what keeps repeated saves on one row. If one
                                // branch's WHERE is changed without the other, saves would create
                                // duplicates or update nothing.
                                string query = @"if not exists(select id from belnetia.appadminwebdefaults
                            where adminid=@adminId and application=@app and page=@page and keyname=@key and partitionid=@partitionId)
                                insert belnetia.appadminwebdefaults (id, adminid, application, page, keyname, keyvalue, partitionid)
                                values (newid(), @adminid, @app, @page, @key, @keyValue, @partitionId)
                            else
                                update belnetia.appadminwebdefaults set keyvalue=@keyvalue
                                where adminid=@adminId and application=@app and page=@page and keyname=@key and partitionid=@partitionId";

                                ADOGateway.ExecuteNonQuery(query, parameters);

                                return new ResultInfo()
                                {
                                        Success = true,
                                        UserMessage = "Saved admin page defaults."
                                };
                        }
                        catch (Exception e)
                        {
                                string errMessage = string.Format("[{0}] Error updating admin defaults for Admin[{1}] : Error[{2}] : CallStack[{3}]",
                                          MethodBase.GetCurrentMethod().Name, userInfo.AdminId, e.Message, e.StackTrace);
                                Logger.Error(errMessage);
                                return new ResultInfo()
                                {
                                        Success = false,
                                        LogMessage = errMessage
                                };
                        }
                }

                /// <summary>
                /// Stores the admin's rows-per-page choice for an application, using the same
                /// insert-or-update as SetAppAdminWebDefaultsByPage under page 'global' and key
                /// 'rowsperpage'. The number is bound as Int32 into keyvalue. Example: rows = 50
                /// can be read back by GetAppAdminWebDefaultsByKeyName with Page "global" and
                /// KeyName "rowsperpage". No range check is applied to rows.
                /// </summary>
                public ResultInfo SetAdminRowsPerPage(AdminSessionInfo userInfo, string app, int rows)
                {
                        try
                        {
                                DbParameter[] parameters =
                                        {
                                                            ADOGateway.CreateParameter("@adminId", DbType.Decimal, userInfo.AdminId),
                                                            ADOGateway.CreateParameter("@rows",  DbType.Int32, rows),
                                                            ADOGateway.CreateParameter("@app",  DbType.String, app),
                                                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                                                            ADOGateway.CreateParameter("@keyValue", DbType.Int32, rows),
                               };

                                string query = @"if not exists(select id from belnetia.appadminwebdefaults
                            where adminid=@adminId and application=@app and page='global' and keyname='rowsperpage' and partitionid=@partitionId)
                                insert belnetia.appadminwebdefaults (id, adminid, application, page, keyname, keyvalue, partitionid)
                                values (newid(), @adminid, @app, 'global', 'rowsperpage', @keyValue, @partitionId)
                            else
                                update belnetia.appadminwebdefaults set keyvalue=@keyValue
                                where adminid=@adminId and application=@app and page='global' and keyname='rowsperpage' and partitionid=@partitionId";

                                ADOGateway.ExecuteNonQuery(query, parameters);

                                return new ResultInfo()
                                {
                                        Success = true,
                                        UserMessage = "Saved admin page defaults."
                                };
                        }
                        catch (Exception e)
                        {
                                // This failure text matches the one in
                                // SetAppAdminWebDefaultsByPage except for the method name, so the
                                // logged method name is what tells the two apart.
                                string errMessage = string.Format("[{0}] Error updating admin defaults for Admin[{1}] : Error[{2}] : CallStack[{3}]",
                                          MethodBase.GetCurrentMethod().Name, userInfo.AdminId, e.Message, e.StackTrace);
                                Logger.Error(errMessage);
                                return new ResultInfo()
                                {
                                        Success = false,
                                        LogMessage = errMessage
                                };
                        }
                }
        }
}
