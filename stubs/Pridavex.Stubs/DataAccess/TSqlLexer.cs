// Part of the stand-in for the host vendor's ADOGateway: splits T-SQL text into tokens.
using System;
using System.Collections.Generic;
using System.Text;

namespace Pridavex.Commons.DataAccess.ADO
{
    internal enum TokKind { Word, Var, Str, Num, Punct, Ident }

    internal sealed class Tok
    {
        public TokKind Kind;
        public string Text;     // Str: the literal with its quotes; Ident: the name without brackets/quotes
        public bool Space;      // whitespace or a comment came before it

        public Tok(TokKind kind, string text, bool space = true) { Kind = kind; Text = text; Space = space; }

        public bool Is(string word) => Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsP(string p) => Kind == TokKind.Punct && Text == p;
        public string Lower => Text.ToLowerInvariant();
        public override string ToString() => Text;
    }

    internal static class TSqlLexer
    {
        public static List<Tok> Lex(string sql)
        {
            var list = new List<Tok>();
            int i = 0, n = sql.Length;
            bool space = false;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { space = true; i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    space = true; continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? n : e + 2; space = true; continue;
                }
                int start = i;
                Tok t;
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; start = i; c = '\''; }
                if (c == '$' && i + 1 < n && char.IsDigit(sql[i + 1])) { i++; start = i; c = sql[i]; } // a money literal
                if (c == '\'')
                {
                    i++;
                    while (i < n) { if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { i += 2; continue; } break; } i++; }
                    i++;
                    t = new Tok(TokKind.Str, sql.Substring(start, Math.Min(i, n) - start));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    // The name ends at the first closing bracket or quote; SQL Server reads ]]
                    // inside brackets and "" inside quotes as one literal character, but here they
                    // end the name.
                    int e = sql.IndexOf(close, i + 1);
                    if (e < 0) e = n;
                    t = new Tok(TokKind.Ident, sql.Substring(i + 1, e - i - 1));
                    i = e + 1;
                }
                else if (c == '@')
                {
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    t = new Tok(TokKind.Var, sql.Substring(start, i - start));
                }
                else if (c == '$' && i + 1 < n && char.IsDigit(sql[i + 1]))
                {
                    // A money literal ($1601600108): its number.
                    i++;
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    t = new Tok(TokKind.Num, sql.Substring(start + 1, i - start - 1));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '$')
                {
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
                    t = new Tok(TokKind.Word, sql.Substring(start, i - start));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]) && (list.Count == 0 || list[list.Count - 1].Kind != TokKind.Word && list[list.Count - 1].Kind != TokKind.Ident)))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    t = new Tok(TokKind.Num, sql.Substring(start, i - start));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "=>" || two == "::" || two == "||" || two == "+=" || two == "-=")
                        i += 2;
                    else
                        i++;
                    t = new Tok(TokKind.Punct, sql.Substring(start, i - start));
                }
                t.Space = space;
                space = false;
                list.Add(t);
            }
            return list;
        }

        public static string Join(IEnumerable<Tok> toks)
        {
            var sb = new StringBuilder();
            foreach (var t in toks)
            {
                if (sb.Length > 0 && t.Space) sb.Append(' ');
                sb.Append(t.Kind == TokKind.Ident ? Quote(t.Text) : t.Text);
            }
            return sb.ToString();
        }

        static readonly HashSet<string> Reserved = new HashSet<string>(
            "all analyse analyze and any array as asc both case cast check collate column constraint create current_date current_time current_timestamp current_user default desc distinct do else end except false fetch for foreign from grant group having in initially intersect into lateral leading limit localtime localtimestamp not null offset on only or order placing primary references returning select session_user some symmetric table then to trailing true union unique user using variadic when where window with".Split(' '));

        // A bracketed name becomes a plain (case-folded) PostgreSQL name when it can be one.
        public static string Quote(string name)
        {
            bool plain = name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_');
            foreach (var ch in name) if (!(char.IsLetterOrDigit(ch) || ch == '_')) plain = false;
            if (plain && Reserved.Contains(name.ToLowerInvariant())) return "\"" + name.ToLowerInvariant() + "\"";
            return plain ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
