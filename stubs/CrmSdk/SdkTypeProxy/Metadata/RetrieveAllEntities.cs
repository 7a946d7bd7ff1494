// Stand-in for the CRM 4.0 SDK's RetrieveAllEntitiesRequest (Microsoft.Crm.SdkTypeProxy.Metadata), written from the
// callers: the metadata the CRM stand-in holds, plus metadata derived from the records of built-in entities.
using System.Linq;
using CrmStandIn;
using Microsoft.Crm.Sdk.Metadata;

namespace Microsoft.Crm.Sdk.Metadata
{
    public enum MetadataItems
    {
        IncludeAttributes = 2
    }
}

namespace Microsoft.Crm.SdkTypeProxy.Metadata
{
    public class RetrieveAllEntitiesRequest : MetadataServiceRequest
    {
        public MetadataItems MetadataItems { get; set; }

        internal override MetadataServiceResponse Execute(MetadataService service)
        {
            CrmService.CheckUrl(service.Url);
            return new RetrieveAllEntitiesResponse { CrmMetadata = CrmStore.Open().AllEntities().ToArray() };
        }
    }

    public class RetrieveAllEntitiesResponse : MetadataServiceResponse
    {
        public EntityMetadata[] CrmMetadata { get; set; }
    }
}
