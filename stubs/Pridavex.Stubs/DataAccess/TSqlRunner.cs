// Part of the stand-in for the host vendor's ADOGateway: runs a parsed T-SQL batch statement by statement on
// PostgreSQL, keeping the batch's @variables, table variables and cursors here and passing the variables to
// each statement as parameters. A T-SQL procedure (CREATE PROCEDURE) is kept as a PostgreSQL procedure whose
// comment holds its T-SQL; EXEC and ExecuteNonQuerySProc run that T-SQL through this runner. A function (CREATE
// FUNCTION .. RETURNS TABLE AS RETURN (select ..), or a scalar one with a single RETURN) becomes a PostgreSQL SQL function.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Pridavex.Commons.DataAccess.ADO
{
    internal sealed class TSqlRunner
    {
        const string ProcMark = "T-SQL:";

        sealed class Var { public NpgsqlDbType Type; public object Value; }
        sealed class Cursor { public List<Tok> Query; public DataTable Rows; public int Pos; }

        readonly NpgsqlConnection conn;
        NpgsqlTransaction tx;
        readonly Dictionary<string, Var> vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Cursor> cursors = new Dictionary<string, Cursor>(StringComparer.OrdinalIgnoreCase);

        public DataTable Result;
        public int Affected = -1;

        public TSqlRunner(NpgsqlConnection conn, IEnumerable<System.Data.Common.DbParameter> parameters)
        {
            this.conn = conn;
            vars["@@fetch_status"] = new Var { Type = NpgsqlDbType.Integer, Value = -1 };
            foreach (var p in parameters ?? Enumerable.Empty<System.Data.Common.DbParameter>())
            {
                var type = FromDbType(p.DbType, p.Value);
                vars[p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName] = new Var { Type = type, Value = ConvertTo(p.Value, type) };
            }
        }

        public void Run(string sql)
        {
            try
            {
                foreach (var s in TSqlParser.Parse(sql)) Exec(s);
                // A transaction opened by BEGIN TRAN and still open when the batch ends is
                // committed here, while SQL Server leaves it open on the session. If any statement
                // throws, the Commit is skipped and the transaction is only disposed in the
                // finally block.
                tx?.Commit();
            }
            finally
            {
                tx?.Dispose();
                tx = null;
                foreach (var t in tables.Values) Query("drop table if exists " + t.Substring(1) + " cascade", null);
            }
        }

        public void RunProc(string name, List<KeyValuePair<string, List<Tok>>> args)
        {
            var src = Scalar("select obj_description(to_regproc($1)::oid, 'pg_proc')", new[] { Param(NpgsqlDbType.Text, name) }) as string;
            if (src == null || !src.StartsWith(ProcMark))
            {
                var call = new List<Tok>();
                foreach (var a in args)
                {
                    if (call.Count > 0) call.Add(new Tok(TokKind.Punct, ",", false));
                    if (a.Key != null) { call.Add(new Tok(TokKind.Word, a.Key.TrimStart('@'))); call.Add(new Tok(TokKind.Punct, "=>")); }
                    call.AddRange(a.Value);
                }
                var toks = TSqlLexer.Lex("call " + name + "(");
                toks.AddRange(call);
                toks.Add(new Tok(TokKind.Punct, ")", false));
                Query(toks, false);
                return;
            }
            // CREATE PROCEDURE name [@p type [= x], ..] AS body
            var all = TSqlLexer.Lex(src.Substring(ProcMark.Length));
            int asAt = all.FindIndex(3, x => x.Is("as"));
            var head = all.GetRange(2, asAt - 2).SkipWhile(x => x.Kind != TokKind.Var).Where(x => !x.Is("output") && !x.Is("out")).ToList();
            var inner = new TSqlRunner(conn, null) { tx = tx };
            if (head.Count > 0) inner.Exec(TSqlParser.Parse("declare " + TSqlLexer.Join(head)).Single());
            int pos = 0;
            foreach (var a in args)
            {
                var key = a.Key ?? head.Where(x => x.Kind == TokKind.Var).ElementAtOrDefault(pos)?.Text;
                pos++;
                if (key == null) continue;
                var v = Eval(a.Value);
                var type = inner.vars.TryGetValue(key, out var d) ? d.Type : NpgsqlDbType.Unknown;
                inner.vars[key] = new Var { Type = type, Value = ConvertTo(v, type) };
            }
            foreach (var s in TSqlParser.Parse(TSqlLexer.Join(all.Skip(asAt + 1)))) inner.Exec(s);
            if (Result == null) Result = inner.Result;
            if (inner.Affected >= 0) Affected = Math.Max(Affected, 0) + inner.Affected;
        }

        public NpgsqlDataReader Reader(string sql)
        {
            var s = TSqlParser.Parse(sql).Single();
            if (s is ExecStmt ex)
            {
                // A host procedure with result sets is a function giving one cursor per set; they stay open in the
                // reader's transaction.
                var call = TSqlLexer.Lex("select * from " + ex.Proc + "(");
                foreach (var a in ex.Args) { if (call.Count > 5) call.Add(new Tok(TokKind.Punct, ",", false)); call.AddRange(a.Value); }
                call.Add(new Tok(TokKind.Punct, ")", false));
                tx = conn.BeginTransaction();
                var sets = Query(call, false, false).Rows.Cast<DataRow>().Select(r => "fetch all from \"" + r[0] + "\"");
                return new NpgsqlCommand(string.Join("; ", sets), conn, tx).ExecuteReader();
            }
            var q = (SqlStmt)s;
            var cmd = new NpgsqlCommand(Translate(q.Toks, true), conn);
            foreach (var p in pending) cmd.Parameters.Add(p);
            return cmd.ExecuteReader();
        }

        void Exec(Stmt s)
        {
            switch (s)
            {
                case SqlStmt q:
                    Query(q.Toks, q.Toks.Count > 0 && q.Toks[0].Is("select"));
                    break;
                case SelectAssign sa:
                {
                    var targets = new List<string>();
                    var toks = new List<Tok>();
                    int d = 0; bool list = true;
                    for (int i = 0; i < sa.Toks.Count; i++)
                    {
                        var c = sa.Toks[i];
                        if (c.IsP("(")) d++; else if (c.IsP(")")) d--;
                        else if (d == 0 && c.Is("from")) list = false;
                        if (list && d == 0 && c.Kind == TokKind.Var && i + 1 < sa.Toks.Count && sa.Toks[i + 1].IsP("=") && (sa.Toks[i - 1].Is("select") || sa.Toks[i - 1].IsP(",") || sa.Toks[i - 1].IsP(")") || sa.Toks[i - 1].Kind == TokKind.Num))
                        { targets.Add(c.Text); i++; if (i + 1 < sa.Toks.Count) sa.Toks[i + 1].Space = true; continue; } // @v=x: x apart from SELECT
                        toks.Add(c);
                    }
                    var dt = Query(toks, false, false);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        var row = dt.Rows[dt.Rows.Count - 1];
                        for (int k = 0; k < targets.Count; k++) Set(targets[k], row[k]);
                    }
                    break;
                }
                case SetVar sv:
                    Set(sv.Var, Eval(sv.Expr));
                    break;
                case DeclareVar dv:
                    vars[dv.Var] = new Var { Type = FromTsqlType(dv.Type) };
                    if (dv.Init != null) Set(dv.Var, Eval(dv.Init));
                    break;
                case DeclareTable tv:
                {
                    var name = "tv_" + tv.Var.TrimStart('@') + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    var toks = TSqlLexer.Lex("create table " + name + " (");
                    toks.AddRange(tv.Columns);
                    toks.AddRange(TSqlLexer.Lex(", tv_ord bigserial)"));
                    Query("create temp" + Translate(toks, false).Substring("create".Length), null);
                    // Read through a view in insertion order, as SQL Server's table variables give their rows.
                    var cols = Scalar("select string_agg(quote_ident(attname), ',' order by attnum) from pg_attribute where attrelid = $1::regclass and attnum > 0 and not attisdropped and attname <> 'tv_ord'", new[] { Param(NpgsqlDbType.Text, name) });
                    Query("create temp view v" + name + " as select " + cols + " from " + name + " order by tv_ord", null);
                    tables[tv.Var] = "v" + name;
                    break;
                }
                case DeclareCursor dc:
                    cursors[dc.Name] = new Cursor { Query = dc.Query };
                    break;
                case CursorOp co:
                {
                    if (co.Op == "open") { var cu = cursors[co.Name]; cu.Rows = Query(cu.Query, false, false); cu.Pos = 0; }
                    else if (co.Op == "fetch")
                    {
                        var cu = cursors[co.Name];
                        bool ok = cu.Rows != null && cu.Pos < cu.Rows.Rows.Count;
                        if (ok) { for (int k = 0; k < co.Into.Count; k++) Set(co.Into[k], cu.Rows.Rows[cu.Pos][k]); cu.Pos++; }
                        vars["@@fetch_status"].Value = ok ? 0 : -1;
                    }
                    else if (co.Op == "deallocate") cursors.Remove(co.Name);
                    break;
                }
                case IfStmt st:
                    if (Cond(st.Cond)) Exec(st.Then);
                    else if (st.Else != null) Exec(st.Else);
                    break;
                case WhileStmt ws:
                    while (Cond(ws.Cond)) Exec(ws.Body);
                    break;
                case Block b:
                    foreach (var x in b.Body) Exec(x);
                    break;
                case TranStmt ts:
                    // A second BEGIN TRAN inside an open transaction is ignored here. SQL Server
                    // instead raises @@TRANCOUNT, so the first COMMIT after BEGIN TRAN; BEGIN TRAN
                    // ends the whole transaction in this stub, while in SQL Server it only lowers
                    // the count to 1.
                    if (ts.Op == "begin") { if (tx == null) tx = conn.BeginTransaction(); }
                    else if (tx != null) { if (ts.Op == "commit") tx.Commit(); else tx.Rollback(); tx.Dispose(); tx = null; }
                    break;
                case ExecStmt ex:
                    if (ex.Proc == null)
                        foreach (var x in TSqlParser.Parse(Convert.ToString(Eval(ex.Args[0].Value)))) Exec(x);
                    else
                        RunProc(ex.Proc, ex.Args);
                    break;
                case CreateFunc cf:
                {
                    // A PostgreSQL SQL function; its parameters are $1.., the columns of a table function those of its query.
                    var types = cf.Types.Select(x => TSqlRewriter.MapType(x.ToLowerInvariant())).ToList();
                    var body = cf.Body;
                    if (cf.Returns == "table" && body[0].IsP("(") && body[body.Count - 1].IsP(")")) body = body.GetRange(1, body.Count - 2);
                    if (cf.Returns != "table") body.Insert(0, new Tok(TokKind.Word, "select"));
                    string Sql(Func<int, string> arg) => TSqlRewriter.Translate(body, (name, typed) => arg(cf.Params.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase))), false);
                    var returns = TSqlRewriter.MapType(cf.Returns);
                    if (cf.Returns == "table")
                    {
                        var probe = "fn_probe_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                        Query("create temp view " + probe + " as " + Sql(k => "null::" + types[k]), null);
                        returns = "table (" + Scalar("select string_agg(quote_ident(attname) || ' ' || format_type(atttypid, atttypmod), ', ' order by attnum) from pg_attribute where attrelid = $1::regclass and attnum > 0", new[] { Param(NpgsqlDbType.Text, probe) }) + ")";
                        Query("drop view " + probe, null);
                    }
                    Query("create function " + cf.Name + "(" + string.Join(", ", types) + ") returns " + returns + " language sql stable as $tsql$ " + Sql(k => "$" + (k + 1)) + " $tsql$", null);
                    break;
                }
                case CreateProc cp:
                {
                    var body = "create or replace procedure " + cp.Name + "() language plpgsql as $tsql$ begin raise exception 'T-SQL procedure: run it through ADOGateway'; end $tsql$";
                    Query(body, null);
                    Query("comment on procedure " + cp.Name + "() is '" + (ProcMark + cp.Source).Replace("'", "''") + "'", null);
                    break;
                }
            }
        }


        void Set(string name, object value)
        {
            if (!vars.TryGetValue(name, out var v)) throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
            v.Value = ConvertTo(value, v.Type);
        }

        object Eval(List<Tok> expr)
        {
            var toks = new List<Tok> { new Tok(TokKind.Word, "select") };
            toks.AddRange(expr);
            var dt = Query(toks, false, false);
            return dt != null && dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
        }

        bool Cond(List<Tok> cond)
        {
            var toks = TSqlLexer.Lex("select case when");
            toks.AddRange(cond);
            toks.AddRange(TSqlLexer.Lex(" then 1 else 0 end"));
            return Convert.ToInt32(Query(toks, false, false).Rows[0][0]) == 1;
        }

        List<NpgsqlParameter> pending;

        string Translate(List<Tok> toks, bool keepAliases)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            pending = new List<NpgsqlParameter>();
            return TSqlRewriter.Translate(toks, (name, typed) =>
            {
                if (tables.TryGetValue(name, out var tn)) return tn;
                if (!vars.TryGetValue(name, out var v)) throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
                if (!map.TryGetValue(name, out var idx))
                {
                    pending.Add(Param(v.Type, v.Value));
                    idx = map[name] = pending.Count;
                }
                return "$" + idx + (typed && v.Type == NpgsqlDbType.Unknown ? "::text" : "");
            }, keepAliases);
        }

        // Runs one statement; a statement that returns rows gives the batch its result set (the first one).
        DataTable Query(List<Tok> toks, bool keepAliases, bool isResult = true)
        {
            var sql = Translate(toks, keepAliases);
            var dt = Query(sql, pending);
            if (dt != null && isResult && Result == null) Result = dt;
            return dt;
        }

        object Scalar(string sql, IEnumerable<NpgsqlParameter> ps)
        {
            var dt = Query(sql, ps);
            return dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value ? dt.Rows[0][0] : null;
        }

        DataTable Query(string sql, IEnumerable<NpgsqlParameter> ps)
        {
            using (var cmd = new NpgsqlCommand(sql, conn, tx))
            {
                if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
                using (var r = cmd.ExecuteReader())
                {
                    DataTable dt = null;
                    if (r.FieldCount > 0)
                    {
                        dt = new DataTable();
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            string name = r.GetName(i), n = name;
                            for (int k = 1; dt.Columns.Contains(n); k++) n = name + k;
                            dt.Columns.Add(n, r.GetFieldType(i));
                        }
                        var vals = new object[r.FieldCount];
                        while (r.Read()) { r.GetValues(vals); dt.Rows.Add(vals); }
                    }
                    r.Close();
                    if (dt == null && r.RecordsAffected >= 0) Affected = Math.Max(Affected, 0) + r.RecordsAffected;
                    return dt;
                }
            }
        }

        static NpgsqlParameter Param(NpgsqlDbType type, object value) =>
            new NpgsqlParameter { NpgsqlDbType = type, Value = value == null ? DBNull.Value : type == NpgsqlDbType.Unknown || type == NpgsqlDbType.Text ? Convert.ToString(value, CultureInfo.InvariantCulture) : value };

        static NpgsqlDbType FromDbType(DbType t, object value)
        {
            switch (t)
            {
                case DbType.Int16: case DbType.Int32: case DbType.UInt16: case DbType.Boolean: return NpgsqlDbType.Integer;
                case DbType.Byte: case DbType.SByte: return NpgsqlDbType.Smallint;
                case DbType.Int64: case DbType.UInt32: return NpgsqlDbType.Bigint;
                case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: case DbType.UInt64: return NpgsqlDbType.Numeric;
                case DbType.Double: return NpgsqlDbType.Double;
                case DbType.Single: return NpgsqlDbType.Real;
                case DbType.Guid: return NpgsqlDbType.Uuid;
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: return NpgsqlDbType.Timestamp;
                case DbType.DateTimeOffset: return NpgsqlDbType.TimestampTz;
                case DbType.Binary: return NpgsqlDbType.Bytea;
                case DbType.Object:
                    if (value is int || value is short || value is bool) return NpgsqlDbType.Integer;
                    if (value is long) return NpgsqlDbType.Bigint;
                    if (value is decimal) return NpgsqlDbType.Numeric;
                    if (value is DateTime) return NpgsqlDbType.Timestamp;
                    if (value is Guid) return NpgsqlDbType.Uuid;
                    return NpgsqlDbType.Unknown;
                default: return NpgsqlDbType.Unknown;
            }
        }

        static NpgsqlDbType FromTsqlType(string t)
        {
            switch (TSqlRewriter.MapType(t))
            {
                case "int": case "smallint": return NpgsqlDbType.Integer;
                case "bigint": return NpgsqlDbType.Bigint;
                case "numeric": case "decimal": case "numeric(19,4)": return NpgsqlDbType.Numeric;
                case "timestamp": case "date": return NpgsqlDbType.Timestamp;
                case "uuid": return NpgsqlDbType.Uuid;
                case "double precision": case "real": return NpgsqlDbType.Double;
                default: return NpgsqlDbType.Unknown;
            }
        }

        static object ConvertTo(object value, NpgsqlDbType type)
        {
            if (value == null || value == DBNull.Value) return null;
            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case NpgsqlDbType.Integer: return Convert.ToInt32(value, inv);
                case NpgsqlDbType.Smallint: return Convert.ToInt16(value, inv);
                case NpgsqlDbType.Bigint: return Convert.ToInt64(value, inv);
                case NpgsqlDbType.Numeric: return Convert.ToDecimal(value, inv);
                case NpgsqlDbType.Double: return Convert.ToDouble(value, inv);
                case NpgsqlDbType.Real: return Convert.ToSingle(value, inv);
                case NpgsqlDbType.Timestamp: case NpgsqlDbType.TimestampTz: return Convert.ToDateTime(value, inv);
                case NpgsqlDbType.Uuid: return value is Guid ? value : new Guid(value.ToString());
                case NpgsqlDbType.Bytea: return value;
                default: return value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", inv) : Convert.ToString(value, inv);
            }
        }
    }
}
