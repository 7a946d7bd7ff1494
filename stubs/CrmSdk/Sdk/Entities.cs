// Stand-in for the CRM 4.0 SDK's entity types (Microsoft.Crm.Sdk), written from the callers.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Crm.Sdk
{
    public abstract class BusinessEntity
    {
    }

    public class DynamicEntity : BusinessEntity
    {
        public DynamicEntity(string name) { Name = name; Properties = new PropertyCollection(); }

        public string Name { get; set; }
        public PropertyCollection Properties { get; set; }
    }

    public partial class BusinessEntityCollection
    {
        public BusinessEntityCollection() { BusinessEntities = new List<BusinessEntity>(); }
        public List<BusinessEntity> BusinessEntities { get; set; }
    }

    /// <summary>The properties of a DynamicEntity; the indexer reads and writes the property's value.</summary>
    public class PropertyCollection : IEnumerable<Property>
    {
        readonly List<Property> m_items = new List<Property>();

        public bool Contains(string name) { return m_items.Any(p => p.Name == name); }

        public object this[string name]
        {
            get { return m_items.First(p => p.Name == name).Content; }
            // A new name gets a KeyProperty for a Key, a LookupProperty for a Lookup, else a
            // StringProperty, which throws on a non-string value; the SDK also maps other CRM
            // value types.
            set
            {
                Property property = m_items.FirstOrDefault(p => p.Name == name);
                if (property == null)
                {
                    property = value is Key ? new KeyProperty() : value is Lookup ? (Property)new LookupProperty() : new StringProperty();
                    property.Name = name;
                    m_items.Add(property);
                }
                property.Content = value;
            }
        }

        public void Add(Property property) { m_items.Add(property); }
        public void AddRange(params Property[] properties) { m_items.AddRange(properties); }

        /// <summary>Replaces the property of the same name, or adds it.</summary>
        internal void Put(Property property)
        {
            m_items.RemoveAll(p => p.Name == property.Name);
            m_items.Add(property);
        }

        public IEnumerator<Property> GetEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
