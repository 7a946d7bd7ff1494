// Stand-in for the CRM 4.0 SDK's metadata types (Microsoft.Crm.Sdk.Metadata), written from the callers.
namespace Microsoft.Crm.Sdk.Metadata
{
    /// <summary>
    /// The SDK's CrmLabel holds localized labels (LocLabels and UserLocLabel); this stub keeps one
    /// Label and its LanguageCode.
    /// </summary>
    public class CrmLabel
    {
        public string Label { get; set; }
        public int LanguageCode { get; set; }
    }

    public class EntityMetadata
    {
        public string SchemaName { get; set; }
        public string LogicalName { get; set; }
        public string PrimaryKey { get; set; }
        public CrmNumber ObjectTypeCode { get; set; }
        public AttributeMetadata[] Attributes { get; set; }
        public CrmOwnershipTypes OwnershipType { get; set; }
        public CrmLabel Description { get; set; }
        public CrmLabel DisplayName { get; set; }
        public CrmLabel DisplayCollectionName { get; set; }
    }

    public class AttributeMetadata
    {
        public string SchemaName { get; set; }
        public string LogicalName { get; set; }
        public CrmAttributeType AttributeType { get; set; }
        public CrmLabel DisplayName { get; set; }
        public CrmLabel Description { get; set; }
        public CrmAttributeRequiredLevel RequiredLevel { get; set; }
    }

    public class StringAttributeMetadata : AttributeMetadata
    {
        public CrmNumber MaxLength { get; set; }
    }

    public class IntegerAttributeMetadata : AttributeMetadata
    {
        public CrmNumber MinValue { get; set; }
        public CrmNumber MaxValue { get; set; }
    }

    public class LookupAttributeMetadata : AttributeMetadata
    {
    }

    public class OneToManyMetadata
    {
        public string SchemaName { get; set; }
        public string ReferencedEntity { get; set; }
        public string ReferencingEntity { get; set; }
        public CrmAssociatedMenuBehavior AssociatedMenuBehavior { get; set; }
        public CrmAssociatedMenuGroup AssociatedMenuGroup { get; set; }
        public CrmLabel AssociatedMenuLabel { get; set; }
        public CrmNumber AssociatedMenuOrder { get; set; }
        public CrmCascadeType CascadeAssign { get; set; }
        public CrmCascadeType CascadeDelete { get; set; }
        public CrmCascadeType CascadeReparent { get; set; }
        public CrmCascadeType CascadeShare { get; set; }
        public CrmCascadeType CascadeUnshare { get; set; }
    }

    public enum AttributeType
    {
        String, Lookup, PrimaryKey, Memo, Integer, Boolean, DateTime, Decimal, Float, Money, Picklist, State, Status,
        Owner, Customer, UniqueIdentifier, PartyList, Virtual
    }
    /// <summary>
    /// The SDK's enum also has None and SystemRequired; this stub has only Recommended and
    /// Required.
    /// </summary>
    public enum AttributeRequiredLevel { Recommended, Required }
    /// <summary>
    /// The SDK's enum has further ownership types; this stub has only UserOwned.
    /// </summary>
    public enum OwnershipTypes { UserOwned }
    public enum AssociatedMenuBehavior { UseLabel }
    public enum AssociatedMenuGroup { Details }
    /// <summary>
    /// The SDK's enum also has NoCascade, RemoveLink and Restrict; this stub has only Cascade.
    /// </summary>
    public enum CascadeType { Cascade }

    public class CrmAttributeType
    {
        public CrmAttributeType() { }
        public CrmAttributeType(AttributeType value) { Value = value; }
        public AttributeType Value { get; set; }
    }

    public class CrmAttributeRequiredLevel
    {
        public CrmAttributeRequiredLevel() { }
        public CrmAttributeRequiredLevel(AttributeRequiredLevel value) { Value = value; }
        public AttributeRequiredLevel Value { get; set; }
    }

    public class CrmOwnershipTypes
    {
        public CrmOwnershipTypes(OwnershipTypes value) { Value = value; }
        public OwnershipTypes Value { get; set; }
    }

    public class CrmAssociatedMenuBehavior
    {
        public AssociatedMenuBehavior Value { get; set; }
    }

    public class CrmAssociatedMenuGroup
    {
        public CrmAssociatedMenuGroup(AssociatedMenuGroup value) { Value = value; }
        public AssociatedMenuGroup Value { get; set; }
    }

    public class CrmCascadeType
    {
        public CrmCascadeType(CascadeType value) { Value = value; }
        public CascadeType Value { get; set; }
    }
}
