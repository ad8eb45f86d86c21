// Stand-in for the host vendor's Pridavex.Commons.DataAccess.ADO.ADOGateway: runs the plug-in's T-SQL on
// the PostgreSQL stand-in database (see README). The connection string is the setting BELNETIA_DB.
// TSqlParser, TSqlRewriter and TSqlRunner turn the T-SQL batches into PostgreSQL statements.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Npgsql;

namespace Pridavex.Commons.DataAccess.ADO
{
    public static class ADOGateway
    {
        static ADOGateway()
        {
            // The code writes DateTime.UtcNow and DateTime.Now alike into datetime columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        static string ConnectionString =>
            Environment.GetEnvironmentVariable("BELNETIA_DB") ?? "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=postgres;Password=postgres";

        // A UTC DateTime is stored as its clock time, as SQL Server's datetime does (Npgsql refuses UTC for timestamp).
        public static DbParameter CreateParameter(string name, DbType type, object value) =>
            new NpgsqlParameter { ParameterName = name, DbType = type,
                Value = value is DateTime d && d.Kind == DateTimeKind.Utc ? DateTime.SpecifyKind(d, DateTimeKind.Unspecified) : value ?? DBNull.Value };

        static TSqlRunner Run(string sql, DbParameter[] parameters)
        {
            using (var conn = (NpgsqlConnection)CreateConnection())
            {
                var runner = new TSqlRunner(conn, parameters);
                runner.Run(sql);
                return runner;
            }
        }

        static object Scalar(string sql, DbParameter[] parameters)
        {
            var dt = Run(sql, parameters).Result;
            return dt != null && dt.Rows.Count > 0 && dt.Columns.Count > 0 && dt.Rows[0][0] != DBNull.Value ? dt.Rows[0][0] : null;
        }

        // The first result set of the batch; an empty table when it returns none.
        public static DataTable FillDataTable(string sql, params DbParameter[] parameters) => Run(sql, parameters).Result ?? new DataTable();

        // Rows changed by the batch's INSERT, UPDATE, DELETE and MERGE statements; -1 when there were none.
        public static int ExecuteNonQuery(string sql, params DbParameter[] parameters) => Run(sql, parameters).Affected;

        // No row or NULL gives 0.
        public static int ExecuteScalarInt(string sql, params DbParameter[] parameters) =>
            Convert.ToInt32(Scalar(sql, parameters) ?? 0, CultureInfo.InvariantCulture);

        // No row or NULL gives null.
        public static string ExecuteScalarString(string sql, params DbParameter[] parameters)
        {
            var v = Scalar(sql, parameters);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // No row or NULL gives 0.
        public static decimal ExecuteScalarDecimal(string sql, params DbParameter[] parameters) =>
            Convert.ToDecimal(Scalar(sql, parameters) ?? 0m, CultureInfo.InvariantCulture);

        public static int ExecuteNonQuerySProc(string procName, params DbParameter[] parameters)
        {
            using (var conn = (NpgsqlConnection)CreateConnection())
            {
                var runner = new TSqlRunner(conn, parameters);
                var args = parameters.Select(p =>
                {
                    var name = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                    return new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<Tok>>(name, TSqlLexer.Lex(name));
                }).ToList();
                runner.RunProc(procName, args);
                return runner.Affected;
            }
        }

        // An open connection to the stand-in database.
        public static DbConnection CreateConnection()
        {
            var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        // One statement, rewritten like the others, read through the caller's connection.
        public static DbDataReader ExecuteDbDataReader(string sql, DbConnection connection, params DbParameter[] parameters)
        {
            var runner = new TSqlRunner((NpgsqlConnection)connection, parameters);
            return runner.Reader(sql);
        }
    }
}
