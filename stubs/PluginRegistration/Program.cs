// Stand-in for the CRM 4.0 SDK's PluginRegistration.exe (command-line import only):
//   PluginRegistration.exe /c:<connections file> /f:<registration xml> /cl:<connection label> /op:import /org:<organisation>
// Reads the two files and records each <Step> as an sdkmessageprocessingstep record in the CRM stand-in.
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk;
using CrmStandIn;

namespace PluginRegistration
{
    static class Program
    {
        static int Main(string[] args)
        {
            var options = args.Where(a => a.StartsWith("/") && a.Contains(":"))
                              .ToDictionary(a => a.Substring(1, a.IndexOf(':') - 1), a => a.Substring(a.IndexOf(':') + 1));
            XElement connection = XDocument.Load(options["c"]).Root.Elements("CrmConnection").First(c => (string)c.Element("Label") == options["cl"]);
            Console.WriteLine("Connecting to {0}, organisation {1}, as {2}\\{3}", (string)connection.Element("DiscoveryServerName"),
                options["org"], (string)connection.Element("UserDomain"), (string)connection.Element("UserName"));

            foreach (XElement solution in XDocument.Load(options["f"]).Root.Elements("Solution"))
            {
                Console.WriteLine("Assembly {0}", (string)solution.Attribute("Assembly"));
                foreach (XElement step in solution.Descendants("Step"))
                {
                    Guid id = new Guid((string)step.Attribute("Id"));
                    DynamicEntity record = new DynamicEntity("sdkmessageprocessingstep");
                    record.Properties.AddRange(new KeyProperty("sdkmessageprocessingstepid", new Key(id)),
                        new StringProperty("name", (string)step.Attribute("Description")),
                        new StringProperty("messagename", (string)step.Attribute("MessageName")),
                        new StringProperty("primaryentityname", (string)step.Attribute("PrimaryEntityName")),
                        new StringProperty("stage", (string)step.Attribute("Stage")),
                        new StringProperty("plugintypename", (string)step.Attribute("PluginTypeName")));
                    CrmStore store = CrmStore.Open();
                    if (store.Find(record.Name, id) != null)
                        store.Merge(record);
                    else
                        store.Add(record);
                    store.Save();
                    Console.WriteLine("Registered step: {0} of {1}, stage {2}, {3}", (string)step.Attribute("MessageName"),
                        (string)step.Attribute("PrimaryEntityName"), (string)step.Attribute("Stage"), (string)step.Attribute("PluginTypeName"));
                }
            }
            return 0;
        }
    }
}
