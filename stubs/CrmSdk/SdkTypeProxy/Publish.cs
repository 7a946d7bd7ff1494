// Stand-in for the CRM 4.0 SDK's PublishAllXmlRequest (Microsoft.Crm.SdkTypeProxy), written from the callers.
namespace Microsoft.Crm.SdkTypeProxy
{
    public class PublishAllXmlRequest : Request
    {
        /// <summary>The CRM stand-in uses metadata as soon as it is created: nothing is left to publish.</summary>
        internal override Response Execute(CrmService service)
        {
            return new PublishAllXmlResponse();
        }
    }

    public class PublishAllXmlResponse : Response
    {
    }
}
