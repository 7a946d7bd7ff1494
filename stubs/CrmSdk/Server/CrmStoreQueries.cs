// CRM server stand-in: what the CRM updater asks beyond records and stored metadata — metadata of built-in
// entities derived from their records, deleting the records a query matches, and setting a record's state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;

namespace CrmStandIn
{
    public partial class CrmStore
    {
        /// <summary>The object type codes of the built-in entities the stand-in meets; others without metadata get 0.</summary>
        static readonly Dictionary<string, int> BuiltInTypeCodes = new Dictionary<string, int>
        {
            { "account", 1 }, { "contact", 2 }, { "lead", 4 }, { "savedquery", 1039 }, { "userquery", 4230 }
        };

        /// <summary>The stored metadata, and for each other entity with records metadata made from the properties of its records.</summary>
        public List<EntityMetadata> AllEntities()
        {
            List<EntityMetadata> entities = Entities();
            foreach (string name in Section("records").Elements("record").Select(r => (string)r.Attribute("entity")).Distinct().ToList())
            {
                if (entities.Any(e => e.LogicalName == name))
                    continue;
                int typeCode;
                // An entity that is not listed and has no stored metadata gets type code 0 here,
                // while every CRM entity has its own nonzero code.
                BuiltInTypeCodes.TryGetValue(name, out typeCode);
                entities.Add(NewEntityMetadata(name, KeyName(name), typeCode,
                    Records(name).SelectMany(r => r.Properties).GroupBy(p => p.Name).Select(g => NewAttributeMetadata(g.Key, AttributeTypeOf(g.First())))));
            }
            return entities;
        }

        /// <summary>The attribute type a property class holds: KeyProperty a PrimaryKey, CrmNumberProperty an Integer, ...</summary>
        static AttributeType AttributeTypeOf(Property property)
        {
            string name = property.GetType().Name.Replace("Property", "").Replace("Crm", "");
            name = name == "Key" ? "PrimaryKey" : name == "Number" ? "Integer" : name == "DynamicEntityArray" ? "PartyList" : name;
            return (AttributeType)Enum.Parse(typeof(AttributeType), name);
        }

        public void Delete(string entityName, Func<DynamicEntity, bool> matches)
        {
            Section("records").Elements("record").Where(r => (string)r.Attribute("entity") == entityName && matches(ToEntity(r))).Remove();
        }

        /// <summary>Writes statecode (the state's name) and statuscode of the record with that id.</summary>
        public void SetState(string entityName, Guid id, string state, int status)
        {
            DynamicEntity entity = new DynamicEntity(entityName);
            entity.Properties.AddRange(new KeyProperty(KeyName(entityName), new Key(id)), new StateProperty { Name = "statecode", Value = state },
                new StatusProperty { Name = "statuscode", Value = new Status { Value = status } });
            Merge(entity);
        }
    }
}
