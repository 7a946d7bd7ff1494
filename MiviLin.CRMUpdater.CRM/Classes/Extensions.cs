/*
 * Converts a DataTable to delimited text and back, using the data delimiter as the quote
 * character. ToCsv writes a header line of column captions and then one line per row. FromCsv runs
 * splitter twice, first to cut the text into records and then to cut each record into fields.
 * unquote then removes the quoting from each field.
 */
using System;
using System.Text;
using System.Data;
using System.Linq;
using System.Collections.Generic;
namespace MiviLin.CRMUpdater.CRM
{
    public static class Extensions
    {
        /// <summary>
        /// A value that contains the field delimiter, a line feed or the data delimiter is wrapped
        /// in data delimiters, with inner ones doubled: with '"' and ',' the value a,"b" becomes
        /// "a,""b""". DBNull is written as empty, and lines are joined by CRLF with no trailing
        /// line break.
        /// </summary>
        public static string ToCsv( this DataTable table, char dataDelimiter, char fieldDelimiter )
        {
            var builder = new StringBuilder();
            builder.AppendLine( string.Join( fieldDelimiter.ToString(), ( from d in table.Columns.Cast<DataColumn>()
                                                                          select ( d.Caption.Contains( fieldDelimiter ) || d.Caption.Contains( "\n" ) || d.Caption.Contains( dataDelimiter ) ) ? dataDelimiter.ToString() + d.Caption.Replace( dataDelimiter.ToString(), new string( dataDelimiter, 2 ) ) + dataDelimiter.ToString() : d.Caption ).ToArray() ) );
            builder.Append( string.Join( "\r\n", ( from row in table.Rows.Cast<DataRow>()
                                                   select string.Join( fieldDelimiter.ToString(), ( from s in row.ItemArray
                                                                                                     select ( ( s.ToString().Contains( fieldDelimiter ) ) || ( (s.GetType() == typeof( System.DBNull ) ? "" : s.ToString()).Contains( "\n" )) || s.ToString().Contains( dataDelimiter ) ) ? dataDelimiter.ToString() + ( s.GetType() == typeof( System.DBNull ) ? "" : s.ToString() ).Replace( dataDelimiter.ToString(), new string( dataDelimiter, 2 ) ) + dataDelimiter.ToString() : ( s.GetType() == typeof( System.DBNull ) ? "" : s.ToString() ) ).ToArray() ) ).ToArray() ) );

            return builder.ToString();
        }

        public static DataTable FromCsv( this string csv, char dataDelimiter, char fieldDelimiter )
        {
            var lines = csv.Replace( "\r\n", "\n" ).TrimEnd( '\n' ).splitter( dataDelimiter, '\n' ).ToArray(); // line breaks between data delimiters stay in the field
            var dt = new DataTable();
            // The first line gives the column names, and each later line adds a row; a row with
            // more fields than there are columns throws.
            dt.Columns.AddRange( ( from c in lines.First().fields( dataDelimiter, fieldDelimiter )
                                   select new DataColumn( c ) ).ToArray() );
            foreach ( var r in lines.Skip( 1 ) )
                dt.Rows.Add( r.fields( dataDelimiter, fieldDelimiter ).ToArray() );
            return dt;
        }

        /// <summary>
        /// Each data delimiter flips the ignore flag, so a doubled one leaves it unchanged, and the
        /// text is split only while the flag is off. For example, a,"b,c",d yields a, "b,c" and d.
        /// The last piece is always yielded, so empty input gives one empty string.
        /// </summary>
        private static IEnumerable<string> splitter( this string row, char dataDelimiter, char fieldDelimiter )
        {
            var ca = row.ToCharArray();
            bool ignore = false;
            var start = 0;
            for ( int i = 0; i < ca.Length; i++ )
            {
                if ( ca[i] == dataDelimiter )
                    ignore = !ignore;
                else if ( ca[i] == fieldDelimiter && !ignore )
                { yield return row.Substring( start, ( i - start ) ); start = i + 1; }
            }
            yield return row.Substring( start, ca.Length - start );
        }

        private static IEnumerable<string> fields( this string row, char dataDelimiter, char fieldDelimiter )
        {
            return row.splitter( dataDelimiter, fieldDelimiter ).Select( f => f.unquote( dataDelimiter ) );
        }

        /// <summary>Drops the data delimiters around (parts of) a field; a doubled one inside them stands for the character itself.</summary>
        private static string unquote( this string field, char dataDelimiter )
        {
            var builder = new StringBuilder();
            bool quoted = false;
            for ( int i = 0; i < field.Length; i++ )
            {
                if ( field[i] != dataDelimiter )
                    builder.Append( field[i] );
                else if ( quoted && i + 1 < field.Length && field[i + 1] == dataDelimiter )
                    builder.Append( field[i++] );
                else
                    quoted = !quoted;
            }
            return builder.ToString();
        }
    }
}
