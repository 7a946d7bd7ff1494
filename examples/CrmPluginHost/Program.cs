// Example: does CRM's part for the two plug-ins. Builds the target record from the arguments, runs
// MatchNamePlugin and PhonenumberCleanup at stage 10 (for contact, account and lead, where they are registered),
// stores the record in the CRM stand-in and prints its fields.
//   mono CrmPluginHost.exe Create <entity> field=value ...
//   mono CrmPluginHost.exe Update <entity> <id> field=value ...
// A field <entity>id (activityid for an activity) is the key; another field ending in "id" whose value is a Guid is a lookup to <field minus id>.
using System;
using System.Linq;
using System.Web.Services.Protocols;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;

namespace CrmPluginHost
{
    static class Program
    {
        static readonly string[] PluginEntities = { "contact", "account", "lead" };

        static int Main(string[] args)
        {
            // Update needs the id as its third argument, and every argument after the entity (or
            // the id) must hold '='; otherwise the program prints usage and exits with 2.
            if (args.Length < 2 || (args[0] != "Create" && args[0] != "Update") || (args[0] == "Update" && args.Length < 3)
                || args.Skip(args[0] == "Update" ? 3 : 2).Any(pair => !pair.Contains("=")))
            {
                Console.Error.WriteLine("usage: CrmPluginHost Create <entity> field=value ... | Update <entity> <id> field=value ...");
                return 2;
            }
            string message = args[0], entityName = args[1];
            DynamicEntity target = new DynamicEntity(entityName);
            if (message == "Update")
                target.Properties.Add(new KeyProperty(CrmStore.KeyName(entityName), new Key(new Guid(args[2]))));
            foreach (string pair in args.Skip(message == "Update" ? 3 : 2))
            {
                int equals = pair.IndexOf('=');
                // Splits at the first '=', so a value may contain more of them: "note=a=b" gives
                // field note and value "a=b".
                string field = pair.Substring(0, equals), value = pair.Substring(equals + 1);
                Guid id;
                // This is tested before the lookup rule because the key's name also ends in "id".
                // A key value that is not a Guid throws FormatException here, before any plug-in
                // runs.
                if (field == CrmStore.KeyName(entityName))
                    target.Properties.Add(new KeyProperty(field, new Key(new Guid(value))));
                else if (field.EndsWith("id") && Guid.TryParse(value, out id))
                    target.Properties.Add(new LookupProperty(field, new Lookup(field.Substring(0, field.Length - 2), id)));
                else
                    target.Properties.Add(new StringProperty(field, value));
            }

            CrmService service = new CrmService();
            // Known now for Update; for Create it comes from service.Create.
            Guid key = message == "Update" ? new Guid(args[2]) : Guid.Empty;
            try
            {
                if (PluginEntities.Contains(entityName))
                {
                    // Both run in this order on the same target, so PhonenumberCleanup sees any
                    // change MatchNamePlugin makes to it.
                    IPlugin[] plugins = { new MiviLin.CRM.Plugins.MatchNamePlugin(), new Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup() };
                    foreach (IPlugin plugin in plugins)
                        plugin.Execute(new PluginExecutionContext(message, 10, target));
                }
                if (message == "Create")
                    key = service.Create(target);
                else
                    service.Update(target);
            }
            catch (Exception e)
            {
                // Only plug-in rejections and SOAP faults become a message and exit 1; any other
                // exception ends the program.
                if (!(e is InvalidPluginExecutionException || e is SoapException))
                    throw;
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            QueryExpression query = new QueryExpression { EntityName = entityName, ColumnSet = new AllColumns(), Criteria = new FilterExpression() };
            query.Criteria.Conditions.Add(new ConditionExpression { AttributeName = CrmStore.KeyName(entityName), Operator = ConditionOperator.Equal, Values = new object[] { key } });
            RetrieveMultipleResponse stored = (RetrieveMultipleResponse)service.Execute(new RetrieveMultipleRequest { Query = query, ReturnDynamicEntities = true });
            // Single throws unless exactly one record has the key.
            DynamicEntity record = (DynamicEntity)stored.BusinessEntityCollection.BusinessEntities.Single();
            foreach (Property property in record.Properties)
                Console.WriteLine("{0}={1}", property.Name, record.Properties[property.Name]);
            return 0;
        }
    }
}
