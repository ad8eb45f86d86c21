/*
 * Builds and runs a one-row SQL query that returns named values for a single agent, picked from a
 * comma-separated list of numeric column ids. Ids under 2000 take their SQL text from
 * MachineColumnList. Ids from 2000 to 2999 stand for per-partition manual audit fields, which are
 * loaded once into m_SymbiosManualList, and each one also adds its own LEFT JOIN. The result row
 * is turned into key, label and value triples. GetSymbiosFieldLabel and SymbiosFieldExists read
 * the list that GetSymbiosManualField fills, so they depend on that call having run first on the
 * same instance.
 */
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility;
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Caching;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data.Models;
using Belnetia.Pridavex.Api.Models;

namespace Belnetia.Pridavex.Data.Helpers
{
    public class SmartActionHelper
    {
        /// <summary>
        /// Filled on the first GetSymbiosManualField call using that call's partition id. Later
        /// calls on the same instance reuse it even if they pass a different partition.
        /// </summary>
        private IList<SymbiosManualData> m_SymbiosManualList;

        /// <summary>
        /// Maps a column id to a manual field sequence by subtracting 2000. For example, 2005 gives
        /// sequence 5, the select text "ISNULL(m5.fieldValue, '') AS [name]" and the join alias m5.
        /// If no field has that sequence, both strings are empty rather than the result being null,
        /// and the caller treats an empty ColumnName as not found.
        /// </summary>
        private SymbiosSqlAttributes GetSymbiosManualField(int columnId, decimal partitionId)
        {
            var result = string.Empty;
            var joinClause = string.Empty;
            var sequence = columnId - 2000;

            if (m_SymbiosManualList == null)
            {
                m_SymbiosManualList = GetSymbiosManualList(partitionId);
            } 

            var symbiosManualData = (from sm in m_SymbiosManualList
                                     where sm.Sequence == sequence
                                     select new SymbiosManualData
                                     {
                                         FieldName = sm.FieldName,
                                         FieldType = sm.FieldType,
                                         Id = sm.Id
                                     }).FirstOrDefault();

            if (symbiosManualData != null)
            {
                // Doubling "]" keeps the field name inside the bracketed alias, so a name "a]b"
                // becomes [a]]b].
                result = $"ISNULL(m{sequence}.fieldValue, '') AS [{symbiosManualData.FieldName.Replace("]", "]]")}]";
                // The alias is numbered by sequence so that several manual columns can be joined
                // in one query. The leading space matters because this text is appended directly
                // after the CPU join.
                joinClause = $" LEFT OUTER JOIN  auditRsltManualFieldValues m{sequence} WITH(NOLOCK) ON m{sequence}.fieldNameFK={symbiosManualData.Id} and aLbl.agentGuid=m{sequence}.agentGuid ";
            }

            return new SymbiosSqlAttributes
            {
                ColumnName = result,
                JoinClause = joinClause
            };
        }

        /// <summary>
        /// Returns cached values for this agent and admin when present. Otherwise it resolves the
        /// column list (argument, then the admin's saved default, then every known column), runs
        /// the query and converts the first row. The allColumns argument is not read here.
        /// </summary>
        public GenericNamedValuesResult GetMachineInfo(AdminSessionInfo userInfo, decimal agentGuid, bool allColumns, string columns)
        {
            IList<GenericNamedValues> namedValues = new List<GenericNamedValues>();
            string machineInfoKey = "qvmachineinfo-" + agentGuid + userInfo.AdminId;
            // A cache hit skips every database call below.
            object cachedValues = MemoryCache.Default.Get(machineInfoKey, null);
            if (cachedValues != null)
            {
                namedValues = cachedValues as List<GenericNamedValues>;
            }
            else
            {
                // This falls back to the admin's saved dashboard column list. If that is also
                // empty, the branch below selects every column.
                if (string.IsNullOrEmpty(columns))
                    columns = ADOGateway.ExecuteScalarString("select isnull(agentdashcol, '') as agentdashcol from adminhomedefaults where adminid=@adminid", new DbParameter[] { ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId) });
                var machineColumnList = new MachineColumnList(userInfo.LangId);

                string columnParams = "";
                string symbiosJoins = "";
                List<string> columnIDs = new List<string>();
                var itemsToRemove = new List<string>();

                // Default set: every MachineColumnList entry with non-empty SQL text, in
                // dictionary order. columnIDs gets the matching keys in the same order.
                if (string.IsNullOrEmpty(columns))
                {
                    // Columns whose SQL text is empty are left out of the select and of columnIDs.
                    columnParams = machineColumnList.Columns.Where(column => column.Value.Length > 0)
                                                            .Aggregate(columnParams, (current, column) => current + (column.Value + ","));
                    columnIDs.AddRange(machineColumnList.Columns.Where(col => col.Value.Length > 0).Select(col => col.Key.ToString()));
                }
                else
                {
                    // Convert.ToInt32 below throws a FormatException if an entry is not numeric,
                    // for example "3,,5" or "3, x".
                    columnIDs = Enumerable.ToList(columns.Split(','));

                    foreach (var col in columnIDs)
                    {
                        int columnId = Convert.ToInt32(col);
                        // Unknown ids, ids with empty SQL text and ids of 3000 and up add nothing to
                        // the select and are removed from columnIDs.
                        if (columnId < 2000)
                        {
                            if (machineColumnList.Columns.ContainsKey(columnId))
                            {
                                string desiredColumn;
                                machineColumnList.Columns.TryGetValue(columnId, out desiredColumn);
                                if (!string.IsNullOrEmpty(desiredColumn))
                                {
                                    columnParams += desiredColumn + ",";
                                }
                                else { itemsToRemove.Add(col); }
                            }
                            else { itemsToRemove.Add(col); }
                        }
                        else if (columnId >= 2000 && columnId < 3000)
                        {
                            var symbiosColumn = GetSymbiosManualField(columnId, userInfo.PartitionId);
                            if (symbiosColumn != null && symbiosColumn.ColumnName.Length > 0)
                            {
                                columnParams += symbiosColumn.ColumnName + ",";
                                symbiosJoins += symbiosColumn.JoinClause;
                            }
                            else { itemsToRemove.Add(col); }
                        }
                        else { itemsToRemove.Add(col); }
                    }

                    // Ids are removed after the loop ends because removing from columnIDs while
                    // enumerating it would throw an InvalidOperationException. What is left lines
                    // up one-to-one, in order, with the columns added to columnParams.
                    foreach (var item in itemsToRemove)
                    {
                        columnIDs.Remove(item);
                    }
                }

                // {0} receives columnParams, which is either empty or ends with a comma, so the
                // fixed req_ columns always follow it. {1} receives the manual field joins after
                // the CPU join.
                const string sqlSelectStart = "SELECT {0} ISNULL(s.online,199) AS req_onlineState, aLbl.agentGuidStr as req_agentGuid, aLbl.displayName as req_displayName " +
                                            "FROM vAgentLabel aLbl " +
                                            "LEFT OUTER JOIN users u ON aLbl.agentGuid=u.agentGuid " +
                                            "LEFT OUTER JOIN machNameTab a ON aLbl.agentGuid=a.agentGuid " +
                                            "LEFT OUTER JOIN userIpInfo i ON aLbl.agentGuid=i.agentGuid " +
                                            "LEFT OUTER JOIN agentCountry ac ON aLbl.agentGuid=ac.agentGuid " +
                                            "LEFT OUTER JOIN agentState s ON aLbl.agentGuid=s.agentGuid " +
                                            "LEFT OUTER JOIN userLogon l ON aLbl.agentGuid=l.agentGuid " +
                                            "LEFT OUTER JOIN auditRsltSmbios b ON aLbl.agentGuid=b.agentGuid " +
                                            "LEFT OUTER JOIN lastReboot lr ON aLbl.agentGuid=lr.agentGuid " +
                                            "LEFT OUTER JOIN machGroup mg ON a.machGroupGuid=mg.machGroupGuid " +
                                            "LEFT OUTER JOIN vproInventory vi ON aLbl.agentGuid=vi.agentGuid AND vi.vProInventoryId IN (SELECT TOP 1 vProInventoryId FROM vProInventory vv WHERE vv.agentGuid = aLbl.agentGuid OrdeR By vProInventoryId DESC) " +
                                            "LEFT OUTER JOIN auditRsltCpu c ON aLbl.agentGuid=c.agentGuid AND c.resultGroup=1 AND c.locked=0 {1} " +
                                            " WHERE aLbl.agentGuid=@agentGuid";

                var sqlSelect = string.Format(sqlSelectStart, columnParams, symbiosJoins);

                // Only @agentGuid appears in the fixed text. Column SQL spliced in at {0} can
                // refer to @adminId and @tzMinOffset.
                DbParameter[] sqlParams =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                    ADOGateway.CreateParameter("@tzMinOffset", DbType.Int32, userInfo.TimeZoneOffset)
                };
                var dt = ADOGateway.FillDataTable(sqlSelect, sqlParams);

                // If the agent has no row, the result is empty with a Total of 0.
                if (dt.Rows.Count > 0)
                {
                    var colCounter = 0;
                    foreach (System.Data.DataColumn dataColumn in dt.Columns)
                    {
                        // This matches "req_" anywhere in the name, not only as a prefix. Every
                        // other column is matched to columnIDs by position, which relies on the
                        // select listing them in the same order.
                        if (dataColumn.ColumnName.IndexOf("req_", StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            // Example: columns "3,2001" leaves columnIDs as [3, 2001], so the
                            // first non-req column maps to 3 and the second to 2001.
                            int columnId = Convert.ToInt32(columnIDs[colCounter++]);
                            // An id that has no label and is outside 2000 to 2999 still uses up
                            // its slot in columnIDs, but it adds no entry to the output.
                            if (machineColumnList.ColumnLabel.ContainsKey(columnId))
                            {
                                namedValues.Add(new GenericNamedValues
                                {
                                    Key = dataColumn.ColumnName,
                                    Label = machineColumnList.ColumnLabel[columnId],
                                    Value = dt.Rows[0][dataColumn.ColumnName].ToString()
                                });
                            }
                            else if (columnId >= 2000 && columnId < 3000)
                            {
                                namedValues.Add(new GenericNamedValues
                                {
                                    Key = dataColumn.ColumnName,
                                    Label = GetSymbiosFieldLabel(columnId),
                                    Value = dt.Rows[0][dataColumn.ColumnName].ToString()
                                });
                            }
                        }
                        else
                        {
                            // For the fixed req_ columns, DateTime values are formatted through
                            // Util.DateTimeToDisplayStr, and the column name doubles as the label.
                            var displayValue = ((dt.Rows[0][dataColumn.ColumnName]) is DateTime) ?
                                        Util.DateTimeToDisplayStr(Convert.ToDateTime(dt.Rows[0][dataColumn.ColumnName])) :
                                        dt.Rows[0][dataColumn.ColumnName].ToString();

                            namedValues.Add(new GenericNamedValues
                            {
                                Key = dataColumn.ColumnName,
                                Label = dataColumn.ColumnName,
                                Value = displayValue
                            });
                        }
                    }
                }
            }

            // Total is the count of values actually produced, not the number of ids requested.
            return new GenericNamedValuesResult { Total = namedValues.Count, Data = namedValues.ToList() };
        }

        /// <summary>
        /// Reads one row per manual field defined for the partition. Sequence is what links a field
        /// to the column id (sequence + 2000).
        /// </summary>
        private IList<SymbiosManualData> GetSymbiosManualList(decimal partitionId)
        {
            DbParameter[] sqlParams =
            {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                };

            var dt = ADOGateway.FillDataTable("SELECT fieldName, id, fieldtype, sequence FROM auditRsltManualFields where partitionId=@partitionId", sqlParams);

            return (from DataRow row in dt.Rows
                    select new SymbiosManualData
                    {
                        Id = Convert.ToDecimal(row["id"]),
                        FieldName = row["fieldName"].ToString(),
                        FieldType = row["fieldType"].ToString(),
                        Sequence = Convert.ToInt32(row["sequence"])
                    }).ToList();
        }

        /// <summary>
        /// m_SymbiosManualList must already be filled by GetSymbiosManualField. If several fields
        /// share a sequence, the first match wins. If none matches, a fixed placeholder label is
        /// returned.
        /// </summary>
        public string GetSymbiosFieldLabel(int columnId)
        {
            var foundSymbiosField = (from sm in m_SymbiosManualList
                                     where sm.Sequence == columnId - 2000
                                     select new SymbiosManualData
                                     {
                                         FieldName = sm.FieldName,
                                         FieldType = sm.FieldType,
                                         Id = sm.Id
                                     }).FirstOrDefault();

            if (foundSymbiosField != null)
            {
                return foundSymbiosField.FieldName;
            }
            return "No Label Defined";
        }

        /// <summary>
        /// Uses the same sequence lookup and the same precondition as GetSymbiosFieldLabel,
        /// returning only whether a match exists.
        /// </summary>
        public bool SymbiosFieldExists(int columnId)
        {
            var foundSymbiosField = (from sm in m_SymbiosManualList
                                     where sm.Sequence == columnId - 2000
                                     select new SymbiosManualData
                                     {
                                         FieldName = sm.FieldName,
                                         FieldType = sm.FieldType,
                                         Id = sm.Id
                                     }).FirstOrDefault();

            if (foundSymbiosField != null)
            {
                return true;
            }
            return false;
        }
    }
}
