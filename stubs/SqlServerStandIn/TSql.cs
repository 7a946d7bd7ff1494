// SQL Server stand-in (stubs/): rewrites the T-SQL forms that SQLite lacks and LINQ to SQL writes.
using System;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSql
    {
        private static readonly Regex Top = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
        private static readonly Regex Convert = new Regex(@"\bCONVERT\(\s*(NVarChar|VarChar|NChar|Char|Int|BigInt)(\(\w+\))?\s*,", RegexOptions.IgnoreCase);
        private static readonly Regex Len = new Regex(@"\bLEN\(", RegexOptions.IgnoreCase);

        /// <summary>
        /// SELECT [DISTINCT] TOP (n) ... becomes SELECT [DISTINCT] ... LIMIT n, CONVERT(type, x) becomes
        /// CAST(x AS TEXT|INTEGER), LEN( becomes LENGTH(.
        /// </summary>
        public static string ToSqlite(string sql)
        {
            if (sql == null) return null;
            sql = Len.Replace(sql, "LENGTH(");
            Match m;
            while ((m = Convert.Match(sql)).Success)
            {
                int start = m.Index + m.Length, end = Close(sql, start);
                string type = m.Groups[1].Value.EndsWith("Int", StringComparison.OrdinalIgnoreCase) ? "INTEGER" : "TEXT";
                sql = sql.Substring(0, m.Index) + "CAST(" + sql.Substring(start, end - start) + " AS " + type + ")" + sql.Substring(end + 1);
            }
            while ((m = Top.Match(sql)).Success)
            {
                int start = m.Index + m.Length, end = Close(sql, start);
                sql = sql.Substring(0, m.Index) + "SELECT" + m.Groups[1].Value + sql.Substring(start, end - start)
                    + " LIMIT " + m.Groups[2].Value + sql.Substring(end);
            }
            return sql;
        }

        // The ')' that closes the bracket open at start, or the end of the text.
        private static int Close(string sql, int start)
        {
            int depth = 0;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '\'' && (i = sql.IndexOf('\'', i + 1)) < 0) break;
                else if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && depth-- == 0) return i;
            }
            return sql.Length;
        }
    }
}
