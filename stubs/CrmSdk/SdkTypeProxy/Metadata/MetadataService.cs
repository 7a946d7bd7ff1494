// Stand-in for the CRM 4.0 metadata web service proxy (Microsoft.Crm.SdkTypeProxy.Metadata), written from the callers.
// It does not call a server: each request runs against the CRM stand-in's data file (CrmStandIn.CrmStore).
using System.Net;

namespace Microsoft.Crm.SdkTypeProxy.Metadata
{
    public partial class MetadataService
    {
        public string Url { get; set; }
        public ICredentials Credentials { get; set; }
        public CrmAuthenticationToken CrmAuthenticationTokenValue { get; set; }

        public MetadataServiceResponse Execute(MetadataServiceRequest request)
        {
            return request.Execute(this);
        }
    }

    public abstract class MetadataServiceRequest
    {
        /// <summary>Each request type carries its own execution against the CRM stand-in.</summary>
        internal abstract MetadataServiceResponse Execute(MetadataService service);
    }

    public abstract class MetadataServiceResponse
    {
    }
}
