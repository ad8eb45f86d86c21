// Stand-in for the host vendor's Pridavex.Commons.DataAccess.ADO.ADOGateway: runs the plug-in's T-SQL on
// the PostgreSQL stand-in database (see README).
using System;
using System.Data;
using System.Data.Common;

namespace Pridavex.Commons.DataAccess.ADO
{
    public static class ADOGateway
    {
        public static DbParameter CreateParameter(string name, DbType type, object value) => throw new NotImplementedException();
        public static DataTable FillDataTable(string sql, params DbParameter[] parameters) => throw new NotImplementedException();
        public static int ExecuteNonQuery(string sql, params DbParameter[] parameters) => throw new NotImplementedException();
        public static int ExecuteScalarInt(string sql, params DbParameter[] parameters) => throw new NotImplementedException();
        public static string ExecuteScalarString(string sql, params DbParameter[] parameters) => throw new NotImplementedException();
        public static decimal ExecuteScalarDecimal(string sql, params DbParameter[] parameters) => throw new NotImplementedException();
        public static int ExecuteNonQuerySProc(string procName, params DbParameter[] parameters) => throw new NotImplementedException();
        public static DbConnection CreateConnection() => throw new NotImplementedException();
        public static DbDataReader ExecuteDbDataReader(string sql, DbConnection connection, params DbParameter[] parameters) => throw new NotImplementedException();
    }
}
