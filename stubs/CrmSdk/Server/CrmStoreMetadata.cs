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
            return Section("entities").Elements("entity").Select(e => NewEntityMetadata((string)e.Attribute("name"), (string)e.Attribute("key"), (int)e.Attribute("typecode"),
                e.Elements("attribute").Select(a => NewAttributeMetadata((string)a.Attribute("name"), (AttributeType)Enum.Parse(typeof(AttributeType), (string)a.Attribute("type"))))))
                .ToList();
        }

        /// <summary>An entity's metadata as the stand-in hands it out: schema name and logical name are the same.</summary>
        static EntityMetadata NewEntityMetadata(string name, string primaryKey, int typeCode, IEnumerable<AttributeMetadata> attributes)
        {
            return new EntityMetadata
            {
                SchemaName = name,
                LogicalName = name,
                PrimaryKey = primaryKey,
                ObjectTypeCode = new CrmNumber(typeCode),
                Attributes = attributes.ToArray()
            };
        }

        static AttributeMetadata NewAttributeMetadata(string name, AttributeType type)
        {
            return new AttributeMetadata { SchemaName = name, LogicalName = name, AttributeType = new CrmAttributeType(type) };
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
