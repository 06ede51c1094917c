// Stand-in for SQL Server (over SQLite), used because SQL Server cannot run here.
// This file: the T-SQL tokenizer and the splitting of a batch into statements
// (statements need no ';' in T-SQL: a new one starts at a statement keyword).
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    internal enum Tk { Word, Quoted, Var, Num, Str, Op, End }

    internal sealed class Token
    {
        public Tk Kind;
        public string Text;       // words and quoted names as written (without brackets), strings unescaped
        public bool Unicode;      // N'...'
        public int Start, End;    // offsets in the batch text

        public bool Is(string word) { return Kind == Tk.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public bool IsOp(string op) { return Kind == Tk.Op && Text == op; }
        public string Upper { get { return Text.ToUpperInvariant(); } }
        public bool IsName { get { return Kind == Tk.Word || Kind == Tk.Quoted; } }
        public override string ToString() { return Text; }
    }

    internal static class Lexer
    {
        static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@'; }

        public static List<Token> Lex(string sql)
        {
            var list = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 0;
                    while (i < n)
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { i += 2; if (--depth == 0) break; }
                        else i++;
                    }
                    if (depth > 0) throw new StandInException("Missing end comment mark '*/'.");
                    continue;
                }
                var t = new Token { Start = start };
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    t.Kind = Tk.Str;
                    t.Unicode = c != '\'';
                    i += t.Unicode ? 2 : 1;
                    var sb = new System.Text.StringBuilder();
                    while (true)
                    {
                        if (i >= n) throw new StandInException("Unclosed quotation mark after the character string '" + sb + "'.");
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    t.Text = sb.ToString();
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    t.Kind = Tk.Quoted;
                    i++;
                    var sb = new System.Text.StringBuilder();
                    while (true)
                    {
                        if (i >= n) throw new StandInException("Unclosed quotation mark after the character string '" + sb + "'.");
                        if (sql[i] == close)
                        {
                            if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    t.Text = sb.ToString();
                }
                else if (c == '@')
                {
                    i++;
                    if (i < n && sql[i] == '@') i++;
                    while (i < n && IsWordChar(sql[i])) i++;
                    t.Kind = Tk.Var;
                    t.Text = sql.Substring(start, i - start).ToUpperInvariant();
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && char.IsDigit(sql[i])) i++;
                    if (i < n && sql[i] == '.') { i++; while (i < n && char.IsDigit(sql[i])) i++; }
                    if (i + 1 < n && (sql[i] == 'e' || sql[i] == 'E')
                        && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '+' || sql[i + 1] == '-') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    // A binary constant such as 0x1F lexes here as the number 0 followed by the
                    // word x1F, whereas SQL Server reads it as one binary constant.
                    t.Kind = Tk.Num;
                    t.Text = sql.Substring(start, i - start);
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < n && IsWordChar(sql[i])) i++;
                    t.Kind = Tk.Word;
                    t.Text = sql.Substring(start, i - start);
                }
                else
                {
                    // A money constant such as $5 fails here with Incorrect syntax near '$', while
                    // SQL Server accepts it; compound operators such as += come out as two
                    // separate operator tokens.
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    t.Kind = Tk.Op;
                    if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "!<" || two == "!>") { t.Text = two; i += 2; }
                    else if ("=<>+-*/%&|^~(),.;".IndexOf(c) >= 0) { t.Text = c.ToString(); i++; }
                    else throw new StandInException("Incorrect syntax near '" + c + "'.");
                }
                t.End = i;
                list.Add(t);
            }
            return list;
        }
    }

    internal enum StmtKind { Sql, Block, If, Declare, Set, Exec, Proc, Return, Nop, BeginTran, Commit, Rollback }

    /// <summary>One statement of a batch: plain SQL (Tokens), a BEGIN…END block (Body), an IF with its
    /// condition (Tokens), a DECLARE/SET/EXEC (Tokens), or a CREATE/ALTER PROCEDURE (Text).</summary>
    internal sealed class Stmt
    {
        public StmtKind Kind;
        public List<Token> Tokens;
        public List<Stmt> Body;
        public Stmt Then, Else;
        public string Text;
    }

    internal sealed class BatchParser
    {
        static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "TRUNCATE", "DECLARE", "SET", "IF", "ELSE",
            "BEGIN", "END", "WHILE", "PRINT", "EXEC", "EXECUTE", "RETURN", "WITH", "COMMIT", "ROLLBACK", "USE", "MERGE",
            "RAISERROR", "THROW", "BREAK", "CONTINUE", "GOTO", "GRANT", "DENY", "REVOKE" };

        readonly List<Token> t;
        readonly string text;
        int p;

        BatchParser(List<Token> tokens, string batchText) { t = tokens; text = batchText; }

        public static List<Stmt> Parse(string batch)
        {
            var parser = new BatchParser(Lexer.Lex(batch), batch);
            var list = new List<Stmt>();
            while (parser.p < parser.t.Count)
            {
                if (parser.t[parser.p].IsOp(";")) { parser.p++; continue; }
                list.Add(parser.One());
            }
            return list;
        }

        Token Cur { get { return p < t.Count ? t[p] : new Token { Kind = Tk.End, Text = "" }; } }
        Token Next { get { return p + 1 < t.Count ? t[p + 1] : new Token { Kind = Tk.End, Text = "" }; } }

        Stmt One()
        {
            Token c = Cur;
            if (c.Is("BEGIN"))
            {
                if (Next.Is("TRAN") || Next.Is("TRANSACTION")) { p += 2; return new Stmt { Kind = StmtKind.BeginTran }; }
                if (Next.Is("TRY") || Next.Is("DISTRIBUTED"))
                    throw new StandInException("The SQL Server stand-in does not support BEGIN " + Next.Upper + ".");
                p++;
                var block = new Stmt { Kind = StmtKind.Block, Body = new List<Stmt>() };
                while (!Cur.Is("END"))
                {
                    if (Cur.Kind == Tk.End) throw new StandInException("Incorrect syntax near 'BEGIN': END expected.");
                    if (Cur.IsOp(";")) { p++; continue; }
                    block.Body.Add(One());
                }
                p++;
                return block;
            }
            if (c.Is("IF"))
            {
                p++;
                var s = new Stmt { Kind = StmtKind.If, Tokens = Read(c) };
                if (s.Tokens.Count == 0 || Cur.Kind == Tk.End) throw new StandInException("Incorrect syntax near 'IF'.");
                s.Then = One();
                while (Cur.IsOp(";") && Next.Is("ELSE")) p++;
                if (Cur.Is("ELSE")) { p++; s.Else = One(); }
                return s;
            }
            // SQL Server rejects a CREATE or ALTER PROCEDURE that is not the first statement of
            // its batch; this stub accepts one anywhere and takes the rest of the batch as its
            // text.
            if ((c.Is("CREATE") || c.Is("ALTER")) && (Next.Is("PROC") || Next.Is("PROCEDURE") || (Next.Is("OR") && p + 3 < t.Count && (t[p + 3].Is("PROC") || t[p + 3].Is("PROCEDURE")))))
            {
                var s = new Stmt { Kind = StmtKind.Proc, Text = text.Substring(c.Start), Tokens = t.GetRange(p, t.Count - p) };
                p = t.Count;   // the procedure is the rest of the batch
                return s;
            }
            if (c.Is("COMMIT") || c.Is("ROLLBACK"))
            {
                p++;
                if (Cur.Is("TRAN") || Cur.Is("TRANSACTION")) p++;
                return new Stmt { Kind = c.Is("COMMIT") ? StmtKind.Commit : StmtKind.Rollback };
            }
            if (c.Is("ELSE") || c.Is("END")) throw new StandInException("Incorrect syntax near '" + c.Text + "'.");
            // PRINT becomes a statement that does nothing, so no message reaches the client as it
            // would from SQL Server.
            StmtKind kind = c.Is("DECLARE") ? StmtKind.Declare : c.Is("SET") ? StmtKind.Set : c.Is("EXEC") || c.Is("EXECUTE") ? StmtKind.Exec
                : c.Is("RETURN") ? StmtKind.Return : c.Is("PRINT") ? StmtKind.Nop : StmtKind.Sql;
            if (kind == StmtKind.Sql && (c.Is("WHILE") || c.Is("USE") || c.Is("MERGE") || c.Is("RAISERROR") || c.Is("THROW") || c.Is("GOTO")))
                throw new StandInException("The SQL Server stand-in does not support " + c.Upper + ".");
            p++;
            var stmt = new Stmt { Kind = kind, Tokens = Read(c) };
            stmt.Tokens.Insert(0, c);
            return stmt;
        }

        /// <summary>The tokens of the statement that began with head (already consumed), up to the
        /// next statement keyword outside parentheses and CASE, or ';'.</summary>
        List<Token> Read(Token head)
        {
            var list = new List<Token>();
            int depth = 0, caseDepth = 0;
            bool sawSelect = false, sawSet = false, sawValues = false;
            while (p < t.Count)
            {
                Token c = t[p];
                if (depth == 0 && caseDepth == 0)
                {
                    if (c.IsOp(";")) break;
                    if (c.Kind == Tk.Word && Starters.Contains(c.Text))
                    {
                        Token prev = list.Count > 0 ? list[list.Count - 1] : head;
                        bool go;
                        if (c.Is("SELECT"))
                            go = prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")
                                || (head.Is("INSERT") && !sawSelect && !sawValues) || (head.Is("WITH") && !sawSelect)
                                || (head.Is("CREATE") && prev.Is("AS"));
                        else if (c.Is("SET")) go = head.Is("UPDATE") && !sawSet;
                        else if (c.Is("WITH")) go = p + 1 < t.Count && t[p + 1].IsOp("(");
                        else go = false;
                        if (!go) break;
                    }
                }
                if (c.IsOp("(")) depth++;
                else if (c.IsOp(")")) { if (depth == 0) throw new StandInException("Incorrect syntax near ')'."); depth--; }
                else if (c.Is("CASE")) caseDepth++;
                else if (c.Is("END") && caseDepth > 0) caseDepth--;
                if (depth == 0)
                {
                    if (c.Is("SELECT")) sawSelect = true;
                    if (c.Is("SET")) sawSet = true;
                    if (c.Is("VALUES")) sawValues = true;
                }
                list.Add(c);
                p++;
            }
            return list;
        }
    }
}
