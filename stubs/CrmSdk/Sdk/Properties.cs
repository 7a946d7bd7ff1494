// Stand-in for the CRM 4.0 SDK's property and value types (Microsoft.Crm.Sdk), written from the callers.
using System;

namespace Microsoft.Crm.Sdk
{
    public abstract class Property
    {
        public string Name { get; set; }

        /// <summary>The value the PropertyCollection indexer reads and writes.</summary>
        internal abstract object Content { get; set; }

        /// <summary>The value as the CRM stand-in keeps it in its data file.</summary>
        internal virtual string Text
        {
            get { return Convert.ToString(Content); }
            set { Content = value; }
        }

        /// <summary>The value a query condition compares with.</summary>
        internal virtual object MatchValue { get { return Content; } }
    }

    public class StringProperty : Property
    {
        public StringProperty() { }
        public StringProperty(string name, string value) { Name = name; Value = value; }

        public string Value { get; set; }
        internal override object Content { get { return Value; } set { Value = (string)value; } }
    }

    public class Key
    {
        public Key(Guid value) { Value = value; }

        public Guid Value { get; set; }
        public override string ToString() { return Value.ToString(); }
    }

    public class KeyProperty : Property
    {
        public KeyProperty() { }
        public KeyProperty(string name, Key value) { Name = name; Value = value; }

        public Key Value { get; set; }
        internal override object Content { get { return Value; } set { Value = (Key)value; } }
        internal override string Text { get { return Value.ToString(); } set { Value = new Key(new Guid(value)); } }
        internal override object MatchValue { get { return Value.Value; } }
    }

    /// <summary>
    /// The SDK's Lookup also carries a name; this stub keeps only type and Value.
    /// </summary>
    public class Lookup : CrmReference
    {
        public Lookup() { }
        public Lookup(string type, Guid value) { this.type = type; Value = value; }
    }

    public class LookupProperty : CrmReferenceProperty<Lookup>
    {
        public LookupProperty() { }
        public LookupProperty(string name, Lookup value) { Name = name; Value = value; }
    }

    public class CrmNumber : CrmValue<int>
    {
        public CrmNumber() { }
        public CrmNumber(int value) { Value = value; }
    }
}
