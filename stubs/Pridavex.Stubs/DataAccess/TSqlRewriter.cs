// Part of the stand-in for the host vendor's ADOGateway: rewrites one T-SQL statement into PostgreSQL
// (the forms the plug-in uses; the T-SQL functions such as GETDATE or DATEADD are PostgreSQL functions
// created by stubs/sql/host_functions.sql).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pridavex.Commons.DataAccess.ADO
{
    internal static class TSqlRewriter
    {
        static readonly HashSet<string> Hints = new HashSet<string>("nolock readuncommitted rowlock updlock holdlock readpast tablock".Split(' '));
        static readonly HashSet<string> NotAlias = new HashSet<string>("end null asc desc distinct then else true false from where and or not".Split(' '));

        static Tok W(string text) => new Tok(TokKind.Word, text);

        // varRef(name, needsType) gives the text for a @variable: a placeholder or a temporary table.
        public static string Translate(List<Tok> input, Func<string, bool, string> varRef, bool keepAliases)
        {
            var a = new List<Tok>(input);
            if (a.Count == 0) return "";
            string first = a[0].Lower;
            bool ddl = first == "create" || first == "alter";

            for (int i = 0; i < a.Count; i++)
            {
                var c = a[i];
                Tok next = i + 1 < a.Count ? a[i + 1] : null;
                // Table hints are removed, so UPDLOCK, HOLDLOCK, ROWLOCK and the like take no
                // locks here and NOLOCK reads no uncommitted rows, whereas SQL Server acts on each
                // hint.
                if (c.Is("with") && next != null && next.IsP("(") && i + 2 < a.Count && (Hints.Contains(a[i + 2].Lower) || ddl && i + 3 < a.Count && a[i + 3].IsP("=")))
                { a.RemoveRange(i, End(a, i + 1) - i + 1); i--; continue; }
                if (c.IsP("(") && next != null && Hints.Contains(next.Lower) && i + 2 < a.Count && a[i + 2].IsP(")") && i > 0 && !a[i - 1].IsP("("))
                { a.RemoveRange(i, 3); i--; continue; }
                if ((c.Is("ksubscribers") || c.Kind == TokKind.Ident && c.Text.Equals("ksubscribers", StringComparison.OrdinalIgnoreCase)) && next != null && next.IsP("."))
                {
                    a.RemoveRange(i, 2);
                    if (i < a.Count && a[i].IsP(".")) a.RemoveAt(i);
                    if (i < a.Count) a[i].Space = c.Space;
                    i--; continue;
                }
                // @@VERSION gives PostgreSQL's version() text, not a SQL Server version string.
                if (c.Kind == TokKind.Var && c.Text.Equals("@@version", StringComparison.OrdinalIgnoreCase)) { a[i] = new Tok(TokKind.Word, "version()", c.Space); continue; }
                if (c.Is("current_timestamp")) { a[i] = new Tok(TokKind.Word, "localtimestamp", c.Space); continue; }
                if ((c.Is("dateadd") || c.Is("datediff") || c.Is("datepart") || c.Is("datename")) && next != null && next.IsP("(") && i + 2 < a.Count && a[i + 2].Kind == TokKind.Word)
                { a[i + 2] = new Tok(TokKind.Str, "'" + a[i + 2].Lower + "'", a[i + 2].Space); continue; }
                if (c.Is("information_schema") && next != null && next.IsP(".")) { a[i] = new Tok(TokKind.Word, "information_schema_ci", c.Space); continue; }
                if (c.Is("convert") && next != null && next.IsP("("))
                {
                    int e = End(a, i + 1);
                    var args = TSqlParser.SplitTop(a.GetRange(i + 2, e - i - 2), ",");
                    // style 108 gives the time of day, hh:mi:ss
                    bool hms = args.Count > 2 && args[2].Count == 1 && args[2][0].Text == "108";
                    // Only style 108 is honoured; any other style, e.g. CONVERT(varchar(10), d,
                    // 103), becomes a plain cast in PostgreSQL's default text format instead of
                    // SQL Server's dd/mm/yyyy.
                    var repl = new List<Tok> { new Tok(TokKind.Word, hms ? "to_char" : "cast", c.Space), new Tok(TokKind.Punct, "(", false) };
                    repl.AddRange(args[1]);
                    if (hms) { repl.Add(new Tok(TokKind.Punct, ",", false)); repl.Add(new Tok(TokKind.Str, "'HH24:MI:SS'", true)); }
                    else { repl.Add(W("as")); var t = MapTypes(args[0]); t[0].Space = true; repl.AddRange(t); }
                    repl.Add(new Tok(TokKind.Punct, ")", false));
                    a.RemoveRange(i, e - i + 1);
                    a.InsertRange(i, repl);
                    continue;
                }
                if (c.Is("cast") && next != null && next.IsP("("))
                {
                    int e = End(a, i + 1), asAt = -1, d = 0;
                    for (int k = i + 2; k < e; k++) { if (a[k].IsP("(")) d++; else if (a[k].IsP(")")) d--; else if (d == 0 && a[k].Is("as")) asAt = k; }
                    if (asAt > 0)
                    {
                        var type = MapTypes(a.GetRange(asAt + 1, e - asAt - 1));
                        a.RemoveRange(asAt + 1, e - asAt - 1);
                        a.InsertRange(asAt + 1, type);
                    }
                    continue;
                }
                if (c.Is("top") && i > 0 && (a[i - 1].Is("select") || a[i - 1].Is("distinct")))
                {
                    int e = next.IsP("(") ? End(a, i + 1) : i + 1;
                    var n = a.GetRange(i + 1, e - i);
                    a.RemoveRange(i, e - i + 1);
                    int k = i, d = 0;
                    for (; k < a.Count; k++)
                    {
                        if (a[k].IsP("(")) d++;
                        else if (a[k].IsP(")")) { if (--d < 0) break; }
                        else if (d == 0 && (a[k].Is("union") || a[k].IsP(";"))) break;
                    }
                    var lim = new List<Tok> { W("limit") };
                    lim.AddRange(n);
                    a.InsertRange(k, lim);
                    i--; continue;
                }
            }

            CaseDateTime(a);
            if ((first == "update" || first == "delete") && a.Count > 2 && !a[1].Is("from")) JoinTarget(a, first == "delete");
            // DELETE tbl WHERE .. -> DELETE FROM tbl WHERE ..
            if (first == "delete" && a.Count > 1 && !a[1].Is("from")) a.Insert(1, W("from"));
            // INSERT tbl (..) -> INSERT INTO tbl (..)
            if (first == "insert" && a.Count > 1 && !a[1].Is("into")) a.Insert(1, W("into"));
            if (first == "update" || first == "merge") DropSetQualifiers(a);
            if (first == "merge")
            {
                if (!a[1].Is("into")) a.Insert(1, W("into"));
                for (int i = 0; i + 3 < a.Count; i++)
                    if (a[i].Is("not") && a[i + 1].Is("matched") && a[i + 2].Is("by") && a[i + 3].Is("target")) a.RemoveRange(i + 2, 2);
            }
            MoveOutput(a);
            if (ddl) Ddl(a);

            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (keepAliases && first == "select") KeepAliases(a, aliases);

            var outToks = new List<Tok>();
            for (int i = 0; i < a.Count; i++)
            {
                var c = a[i];
                if (c.Kind == TokKind.Var)
                {
                    bool typed = i + 1 < a.Count && a[i + 1].Is("is");
                    outToks.Add(new Tok(TokKind.Word, varRef(c.Text, typed), c.Space));
                }
                else outToks.Add(c);
            }
            return TSqlLexer.Join(outToks);
        }

        // A CASE with a DATEADD result is a datetime in T-SQL, its other results converted: cast them to timestamp.
        static void CaseDateTime(List<Tok> a)
        {
            for (int i = a.Count - 1; i >= 0; i--)
            {
                if (!a[i].Is("case")) continue;
                var branches = new List<int[]>();
                int d = 0, cd = 0, open = -1;
                for (int k = i + 1; k < a.Count; k++)
                {
                    if (a[k].IsP("(")) d++; else if (a[k].IsP(")")) d--;
                    else if (a[k].Is("case")) cd++;
                    else if (a[k].Is("end") && cd > 0) cd--;
                    else if (d == 0 && cd == 0 && (a[k].Is("when") || a[k].Is("else") || a[k].Is("end")))
                    {
                        if (open > 0) branches.Add(new[] { open, k });
                        open = a[k].Is("else") ? k + 1 : -1;
                        if (a[k].Is("end")) break;
                    }
                    else if (d == 0 && cd == 0 && a[k].Is("then")) open = k + 1;
                }
                if (!branches.Any(b => a[b[0]].Is("dateadd"))) continue;
                for (int b = branches.Count - 1; b >= 0; b--)
                {
                    int s = branches[b][0], e = branches[b][1];
                    if (a[s].Is("dateadd") || a[s].Is("null")) continue;
                    a.InsertRange(e, new[] { W("as"), W("timestamp"), new Tok(TokKind.Punct, ")", false) });
                    a.InsertRange(s, new[] { W("cast"), new Tok(TokKind.Punct, "(", false) });
                }
            }
        }

        // Index of the ')' that closes the '(' at index open.
        static int End(List<Tok> a, int open)
        {
            int d = 0;
            for (int k = open; k < a.Count; k++)
            {
                if (a[k].IsP("(")) d++;
                else if (a[k].IsP(")") && --d == 0) return k;
            }
            return a.Count - 1;
        }

        static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["nvarchar"] = "citext", ["varchar"] = "citext", ["nchar"] = "citext", ["char"] = "citext", ["ntext"] = "citext",
            ["text"] = "citext", ["sysname"] = "citext", ["xml"] = "citext",
            ["datetime"] = "timestamp", ["datetime2"] = "timestamp", ["smalldatetime"] = "timestamp", ["datetimeoffset"] = "timestamptz",
            ["uniqueidentifier"] = "uuid", ["bit"] = "int", ["tinyint"] = "smallint", ["money"] = "numeric(19,4)",
            ["float"] = "double precision", ["image"] = "bytea", ["varbinary"] = "bytea", ["binary"] = "bytea",
        };

        public static string MapType(string t) => Types.TryGetValue(t, out var m) ? m : t;

        // A type (nvarchar(50), [datetime], uniqueidentifier ..) in its PostgreSQL form.
        static List<Tok> MapTypes(List<Tok> type)
        {
            var r = new List<Tok>(type);
            for (int i = 0; i < r.Count; i++)
            {
                if ((r[i].Kind == TokKind.Word || r[i].Kind == TokKind.Ident) && Types.TryGetValue(r[i].Text, out var m))
                {
                    r[i] = new Tok(TokKind.Word, m, r[i].Space);
                    // The length is removed for every mapped type except money's numeric. CAST(x
                    // AS varchar(3)) therefore keeps the whole string, and a too-long value fits
                    // an nvarchar(50) column, whereas SQL Server truncates the cast and rejects
                    // the insert. bit becomes int, so 5 stays 5 where SQL Server stores 1.
                    if (i + 1 < r.Count && r[i + 1].IsP("(") && m != "numeric(19,4)") r.RemoveRange(i + 1, End(r, i + 1) - i);
                }
            }
            return r;
        }

        // UPDATE x SET .. FROM t1 AS y JOIN t2 AS x ON c WHERE w -> UPDATE t2 AS x SET .. FROM t1 AS y WHERE (c) AND (w);
        // DELETE x FROM t1 AS x JOIN t2 AS y ON c .. -> DELETE FROM t1 AS x USING t2 AS y WHERE (c) ..
        static void JoinTarget(List<Tok> a, bool delete)
        {
            int from = -1, where = a.Count, d = 0;
            for (int i = 2; i < a.Count; i++)
            {
                if (a[i].IsP("(")) d++; else if (a[i].IsP(")")) d--;
                else if (d == 0 && a[i].Is("from") && from < 0) from = i;
                else if (d == 0 && a[i].Is("where") && from > 0) { where = i; break; }
            }
            if (from < 0 || (delete ? from != 2 : !a[2].Is("set"))) return;
            var items = new List<List<Tok>> { new List<Tok>() };
            for (int i = from + 1; i < where; i++)
            {
                if (a[i].Is("inner") && i + 1 < where && a[i + 1].Is("join")) continue;
                if (a[i].Is("join")) items.Add(new List<Tok>()); else items[items.Count - 1].Add(a[i]);
            }
            int t = items.FindIndex(it => { int on = it.FindIndex(x => x.Is("on")), e = on < 0 ? it.Count : on; return e > 0 && it[e - 1].Text.Equals(a[1].Text, StringComparison.OrdinalIgnoreCase); });
            if (t < 0 || items.Count < 2) return;
            var cond = new List<Tok>();
            int k = t > 0 ? t : 1, onAt = items[k].FindIndex(x => x.Is("on"));
            if (onAt < 0) return;
            cond.AddRange(items[k].Skip(onAt + 1));
            items[k].RemoveRange(onAt, items[k].Count - onAt);
            var target = items[t];
            items.RemoveAt(t);
            if (!target.Exists(x => x.Is("as")) && target.Count > 1 && !target[target.Count - 2].IsP(".")) target.Insert(target.Count - 1, W("as"));
            var r = new List<Tok> { a[0] };
            if (delete) r.Add(W("from"));
            r.AddRange(target);
            if (!delete) r.AddRange(a.GetRange(2, from - 2));
            r.Add(W(delete ? "using" : "from"));
            for (int i = 0; i < items.Count; i++) { if (i > 0) r.Add(W("join")); r.AddRange(items[i]); }
            r.Add(W("where")); r.Add(new Tok(TokKind.Punct, "(")); r.AddRange(cond); r.Add(new Tok(TokKind.Punct, ")"));
            if (where < a.Count) { r.Add(W("and")); r.Add(new Tok(TokKind.Punct, "(")); r.AddRange(a.Skip(where + 1)); r.Add(new Tok(TokKind.Punct, ")")); }
            a.Clear(); a.AddRange(r);
        }

        // SET t.col = .. -> SET col = .. (PostgreSQL names the target's columns bare).
        static void DropSetQualifiers(List<Tok> a)
        {
            int d = 0; bool inSet = false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].IsP("(")) d++; else if (a[i].IsP(")")) d--;
                if (d != 0) continue;
                if (a[i].Is("set")) inSet = true;
                else if (a[i].Is("from") || a[i].Is("where") || a[i].Is("when") || a[i].Is("output")) inSet = false;
                if (inSet && (a[i].Is("set") || a[i].IsP(",")) && i + 4 < a.Count && a[i + 2].IsP(".") && a[i + 4].IsP("="))
                { a.RemoveRange(i + 1, 2); a[i + 1].Space = true; }
            }
        }

        // OUTPUT inserted.x / deleted.x -> RETURNING x at the end; OUTPUT $action is dropped.
        static void MoveOutput(List<Tok> a)
        {
            int d = 0;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].IsP("(")) d++; else if (a[i].IsP(")")) d--;
                if (d != 0 || !a[i].Is("output")) continue;
                int e = i + 1;
                while (e < a.Count && !(a[e].Is("values") || a[e].Is("where") || a[e].Is("select") || a[e].Is("from") || a[e].IsP(";") || a[e].Is("default"))) e++;
                var cols = a.GetRange(i + 1, e - i - 1);
                a.RemoveRange(i, e - i);
                var ret = new List<Tok>();
                for (int k = 0; k < cols.Count; k++)
                {
                    if ((cols[k].Is("inserted") || cols[k].Is("deleted")) && k + 1 < cols.Count && cols[k + 1].IsP(".") && k + 2 < cols.Count)
                    { k += 2; ret.Add(new Tok(cols[k].Kind, cols[k].Text, cols[k - 2].Space)); continue; }
                    ret.Add(cols[k]);
                }
                // The OUTPUT clause has already been cut, so when its list names $action no
                // RETURNING is added and such a MERGE returns no rows, whereas SQL Server returns
                // one row per changed row.
                if (ret.Count == 0 || ret.Any(x => x.Text == "$action")) return;
                int end = a.Count;
                while (end > 0 && a[end - 1].IsP(";")) end--;
                ret.Insert(0, W("returning"));
                ret[1].Space = true;
                a.InsertRange(end, ret);
                return;
            }
        }

        static void Ddl(List<Tok> a)
        {
            bool table = a.Count > 1 && a[1].Is("table");
            if (a.Count > 2 && a[1].Is("schema") && !a[2].Is("if")) a.InsertRange(2, new[] { W("if"), W("not"), W("exists") });
            for (int i = 0; i < a.Count; i++)
            {
                var c = a[i];
                if (c.Is("clustered") || c.Is("nonclustered") || c.Is("textimage_on") && i + 1 < a.Count) { if (c.Is("textimage_on")) a.RemoveAt(i + 1); a.RemoveAt(i); i--; continue; }
                if (c.Is("on") && i + 1 < a.Count && a[i + 1].Text.Equals("primary", StringComparison.OrdinalIgnoreCase) && (a[i + 1].Kind == TokKind.Ident || i + 2 >= a.Count || !a[i + 2].Is("key")))
                { a.RemoveRange(i, 2); i--; continue; }
                if (c.Is("identity"))
                {
                    // The seed and increment are dropped, so IDENTITY(100, 5) starts at 1 and
                    // steps by 1 here, where SQL Server starts at 100 and steps by 5.
                    int e = i + 1 < a.Count && a[i + 1].IsP("(") ? End(a, i + 1) : i;
                    a.RemoveRange(i, e - i + 1);
                    a.InsertRange(i, new[] { W("generated"), W("by"), W("default"), W("as"), W("identity") });
                    i += 4;
                    continue;
                }
                if (table && (c.Is("asc") || c.Is("desc"))) { a.RemoveAt(i); i--; continue; }
                // a column's type follows its name
                if (table && (c.Kind == TokKind.Word || c.Kind == TokKind.Ident) && Types.ContainsKey(c.Text) && i > 0 && (a[i - 1].Kind == TokKind.Ident || a[i - 1].Kind == TokKind.Word && !a[i - 1].Is("as")))
                {
                    int e = i + 1 < a.Count && a[i + 1].IsP("(") ? End(a, i + 1) : i;
                    var m = MapTypes(a.GetRange(i, e - i + 1));
                    a.RemoveRange(i, e - i + 1);
                    a.InsertRange(i, m);
                }
                // ALTER TABLE t ADD CONSTRAINT df DEFAULT (x) FOR col -> ALTER COLUMN col SET DEFAULT (x)
                if (c.Is("add") && i + 3 < a.Count && a[i + 1].Is("constraint") && a[i + 3].Is("default"))
                {
                    // The constraint name is dropped because a PostgreSQL column default has none,
                    // so a later DROP CONSTRAINT with that name, which SQL Server accepts, finds
                    // no such constraint here.
                    int f = a.FindIndex(i, x => x.Is("for"));
                    if (f > 0)
                    {
                        var expr = a.GetRange(i + 4, f - i - 4);
                        var col = a[f + 1];
                        a.RemoveRange(i, f - i + 2);
                        var r = new List<Tok> { W("alter"), W("column"), col, W("set"), W("default") };
                        r.AddRange(expr);
                        a.InsertRange(i, r);
                    }
                }
            }
            // ALTER TABLE t ADD a int, b int -> ADD a int, ADD b int
            if (a[0].Is("alter") && table)
            {
                int add = a.FindIndex(x => x.Is("add"));
                if (add > 0 && !a[add + 1].Is("constraint"))
                {
                    int d = 0;
                    for (int i = add + 1; i < a.Count; i++)
                    {
                        if (a[i].IsP("(")) d++; else if (a[i].IsP(")")) d--;
                        else if (d == 0 && a[i].IsP(",")) a.Insert(++i, W("add"));
                    }
                }
            }
        }

        // The outer select list keeps the code's column names: "alias = expr", "expr AS Alias", "t.Column".
        static void KeepAliases(List<Tok> a, Dictionary<string, string> aliases)
        {
            int start = 1;
            if (start < a.Count && (a[start].Is("distinct") || a[start].Is("all"))) start++;
            int end = start, d = 0, cd = 0;
            for (; end < a.Count; end++)
            {
                var c = a[end];
                if (c.IsP("(")) d++; else if (c.IsP(")")) d--;
                else if (c.Is("case")) cd++; else if (c.Is("end") && cd > 0) cd--;
                else if (d == 0 && (c.Is("from") || c.Is("into") || c.Is("union") || c.Is("order") || c.Is("where") || c.Is("limit") || c.IsP(";"))) break;
            }
            var items = TSqlParser.SplitTop(a.GetRange(start, end - start), ",");
            var list = new List<Tok>();
            foreach (var item in items)
            {
                if (list.Count > 0) list.Add(new Tok(TokKind.Punct, ",", false));
                int n = item.Count;
                string alias = null;
                var expr = item;
                if (n >= 3 && (item[0].Kind == TokKind.Word || item[0].Kind == TokKind.Ident) && item[1].IsP("="))
                { alias = item[0].Text; expr = item.Skip(2).ToList(); }
                else if (n >= 3 && item[n - 2].Is("as") && item[n - 1].Kind != TokKind.Punct)
                { alias = item[n - 1].Kind == TokKind.Str ? item[n - 1].Text.Trim('\'') : item[n - 1].Text; expr = item.Take(n - 2).ToList(); }
                else if (n >= 2 && (item[n - 1].Kind == TokKind.Ident || item[n - 1].Kind == TokKind.Word && !NotAlias.Contains(item[n - 1].Lower))
                         && (item[n - 2].Kind == TokKind.Word && !item[n - 2].Is("case") || item[n - 2].Kind == TokKind.Ident || item[n - 2].Kind == TokKind.Str || item[n - 2].Kind == TokKind.Num || item[n - 2].IsP(")"))
                         && !(item[n - 2].Kind == TokKind.Word && NotAlias.Contains(item[n - 2].Lower)))
                { alias = item[n - 1].Text; expr = item.Take(n - 1).ToList(); }
                else if (n >= 1 && (item[n - 1].Kind == TokKind.Word || item[n - 1].Kind == TokKind.Ident) && (n == 1 || item[n - 2].IsP(".")) && !item[n - 1].Is("null"))
                { alias = item[n - 1].Text; }
                list.AddRange(expr);
                if (alias != null)
                {
                    var q = "\"" + alias.Replace("\"", "\"\"") + "\"";
                    aliases[alias] = q;
                    list.Add(W("as"));
                    list.Add(W(q));
                }
            }
            a.RemoveRange(start, end - start);
            a.InsertRange(start, list);
            // Later UNION branches take the first one's names: "alias = expr" there is just expr.
            bool inList = false; d = 0;
            for (int k = start + list.Count; k + 1 < a.Count; k++)
            {
                if (a[k].IsP("(")) d++; else if (a[k].IsP(")")) d--;
                else if (d == 0 && a[k].Is("select") && (a[k - 1].Is("union") || a[k - 1].Is("all"))) inList = true;
                else if (d == 0 && a[k].Is("from")) inList = false;
                else if (inList && d == 0 && (a[k - 1].IsP(",") || a[k - 1].Is("select")) && (a[k].Kind == TokKind.Word || a[k].Kind == TokKind.Ident) && a[k + 1].IsP("="))
                { a.RemoveRange(k, 2); k--; }
            }
            // ORDER BY Alias refers to the quoted output name.
            int ob = -1; d = 0;
            for (int k = start + list.Count; k < a.Count; k++)
            {
                if (a[k].IsP("(")) d++; else if (a[k].IsP(")")) d--;
                else if (d == 0 && a[k].Is("order")) ob = k;
            }
            if (ob < 0) return;
            for (int k = ob + 1; k < a.Count; k++)
                if (a[k].Kind == TokKind.Word && aliases.TryGetValue(a[k].Text, out var q) && !a[k - 1].IsP(".") && !(k + 1 < a.Count && (a[k + 1].IsP(".") || a[k + 1].IsP("("))))
                    a[k] = new Tok(TokKind.Word, q, a[k].Space);
        }
    }
}
