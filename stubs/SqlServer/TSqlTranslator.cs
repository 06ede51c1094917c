// Stand-in for SQL Server (over SQLite), used because SQL Server cannot run here.
// This file: rewriting one T-SQL statement into SQLite SQL, and inferring the SQL Server type of
// every expression (so that readers return Int32 for INT, Decimal for DECIMAL, and so on).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A rendered expression with its SQL Server type (null when unknown).</summary>
    internal sealed class Expr
    {
        public string Sql;
        public SqlType Type;
        public bool IsColumn, IsStar;
        public string Name;          // column name of a column reference
        public List<Expr> Items;     // a parenthesised list: IN (a, b)
        public bool IsText { get { return Type != null && Type.Kind == SqlKind.Text; } }
        public bool IsNumberValue { get { return !IsColumn && Type != null && Type.IsNumeric; } }
    }

    /// <summary>A column of a SELECT list: its name as SQL Server reports it and its type.</summary>
    internal sealed class OutCol
    {
        public string Name;
        public SqlType Type;
        public bool Star;
    }

    internal sealed class Translator
    {
        // Words that are clause keywords: never aliases, passed through as they are.
        static readonly HashSet<string> Clause = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SELECT", "FROM", "WHERE", "GROUP", "BY", "HAVING", "ORDER", "ASC", "DESC", "UNION", "ALL", "EXCEPT", "INTERSECT",
            "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "AS", "DISTINCT", "INTO", "VALUES", "SET",
            "WHEN", "THEN", "ELSE", "END", "AND", "OR", "NOT", "IS", "IN", "LIKE", "BETWEEN", "ESCAPE", "COLLATE", "WITH",
            "OPTION", "TOP", "DEFAULT", "UPDATE", "DELETE", "INSERT", "EXISTS", "NULL", "CASE" };

        // SQLite keywords that must be quoted when used as names.
        static readonly HashSet<string> SqliteWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ABORT", "ACTION", "ADD", "AFTER", "ALL", "ALTER", "ALWAYS", "ANALYZE", "AND", "AS", "ASC", "ATTACH", "AUTOINCREMENT",
            "BEFORE", "BEGIN", "BETWEEN", "BY", "CASCADE", "CASE", "CAST", "CHECK", "COLLATE", "COLUMN", "COMMIT", "CONFLICT",
            "CONSTRAINT", "CREATE", "CROSS", "CURRENT", "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP", "DATABASE",
            "DEFAULT", "DEFERRABLE", "DEFERRED", "DELETE", "DESC", "DETACH", "DISTINCT", "DO", "DROP", "EACH", "ELSE", "END",
            "ESCAPE", "EXCEPT", "EXCLUDE", "EXCLUSIVE", "EXISTS", "EXPLAIN", "FAIL", "FILTER", "FIRST", "FOLLOWING", "FOR",
            "FOREIGN", "FROM", "FULL", "GENERATED", "GLOB", "GROUP", "GROUPS", "HAVING", "IF", "IGNORE", "IMMEDIATE", "IN",
            "INDEX", "INDEXED", "INITIALLY", "INNER", "INSERT", "INSTEAD", "INTERSECT", "INTO", "IS", "ISNULL", "JOIN", "KEY",
            "LAST", "LEFT", "LIKE", "LIMIT", "MATCH", "MATERIALIZED", "NATURAL", "NO", "NOT", "NOTHING", "NOTNULL", "NULL",
            "NULLS", "OF", "OFFSET", "ON", "OR", "ORDER", "OTHERS", "OUTER", "OVER", "PARTITION", "PLAN", "PRAGMA", "PRECEDING",
            "PRIMARY", "QUERY", "RAISE", "RANGE", "RECURSIVE", "REFERENCES", "REGEXP", "REINDEX", "RELEASE", "RENAME", "REPLACE",
            "RESTRICT", "RETURNING", "RIGHT", "ROLLBACK", "ROW", "ROWS", "SAVEPOINT", "SELECT", "SET", "TABLE", "TEMP",
            "TEMPORARY", "THEN", "TIES", "TO", "TRANSACTION", "TRIGGER", "UNBOUNDED", "UNION", "UNIQUE", "UPDATE", "USING",
            "VACUUM", "VALUES", "VIEW", "VIRTUAL", "WHEN", "WHERE", "WINDOW", "WITH", "WITHOUT" };

        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        readonly List<Token> t;
        readonly Session session;
        readonly Scope scope;
        int p;
        readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> tables = new List<string>();

        /// <summary>Names of the SQLite parameters the rendered SQL uses (variables, @@IDENTITY …).</summary>
        public readonly HashSet<string> Params = new HashSet<string>();
        /// <summary>SELECT … INTO: the target table; SELECT @v = …: the variables assigned.</summary>
        public string IntoTable;
        public List<string> AssignVars;
        /// <summary>INSERT: the target table.</summary>
        public string InsertTable;

        public Translator(List<Token> tokens, Session session, Scope scope)
        {
            t = tokens;
            this.session = session;
            this.scope = scope;
            Prescan();
        }

        Token Cur { get { return At(p); } }
        Token At(int i) { return i < t.Count ? t[i] : new Token { Kind = Tk.End, Text = "" }; }
        bool AtEnd { get { return p >= t.Count; } }

        static StandInException Syntax(Token c)
        {
            return new StandInException(c.Kind == Tk.End ? "Incorrect syntax near the end of the statement." : "Incorrect syntax near '" + c.Text + "'.");
        }

        void Expect(string word)
        {
            if (word.Length <= 2 && !char.IsLetter(word[0]) ? !Cur.IsOp(word) : !Cur.Is(word)) throw Syntax(Cur);
            p++;
        }

        static bool IsSetOp(Token c) { return c.Is("UNION") || c.Is("EXCEPT") || c.Is("INTERSECT"); }

        /// <summary>A name for SQLite: left bare when it is a plain identifier (so that an unknown
        /// column is an error, not a string), quoted otherwise (#temp, keywords, spaces).</summary>
        public static string Ident(string name)
        {
            bool plain = name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_'));
            return plain && !SqliteWords.Contains(name) ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static string Literal(string s) { return "'" + s.Replace("'", "''") + "'"; }

        // ---- table names and aliases, for the types of column references -------------------------

        /// <summary>A dotted object name without database and schema parts: dbo.T, [db].[dbo].[T], tempdb..#T.</summary>
        List<string> ReadDotted(ref int i, out bool star)
        {
            var parts = new List<string>();
            star = false;
            parts.Add(At(i).Text);
            i++;
            while (At(i).IsOp("."))
            {
                i++;
                if (At(i).IsOp(".")) { parts.Add(""); continue; }
                if (At(i).IsOp("*")) { star = true; i++; break; }
                if (!At(i).IsName) throw Syntax(At(i));
                parts.Add(At(i).Text);
                i++;
            }
            if (parts.Count > 1)
            {
                string last = parts[parts.Count - 1];
                var rest = parts.Take(parts.Count - 1).Where(x => x != "" && !x.Equals("dbo", StringComparison.OrdinalIgnoreCase) && !x.Equals("tempdb", StringComparison.OrdinalIgnoreCase)).ToList();
                if (rest.Count > 1) rest.RemoveRange(0, rest.Count - 1);   // database name
                rest.Add(last);
                parts = rest;
            }
            return parts;
        }

        void Prescan()
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!(t[i].Is("FROM") || t[i].Is("JOIN") || t[i].Is("UPDATE") || t[i].Is("INTO"))) continue;
                bool list = t[i].Is("FROM");
                int j = i + 1;
                while (true)
                {
                    string table = null;
                    if (At(j).IsOp("("))
                    {
                        int d = 0;
                        do { if (At(j).IsOp("(")) d++; else if (At(j).IsOp(")")) d--; j++; } while (d > 0 && j < t.Count);
                    }
                    else if (At(j).IsName)
                    {
                        bool star;
                        var parts = ReadDotted(ref j, out star);
                        table = parts[parts.Count - 1];
                        if (At(j).IsOp("(")) { table = null; int d = 0; do { if (At(j).IsOp("(")) d++; else if (At(j).IsOp(")")) d--; j++; } while (d > 0 && j < t.Count); }
                        else tables.Add(table);
                    }
                    else break;
                    if (At(j).Is("AS")) j++;
                    if (At(j).Kind == Tk.Quoted || (At(j).Kind == Tk.Word && !Clause.Contains(At(j).Text) && !At(j).Is("WITH")))
                    {
                        aliases[At(j).Text] = table;
                        j++;
                    }
                    if (!(list && At(j).IsOp(","))) break;
                    j++;
                }
            }
        }

        SqlType ColumnType(string qualifier, string column)
        {
            string table;
            if (qualifier != null)
            {
                if (aliases.TryGetValue(qualifier, out table)) { if (table != null) return session.ColumnType(table, column); }
                else { SqlType ty = session.ColumnType(qualifier, column); if (ty != null) return ty; }
            }
            foreach (string tb in tables)
            {
                SqlType ty = session.ColumnType(tb, column);
                if (ty != null) return ty;
            }
            return null;
        }

        // ---- queries ------------------------------------------------------------------------------

        /// <summary>A SELECT statement (possibly with UNION …, WITH, INTO, @v = assignments).</summary>
        public string Select(out List<OutCol> cols)
        {
            string sql = Query(true, out cols);
            if (!AtEnd) throw Syntax(Cur);
            return sql;
        }

        string Query(bool top, out List<OutCol> cols)
        {
            var sb = new StringBuilder();
            cols = null;
            if (Cur.Is("WITH"))
            {
                p++;
                sb.Append("WITH ");
                while (true)
                {
                    sb.Append(Ident(Cur.Text));
                    p++;
                    if (Cur.IsOp("(")) sb.Append(Group().Sql);
                    Expect("AS");
                    Expect("(");
                    List<OutCol> ignored;
                    sb.Append(" AS (").Append(Query(false, out ignored)).Append(")");
                    Expect(")");
                    if (!Cur.IsOp(",")) break;
                    p++;
                    sb.Append(", ");
                }
                sb.Append(' ');
            }
            bool first = true;
            while (true)
            {
                List<OutCol> specCols;
                string spec;
                if (Cur.IsOp("("))
                {
                    p++;
                    spec = "SELECT * FROM (" + Query(false, out specCols) + ")";
                    Expect(")");
                    spec += Clauses();
                }
                else
                {
                    string limit;
                    spec = Spec(top && first, out specCols, out limit);
                    if (limit != null)
                        spec = IsSetOp(Cur) ? "SELECT * FROM (" + spec + " LIMIT " + limit + ")" : spec + " LIMIT " + limit;
                }
                if (first) cols = specCols;
                sb.Append(spec);
                first = false;
                if (!IsSetOp(Cur)) break;
                sb.Append(' ').Append(Cur.Upper);
                p++;
                if (Cur.Is("ALL")) { sb.Append(" ALL"); p++; }
                sb.Append(' ');
            }
            return sb.ToString();
        }

        string Spec(bool top, out List<OutCol> cols, out string limit)
        {
            Expect("SELECT");
            var sb = new StringBuilder("SELECT");
            cols = new List<OutCol>();
            limit = null;
            if (Cur.Is("DISTINCT") || Cur.Is("ALL")) { sb.Append(' ').Append(Cur.Upper); p++; }
            if (Cur.Is("TOP"))
            {
                p++;
                Expr n;
                if (Cur.IsOp("(")) { p++; n = Parse(0); Expect(")"); }
                else n = Prefix();
                // TOP … PERCENT and TOP … WITH TIES are rejected here, while SQL Server accepts
                // both. Only a plain row count becomes a SQLite LIMIT.
                if (Cur.Is("PERCENT") || (Cur.Is("WITH") && At(p + 1).Is("TIES")))
                    throw new StandInException("The SQL Server stand-in does not support TOP … " + Cur.Upper + ".");
                limit = n.Sql;
            }
            bool firstItem = true;
            while (true)
            {
                sb.Append(firstItem ? " " : ", ");
                firstItem = false;
                if (Cur.Kind == Tk.Var && At(p + 1).IsOp("="))
                {
                    if (!top) throw new StandInException("A variable cannot be assigned in a subquery.");
                    (AssignVars = AssignVars ?? new List<string>()).Add(Cur.Text);
                    scope.Get(Cur.Text);
                    p += 2;
                    Expr v = Parse(0);
                    sb.Append(v.Sql);
                    cols.Add(new OutCol { Name = "", Type = v.Type });
                }
                else
                {
                    Expr e = Parse(0);
                    sb.Append(e.Sql);
                    string alias = null;
                    if (Cur.Is("AS")) { p++; if (!Cur.IsName && Cur.Kind != Tk.Str) throw Syntax(Cur); alias = Cur.Text; p++; }
                    else if (Cur.Kind == Tk.Quoted || Cur.Kind == Tk.Str || (Cur.Kind == Tk.Word && !Clause.Contains(Cur.Text))) { alias = Cur.Text; p++; }
                    if (alias != null) sb.Append(" AS \"").Append(alias.Replace("\"", "\"\"")).Append('"');
                    cols.Add(new OutCol { Name = alias ?? (e.IsColumn ? e.Name : ""), Type = e.Type, Star = e.IsStar });
                }
                if (!Cur.IsOp(",")) break;
                p++;
            }
            if (AssignVars != null && cols.Count != AssignVars.Count)
                throw new StandInException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            if (Cur.Is("INTO"))
            {
                if (!top) throw Syntax(Cur);
                p++;
                bool star;
                IntoTable = ReadDotted(ref p, out star).Last();
            }
            sb.Append(Clauses());
            return sb.ToString();
        }

        /// <summary>The clauses after a SELECT list (FROM, JOIN … ON, WHERE, GROUP BY, HAVING, ORDER BY)
        /// or after the target of a DML statement, up to ')' or a UNION.</summary>
        string Clauses()
        {
            var sb = new StringBuilder();
            while (!AtEnd && !Cur.IsOp(")") && !IsSetOp(Cur))
            {
                Token c = Cur;
                if (c.IsOp(",")) { sb.Append(','); p++; continue; }
                if (c.Is("WITH") && At(p + 1).IsOp("(")) { p++; Group(); continue; }   // table hints: WITH (NOLOCK)
                if (c.Is("OPTION") && At(p + 1).IsOp("(")) { p++; Group(); continue; }
                if (c.Kind == Tk.Word && Clause.Contains(c.Text) && !c.Is("NOT") && !c.Is("NULL") && !c.Is("CASE")
                    && !c.Is("SELECT") && !((c.Is("LEFT") || c.Is("RIGHT") || c.Is("EXISTS")) && At(p + 1).IsOp("(")))
                {
                    sb.Append(' ').Append(c.Upper);
                    p++;
                    continue;
                }
                sb.Append(' ').Append(Parse(0).Sql);
            }
            return sb.ToString();
        }

        // ---- expressions ----------------------------------------------------------------------------

        public Expr Expression()
        {
            Expr e = Parse(0);
            if (!AtEnd) throw Syntax(Cur);
            return e;
        }

        /// <summary>Operator precedence parsing; each operation is rendered in parentheses, so SQLite's
        /// own precedence does not matter.</summary>
        Expr Parse(int minBp)
        {
            Expr left = Prefix();
            while (true)
            {
                Token c = Cur;
                if (c.Is("COLLATE"))
                {
                    p++;
                    string coll = Cur.Text;
                    p++;
                    // Every collation is reduced to one of two. A name containing _CS or BIN
                    // compares as SQLite BINARY, and every other name as NOCASE. SQL Server also
                    // honours accent sensitivity and folds case for non-ASCII letters, which
                    // SQLite's NOCASE does not, since it folds only A to Z.
                    bool binary = coll.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 || coll.IndexOf("BIN", StringComparison.OrdinalIgnoreCase) >= 0;
                    left = new Expr { Sql = left.Sql + " COLLATE " + (binary ? "BINARY" : "NOCASE"), Type = left.Type, IsColumn = left.IsColumn, Name = left.Name };
                    continue;
                }
                int bp;
                bool not = c.Is("NOT") && (At(p + 1).Is("IN") || At(p + 1).Is("LIKE") || At(p + 1).Is("BETWEEN"));
                Token op = not ? At(p + 1) : c;
                if (op.Kind == Tk.Op)
                {
                    switch (op.Text)
                    {
                        case "*": case "/": case "%": bp = 60; break;
                        case "+": case "-": case "&": case "|": case "^": bp = 50; break;
                        case "=": case "<>": case "!=": case "<": case ">": case "<=": case ">=": case "!<": case "!>": bp = 40; break;
                        default: return left;
                    }
                }
                else if (op.Is("IS") || op.Is("IN") || op.Is("LIKE") || op.Is("BETWEEN")) bp = 40;
                else if (op.Is("AND")) bp = 20;
                else if (op.Is("OR")) bp = 10;
                else return left;
                if (bp <= minBp) return left;
                p += not ? 2 : 1;
                string nt = not ? "NOT " : "";
                if (op.Is("IS"))
                {
                    bool isNot = Cur.Is("NOT");
                    if (isNot) p++;
                    Expect("NULL");
                    left = new Expr { Sql = "(" + left.Sql + (isNot ? " IS NOT NULL)" : " IS NULL)"), Type = SqlType.Int };
                }
                else if (op.Is("IN"))
                {
                    if (!Cur.IsOp("(")) throw Syntax(Cur);
                    Expr list = Group();
                    bool numeric = list.Items != null ? list.Items.Any(x => x.IsNumberValue) : list.IsNumberValue;
                    left = new Expr { Sql = "(" + Comparable(left, numeric) + " " + nt + "IN " + list.Sql + ")", Type = SqlType.Int };
                }
                else if (op.Is("LIKE"))
                {
                    Expr pattern = Parse(40);
                    string esc = "";
                    if (Cur.Is("ESCAPE")) { p++; esc = " ESCAPE " + Parse(40).Sql; }
                    left = new Expr { Sql = "(" + left.Sql + " " + nt + "LIKE " + pattern.Sql + esc + ")", Type = SqlType.Int };
                }
                else if (op.Is("BETWEEN"))
                {
                    Expr lo = Parse(40);
                    Expect("AND");
                    Expr hi = Parse(40);
                    left = new Expr { Sql = "(" + Comparable(left, lo.IsNumberValue || hi.IsNumberValue) + " " + nt + "BETWEEN " + lo.Sql + " AND " + hi.Sql + ")", Type = SqlType.Int };
                }
                else if (op.Is("AND") || op.Is("OR"))
                {
                    Expr right = Parse(bp);
                    left = new Expr { Sql = "(" + left.Sql + " " + op.Upper + " " + right.Sql + ")", Type = SqlType.Int };
                }
                else
                {
                    Expr right = Parse(bp);
                    left = bp == 40 ? Compare(left, op.Text, right) : Arithmetic(left, op.Text, right);
                }
            }
        }

        // Comparisons follow SQL Server: a character value compared with a number is converted to
        // a number; text compares case-insensitively and without trailing blanks (a column brings its
        // own collation, which is TSQL for the text columns the stand-in creates; other operands get
        // COLLATE TSQL).

        /// <summary>The left side of IN / BETWEEN.</summary>
        static string Comparable(Expr e, bool withNumbers)
        {
            // Text compared with a number is cast to NUMERIC, both here and in Compare. SQL Server
            // converts the text to the number's type and raises a conversion error for text such
            // as 'abc'. SQLite's CAST yields 0 instead, so comparing 'abc' with 0 is true here.
            if (withNumbers && e.IsText) return "CAST(" + e.Sql + " AS NUMERIC)";
            return e.IsColumn ? e.Sql : e.Sql + " COLLATE TSQL";
        }

        static Expr Compare(Expr l, string op, Expr r)
        {
            op = op == "!=" ? "<>" : op == "!<" ? ">=" : op == "!>" ? "<=" : op;
            string sql;
            if ((l.Type != null && l.Type.Kind == SqlKind.DateTime) || (r.Type != null && r.Type.Kind == SqlKind.DateTime))
                sql = "(tsql_convert(" + l.Sql + ", 'DATETIME', NULL, NULL) " + op + " tsql_convert(" + r.Sql + ", 'DATETIME', NULL, NULL))";   // dates written in any format
            else if (l.IsText && r.IsNumberValue) sql = "(CAST(" + l.Sql + " AS NUMERIC) " + op + " " + r.Sql + ")";
            else if (r.IsText && l.IsNumberValue) sql = "(" + l.Sql + " " + op + " CAST(" + r.Sql + " AS NUMERIC))";
            else sql = "(" + l.Sql + " " + op + " " + r.Sql + (l.IsColumn || r.IsColumn ? ")" : " COLLATE TSQL)");
            return new Expr { Sql = sql, Type = SqlType.Int };
        }

        static Expr Arithmetic(Expr l, string op, Expr r)
        {
            if (op == "+")
            {
                SqlType ty = l.IsText && r.IsText ? SqlType.VarChar : l.IsText ? r.Type : r.IsText ? l.Type : SqlType.Higher(l.Type, r.Type);
                return new Expr { Sql = "tsql_add(" + l.Sql + ", " + r.Sql + ")", Type = ty };
            }
            if (op == "^") return new Expr { Sql = "((" + l.Sql + " | " + r.Sql + ") - (" + l.Sql + " & " + r.Sql + "))", Type = SqlType.Higher(l.Type, r.Type) };
            // Division or modulo by zero yields NULL in SQLite, so 1/0 gives NULL here, where SQL
            // Server under its default settings raises a divide-by-zero error.
            return new Expr { Sql = "(" + l.Sql + " " + op + " " + r.Sql + ")", Type = SqlType.Higher(l.IsText ? null : l.Type, r.IsText ? null : r.Type) };
        }

        Expr Prefix()
        {
            Token c = Cur;
            switch (c.Kind)
            {
                case Tk.Num:
                {
                    p++;
                    SqlType ty;
                    long l;
                    if (c.Text.IndexOf('e') >= 0 || c.Text.IndexOf('E') >= 0) ty = SqlType.Float;
                    else if (c.Text.IndexOf('.') >= 0)
                    {
                        int dot = c.Text.IndexOf('.');
                        ty = SqlType.Parse("DECIMAL(" + Math.Max(1, c.Text.Length - 1) + "," + (c.Text.Length - dot - 1) + ")");
                    }
                    else ty = long.TryParse(c.Text, out l) && l <= int.MaxValue ? SqlType.Int : SqlType.Parse("NUMERIC(" + c.Text.Length + ",0)");
                    return new Expr { Sql = c.Text, Type = ty };
                }
                case Tk.Str:
                    p++;
                    return new Expr { Sql = Literal(c.Text), Type = SqlType.Parse((c.Unicode ? "NVARCHAR(" : "VARCHAR(") + Math.Max(1, c.Text.Length) + ")") };
                case Tk.Var:
                {
                    p++;
                    switch (c.Text)
                    {
                        case "@@IDENTITY": Params.Add("@__IDENTITY"); return new Expr { Sql = "@__IDENTITY", Type = SqlType.Identity };
                        case "@@ROWCOUNT": Params.Add("@__ROWCOUNT"); return new Expr { Sql = "@__ROWCOUNT", Type = SqlType.Int };
                        // @@ERROR is always 0 here. SQL Server gives the error number of the
                        // previous statement, and 0 only after one that succeeded.
                        case "@@ERROR": return new Expr { Sql = "0", Type = SqlType.Int };
                        // @@TRANCOUNT is only 0 or 1 here, fixed when the statement is translated.
                        // SQL Server counts nesting, so after two BEGIN TRANSACTION statements it
                        // reports 2.
                        case "@@TRANCOUNT": return new Expr { Sql = session.InTransaction ? "1" : "0", Type = SqlType.Int };
                    }
                    // Global variables other than the four handled above, such as @@VERSION or
                    // @@SPID, are rejected here.
                    if (c.Text.StartsWith("@@")) throw new StandInException("The SQL Server stand-in does not support " + c.Text + ".");
                    Variable v = scope.Get(c.Text);
                    Params.Add(c.Text);
                    return new Expr { Sql = c.Text, Type = v.Type };
                }
                case Tk.Op:
                    if (c.Text == "(") return Group();
                    if (c.Text == "*") { p++; return new Expr { Sql = "*", IsStar = true }; }
                    if (c.Text == "-" || c.Text == "+" || c.Text == "~")
                    {
                        p++;
                        Expr x = Parse(70);
                        return new Expr { Sql = "(" + c.Text + x.Sql + ")", Type = x.Type };
                    }
                    throw Syntax(c);
                case Tk.Word:
                    if (c.Is("NULL")) { p++; return new Expr { Sql = "NULL" }; }
                    if (c.Is("CASE")) return Case();
                    if (c.Is("NOT")) { p++; Expr x = Parse(30); return new Expr { Sql = "(NOT " + x.Sql + ")", Type = SqlType.Int }; }
                    if (c.Is("EXISTS")) { p++; return new Expr { Sql = "EXISTS " + Group().Sql, Type = SqlType.Int }; }
                    if (c.Is("CURRENT_TIMESTAMP")) { p++; return new Expr { Sql = Now, Type = SqlType.DateTime }; }
                    if (Clause.Contains(c.Text) && !((c.Is("LEFT") || c.Is("RIGHT")) && At(p + 1).IsOp("("))) throw Syntax(c);
                    return NameOrCall();
                case Tk.Quoted:
                    return NameOrCall();
                default:
                    throw Syntax(c);
            }
        }

        /// <summary>'(' subquery ')' or '(' expression [, expression …] ')'.</summary>
        Expr Group()
        {
            Expect("(");
            if (Cur.Is("SELECT") || Cur.Is("WITH") || (Cur.IsOp("(") && At(p + 1).Is("SELECT")))
            {
                List<OutCol> cols;
                string q = Query(false, out cols);
                Expect(")");
                return new Expr { Sql = "(" + q + ")", Type = cols.Count > 0 ? cols[0].Type : null };
            }
            var items = new List<Expr>();
            while (true)
            {
                items.Add(Parse(0));
                if (!Cur.IsOp(",")) break;
                p++;
            }
            Expect(")");
            var e = new Expr { Sql = "(" + string.Join(", ", items.Select(x => x.Sql)) + ")", Items = items };
            if (items.Count == 1) { e.Type = items[0].Type; e.IsColumn = items[0].IsColumn; e.Name = items[0].Name; }
            return e;
        }

        Expr Case()
        {
            Expect("CASE");
            var sb = new StringBuilder("CASE");
            SqlType ty = null;
            if (!Cur.Is("WHEN")) sb.Append(' ').Append(Parse(0).Sql);
            while (Cur.Is("WHEN"))
            {
                p++;
                sb.Append(" WHEN ").Append(Parse(0).Sql);
                Expect("THEN");
                Expr r = Parse(0);
                ty = SqlType.Higher(ty, r.Type);
                sb.Append(" THEN ").Append(r.Sql);
            }
            if (Cur.Is("ELSE"))
            {
                p++;
                Expr r = Parse(0);
                ty = SqlType.Higher(ty, r.Type);
                sb.Append(" ELSE ").Append(r.Sql);
            }
            Expect("END");
            return new Expr { Sql = sb.Append(" END").ToString(), Type = ty };
        }

        Expr NameOrCall()
        {
            bool star;
            var parts = ReadDotted(ref p, out star);
            string name = parts[parts.Count - 1];
            if (Cur.IsOp("(") && !star) return Call(name.ToUpperInvariant(), name);
            if (parts.Count == 2 && parts[0].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
            {
                string view = name.ToUpperInvariant();
                string sql = view == "COLUMNS" ? InfoColumns : view == "TABLES" ? InfoTables : null;
                if (sql == null) throw new StandInException("Invalid object name 'INFORMATION_SCHEMA." + name + "'.");
                bool aliased = Cur.Is("AS") || Cur.Kind == Tk.Quoted || (Cur.Kind == Tk.Word && !Clause.Contains(Cur.Text));
                return new Expr { Sql = "(" + sql + ")" + (aliased ? "" : " AS " + view) };
            }
            string rendered = string.Join(".", parts.Select(Ident)) + (star ? ".*" : "");
            if (star) return new Expr { Sql = rendered, IsStar = true };
            if (parts.Count > 2) return new Expr { Sql = rendered };
            return new Expr { Sql = rendered, IsColumn = true, Name = name, Type = ColumnType(parts.Count == 2 ? parts[0] : null, name) };
        }

        /// <summary>
        /// These views differ from SQL Server's in three ways. TABLE_CATALOG is the fixed text
        /// 'main' instead of the database name. TABLES and COLUMNS are the only views. COLUMNS has
        /// just seven columns, with no lengths, precision or defaults.
        /// </summary>
        const string InfoTables = "SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME, "
            + "CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM main.sqlite_master "
            + "WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%' AND name <> '__procedures'";
        const string InfoColumns = "SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME, "
            + "c.cid + 1 AS ORDINAL_POSITION, lower(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END) AS DATA_TYPE, "
            + "CASE WHEN c.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE FROM main.sqlite_master m JOIN pragma_table_info(m.name) c "
            + "WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite%' AND m.name <> '__procedures'";

        /// <summary>Tables, views and procedures with an id, as OBJECT_ID sees them.</summary>
        string Catalog()
        {
            string sql = "SELECT rowid AS id, name, type FROM main.sqlite_master WHERE type IN ('table','view') "
                + "UNION ALL SELECT -rowid, name, type FROM temp.sqlite_master WHERE type IN ('table','view')";
            if (session.HasProcedures) sql += " UNION ALL SELECT 1000000000 + rowid, NAME, 'P' FROM main.__procedures";
            return sql;
        }

        Expr Call(string fn, string written)
        {
            if (fn == "CAST")
            {
                Expect("(");
                Expr x = Parse(0);
                Expect("AS");
                SqlType ty = TypeSpec(30);
                Expect(")");
                return Converted(x, ty, null);
            }
            if (fn == "CONVERT")
            {
                Expect("(");
                SqlType ty = TypeSpec(30);
                Expect(",");
                Expr x = Parse(0);
                Expr style = null;
                if (Cur.IsOp(",")) { p++; style = Parse(0); }
                Expect(")");
                return Converted(x, ty, style);
            }
            Expect("(");
            bool distinct = false;
            if (Cur.Is("DISTINCT") || Cur.Is("ALL")) { distinct = Cur.Is("DISTINCT"); p++; }
            var a = new List<Expr>();
            if (!Cur.IsOp(")"))
                while (true)
                {
                    a.Add(Parse(0));
                    if (!Cur.IsOp(",")) break;
                    p++;
                }
            Expect(")");
            Func<int, string> arg = i => i < a.Count ? a[i].Sql : "NULL";
            Func<string, SqlType, Expr> ret = (sql, ty) => new Expr { Sql = sql, Type = ty };
            SqlType text = SqlType.VarChar;
            SqlType t0 = a.Count > 0 ? a[0].Type : null;
            switch (fn)
            {
                // ISNULL becomes coalesce, so the replacement is not cut to the first argument's
                // length. With @v VARCHAR(2) holding NULL, ISNULL(@v, 'abcd') gives 'abcd' here
                // and 'ab' in SQL Server.
                case "ISNULL": return ret("coalesce(" + arg(0) + ", " + arg(1) + ")", t0 ?? (a.Count > 1 ? a[1].Type : null));
                case "COALESCE": return ret("coalesce(" + string.Join(", ", a.Select(x => x.Sql)) + ")", a.Aggregate((SqlType)null, (ty, x) => SqlType.Higher(ty, x.Type)));
                case "NULLIF": return ret("nullif(" + arg(0) + ", " + arg(1) + ")", t0);
                case "LEN": return ret("length(rtrim(" + arg(0) + "))", SqlType.Int);
                // DATALENGTH counts the bytes of SQLite's value: text in the database encoding
                // (UTF-8 unless set otherwise) and numbers as their digits. SQL Server counts
                // storage bytes. So N'abc' gives 6 there and 3 here, and an INT 5 gives 4 there
                // and 1 here.
                case "DATALENGTH": return ret("length(CAST(" + arg(0) + " AS BLOB))", SqlType.Int);
                // SYSDATETIME renders the same as GETDATE: local time to the millisecond, typed
                // DATETIME. SQL Server's SYSDATETIME returns datetime2(7), with 100-nanosecond
                // precision.
                case "GETDATE": case "SYSDATETIME": return ret(Now, SqlType.DateTime);
                case "GETUTCDATE": return ret("strftime('%Y-%m-%d %H:%M:%f','now')", SqlType.DateTime);
                case "LTRIM": case "RTRIM": case "UPPER": case "LOWER": case "TRIM": return ret(fn.ToLowerInvariant() + "(" + arg(0) + ")", a.Count > 0 && a[0].IsText ? t0 : text);
                case "SUBSTRING": return ret("substr(" + arg(0) + ", " + arg(1) + ", " + arg(2) + ")", text);
                case "LEFT": return ret("substr(" + arg(0) + ", 1, " + arg(1) + ")", text);
                case "RIGHT": return ret("tsql_right(" + arg(0) + ", " + arg(1) + ")", text);
                case "CHARINDEX": return ret("tsql_charindex(" + arg(0) + ", " + arg(1) + ", " + arg(2) + ")", SqlType.Int);
                case "REPLICATE": return ret("tsql_replicate(" + arg(0) + ", " + arg(1) + ")", text);
                case "SPACE": return ret("tsql_replicate(' ', " + arg(0) + ")", text);
                case "REPLACE": return ret("tsql_replace(" + arg(0) + ", " + arg(1) + ", " + arg(2) + ")", text);
                case "STR": return ret("tsql_str(" + arg(0) + ", " + arg(1) + ", " + arg(2) + ")", text);
                case "NEWID": return ret("tsql_newid()", SqlType.Guid);
                case "ABS": case "ROUND": return ret(fn.ToLowerInvariant() + "(" + string.Join(", ", a.Select(x => x.Sql)) + ")", t0);
                case "COUNT": return ret("count(" + (distinct ? "DISTINCT " : "") + arg(0) + ")", SqlType.Int);
                case "COUNT_BIG": return ret("count(" + (distinct ? "DISTINCT " : "") + arg(0) + ")", SqlType.BigInt);
                case "SUM": case "MIN": case "MAX":
                    return ret(fn.ToLowerInvariant() + "(" + (distinct ? "DISTINCT " : "") + arg(0) + ")", t0 != null && t0.Kind == SqlKind.Bit ? SqlType.Int : t0);
                case "AVG":
                    string avg = "avg(" + (distinct ? "DISTINCT " : "") + arg(0) + ")";
                    return t0 != null && (t0.Kind == SqlKind.Int || t0.Kind == SqlKind.BigInt) ? ret("CAST(" + avg + " AS INTEGER)", t0) : ret(avg, t0);
                case "SCOPE_IDENTITY": Params.Add("@__SCOPE_IDENTITY"); return ret("@__SCOPE_IDENTITY", SqlType.Identity);
                case "OBJECT_ID":
                {
                    string type = "";
                    if (a.Count > 1)
                    {
                        string k = a[1].Sql.Trim('\'').Trim().ToUpperInvariant();
                        // Only the type codes U, V and P can match. Any other code, such as FN or
                        // TR, ends in AND 0, so OBJECT_ID gives NULL here whatever objects exist.
                        type = k == "U" ? " AND type = 'table'" : k == "V" ? " AND type = 'view'" : k == "P" ? " AND type = 'P'" : " AND 0";
                    }
                    return ret("(SELECT id FROM (" + Catalog() + ") WHERE name = tsql_objname(" + arg(0) + ") COLLATE NOCASE" + type + ")", SqlType.Int);
                }
                case "OBJECT_NAME": return ret("(SELECT name FROM (" + Catalog() + ") WHERE id = " + arg(0) + ")", SqlType.Parse("NVARCHAR(128)"));
                // OBJECT_SCHEMA_NAME gives 'dbo' for any non-null id, even one that names no
                // object. SQL Server returns NULL for such an id.
                case "OBJECT_SCHEMA_NAME": return ret("(CASE WHEN " + arg(0) + " IS NULL THEN NULL ELSE 'dbo' END)", SqlType.Parse("NVARCHAR(128)"));
                // QUOTENAME always uses square brackets and ignores any second argument. SQL
                // Server also accepts a quote character as its second argument, and returns NULL
                // for input longer than 128 characters.
                case "QUOTENAME": return ret("('[' || replace(" + arg(0) + ", ']', ']]') || ']')", SqlType.Parse("NVARCHAR(258)"));
                case "COL_LENGTH":
                    return ret("(SELECT tsql_collength(c.type) FROM pragma_table_info(tsql_objname(" + arg(0) + ")) c WHERE c.name = " + arg(1) + " COLLATE NOCASE)", SqlType.Int);
                // DB_NAME ignores any argument and returns the session's database name. SQL
                // Server's DB_NAME(id) returns the name of the database with that id.
                case "DB_NAME": return ret(Literal(session.Database), SqlType.Parse("NVARCHAR(128)"));
                case "DORSARIOSPLITNUMBUDGET":
                    return ret("(SELECT value AS items FROM json_each(tsql_split(" + arg(0) + ", " + arg(1) + ")))", SqlType.Parse("VARCHAR(8000)"));
                default:
                    return ret(Ident(written) + "(" + (distinct ? "DISTINCT " : "") + string.Join(", ", a.Select(x => x.Sql)) + ")", null);
            }
        }

        static Expr Converted(Expr x, SqlType ty, Expr style)
        {
            return new Expr
            {
                Sql = "tsql_convert(" + x.Sql + ", " + Literal(ty.Name + (ty.Length >= 0 ? "(" + ty.Length + (ty.Kind == SqlKind.Decimal ? "," + ty.Scale : "") + ")" : ""))
                    + ", " + (style == null ? "NULL" : style.Sql) + ", " + (x.Type == null ? "NULL" : Literal(x.Type.Name)) + ")",
                Type = ty
            };
        }

        /// <summary>A type name in CAST, CONVERT, DECLARE or a column definition: NAME [(n [, m]) | (MAX)].</summary>
        public SqlType TypeSpec(int defaultLength)
        {
            if (!Cur.IsName) throw Syntax(Cur);
            string decl = Cur.Text;
            p++;
            if (Cur.Is("PRECISION") || Cur.Is("VARYING")) p++;   // DOUBLE PRECISION, CHAR VARYING
            if (Cur.IsOp("("))
            {
                p++;
                decl += "(";
                while (!Cur.IsOp(")")) { if (AtEnd) throw Syntax(Cur); decl += Cur.Text; p++; }
                p++;
                decl += ")";
            }
            SqlType ty = SqlType.Parse(decl, defaultLength);
            if (ty == null) throw new StandInException("Column, parameter, or variable: cannot find data type " + decl + ".");
            return ty;
        }

        // ---- statements other than SELECT -------------------------------------------------------------

        public string Insert()
        {
            Expect("INSERT");
            if (Cur.Is("INTO")) p++;
            bool star;
            InsertTable = ReadDotted(ref p, out star).Last();
            if (Cur.Is("WITH") && At(p + 1).IsOp("(")) { p++; Group(); }
            var sb = new StringBuilder("INSERT INTO " + Ident(InsertTable));
            if (Cur.IsOp("(") && !At(p + 1).Is("SELECT") && !At(p + 1).Is("WITH"))
            {
                p++;
                var names = new List<string>();
                while (true)
                {
                    names.Add(Ident(ReadDotted(ref p, out star).Last()));
                    if (!Cur.IsOp(",")) break;
                    p++;
                }
                Expect(")");
                sb.Append(" (").Append(string.Join(", ", names)).Append(')');
            }
            else
            {
                // SQL Server leaves an IDENTITY column out of an INSERT without a column list.
                string identity = session.IdentityColumn(InsertTable);
                if (identity != null)
                    sb.Append(" (").Append(string.Join(", ", session.Columns(InsertTable).Where(c => !c.Equals(identity, StringComparison.OrdinalIgnoreCase)).Select(Ident))).Append(')');
            }
            if (Cur.Is("DEFAULT")) { p++; Expect("VALUES"); sb.Append(" DEFAULT VALUES"); }
            else if (Cur.Is("VALUES")) { p++; sb.Append(" VALUES").Append(Clauses()); }
            else
            {
                List<OutCol> cols;
                sb.Append(' ').Append(Query(false, out cols));
            }
            if (!AtEnd) throw Syntax(Cur);
            return sb.ToString();
        }

        public string Update()
        {
            Expect("UPDATE");
            // UPDATE TOP (n) is rejected here; SQL Server accepts it.
            if (Cur.Is("TOP")) throw new StandInException("The SQL Server stand-in does not support UPDATE TOP.");
            bool star;
            string table = ReadDotted(ref p, out star).Last();
            if (Cur.Is("WITH") && At(p + 1).IsOp("(")) { p++; Group(); }
            Expect("SET");
            var sb = new StringBuilder("UPDATE " + Ident(table) + " SET ");
            while (true)
            {
                // SET @v = expr and SET @v = column = expr are rejected inside an UPDATE here. SQL
                // Server allows variables in an UPDATE's SET list.
                if (Cur.Kind == Tk.Var) throw new StandInException("The SQL Server stand-in does not support variables in UPDATE … SET.");
                sb.Append(Ident(ReadDotted(ref p, out star).Last()));
                Expect("=");
                sb.Append(" = ").Append(Parse(0).Sql);
                if (!Cur.IsOp(",")) break;
                p++;
                sb.Append(", ");
            }
            sb.Append(Clauses());
            if (!AtEnd) throw Syntax(Cur);
            return sb.ToString();
        }

        public string Delete()
        {
            Expect("DELETE");
            if (Cur.Is("FROM")) p++;
            bool star;
            string table = ReadDotted(ref p, out star).Last();
            // A second FROM, as in DELETE t FROM t JOIN u ON …, is rejected here; SQL Server
            // accepts it.
            if (Cur.Is("FROM")) throw new StandInException("The SQL Server stand-in does not support DELETE … FROM … JOIN.");
            string sql = "DELETE FROM " + Ident(table) + Clauses();
            if (!AtEnd) throw Syntax(Cur);
            return sql;
        }

        /// <summary>TRUNCATE TABLE t; DROP TABLE [IF EXISTS] t; CREATE [UNIQUE] [NON]CLUSTERED INDEX i ON t (c …).
        /// Index names are made unique per table, as SQL Server scopes them.</summary>
        public string Other(out string table)
        {
            bool star;
            table = null;
            if (Cur.Is("TRUNCATE"))
            {
                p++;
                Expect("TABLE");
                table = ReadDotted(ref p, out star).Last();
                // TRUNCATE TABLE becomes a DELETE of every row. SQL Server also resets an IDENTITY
                // column's seed. SQLite keeps the AUTOINCREMENT counter in sqlite_sequence, so the
                // next inserted row continues the old numbering.
                return "DELETE FROM " + Ident(table);
            }
            if (Cur.Is("DROP") && At(p + 1).Is("TABLE"))
            {
                p += 2;
                string ifExists = "";
                if (Cur.Is("IF")) { p++; Expect("EXISTS"); ifExists = "IF EXISTS "; }
                table = ReadDotted(ref p, out star).Last();
                // Only one table is dropped per DROP TABLE. SQL Server also accepts a
                // comma-separated list, as in DROP TABLE a, b.
                if (!AtEnd) throw new StandInException("The SQL Server stand-in drops one table per DROP TABLE.");
                return "DROP TABLE " + ifExists + Ident(table);
            }
            if (Cur.Is("CREATE"))
            {
                p++;
                bool unique = Cur.Is("UNIQUE");
                if (unique) p++;
                if (Cur.Is("CLUSTERED") || Cur.Is("NONCLUSTERED")) p++;
                if (Cur.Is("INDEX"))
                {
                    p++;
                    string index = Cur.Text;
                    p++;
                    Expect("ON");
                    table = ReadDotted(ref p, out star).Last();
                    return "CREATE " + (unique ? "UNIQUE " : "") + "INDEX " + Ident(table + "_" + index) + " ON " + Ident(table) + " " + ColumnList();
                }
            }
            throw new StandInException("The SQL Server stand-in does not support this statement: " + string.Join(" ", t.Take(4).Select(x => x.Text)) + " ….");
        }

        /// <summary>CREATE TABLE: #name becomes a TEMP table; text columns get COLLATE TSQL (SQL
        /// Server's default collation is case-insensitive); IDENTITY becomes INTEGER PRIMARY KEY
        /// AUTOINCREMENT (another primary key then becomes UNIQUE); storage options are dropped.</summary>
        public string CreateTable(out string table)
        {
            Expect("CREATE");
            Expect("TABLE");
            bool star;
            table = ReadDotted(ref p, out star).Last();
            // Only #name becomes a SQLite TEMP table. A global ##name becomes an ordinary table in
            // main, whereas SQL Server drops it when the last session using it closes.
            bool temp = table.StartsWith("#") && !table.StartsWith("##");
            Expect("(");
            var elements = new List<string>();
            int identityAt = -1;
            while (true)
            {
                if (Cur.Is("CONSTRAINT") || Cur.Is("PRIMARY") || Cur.Is("UNIQUE") || Cur.Is("FOREIGN") || Cur.Is("CHECK"))
                    elements.Add(TableConstraint());
                else
                {
                    bool identity;
                    elements.Add(ColumnDef(out identity));
                    if (identity) identityAt = elements.Count - 1;
                }
                if (Cur.IsOp(",")) { p++; if (Cur.IsOp(")")) break; continue; }
                break;
            }
            Expect(")");
            if (identityAt >= 0)
                for (int i = 0; i < elements.Count; i++)
                    if (i != identityAt) elements[i] = elements[i].Replace("PRIMARY KEY", "UNIQUE");
            return "CREATE " + (temp ? "TEMP " : "") + "TABLE " + Ident(table) + " (" + string.Join(", ", elements) + ")";
        }

        string ColumnDef(out bool identity)
        {
            bool star;
            string name = Ident(ReadDotted(ref p, out star).Last());
            SqlType ty = TypeSpec(1);
            identity = false;
            var attrs = new StringBuilder();
            // A column's COLLATE clause and the name after CONSTRAINT are skipped. So a column
            // declared with, say, a case-sensitive collation does not get that collation here,
            // unlike in SQL Server.
            while (!AtEnd && !Cur.IsOp(",") && !Cur.IsOp(")"))
            {
                // The IDENTITY seed and increment are read and dropped, and the column becomes
                // SQLite AUTOINCREMENT, which steps by 1 from 1 on an empty table. So
                // IDENTITY(100, 5) gives 1, 2, 3 here and 100, 105, 110 in SQL Server.
                if (Cur.Is("IDENTITY")) { p++; if (Cur.IsOp("(")) Group(); identity = true; }
                else if (Cur.Is("NOT")) { p++; Expect("NULL"); attrs.Append(" NOT NULL"); }
                else if (Cur.Is("NULL")) { p++; }
                else if (Cur.Is("PRIMARY")) { p++; Expect("KEY"); attrs.Append(" PRIMARY KEY"); }
                else if (Cur.Is("UNIQUE")) { p++; attrs.Append(" UNIQUE"); }
                else if (Cur.Is("CLUSTERED") || Cur.Is("NONCLUSTERED") || Cur.Is("ROWGUIDCOL") || Cur.Is("SPARSE")) p++;
                else if (Cur.Is("CONSTRAINT")) p += 2;
                else if (Cur.Is("COLLATE")) p += 2;
                else if (Cur.Is("DEFAULT")) { p++; attrs.Append(" DEFAULT (").Append(Parse(0).Sql).Append(')'); }
                else if (Cur.Is("CHECK")) { p++; attrs.Append(" CHECK ").Append(Group().Sql); }
                else if (Cur.Is("REFERENCES"))
                {
                    p++;
                    attrs.Append(" REFERENCES ").Append(Ident(ReadDotted(ref p, out star).Last()));
                    if (Cur.IsOp("(")) attrs.Append(Group().Sql);
                }
                else throw Syntax(Cur);
            }
            // An IDENTITY column is INTEGER whatever type was declared (BIGINT, DECIMAL(10,0) and
            // so on), and it is always the primary key, with its NOT NULL removed. In SQL Server,
            // IDENTITY neither sets the type nor implies a primary key.
            if (identity) return name + " INTEGER PRIMARY KEY AUTOINCREMENT" + attrs.ToString().Replace(" PRIMARY KEY", "").Replace(" NOT NULL", "");
            return name + " " + ty.Decl + attrs;
        }

        string TableConstraint()
        {
            var sb = new StringBuilder();
            if (Cur.Is("CONSTRAINT")) { p++; sb.Append("CONSTRAINT ").Append(Ident(Cur.Text)).Append(' '); p++; }
            if (Cur.Is("CHECK")) { p++; return sb.Append("CHECK ").Append(Group().Sql).ToString(); }
            if (Cur.Is("FOREIGN"))
            {
                p++;
                Expect("KEY");
                sb.Append("FOREIGN KEY ").Append(ColumnList());
                Expect("REFERENCES");
                bool star;
                sb.Append(" REFERENCES ").Append(Ident(ReadDotted(ref p, out star).Last()));
                if (Cur.IsOp("(")) sb.Append(' ').Append(ColumnList());
                while (!AtEnd && !Cur.IsOp(",") && !Cur.IsOp(")")) { sb.Append(' ').Append(Cur.Upper); p++; }   // ON DELETE CASCADE …
                return sb.ToString();
            }
            if (Cur.Is("PRIMARY")) { p++; Expect("KEY"); sb.Append("PRIMARY KEY "); }
            else { Expect("UNIQUE"); sb.Append("UNIQUE "); }
            if (Cur.Is("CLUSTERED") || Cur.Is("NONCLUSTERED")) p++;
            sb.Append(ColumnList());
            if (Cur.Is("WITH") && At(p + 1).IsOp("(")) { p++; Group(); }
            if (Cur.Is("ON")) p += 2;   // ON [PRIMARY]
            return sb.ToString();
        }

        /// <summary>( column [ASC|DESC] [, …] )</summary>
        string ColumnList()
        {
            Expect("(");
            var cols = new List<string>();
            while (true)
            {
                bool star;
                string col = Ident(ReadDotted(ref p, out star).Last());
                if (Cur.Is("ASC") || Cur.Is("DESC")) { col += " " + Cur.Upper; p++; }
                cols.Add(col);
                if (!Cur.IsOp(",")) break;
                p++;
            }
            Expect(")");
            return "(" + string.Join(", ", cols) + ")";
        }

        // ---- DECLARE, SET, EXEC and procedure headers --------------------------------------------------

        /// <summary>DECLARE @a TYPE [= expr] [, …]</summary>
        public List<Tuple<string, SqlType, Expr>> Declarations()
        {
            Expect("DECLARE");
            var list = new List<Tuple<string, SqlType, Expr>>();
            while (true)
            {
                if (Cur.Kind != Tk.Var) throw Syntax(Cur);
                string name = Cur.Text;
                p++;
                if (Cur.Is("AS")) p++;
                // Table variables, as in DECLARE @t TABLE (…), are rejected here; SQL Server
                // supports them.
                if (Cur.Is("TABLE")) throw new StandInException("The SQL Server stand-in does not support table variables.");
                SqlType ty = TypeSpec(1);
                Expr init = null;
                if (Cur.IsOp("=")) { p++; init = Parse(0); }
                list.Add(Tuple.Create(name, ty, init));
                if (!Cur.IsOp(",")) break;
                p++;
            }
            if (!AtEnd) throw Syntax(Cur);
            return list;
        }

        /// <summary>SET @v = expr; null for SET options (NOCOUNT, ANSI_NULLS …), which change nothing here.</summary>
        public Expr SetAssignment(out string variable)
        {
            Expect("SET");
            variable = null;
            if (Cur.Kind != Tk.Var) return null;
            variable = Cur.Text;
            scope.Get(variable);
            p++;
            Expect("=");
            return Expression();
        }

        /// <summary>EXEC name [@p =] value [OUTPUT] [, …]; a null name means the value is positional.</summary>
        public List<Tuple<string, Expr>> ExecCall(out string procedure)
        {
            p++;   // EXEC / EXECUTE
            if (Cur.Kind == Tk.Var && At(p + 1).IsOp("=")) p += 2;   // @ret = (return value not kept)
            // EXEC of a string is rejected here, as in EXEC (@sql), EXEC ('…') or EXEC @name. SQL
            // Server runs such dynamic SQL.
            if (!Cur.IsName) throw new StandInException("The SQL Server stand-in does not support EXEC of a dynamic string.");
            bool star;
            procedure = ReadDotted(ref p, out star).Last();
            var args = new List<Tuple<string, Expr>>();
            while (!AtEnd)
            {
                string name = null;
                if (Cur.Kind == Tk.Var && At(p + 1).IsOp("=")) { name = Cur.Text; p += 2; }
                if (Cur.Is("DEFAULT")) { p++; }
                else args.Add(Tuple.Create(name, Parse(0)));
                if (Cur.Is("OUTPUT") || Cur.Is("OUT")) p++;
                if (!Cur.IsOp(",")) break;
                p++;
            }
            if (!AtEnd) throw Syntax(Cur);
            return args;
        }

        /// <summary>CREATE|ALTER [OR ALTER] PROC[EDURE] name [(] @p TYPE [= default] [OUTPUT] [, …] [)] [WITH …] AS:
        /// the parameters, and the offset of the body in the definition.</summary>
        public List<Tuple<string, SqlType, Expr>> ProcedureHeader(out string name, out int bodyStart)
        {
            p++;
            if (Cur.Is("OR")) { p++; Expect("ALTER"); }
            p++;   // PROC / PROCEDURE
            bool star;
            name = ReadDotted(ref p, out star).Last();
            var list = new List<Tuple<string, SqlType, Expr>>();
            bool paren = Cur.IsOp("(");
            if (paren) p++;
            while (Cur.Kind == Tk.Var)
            {
                string pname = Cur.Text;
                p++;
                if (Cur.Is("AS")) p++;
                SqlType ty = TypeSpec(1);
                Expr def = null;
                if (Cur.IsOp("=")) { p++; def = Parse(0); }
                while (Cur.Is("OUTPUT") || Cur.Is("OUT") || Cur.Is("READONLY")) p++;
                list.Add(Tuple.Create(pname, ty, def));
                if (!Cur.IsOp(",")) break;
                p++;
            }
            if (paren) Expect(")");
            if (Cur.Is("WITH")) { p++; while (!Cur.Is("AS") && !AtEnd) p++; }
            Expect("AS");
            if (AtEnd) throw Syntax(Cur);
            bodyStart = Cur.Start;
            return list;
        }
    }
}
