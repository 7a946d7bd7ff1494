// CRM server stand-in: the records of a CRM organisation, kept in one XML data file so that separate
// programs (installer, plug-in host, updater) see the same CRM. Not Microsoft code; the server is not rebuilt.
// Data file: the MIVILIN_CRM_DATA environment variable, else <LocalApplicationData>/MiviLin/crm-standin.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Crm.Sdk;

namespace CrmStandIn
{
    public partial class CrmStore
    {
        readonly XDocument m_doc;

        CrmStore(XDocument doc) { m_doc = doc; }

        public static string DataFile
        {
            get
            {
                return Environment.GetEnvironmentVariable("MIVILIN_CRM_DATA")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiviLin", "crm-standin.xml");
            }
        }

        public static CrmStore Open()
        {
            return new CrmStore(File.Exists(DataFile) ? XDocument.Load(DataFile) : new XDocument(new XElement("crm")));
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DataFile)));
            m_doc.Save(DataFile);
        }

        /// <summary>The top element of one part of the data file (records, entities, ...), added when missing.</summary>
        public XElement Section(string name)
        {
            XElement section = m_doc.Root.Element(name);
            if (section == null)
                m_doc.Root.Add(section = new XElement(name));
            return section;
        }

        public List<DynamicEntity> Records(string entityName)
        {
            return Section("records").Elements("record").Where(r => (string)r.Attribute("entity") == entityName).Select(ToEntity).ToList();
        }

        public DynamicEntity Find(string entityName, Guid id)
        {
            XElement record = FindRecord(entityName, id);
            return record == null ? null : ToEntity(record);
        }

        /// <summary>Stores a new record; gives it a new key unless it holds one, and returns the key.</summary>
        public Guid Add(DynamicEntity entity)
        {
            string keyName = KeyName(entity.Name);
            if (!entity.Properties.Contains(keyName))
                entity.Properties.Add(new KeyProperty(keyName, new Key(Guid.NewGuid())));
            else if (FindRecord(entity.Name, ((Key)entity.Properties[keyName]).Value) != null)
                throw Fault("Cannot insert duplicate key: " + entity.Name + " " + entity.Properties[keyName]);
            Section("records").Add(ToXml(entity));
            return ((Key)entity.Properties[keyName]).Value;
        }

        /// <summary>Writes the given properties over the stored record with the entity's key.</summary>
        public void Merge(DynamicEntity entity)
        {
            Guid id = ((Key)entity.Properties[KeyName(entity.Name)]).Value;
            XElement record = FindRecord(entity.Name, id);
            if (record == null)
                throw Fault(entity.Name + " With Id = " + id + " Does Not Exist");
            DynamicEntity stored = ToEntity(record);
            foreach (Property property in entity.Properties)
                stored.Properties.Put(property);
            record.ReplaceWith(ToXml(stored));
        }

        /// <summary>Activities (task, phone call, e-mail, ...) have the key activityid, as in CRM; other entities &lt;name&gt;id.</summary>
        public static string KeyName(string entityName)
        {
            return ActivityEntities.Contains(entityName) ? "activityid" : entityName + "id";
        }

        static readonly string[] ActivityEntities = { "appointment", "campaignactivity", "campaignresponse", "email", "fax", "incidentresolution",
            "letter", "opportunityclose", "orderclose", "phonecall", "quoteclose", "serviceappointment", "task" };

        XElement FindRecord(string entityName, Guid id)
        {
            return Section("records").Elements("record")
                .FirstOrDefault(r => (string)r.Attribute("entity") == entityName && (Guid)r.Attribute("id") == id);
        }

        static XElement ToXml(DynamicEntity entity)
        {
            return new XElement("record",
                new XAttribute("entity", entity.Name),
                new XAttribute("id", entity.Properties[KeyName(entity.Name)].ToString()),
                entity.Properties.Where(p => !CrmNullableValue.IsEmpty(p.Content)).Select(ToXml));
        }

        static DynamicEntity ToEntity(XElement record)
        {
            DynamicEntity entity = new DynamicEntity((string)record.Attribute("entity"));
            entity.Properties.AddRange(record.Elements("property").Select(ToProperty).ToArray());
            return entity;
        }

        /// <summary>A property as the data file keeps it: its name, its class and its value as text.</summary>
        internal static XElement ToXml(Property property)
        {
            return new XElement("property", new XAttribute("name", property.Name), new XAttribute("type", property.GetType().FullName), property.Text);
        }

        internal static Property ToProperty(XElement element)
        {
            Property property = (Property)Activator.CreateInstance(typeof(Property).Assembly.GetType((string)element.Attribute("type"), true));
            property.Name = (string)element.Attribute("name");
            property.Text = element.Value;
            return property;
        }

        /// <summary>The error a CRM web service call ends in (a SoapException with a detail node).</summary>
        public static SoapException Fault(string message)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode detail = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            detail.InnerXml = "<error><description>" + SecurityElement.Escape(message) + "</description></error>";
            return new SoapException(message, SoapException.ServerFaultCode, "", detail);
        }
    }
}
