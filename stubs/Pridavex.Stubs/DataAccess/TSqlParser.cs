// Part of the stand-in for the host vendor's ADOGateway: cuts a T-SQL batch into the statements the plug-in
// uses (plain SQL, DECLARE, SET, SELECT @v =, IF/ELSE, WHILE, BEGIN..END, transactions, EXEC, cursors,
// CREATE PROCEDURE, CREATE FUNCTION) so that TSqlRunner can run them one by one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pridavex.Commons.DataAccess.ADO
{
    internal abstract class Stmt { }
    internal sealed class SqlStmt : Stmt { public List<Tok> Toks; }
    internal sealed class SelectAssign : Stmt { public List<Tok> Toks; }
    internal sealed class SetVar : Stmt { public string Var; public List<Tok> Expr; }
    internal sealed class DeclareVar : Stmt { public string Var; public string Type; public List<Tok> Init; }
    internal sealed class DeclareTable : Stmt { public string Var; public List<Tok> Columns; }
    internal sealed class DeclareCursor : Stmt { public string Name; public List<Tok> Query; }
    internal sealed class CursorOp : Stmt { public string Op; public string Name; public List<string> Into; }
    internal sealed class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then; public Stmt Else; }
    internal sealed class WhileStmt : Stmt { public List<Tok> Cond; public Stmt Body; }
    internal sealed class Block : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    internal sealed class TranStmt : Stmt { public string Op; }
    internal sealed class ExecStmt : Stmt { public string Proc; public List<KeyValuePair<string, List<Tok>>> Args = new List<KeyValuePair<string, List<Tok>>>(); }
    internal sealed class CreateProc : Stmt { public string Name; public string Source; }
    // CREATE FUNCTION name (@p type, ..) RETURNS TABLE AS RETURN (select) | RETURNS type AS BEGIN RETURN (expr) END
    internal sealed class CreateFunc : Stmt { public string Name; public List<string> Params = new List<string>(), Types = new List<string>(); public string Returns; public List<Tok> Body; }
    internal sealed class NoOp : Stmt { }

    internal sealed class TSqlParser
    {
        static readonly HashSet<string> Starts = new HashSet<string>(
            "select insert update delete declare set if else begin end while exec execute merge open fetch close deallocate commit rollback create alter drop return print truncate go".Split(' '));

        readonly List<Tok> t;
        readonly string source;
        int i;

        TSqlParser(string sql) { source = sql; t = TSqlLexer.Lex(sql); }

        public static List<Stmt> Parse(string sql)
        {
            var p = new TSqlParser(sql);
            var list = new List<Stmt>();
            while (true)
            {
                p.SkipSemis();
                if (p.i >= p.t.Count) break;
                list.Add(p.Statement());
            }
            return list;
        }

        Tok Cur => i < t.Count ? t[i] : null;
        Tok Peek(int k) => i + k < t.Count ? t[i + k] : null;
        void SkipSemis() { while (Cur != null && Cur.IsP(";")) i++; }

        Stmt Statement()
        {
            var c = Cur;
            if (c.Kind != TokKind.Word) return new SqlStmt { Toks = ReadSimple("") };
            switch (c.Lower)
            {
                case "begin":
                    i++;
                    if (Cur != null && (Cur.Is("tran") || Cur.Is("transaction"))) { i++; return new TranStmt { Op = "begin" }; }
                    var b = new Block();
                    while (true)
                    {
                        SkipSemis();
                        if (Cur == null) break;
                        if (Cur.Is("end")) { i++; break; }
                        b.Body.Add(Statement());
                    }
                    return b;
                case "commit":
                case "rollback":
                    i++;
                    if (Cur != null && (Cur.Is("tran") || Cur.Is("transaction") || Cur.Is("work"))) i++;
                    return new TranStmt { Op = c.Lower };
                case "if":
                {
                    i++;
                    var s = new IfStmt { Cond = ReadExpr(false) };
                    s.Then = Statement();
                    SkipSemis();
                    if (Cur != null && Cur.Is("else")) { i++; s.Else = Statement(); }
                    return s;
                }
                case "while":
                {
                    i++;
                    var s = new WhileStmt { Cond = ReadExpr(false) };
                    s.Body = Statement();
                    return s;
                }
                case "declare":
                    return Declare();
                case "set":
                    i++;
                    if (Cur != null && Cur.Kind == TokKind.Var)
                    {
                        var v = Cur.Text; i++;
                        i++; // =
                        return new SetVar { Var = v, Expr = ReadExpr(false) };
                    }
                    // Options are read and dropped, so SET XACT_ABORT ON, SET IDENTITY_INSERT t ON
                    // or SET DATEFORMAT change nothing here, whereas SQL Server applies them for
                    // the session.
                    ReadExpr(false); // SET NOCOUNT ON, SET ANSI_NULLS ON ...
                    return new NoOp();
                case "select":
                {
                    int k = 1;
                    if (Peek(k) != null && Peek(k).Is("top")) k += Peek(k + 1)?.IsP("(") == true ? 4 : 2;
                    if (Peek(k)?.Kind == TokKind.Var && Peek(k + 1)?.IsP("=") == true)
                        return new SelectAssign { Toks = ReadSimple("select") };
                    return new SqlStmt { Toks = ReadSimple("select") };
                }
                case "exec":
                case "execute":
                    return Exec();
                case "open":
                case "close":
                case "deallocate":
                    i++;
                    return new CursorOp { Op = c.Lower, Name = t[i++].Text };
                case "fetch":
                {
                    i++;
                    while (Cur != null && !Cur.Is("from")) i++;
                    i++;
                    // The op keeps no fetch direction: FETCH PRIOR, FIRST or ABSOLUTE n are
                    // skipped over up to FROM just like NEXT, whereas SQL Server moves the cursor
                    // as each one asks.
                    var op = new CursorOp { Op = "fetch", Name = t[i++].Text, Into = new List<string>() };
                    if (Cur != null && Cur.Is("into"))
                    {
                        i++;
                        while (Cur != null && Cur.Kind == TokKind.Var) { op.Into.Add(Cur.Text); i++; if (Cur != null && Cur.IsP(",")) i++; else break; }
                    }
                    return op;
                }
                case "create":
                    if (Peek(1) != null && (Peek(1).Is("procedure") || Peek(1).Is("proc")))
                    {
                        int from = i;
                        i += 2;
                        var name = new List<Tok>();
                        while (Cur != null && (Cur.Kind == TokKind.Word || Cur.Kind == TokKind.Ident || Cur.IsP(".")) && !Cur.Is("as")) { name.Add(Cur); i++; }
                        var src = TSqlLexer.Join(t.Skip(from));
                        i = t.Count; // a procedure runs to the end of the batch
                        return new CreateProc { Name = TSqlLexer.Join(name.Select(x => new Tok(x.Kind, x.Text, false))), Source = src };
                    }
                    if (Peek(1) != null && Peek(1).Is("function"))
                    {
                        i += 2;
                        var f = new CreateFunc();
                        var name = new List<Tok>();
                        while (!Cur.IsP("(")) { name.Add(new Tok(Cur.Kind, Cur.Text, false)); i++; }
                        f.Name = TSqlLexer.Join(name);
                        foreach (var p in SplitTop(ReadParens(), ",")) if (p.Count > 1) { f.Params.Add(p[0].Text); f.Types.Add(p[1].Text); }
                        i++; // RETURNS
                        f.Returns = Cur.Lower;
                        while (!Cur.Is("return")) i++; // (n) AS BEGIN
                        f.Body = t.Skip(i + 1).ToList();
                        if (f.Body.Count > 1 && f.Body[f.Body.Count - 1].Is("end") && t[i - 1].Is("begin")) f.Body.RemoveAt(f.Body.Count - 1);
                        i = t.Count; // a function runs to the end of the batch
                        return f;
                    }
                    return new SqlStmt { Toks = ReadSimple("create") };
                case "return":
                case "go":
                    i++;
                    // RETURN gives the same NoOp as GO and parsing goes on, so nothing in the list
                    // marks a stop, whereas SQL Server leaves the batch or procedure at RETURN.
                    return new NoOp();
                case "print":
                    // The message is discarded, where SQL Server sends it to the client as an
                    // informational message.
                    i++; ReadExpr(false);
                    return new NoOp();
                default:
                    // a procedure named first in the batch runs without EXEC
                    if (i == 0 && !Starts.Contains(c.Lower) && !c.Is("with")) return Exec(false);
                    return new SqlStmt { Toks = ReadSimple(c.Lower) };
            }
        }

        Stmt Declare()
        {
            i++;
            if (Cur.Kind != TokKind.Var)
            {
                var name = Cur.Text; i++;
                while (Cur != null && !Cur.Is("for")) i++;
                i++;
                return new DeclareCursor { Name = name, Query = ReadSimple("select") };
            }
            var b = new Block();
            while (Cur != null && Cur.Kind == TokKind.Var)
            {
                var v = Cur.Text; i++;
                if (Cur.Is("as")) i++;
                if (Cur.Is("table"))
                {
                    i++;
                    b.Body.Add(new DeclareTable { Var = v, Columns = ReadParens() });
                    break;
                }
                var type = Cur.Lower; i++;
                // The length or precision is read and thrown away, and Type keeps only the name,
                // so DECLARE @s varchar(5) = 'abcdefgh' keeps the whole value, where SQL Server
                // truncates it to 'abcde'.
                if (Cur != null && Cur.IsP("(")) ReadParens();
                var d = new DeclareVar { Var = v, Type = type };
                if (Cur != null && Cur.IsP("=")) { i++; d.Init = ReadExpr(true); }
                b.Body.Add(d);
                if (Cur != null && Cur.IsP(",")) i++; else break;
            }
            return b.Body.Count == 1 ? b.Body[0] : b;
        }

        Stmt Exec(bool keyword = true)
        {
            if (keyword) i++;
            var s = new ExecStmt();
            if (Cur != null && Cur.IsP("("))
            {
                // EXEC('dynamic sql')
                var inner = ReadParens();
                s.Proc = null;
                s.Args.Add(new KeyValuePair<string, List<Tok>>(null, inner));
                return s;
            }
            if (Cur != null && Cur.Kind == TokKind.Var && Peek(1)?.IsP("=") == true) { i += 2; } // EXEC @rc = proc
            var name = new List<Tok>();
            while (Cur != null)
            {
                bool afterDot = name.Count == 0 || name[name.Count - 1].IsP(".");
                if (!(afterDot && (Cur.Kind == TokKind.Word || Cur.Kind == TokKind.Ident)) && !(!afterDot && Cur.IsP(".") && !Cur.Space)) break;
                name.Add(new Tok(Cur.Kind, Cur.Text, false)); i++;
            }
            s.Proc = TSqlLexer.Join(name);
            var args = ReadExpr(false);
            foreach (var a in SplitTop(args, ","))
            {
                if (a.Count == 0) continue;
                if (a.Count > 2 && a[0].Kind == TokKind.Var && a[1].IsP("="))
                    s.Args.Add(new KeyValuePair<string, List<Tok>>(a[0].Text, a.Skip(2).ToList()));
                else if (a.Count == 1 && a[0].Kind == TokKind.Word && !a[0].Is("null") && !a[0].Is("default"))
                    s.Args.Add(new KeyValuePair<string, List<Tok>>(null, new List<Tok> { new Tok(TokKind.Str, "'" + a[0].Text + "'") })); // a bare name is a string
                else
                    s.Args.Add(new KeyValuePair<string, List<Tok>>(null, a));
            }
            return s;
        }

        // The tokens inside a ( ... ) group, the parentheses left out.
        List<Tok> ReadParens()
        {
            var list = new List<Tok>();
            int depth = 0;
            do
            {
                var c = t[i++];
                if (c.IsP("(")) { if (depth++ == 0) continue; }
                else if (c.IsP(")")) { if (--depth == 0) break; }
                list.Add(c);
            } while (i < t.Count);
            return list;
        }

        bool IsStart(int k, int caseDepth)
        {
            var c = t[k];
            if (c.Kind != TokKind.Word || !Starts.Contains(c.Lower)) return false;
            if (caseDepth > 0 && (c.Is("else") || c.Is("end"))) return false;
            if (k > 0 && (t[k - 1].Is("on") || t[k - 1].IsP("."))) return false; // ON DELETE CASCADE, x.end
            return true;
        }

        // An expression: up to the next statement at depth 0 (or a comma when stopAtComma).
        List<Tok> ReadExpr(bool stopAtComma)
        {
            var list = new List<Tok>();
            int depth = 0, caseDepth = 0;
            while (Cur != null)
            {
                var c = Cur;
                if (depth == 0)
                {
                    if (c.IsP(";") || (stopAtComma && c.IsP(","))) break;
                    if (IsStart(i, caseDepth) && list.Count > 0) break;
                }
                if (c.IsP("(")) depth++;
                else if (c.IsP(")")) depth--;
                else if (c.Is("case")) caseDepth++;
                else if (c.Is("end") && caseDepth > 0) caseDepth--;
                list.Add(c); i++;
            }
            return list;
        }

        // One plain statement: up to ';' or the next statement keyword at depth 0, allowing the keywords
        // that continue this kind of statement (INSERT .. SELECT, UPDATE .. SET, UNION SELECT, MERGE ..;).
        List<Tok> ReadSimple(string kind)
        {
            var list = new List<Tok>();
            int depth = 0, caseDepth = 0;
            bool seenRows = false, seenSet = false, isView = false;
            while (Cur != null)
            {
                var c = Cur;
                if (depth == 0 && list.Count > 0)
                {
                    if (c.IsP(";")) break;
                    if (kind != "merge" && IsStart(i, caseDepth))
                    {
                        var prev = list[list.Count - 1];
                        bool cont = false;
                        if (c.Is("select") && (prev.Is("union") || prev.Is("all") || prev.Is("except") || prev.Is("intersect") || prev.Is("as") && isView)) cont = true;
                        if (c.Is("select") && kind == "insert" && !seenRows) cont = true;
                        if (c.Is("set") && kind == "update" && !seenSet) cont = true;
                        if (!cont) break;
                    }
                }
                if (c.IsP("(")) depth++;
                else if (c.IsP(")")) depth--;
                else if (c.Is("case")) caseDepth++;
                else if (c.Is("end") && caseDepth > 0) caseDepth--;
                else if (depth == 0 && (c.Is("values") || c.Is("select"))) seenRows = true;
                else if (depth == 0 && c.Is("set")) seenSet = true;
                else if (c.Is("view")) isView = true;
                list.Add(c); i++;
            }
            return list;
        }

        public static List<List<Tok>> SplitTop(List<Tok> toks, string sep)
        {
            var parts = new List<List<Tok>> { new List<Tok>() };
            int depth = 0, caseDepth = 0;
            foreach (var c in toks)
            {
                if (c.IsP("(")) depth++;
                else if (c.IsP(")")) depth--;
                else if (c.Is("case")) caseDepth++;
                else if (c.Is("end") && caseDepth > 0) caseDepth--;
                if (depth == 0 && caseDepth == 0 && c.Kind == TokKind.Punct && c.Text == sep) { parts.Add(new List<Tok>()); continue; }
                parts[parts.Count - 1].Add(c);
            }
            return parts;
        }
    }
}
