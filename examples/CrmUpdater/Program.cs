// Example: drives the CRM updater library (MiviLin.CRMUpdater.CRM) the way its window program does, one call per command.
//   mono CrmUpdater.exe save <label> <server> <instance> <domain> <user> <password>   (Connections.xml in the working folder)
//   mono CrmUpdater.exe <label> entities
//   mono CrmUpdater.exe <label> queries <entity>
//   mono CrmUpdater.exe <label> get <entity> <file.csv> [query name]      (all columns without a query)
//   mono CrmUpdater.exe <label> upload <entity> <file.csv>               (rows with the key column update, rows without create)
//   mono CrmUpdater.exe <label> setstate <entity> <file.csv>             (columns: the key, <entity>id or activityid, statecode, statuscode)
//   mono CrmUpdater.exe <label> delete <entity> [query name]             (asks Yes/No in a message box: needs an X display)
// CSV files use ';' between fields and '"' around fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MiviLin.CRMUpdater.CRM;

namespace CrmUpdater
{
    static class Program
    {
        const char DataDelimiter = '"', FieldDelimiter = ';';

        static int Main(string[] args)
        {
            // Connection gets the arguments as label, user, password, domain, server, instance,
            // which is not their command-line order.
            if (args.Length == 7 && args[0] == "save")
            {
                // Drops any connection with the same label first, so saving again replaces it.
                List<Connection> connections = Connection.Load().Where(c => c.Label != args[1]).ToList();
                connections.Add(new Connection(args[1], args[5], args[6], args[4], args[2], args[3], 0));
                Connection.Save(connections);
                Console.WriteLine("Saved " + args[1]);
                return 0;
            }
            // The first argument is the label; an unknown label gives usage and exit 2.
            Connection connection = args.Length < 2 ? null : Connection.Load().FirstOrDefault(c => c.Label == args[0]);
            if (connection == null)
            {
                Console.Error.WriteLine("usage: see the top of Program.cs; save a connection first");
                return 2;
            }

            Updator updator = new Updator(connection);
            // A null message marks a row that went through.
            updator.RowUploadCompleted += (s, e) => Console.WriteLine("row {0}: {1}", e.RowIndex, e.Message ?? "done");
            updator.ErrorOccurred += (s, e) => Console.WriteLine("row {0}, column {1}: {2}", e.RowIndex, e.ColumnIndex, e.Exception.Message);
            updator.Login();
            // Status and Error are read only after Finished is set.
            WaitFor(updator);
            Console.WriteLine("Status: " + updator.Status);
            if (updator.Error)
                return 1;

            string entity = args.ElementAtOrDefault(2);
            // For get the query name comes after the file (index 4); for delete it comes right
            // after the entity (index 3).
            string queryName = args[1] == "get" ? args.ElementAtOrDefault(4) : args[1] == "delete" ? args.ElementAtOrDefault(3) : null;
            // Single throws if no saved query, or more than one, has that name. Without a name the
            // query stays null.
            QueryItem query = queryName == null ? null : updator.GetQueries(entity).Single(q => q.SavedQueryName == queryName);
            switch (args[1])
            {
                case "entities":
                    Console.WriteLine("Entities: " + string.Join(", ", updator.Entities.Select(e => e + " (" + updator.Metadata[e].ObjectTypeCode.Value + ")")));
                    break;
                case "queries":
                    foreach (QueryItem item in updator.GetQueries(entity))
                        Console.WriteLine("{0}: {1}", item.SavedQueryName, item.SavedQueryXml);
                    break;
                case "get":
                    System.Data.DataTable table = updator.GetRecords(query, entity);
                    // A null table ends with exit 1 and writes no file.
                    if (table == null)
                        return 1;
                    File.WriteAllText(args[3], table.ToCsv(DataDelimiter, FieldDelimiter));
                    Console.WriteLine("{0} records, columns {1}, written to {2}", table.Rows.Count,
                        string.Join(", ", table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName)), args[3]);
                    break;
                case "upload":
                    updator.UploadToCrm(File.ReadAllText(args[3]).FromCsv(DataDelimiter, FieldDelimiter), entity);
                    // Upload and setstate wait here so that ErrorCounter counts every row before
                    // it is printed.
                    WaitFor(updator);
                    break;
                case "setstate":
                    updator.ChangeStateInCrm(File.ReadAllText(args[3]).FromCsv(DataDelimiter, FieldDelimiter), entity);
                    WaitFor(updator);
                    break;
                case "delete":
                    updator.DeleteFromCrm(query, entity);
                    break;
                default:
                    Console.Error.WriteLine("unknown command " + args[1]);
                    return 2;
            }
            if (args[1] == "upload" || args[1] == "setstate")
                Console.WriteLine("Finished with {0} error(s)", updator.ErrorCounter);
            return updator.Error ? 1 : 0;
        }

        /// <summary>
        /// Polls every 100 ms and never returns if Finished stays false.
        /// </summary>
        static void WaitFor(Updator updator)
        {
            while (!updator.Finished)
                Thread.Sleep(100);
        }
    }
}
