// Stand-in for SQL Server (over SQLite), used because SQL Server cannot run here.
// This file: SQL Server data types, their conversions, and the scalar functions registered in
// SQLite for the T-SQL built-ins that SQLite lacks or treats differently.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Maps T-SQL type names to a kind, length and scale, and converts values between SQL Server's
    /// types with its rules and error messages. It also maps values to and from the forms stored in
    /// SQLite. TSqlFunctions.Register walks the nested SqliteFunction subclasses once, under a
    /// lock, and registers each as a SQLite scalar function or collation. tsql_convert ties the
    /// parts together: it parses the target type, converts the value with SqlType.Convert and
    /// returns it through ToStore.
    /// </summary>
    internal enum SqlKind { Int, BigInt, Decimal, Float, Bit, Text, DateTime, Guid, Binary }

    /// <summary>A SQL Server type: base name, length (or precision) and scale.</summary>
    internal sealed class SqlType
    {
        public readonly string Name;
        public readonly SqlKind Kind;
        public readonly int Length;   // character length or decimal precision; -1 = none / MAX
        public readonly int Scale;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, SqlKind> Kinds = new Dictionary<string, SqlKind>
        {
            { "INT", SqlKind.Int }, { "INTEGER", SqlKind.Int }, { "SMALLINT", SqlKind.Int }, { "TINYINT", SqlKind.Int },
            { "BIGINT", SqlKind.BigInt }, { "DECIMAL", SqlKind.Decimal }, { "NUMERIC", SqlKind.Decimal }, { "DEC", SqlKind.Decimal },
            { "MONEY", SqlKind.Decimal }, { "SMALLMONEY", SqlKind.Decimal }, { "FLOAT", SqlKind.Float }, { "REAL", SqlKind.Float },
            { "BIT", SqlKind.Bit }, { "CHAR", SqlKind.Text }, { "VARCHAR", SqlKind.Text }, { "NCHAR", SqlKind.Text },
            { "NVARCHAR", SqlKind.Text }, { "TEXT", SqlKind.Text }, { "NTEXT", SqlKind.Text }, { "SYSNAME", SqlKind.Text },
            { "DATETIME", SqlKind.DateTime }, { "SMALLDATETIME", SqlKind.DateTime }, { "DATE", SqlKind.DateTime },
            { "DATETIME2", SqlKind.DateTime }, { "UNIQUEIDENTIFIER", SqlKind.Guid },
            { "VARBINARY", SqlKind.Binary }, { "BINARY", SqlKind.Binary }, { "IMAGE", SqlKind.Binary },
        };

        public static readonly SqlType Int = new SqlType("INT", SqlKind.Int, -1, 0);
        public static readonly SqlType BigInt = new SqlType("BIGINT", SqlKind.BigInt, -1, 0);
        public static readonly SqlType Float = new SqlType("FLOAT", SqlKind.Float, -1, 0);
        public static readonly SqlType DateTime = new SqlType("DATETIME", SqlKind.DateTime, -1, 0);
        public static readonly SqlType Identity = new SqlType("NUMERIC", SqlKind.Decimal, 38, 0);
        public static readonly SqlType VarChar = new SqlType("VARCHAR", SqlKind.Text, 8000, 0);
        public static readonly SqlType Guid = new SqlType("UNIQUEIDENTIFIER", SqlKind.Guid, -1, 0);

        SqlType(string name, SqlKind kind, int length, int scale) { Name = name; Kind = kind; Length = length; Scale = scale; }

        /// <summary>"VARCHAR(10)", "decimal(18, 2)", "INT" …; null for a name SQL Server does not have.
        /// A character type without length gets defaultLength (1 in DECLARE, 30 in CAST).</summary>
        public static SqlType Parse(string decl, int defaultLength = -1)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            decl = decl.Trim().ToUpperInvariant();
            int p = decl.IndexOf('(');
            string name = (p < 0 ? decl : decl.Substring(0, p)).Trim();
            int sp = name.IndexOf(' ');
            if (sp > 0) name = name.Substring(0, sp);
            SqlKind kind;
            if (!Kinds.TryGetValue(name, out kind)) return null;
            if (name == "SYSNAME") return new SqlType("NVARCHAR", kind, 128, 0);
            int len = kind == SqlKind.Text ? defaultLength : kind == SqlKind.Decimal ? 18 : -1, scale = 0;
            if (p >= 0)
            {
                string[] args = decl.Substring(p + 1).TrimEnd(')', ' ').Split(',');
                if (!int.TryParse(args[0].Trim(), out len)) len = -1;   // MAX
                if (args.Length > 1) int.TryParse(args[1].Trim(), out scale);
            }
            if (name == "MONEY" || name == "SMALLMONEY") { len = 19; scale = 4; }
            return new SqlType(name, kind, len, scale);
        }

        public bool IsNumeric { get { return Kind <= SqlKind.Bit; } }

        public Type ClrType
        {
            get
            {
                switch (Kind)
                {
                    case SqlKind.Int: return typeof(int);
                    case SqlKind.BigInt: return typeof(long);
                    case SqlKind.Decimal: return typeof(decimal);
                    case SqlKind.Float: return typeof(double);
                    case SqlKind.Bit: return typeof(bool);
                    case SqlKind.DateTime: return typeof(DateTime);
                    case SqlKind.Guid: return typeof(Guid);
                    case SqlKind.Binary: return typeof(byte[]);
                    default: return typeof(string);
                }
            }
        }

        /// <summary>The name reported by GetDataTypeName, as SqlClient does ("int", "varchar").</summary>
        public string DataTypeName { get { return Name == "INTEGER" ? "int" : Name.ToLowerInvariant(); } }

        /// <summary>The declared type written into SQLite DDL; text columns compare case-insensitively
        /// and without trailing blanks (collation TSQL), as under SQL Server's default collation; dates
        /// keep text affinity, so '20240101' is not stored as a number.</summary>
        public string Decl
        {
            get
            {
                if (Kind == SqlKind.DateTime) return Name + " TEXT";
                string s = Name;
                if (Kind == SqlKind.Text && Name != "TEXT" && Name != "NTEXT" && Length > 0) s += "(" + Length + ")";
                if (Kind == SqlKind.Decimal && Name != "MONEY" && Name != "SMALLMONEY") s += "(" + Length + "," + Scale + ")";
                return Kind == SqlKind.Text ? s + " COLLATE TSQL" : s;
            }
        }

        /// <summary>Precedence of SQL Server data types: the result type of an operation on two types.</summary>
        public static SqlType Higher(SqlType a, SqlType b)
        {
            if (a == null) return b;
            if (b == null) return a;
            int ra = Rank(a), rb = Rank(b);
            if (a.Kind == SqlKind.Decimal && b.Kind == SqlKind.Decimal)
                return new SqlType("DECIMAL", SqlKind.Decimal, Math.Min(38, Math.Max(a.Length - a.Scale, b.Length - b.Scale) + Math.Max(a.Scale, b.Scale) + 1), Math.Max(a.Scale, b.Scale));
            return ra >= rb ? a : b;
        }

        static int Rank(SqlType t)
        {
            switch (t.Kind)
            {
                case SqlKind.DateTime: return 9;
                case SqlKind.Float: return 8;
                case SqlKind.Decimal: return 7;
                case SqlKind.BigInt: return 6;
                case SqlKind.Int: return 5;
                case SqlKind.Bit: return 4;
                case SqlKind.Guid: return 3;
                // In SQL Server, text, ntext and image rank above uniqueidentifier; here text and
                // ntext rank below it and image (Binary) ranks lowest.
                case SqlKind.Text: return t.Name.StartsWith("N") ? 2 : 1;
                default: return 0;
            }
        }

        static string Shown(object v) { return v is string ? (string)v : System.Convert.ToString(v, Inv); }

        Exception ConversionError(object v)
        {
            // For decimal and float targets SQL Server reports "Error converting data type varchar
            // to numeric." or "... to float."; this stub gives the "Conversion failed" message for
            // every type.
            if (v is string) return new StandInException("Conversion failed when converting the varchar value '" + v + "' to data type " + Name.ToLowerInvariant() + ".");
            return new StandInException("Error converting " + v.GetType().Name + " value '" + Shown(v) + "' to data type " + Name.ToLowerInvariant() + ".");
        }

        /// <summary>
        /// Converts a value as SQL Server's CAST/CONVERT or an assignment would: strings are parsed
        /// (failure raises SQL Server's conversion error), numbers truncate to integers and round to
        /// the decimal scale, character values are cut to the length (CHAR pads). A date formatted as
        /// text follows the CONVERT style. Returns a CLR value of ClrType, or null for NULL.
        /// </summary>
        public object Convert(object v, int style = 0)
        {
            if (v == null || v is DBNull) return null;
            if (v is string && Kind != SqlKind.Text) v = ((string)v).Trim();
            switch (Kind)
            {
                case SqlKind.Int:
                case SqlKind.BigInt:
                {
                    long l;
                    if (v is string)
                    {
                        if (!long.TryParse((string)v, NumberStyles.AllowLeadingSign, Inv, out l)) throw ConversionError(v);
                    }
                    else if (v is bool) l = (bool)v ? 1 : 0;
                    else if (v is double || v is float) l = (long)Math.Truncate(System.Convert.ToDouble(v));
                    else if (v is decimal) l = (long)decimal.Truncate((decimal)v);
                    else if (v is DateTime || v is Guid || v is byte[]) throw ConversionError(v);
                    else l = System.Convert.ToInt64(v);
                    if (Kind == SqlKind.BigInt) return l;
                    long min = Name == "TINYINT" ? 0 : Name == "SMALLINT" ? short.MinValue : int.MinValue;
                    long max = Name == "TINYINT" ? 255 : Name == "SMALLINT" ? short.MaxValue : int.MaxValue;
                    if (l < min || l > max) throw new StandInException("Arithmetic overflow error converting expression to data type " + Name.ToLowerInvariant() + ".");
                    return (int)l;
                }
                case SqlKind.Decimal:
                {
                    decimal d;
                    if (v is string)
                    {
                        if (!decimal.TryParse((string)v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out d)) throw ConversionError(v);
                    }
                    else if (v is bool) d = (bool)v ? 1 : 0;
                    else if (v is DateTime || v is Guid || v is byte[]) throw ConversionError(v);
                    else d = System.Convert.ToDecimal(v, Inv);
                    // Only the scale is applied and no precision is checked: 12345 cast to
                    // DECIMAL(3,0) stays 12345 here, while SQL Server raises an arithmetic
                    // overflow error. The scale is capped at 28, the CLR decimal limit, although
                    // SQL Server allows up to 38.
                    return WithScale(d);
                }
                case SqlKind.Float:
                {
                    double d;
                    if (v is string)
                    {
                        if (!double.TryParse((string)v, NumberStyles.Float, Inv, out d)) throw ConversionError(v);
                        return d;
                    }
                    if (v is DateTime || v is Guid || v is byte[]) throw ConversionError(v);
                    return System.Convert.ToDouble(v, Inv);
                }
                case SqlKind.Bit:
                    if (v is string)
                    {
                        string s = (string)v;
                        if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                        if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                        long l;
                        if (!long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out l)) throw ConversionError(v);
                        return l != 0;
                    }
                    if (v is bool) return v;
                    return System.Convert.ToDouble(v, Inv) != 0;
                case SqlKind.DateTime:
                {
                    // For DATE a DateTime value keeps its time here, while SQL Server drops it. A
                    // number also converts to DATE here as days from 1900-01-01, while SQL Server
                    // does not allow an explicit int-to-date conversion.
                    if (v is DateTime) return v;
                    if (v is string)
                    {
                        DateTime dt;
                        if (TryParseDate((string)v, out dt)) return Name == "DATE" ? dt.Date : dt;
                        throw new StandInException("Conversion failed when converting date and/or time from character string.");
                    }
                    if (v is long || v is int || v is double || v is decimal)
                        return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, Inv));
                    throw ConversionError(v);
                }
                case SqlKind.Guid:
                    if (v is Guid) return v;
                    System.Guid g;
                    if (v is string && System.Guid.TryParse((string)v, out g)) return g;
                    throw new StandInException("Conversion failed when converting from a character string to uniqueidentifier.");
                case SqlKind.Binary:
                    return v is byte[] ? v : v is string ? Encoding.UTF8.GetBytes((string)v) : throw ConversionError(v);
                default:
                {
                    string s;
                    if (v is string) s = (string)v;
                    else if (v is DateTime) s = FormatDate((DateTime)v, style);
                    else if (v is bool) s = (bool)v ? "1" : "0";
                    else if (v is Guid) s = v.ToString().ToUpperInvariant();
                    else if (v is double) s = ((double)v).ToString("R", Inv);
                    else if (v is byte[]) s = Encoding.UTF8.GetString((byte[])v);
                    else s = System.Convert.ToString(v, Inv);
                    // The cut is always silent; SQL Server cuts silently in CAST but raises
                    // "String or binary data would be truncated" when a too-long value is stored
                    // in a column.
                    if (Length > 0 && s.Length > Length) s = s.Substring(0, Length);
                    if (Length > 0 && (Name == "CHAR" || Name == "NCHAR")) s = s.PadRight(Length);
                    return s;
                }
            }
        }

        decimal WithScale(decimal d)
        {
            d = Math.Round(d, Math.Max(0, Math.Min(Scale, 28)), MidpointRounding.AwayFromZero);
            return decimal.Parse(d.ToString("F" + Math.Max(0, Math.Min(Scale, 28)), Inv), Inv);
        }

        /// <summary>Converts a value read from SQLite to this type's CLR type for a data reader; a value
        /// that does not convert is returned as it is. CHAR values are not padded.</summary>
        public object FromStore(object raw)
        {
            if (raw == null || raw is DBNull) return DBNull.Value;
            try
            {
                if (Kind == SqlKind.Text) return raw is string ? raw : Convert(raw);
                if (Kind == SqlKind.Decimal && !(raw is string)) return WithScale(System.Convert.ToDecimal(raw, Inv));
                if (Kind == SqlKind.Int && !(raw is string)) return System.Convert.ToInt32(raw is double ? Math.Truncate((double)raw) : raw, Inv);
                return Convert(raw) ?? (object)DBNull.Value;
            }
            catch (Exception) { return raw; }
        }

        /// <summary>The value as it is stored in and bound to SQLite.</summary>
        public static object ToStore(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
            // Decimals are stored as doubles, so digits past about 15 to 17 significant places are
            // lost, unlike SQL Server's exact decimal.
            if (v is decimal || v is float) return System.Convert.ToDouble(v, Inv);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is Guid) return v.ToString().ToUpperInvariant();
            if (v is char || v is TimeSpan) return v.ToString();
            if (v is Enum || v is int || v is short || v is byte || v is sbyte || v is ushort || v is uint) return System.Convert.ToInt64(v, Inv);
            return v;
        }

        static readonly string[] DateFormats = {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd",
            "yyyyMMdd HH:mm:ss.FFF", "yyyyMMdd HH:mm:ss", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "HH:mm:ss.FFF", "HH:mm:ss" };

        public static bool TryParseDate(string s, out DateTime dt)
        {
            s = s.Trim();
            return System.DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out dt)
                || System.DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out dt);
        }

        static string FormatDate(DateTime d, int style)
        {
            switch (style)
            {
                case 23: return d.ToString("yyyy-MM-dd", Inv);
                case 101: return d.ToString("MM/dd/yyyy", Inv);
                case 102: return d.ToString("yyyy.MM.dd", Inv);
                case 103: return d.ToString("dd/MM/yyyy", Inv);
                case 104: return d.ToString("dd.MM.yyyy", Inv);
                case 105: return d.ToString("dd-MM-yyyy", Inv);
                case 106: return d.ToString("dd MMM yyyy", Inv);
                case 108: return d.ToString("HH:mm:ss", Inv);
                case 111: return d.ToString("yyyy/MM/dd", Inv);
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 114: return d.ToString("HH:mm:ss:fff", Inv);
                case 120: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case 121: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
                // Styles not listed, including the two-digit-year ones such as 1 (mm/dd/yy in SQL
                // Server), fall back to the style 0 form here.
                default:  // style 0: "Jan  2 2024  3:04AM"
                    return d.ToString("MMM", Inv) + " " + d.Day.ToString(Inv).PadLeft(2) + " " + d.Year + " "
                        + d.ToString("%h", Inv).PadLeft(2) + ":" + d.ToString("mm", Inv) + d.ToString("tt", Inv);
            }
        }
    }

    /// <summary>The T-SQL built-ins SQLite lacks, registered as SQLite functions. A failure is returned
    /// as an Exception, which Mono.Data.Sqlite turns into an SQLite error of the statement.</summary>
    internal static class TSqlFunctions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static bool registered;

        public static void Register()
        {
            lock (typeof(TSqlFunctions))
            {
                if (registered) return;
                foreach (Type t in typeof(TSqlFunctions).GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
                    if (t.IsSubclassOf(typeof(SqliteFunction))) SqliteFunction.RegisterFunction(t);
                registered = true;
            }
        }

        static bool IsNull(object o) { return o == null || o is DBNull; }

        static object Number(object v, out bool ok)
        {
            ok = true;
            if (!(v is string)) return v;
            string s = ((string)v).Trim();
            long l; double d;
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out l)) return l;
            if (double.TryParse(s, NumberStyles.Float, Inv, out d)) return d;
            ok = false;
            return v;
        }

        /// <summary>The comparison of text under SQL Server's default collation: case-insensitive,
        /// trailing blanks ignored ('AUTO' = 'AUTO  ').</summary>
        [SqliteFunction(Name = "TSQL", FuncType = FunctionType.Collation)]
        sealed class Collation : SqliteFunction
        {
            public override int Compare(string x, string y)
            {
                // The ordinal comparison orders by code point after case folding, so punctuation
                // and accented letters can sort differently from SQL Server's dictionary
                // collations.
                return string.Compare(x.TrimEnd(' '), y.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>T-SQL '+': NULL if either side is NULL; concatenation when both sides are strings;
        /// otherwise addition, the string side converted to a number (failing as SQL Server does).</summary>
        [SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
        sealed class Add : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1])) return null;
                if (a[0] is string && a[1] is string) return (string)a[0] + (string)a[1];
                if (a[0] is byte[] || a[1] is byte[]) return new InvalidOperationException("Operand type clash: varbinary is incompatible with +.");
                bool ok0, ok1;
                object x = Number(a[0], out ok0), y = Number(a[1], out ok1);
                // SQL Server converts the string to the other operand's type, so '1.5' + 1 fails
                // there as a conversion to int; here the string parses as a double and the result
                // is 2.5.
                if (!ok0 || !ok1)
                {
                    string bad = (string)(ok0 ? a[1] : a[0]);
                    string target = (x is double || y is double) ? "float" : "int";
                    return new StandInException("Conversion failed when converting the varchar value '" + bad + "' to data type " + target + ".");
                }
                // Two int operands whose sum passes the 32-bit range give the larger number here
                // instead of SQL Server's arithmetic overflow error.
                if (x is long && y is long) return (long)x + (long)y;
                return System.Convert.ToDouble(x, Inv) + System.Convert.ToDouble(y, Inv);
            }
        }

        /// <summary>tsql_convert(value, 'TYPE(n,m)', style, 'SOURCE TYPE'): CAST and CONVERT.</summary>
        [SqliteFunction(Name = "tsql_convert", Arguments = 4, FuncType = FunctionType.Scalar)]
        sealed class ConvertFn : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                try
                {
                    SqlType to = SqlType.Parse((string)a[1]), from = IsNull(a[3]) ? null : SqlType.Parse((string)a[3]);
                    object v = a[0];
                    if (from != null && from.Kind == SqlKind.DateTime && v is string) v = SqlType.DateTime.Convert(v);
                    return SqlType.ToStore(to.Convert(v, IsNull(a[2]) ? 0 : System.Convert.ToInt32(a[2], Inv)));
                }
                catch (Exception e) { return e; }
            }
        }

        [SqliteFunction(Name = "tsql_right", Arguments = 2, FuncType = FunctionType.Scalar)]
        sealed class Right : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1])) return null;
                string s = System.Convert.ToString(a[0], Inv);
                int n = System.Convert.ToInt32(a[1], Inv);
                if (n < 0) return new InvalidOperationException("Invalid length parameter passed to the right function.");
                return n >= s.Length ? s : s.Substring(s.Length - n);
            }
        }

        /// <summary>CHARINDEX(find, text, start), case-insensitive as under SQL Server's default collation.</summary>
        [SqliteFunction(Name = "tsql_charindex", Arguments = 3, FuncType = FunctionType.Scalar)]
        sealed class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1])) return null;
                string find = System.Convert.ToString(a[0], Inv), s = System.Convert.ToString(a[1], Inv);
                int start = IsNull(a[2]) ? 1 : Math.Max(1, System.Convert.ToInt32(a[2], Inv));
                if (find.Length == 0 || start > s.Length) return 0L;
                return (long)(s.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        [SqliteFunction(Name = "tsql_replicate", Arguments = 2, FuncType = FunctionType.Scalar)]
        sealed class Replicate : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1])) return null;
                int n = System.Convert.ToInt32(a[1], Inv);
                if (n < 0) return null;
                var sb = new StringBuilder();
                // The result has no length cap; SQL Server cuts REPLICATE of a non-MAX string at
                // 8000 bytes.
                for (int i = 0; i < n; i++) sb.Append(System.Convert.ToString(a[0], Inv));
                return sb.ToString();
            }
        }

        /// <summary>REPLACE, case-insensitive as under SQL Server's default collation.</summary>
        [SqliteFunction(Name = "tsql_replace", Arguments = 3, FuncType = FunctionType.Scalar)]
        sealed class ReplaceFn : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1]) || IsNull(a[2])) return null;
                string s = System.Convert.ToString(a[0], Inv), find = System.Convert.ToString(a[1], Inv);
                if (find.Length == 0) return s;
                string by = System.Convert.ToString(a[2], Inv);
                return Regex.Replace(s, Regex.Escape(find), m => by, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }

        /// <summary>STR(number, length = 10, decimals = 0): right-aligned, '*' when it does not fit.</summary>
        [SqliteFunction(Name = "tsql_str", Arguments = 3, FuncType = FunctionType.Scalar)]
        sealed class Str : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0])) return null;
                int len = IsNull(a[1]) ? 10 : System.Convert.ToInt32(a[1], Inv), dec = IsNull(a[2]) ? 0 : Math.Min(16, System.Convert.ToInt32(a[2], Inv));
                bool ok;
                object n = Number(a[0], out ok);
                if (!ok) return new StandInException("Error converting data type varchar to float.");
                string s = Math.Round(System.Convert.ToDouble(n, Inv), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Inv);
                return s.Length > len ? new string('*', len) : s.PadLeft(len);
            }
        }

        [SqliteFunction(Name = "tsql_newid", Arguments = 0, FuncType = FunctionType.Scalar)]
        sealed class NewId : SqliteFunction
        {
            public override object Invoke(object[] a) { return System.Guid.NewGuid().ToString().ToUpperInvariant(); }
        }

        /// <summary>The SQLite table name an OBJECT_ID / COL_LENGTH argument names: 'dbo.T', '[T]',
        /// 'tempdb..#T'. A #name without 'tempdb..' is NULL, since SQL Server looks for it in the
        /// current database.</summary>
        [SqliteFunction(Name = "tsql_objname", Arguments = 1, FuncType = FunctionType.Scalar)]
        sealed class ObjName : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0])) return null;
                string[] parts = System.Convert.ToString(a[0], Inv).Split('.');
                string name = parts[parts.Length - 1].Trim().Trim('[', ']', '"');
                bool inTempdb = parts.Length > 1 && parts[0].Trim().Trim('[', ']').Equals("tempdb", StringComparison.OrdinalIgnoreCase);
                if (name.StartsWith("#") && !inTempdb) return null;
                return name;
            }
        }

        /// <summary>COL_LENGTH of a column of the given declared type: bytes, as SQL Server reports.</summary>
        [SqliteFunction(Name = "tsql_collength", Arguments = 1, FuncType = FunctionType.Scalar)]
        sealed class ColLength : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                SqlType t = IsNull(a[0]) ? null : SqlType.Parse((string)a[0]);
                if (t == null) return 8L;
                // The sizes differ from SQL Server for some types. DATE gives 8 here but 3 there,
                // and SMALLDATETIME and REAL give 8 here but 4 there. TEXT, NTEXT and IMAGE give
                // -1 here, while SQL Server reports 16.
                switch (t.Kind)
                {
                    case SqlKind.Text: return t.Length < 0 ? -1L : (long)(t.Name.StartsWith("N") ? 2 * t.Length : t.Length);
                    case SqlKind.Int: return t.Name == "TINYINT" ? 1L : t.Name == "SMALLINT" ? 2L : 4L;
                    case SqlKind.Decimal: return t.Length <= 9 ? 5L : t.Length <= 19 ? 9L : t.Length <= 28 ? 13L : 17L;
                    case SqlKind.Bit: return 1L;
                    case SqlKind.Guid: return 16L;
                    case SqlKind.Binary: return t.Length < 0 ? -1L : t.Length;
                    default: return 8L;
                }
            }
        }

        /// <summary>The items of a separated list as a JSON array, each trimmed, empty ones left out:
        /// the rows of the DORSARIOSplitNumBudget table function (read with json_each).</summary>
        [SqliteFunction(Name = "tsql_split", Arguments = 2, FuncType = FunctionType.Scalar)]
        sealed class Split : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0])) return "[]";
                string sep = IsNull(a[1]) ? "," : System.Convert.ToString(a[1], Inv);
                var sb = new StringBuilder("[");
                foreach (string item in System.Convert.ToString(a[0], Inv).Split(new[] { sep }, StringSplitOptions.None))
                {
                    string s = item.Trim();
                    if (s.Length == 0) continue;
                    if (sb.Length > 1) sb.Append(',');
                    sb.Append('"');
                    foreach (char c in s)
                        sb.Append(c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
                    sb.Append('"');
                }
                return sb.Append(']').ToString();
            }
        }
    }
}
