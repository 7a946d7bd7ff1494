// Stand-in for the CRM 4.0 SDK's further property and value types (Microsoft.Crm.Sdk), written from the callers
// (the CRM updater maps each attribute type to one of them and back to text).
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CrmStandIn;

namespace Microsoft.Crm.Sdk
{
    /// <summary>A value that can be sent empty (IsNull) to clear the attribute; the CRM stand-in does not store empty values.</summary>
    public abstract class CrmNullableValue
    {
        public bool IsNull { get; set; }
        public bool IsNullSpecified { get; set; }

        internal static bool IsEmpty(object value)
        {
            CrmNullableValue nullable = value as CrmNullableValue;
            return value == null || (nullable != null && nullable.IsNull);
        }
    }

    /// <summary>A property whose value the CRM stand-in keeps as text (Format/Parse) and compares by MatchValue.</summary>
    public abstract class CrmValueProperty<T> : Property where T : class
    {
        public T Value { get; set; }
        internal override object Content { get { return Value; } set { Value = (T)value; } }
        internal override string Text { get { return Format(Value); } set { Value = Parse(value); } }
        internal abstract string Format(T value);
        internal abstract T Parse(string text);
    }

    /// <summary>A value of the form type + id (Lookup, Owner, Customer), stored as "type:id".</summary>
    public abstract class CrmReference : CrmNullableValue
    {
        public string type { get; set; }
        public Guid Value { get; set; }
        public override string ToString() { return Value.ToString(); }
    }

    public class Owner : CrmReference
    {
        public Owner() { }
        public Owner(string type, Guid value) { this.type = type; Value = value; }
    }

    public class Customer : CrmReference
    {
        public Customer() { }
        public Customer(string type, Guid value) { this.type = type; Value = value; }
    }

    public abstract class CrmReferenceProperty<T> : CrmValueProperty<T> where T : CrmReference, new()
    {
        internal override string Format(T value) { return value.type + ":" + value.Value; }
        internal override T Parse(string text) { return new T { type = text.Substring(0, text.IndexOf(':')), Value = new Guid(text.Substring(text.IndexOf(':') + 1)) }; }
        internal override object MatchValue { get { return Value.Value; } }
    }

    public class OwnerProperty : CrmReferenceProperty<Owner> { }
    public class CustomerProperty : CrmReferenceProperty<Customer> { }

    /// <summary>A CRM value holding one number, flag or id.</summary>
    public abstract class CrmValue<T> : CrmNullableValue
    {
        public T Value { get; set; }
        public override string ToString() { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
    }

    public class Status : CrmValue<int> { }
    public class Picklist : CrmValue<int> { }

    public class CrmMoney : CrmValue<decimal>
    {
        public CrmMoney() { }
        public CrmMoney(decimal value) { Value = value; }
    }

    public class CrmDecimal : CrmValue<decimal>
    {
        public CrmDecimal() { }
        public CrmDecimal(decimal value) { Value = value; }
    }

    public class CrmFloat : CrmValue<double>
    {
        public CrmFloat() { }
        public CrmFloat(double value) { Value = value; }
    }

    public class CrmBoolean : CrmValue<bool>
    {
        public CrmBoolean() { }
        public CrmBoolean(bool value) { Value = value; }
    }

    public class UniqueIdentifier : CrmValue<Guid>
    {
        /// <summary>An empty id.</summary>
        public UniqueIdentifier() { IsNull = true; }
        public UniqueIdentifier(Guid value) { Value = value; }
    }

    /// <summary>Holds the property's value as T and stores it as invariant text.</summary>
    public abstract class CrmValueProperty<TValue, T> : CrmValueProperty<TValue> where TValue : CrmValue<T>, new()
    {
        internal override string Format(TValue value) { return value.ToString(); }
        internal override TValue Parse(string text) { return new TValue { Value = (T)(typeof(T) == typeof(Guid) ? new Guid(text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)) }; }
        internal override object MatchValue { get { return Value.Value; } }
    }

    public class StatusProperty : CrmValueProperty<Status, int> { }
    public class PicklistProperty : CrmValueProperty<Picklist, int> { }
    public class CrmMoneyProperty : CrmValueProperty<CrmMoney, decimal> { }
    public class CrmDecimalProperty : CrmValueProperty<CrmDecimal, decimal> { }
    public class CrmFloatProperty : CrmValueProperty<CrmFloat, double> { }
    public class CrmBooleanProperty : CrmValueProperty<CrmBoolean, bool> { }
    public class UniqueIdentifierProperty : CrmValueProperty<UniqueIdentifier, Guid> { }
    public class CrmNumberProperty : CrmValueProperty<CrmNumber, int> { }

    /// <summary>The state of a record by name (e.g. Active); SetState requests write it.</summary>
    public class StateProperty : Property
    {
        public string Value { get; set; }
        internal override object Content { get { return Value; } set { Value = (string)value; } }
    }

    /// <summary>A date and time as text; UserTime is that text read as a date.</summary>
    public class CrmDateTime : CrmNullableValue
    {
        public CrmDateTime() { }
        public CrmDateTime(string value) { Value = value; }

        public string Value { get; set; }
        public DateTime UserTime { get { return DateTime.Parse(Value, CultureInfo.CurrentCulture); } }
        public override string ToString() { return Value; }
    }

    public class CrmDateTimeProperty : CrmValueProperty<CrmDateTime>
    {
        internal override string Format(CrmDateTime value) { return value.Value; }
        internal override CrmDateTime Parse(string text) { return new CrmDateTime(text); }
    }

    /// <summary>Records inside a record (an activity's parties); stored as XML text.</summary>
    public class DynamicEntityArrayProperty : CrmValueProperty<DynamicEntity[]>
    {
        internal override string Format(DynamicEntity[] value)
        {
            return new XElement("entities", value.Select(e => new XElement("entity", new XAttribute("name", e.Name), e.Properties.Select(CrmStore.ToXml))))
                .ToString(SaveOptions.DisableFormatting);
        }

        internal override DynamicEntity[] Parse(string text)
        {
            return XElement.Parse(text).Elements("entity").Select(e =>
            {
                DynamicEntity entity = new DynamicEntity((string)e.Attribute("name"));
                entity.Properties.AddRange(e.Elements("property").Select(CrmStore.ToProperty).ToArray());
                return entity;
            }).ToArray();
        }
    }
}
