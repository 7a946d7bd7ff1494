using System;
using System.Net;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace MiviLin.CRM
{
    /// <summary>
    /// Builds the CRM web services (CrmService and MetadataService) for one organisation and passes calls on to them.
    /// </summary>
    public class CrmServiceWrapper
    {
        public CrmService Service { get; private set; }
        public MetadataService MetaDataService { get; private set; }

        /// <summary>
        /// Uses the connection settings of the program's config file (CrmConfiguration), signing in with Active Directory.
        /// </summary>
        public CrmServiceWrapper()
            : this(CrmConfiguration.Load())
        {
        }

        CrmServiceWrapper(CrmConfiguration config)
            : this(config.Username, config.Password, config.Domain, config.Url, config.Instance, null, AuthenticationType.AD)
        {
        }

        /// <summary>
        /// The onlineDomain is where CRM Online's Passport sign-in is asked for a ticket; that sign-in is not part of this class.
        /// </summary>
        public CrmServiceWrapper(string userName, string password, string domain, string url, string instance, string onlineDomain, AuthenticationType authenticationType)
        {
            string server = (url ?? "").TrimEnd('/');
            CrmAuthenticationToken token = new CrmAuthenticationToken { AuthenticationType = (int)authenticationType, OrganizationName = instance };
            ICredentials credentials = new NetworkCredential(userName, password, domain);

            Service = new CrmService { Url = server + "/MSCrmServices/2007/CrmService.asmx", Credentials = credentials, CrmAuthenticationTokenValue = token };
            MetaDataService = new MetadataService { Url = server + "/MSCrmServices/2007/MetadataService.asmx", Credentials = credentials, CrmAuthenticationTokenValue = token };
        }

        public Response Execute(Request request)
        {
            return Service.Execute(request);
        }

        public BusinessEntityCollection RetrieveMultiple(QueryBase query)
        {
            return Service.RetrieveMultiple(query);
        }

        public Guid Create(BusinessEntity entity)
        {
            return Service.Create(entity);
        }

        public void Update(BusinessEntity entity)
        {
            Service.Update(entity);
        }
    }
}
