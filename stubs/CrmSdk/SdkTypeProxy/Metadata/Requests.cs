// Stand-in for the CRM 4.0 SDK's metadata requests (Microsoft.Crm.SdkTypeProxy.Metadata), written from the callers;
// each records what it creates in the CRM stand-in's data file.
using CrmStandIn;
using Microsoft.Crm.Sdk.Metadata;

namespace Microsoft.Crm.SdkTypeProxy.Metadata
{
    public class CreateEntityRequest : MetadataServiceRequest
    {
        public EntityMetadata Entity { get; set; }
        public StringAttributeMetadata PrimaryAttribute { get; set; }
        public bool HasActivities { get; set; }
        public bool HasNotes { get; set; }

        /// <summary>
        /// HasActivities and HasNotes are ignored here, whereas in CRM they let the new entity take
        /// activities and notes.
        /// </summary>
        internal override MetadataServiceResponse Execute(MetadataService service)
        {
            CrmStore store = CrmStore.Open();
            string name = store.AddEntity(Entity.SchemaName);
            store.AddAttribute(name, PrimaryAttribute.SchemaName, AttributeType.String);
            store.Save();
            return new CreateEntityResponse();
        }
    }

    public class CreateEntityResponse : MetadataServiceResponse
    {
    }

    public class CreateAttributeRequest : MetadataServiceRequest
    {
        public string EntityName { get; set; }
        public AttributeMetadata Attribute { get; set; }

        internal override MetadataServiceResponse Execute(MetadataService service)
        {
            CrmStore store = CrmStore.Open();
            store.AddAttribute(EntityName, Attribute.SchemaName, Attribute.AttributeType.Value);
            store.Save();
            return new CreateAttributeResponse();
        }
    }

    public class CreateAttributeResponse : MetadataServiceResponse
    {
    }

    public class CreateOneToManyRequest : MetadataServiceRequest
    {
        public LookupAttributeMetadata Lookup { get; set; }
        public OneToManyMetadata OneToManyRelationship { get; set; }

        /// <summary>
        /// Only the lookup column is recorded, whereas CRM also creates the relationship itself.
        /// </summary>
        internal override MetadataServiceResponse Execute(MetadataService service)
        {
            CrmStore store = CrmStore.Open();
            store.AddAttribute(OneToManyRelationship.ReferencingEntity, Lookup.SchemaName, AttributeType.Lookup);
            store.Save();
            return new CreateOneToManyResponse();
        }
    }

    public class CreateOneToManyResponse : MetadataServiceResponse
    {
    }
}
