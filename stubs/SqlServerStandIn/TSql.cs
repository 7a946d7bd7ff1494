// SQL Server stand-in (stubs/): rewrites the T-SQL forms that SQLite lacks and LINQ to SQL writes.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSql
    {
        private static readonly Regex Top = new Regex(@"\bSELECT\s+TOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
        private static readonly Regex Call = new Regex(@"\b(CONVERT|DATEDIFF|DATEADD)\(\s*(\w+)(\(\w+\))?\s*,", RegexOptions.IgnoreCase);
        private const string Ms = "CAST(ROUND((julianday({1}) - julianday({0})) * 86400000) AS INTEGER)";

        /// <summary>
        /// SELECT TOP (n) ... becomes SELECT ... LIMIT n; CONVERT(type, x) becomes CAST(x AS TEXT|INTEGER|REAL);
        /// DATEDIFF(DAY|MILLISECOND, a, b) and DATEADD(DAY, n, d) work on julianday.
        /// </summary>
        public static string ToSqlite(string sql)
        {
            if (sql == null) return null;
            Match m;
            while ((m = Call.Match(sql)).Success)
            {
                int end;
                List<string> args = Arguments(sql, m.Index + m.Length, out end);
                string unit = m.Groups[2].Value.ToUpperInvariant(), call;
                switch (m.Groups[1].Value.ToUpperInvariant() + " " + unit)
                {
                    case "DATEDIFF DAY":
                        call = string.Format("CAST(julianday(date({1})) - julianday(date({0})) AS INTEGER)", args[0], args[1]);
                        break;
                    case "DATEDIFF MILLISECOND":
                        call = string.Format(Ms, args[0], args[1]);
                        break;
                    case "DATEADD DAY":
                        call = string.Format("strftime('%Y-%m-%d %H:%M:%f', julianday({1}) + ({0}))", args[0], args[1]);
                        break;
                    default:
                        string type = unit.EndsWith("INT") ? "INTEGER" : unit == "FLOAT" ? "REAL" : "TEXT";
                        call = "CAST(" + args[0] + " AS " + type + ")";
                        break;
                }
                sql = sql.Substring(0, m.Index) + call + sql.Substring(end + 1);
            }
            while ((m = Top.Match(sql)).Success)
            {
                int start = m.Index + m.Length, end;
                Arguments(sql, start, out end);
                sql = sql.Substring(0, m.Index) + "SELECT" + sql.Substring(start, end - start) + " LIMIT " + m.Groups[1].Value
                    + sql.Substring(end);
            }
            return sql;
        }

        // The text from start on split at its commas outside brackets, up to the ')' that closes the bracket
        // open at start (end), or to the end of the text.
        private static List<string> Arguments(string sql, int start, out int end)
        {
            List<string> args = new List<string>();
            int depth = 0, from = start;
            for (end = start; end < sql.Length; end++)
            {
                char c = sql[end];
                if (c == '\'' && (end = sql.IndexOf('\'', end + 1)) < 0) end = sql.Length - 1;
                else if (c == '(') depth++;
                else if (c == ')' && depth-- == 0) break;
                else if (c == ',' && depth == 0)
                {
                    args.Add(sql.Substring(from, end - from));
                    from = end + 1;
                }
            }
            args.Add(sql.Substring(from, end - from));
            return args;
        }
    }
}
