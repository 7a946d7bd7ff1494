// CRM server stand-in: the entity metadata (logical name, primary key, object type code, attributes)
// kept in the same data file as the records.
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
        /// <summary>Custom entities get object type codes from 10000 on, as in CRM.</summary>
        const int FirstCustomTypeCode = 10000;

        public List<EntityMetadata> Entities()
        {
            return Section("entities").Elements("entity").Select(e => new EntityMetadata
            {
                SchemaName = (string)e.Attribute("name"),
                LogicalName = (string)e.Attribute("name"),
                PrimaryKey = (string)e.Attribute("key"),
                ObjectTypeCode = new CrmNumber((int)e.Attribute("typecode")),
                Attributes = e.Elements("attribute").Select(a => new AttributeMetadata
                {
                    SchemaName = (string)a.Attribute("name"),
                    LogicalName = (string)a.Attribute("name"),
                    AttributeType = new CrmAttributeType((AttributeType)Enum.Parse(typeof(AttributeType), (string)a.Attribute("type")))
                }).ToArray()
            }).ToList();
        }

        /// <summary>Adds an entity with its primary key attribute (<c>&lt;name&gt;id</c>); returns its logical name.</summary>
        public string AddEntity(string schemaName)
        {
            string name = schemaName.ToLowerInvariant();
            if (FindEntity(name) != null)
                throw Fault("An entity with the name " + name + " already exists");
            XElement entities = Section("entities");
            entities.Add(new XElement("entity", new XAttribute("name", name), new XAttribute("key", name + "id"),
                new XAttribute("typecode", FirstCustomTypeCode + entities.Elements("entity").Count())));
            AddAttribute(name, name + "id", AttributeType.PrimaryKey);
            return name;
        }

        public void AddAttribute(string entityName, string schemaName, AttributeType type)
        {
            XElement entity = FindEntity(entityName);
            if (entity == null)
                throw Fault("Could not find entity " + entityName);
            string name = schemaName.ToLowerInvariant();
            if (entity.Elements("attribute").Any(a => (string)a.Attribute("name") == name))
                throw Fault("An attribute with the name " + name + " already exists on " + entityName);
            entity.Add(new XElement("attribute", new XAttribute("name", name), new XAttribute("type", type)));
        }

        XElement FindEntity(string name)
        {
            return Section("entities").Elements("entity").FirstOrDefault(e => (string)e.Attribute("name") == name);
        }
    }
}
