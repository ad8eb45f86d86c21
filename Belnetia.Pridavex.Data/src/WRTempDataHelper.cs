/*
 * Reads and writes name/value rows in belnetia.wrtempdata, scoped by partition with a default of
 * 1. Insert stores a row with its expiration date and a UTC creation time. GetLatestValue returns
 * the tempvalue2 of the newest row for a given name, value and partition, so repeated inserts for
 * the same pair behave like updates to a reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Data
{
    /// <summary>
    /// Operations support for wrtempdata table
    /// </summary>
    public sealed class WRTempDataHelper
    {
        /// <summary>
        /// Each call adds a new row and replaces nothing: a pair inserted three times leaves three
        /// rows, and GetLatestValue picks the newest. Database exceptions reach the caller
        /// unchanged.
        /// </summary>
        public void Insert(string tempName, string tempValue, string tempvalue2, DateTime expirationDate, decimal partitionid = 1m)
        {
            try
            {
                IList<DbParameter> paramList = new List<DbParameter>
                {
                    ADOGateway.CreateParameter("@tempName", DbType.String, tempName),
                    ADOGateway.CreateParameter("@tempValue", DbType.String, tempValue),
                    ADOGateway.CreateParameter("@tempvalue2", DbType.String, tempvalue2),
                    ADOGateway.CreateParameter("@expirationDate", DbType.DateTime2, expirationDate),
                    ADOGateway.CreateParameter("@creationDate", DbType.DateTime2, DateTime.UtcNow),
                    ADOGateway.CreateParameter("@partitionid", DbType.Decimal, partitionid)
                };

                string sql = "INSERT INTO belnetia.wrtempdata ([tempName], [tempValue], [tempvalue2], [expiredate], [creationDate], [partitionid]) " +
                             "VALUES (@tempName, @tempValue, @tempvalue2, @expirationDate, @creationDate, @partitionid);";

                ADOGateway.ExecuteNonQuery(sql, paramList.ToArray());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Rows are matched regardless of expiredate and sorted by creationDate, newest first; only
        /// the first row's tempvalue2 is returned. Because Insert writes creationDate in UTC, the
        /// order does not depend on the server's time zone.
        /// </summary>
        public string GetLatestValue(string tempName, string tempValue, decimal partitionid = 1m)
        {
            try
            {
                IList<DbParameter> paramList = new List<DbParameter>
                {
                    ADOGateway.CreateParameter("@tempName", DbType.String, tempName),
                    ADOGateway.CreateParameter("@tempValue", DbType.String, tempValue),
                    ADOGateway.CreateParameter("@partitionid", DbType.Decimal, partitionid)
                };

                string sql = "SELECT TOP 1 [tempvalue2] " +
                             "FROM [belnetia].[wrTempData] " +
                             "WHERE [tempname]=@tempName " +
                             "AND [tempValue]=@tempValue " +
                             "AND [partitionId]=@partitionId " +
                             "ORDER BY [creationDate] DESC;";

                return ADOGateway.ExecuteScalarString(sql, paramList.ToArray());
            }
            catch
            {
                throw;
            }
        }
    }
}
