// Stand-in for the CRM 4.0 web service proxy (Microsoft.Crm.SdkTypeProxy.CrmService), written from the callers.
// It does not call a server: it works on the CRM stand-in's data file (CrmStandIn.CrmStore).
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.SdkTypeProxy
{
    public class CrmAuthenticationToken
    {
        public int AuthenticationType { get; set; }
        public string OrganizationName { get; set; }
    }

    public partial class CrmService : ICrmService
    {
        /// <summary>
        /// Create, Update, Retrieve and RetrieveMultiple read none of these three, whereas the real
        /// proxy posts each call to Url with the credentials and the token.
        /// </summary>
        public string Url { get; set; }
        public ICredentials Credentials { get; set; }
        public CrmAuthenticationToken CrmAuthenticationTokenValue { get; set; }

        public Guid Create(BusinessEntity entity)
        {
            CrmStore store = CrmStore.Open();
            Guid id = store.Add((DynamicEntity)entity);
            store.Save();
            return id;
        }

        public void Update(BusinessEntity entity)
        {
            CrmStore store = CrmStore.Open();
            store.Merge((DynamicEntity)entity);
            store.Save();
        }

        public BusinessEntity Retrieve(string entityName, Guid id, ColumnSetBase columnSet)
        {
            // The columnSet argument is ignored and every stored column comes back, whereas CRM
            // returns only the columns asked for.
            DynamicEntity entity = CrmStore.Open().Find(entityName, id);
            if (entity == null)
                throw CrmStore.Fault(entityName + " With Id = " + id + " Does Not Exist");
            return ToTyped(entity);
        }

        public BusinessEntityCollection RetrieveMultiple(QueryBase query)
        {
            return RetrieveMultiple(query, false);
        }

        internal BusinessEntityCollection RetrieveMultiple(QueryBase query, bool returnDynamicEntities)
        {
            BusinessEntityCollection result = new BusinessEntityCollection();
            result.BusinessEntities.AddRange(Page(query, CrmStore.Open().Records(query.EntityName).Where(query.Matches), result)
                .Select(e => returnDynamicEntities ? e : ToTyped(e)));
            return result;
        }

        public Response Execute(Request request)
        {
            return request.Execute(this);
        }

        /// <summary>The SDK's typed class of the entity (e.g. contact) when it has one, filled from the record.</summary>
        internal static BusinessEntity ToTyped(DynamicEntity entity)
        {
            Type type = typeof(CrmService).Assembly.GetType(typeof(CrmService).Namespace + "." + entity.Name);
            if (type == null || !typeof(BusinessEntity).IsAssignableFrom(type))
                return entity;
            BusinessEntity typed = (BusinessEntity)Activator.CreateInstance(type);
            foreach (Property property in entity.Properties)
            {
                PropertyInfo info = type.GetProperty(property.Name);
                if (info != null && (property.Content == null || info.PropertyType.IsInstanceOfType(property.Content)))
                    info.SetValue(typed, property.Content, null);
            }
            return typed;
        }
    }

    public abstract class Request
    {
        /// <summary>Each request type carries its own execution against the CRM stand-in.</summary>
        internal abstract Response Execute(CrmService service);
    }

    public abstract class Response
    {
    }

    public class RetrieveMultipleRequest : Request
    {
        public QueryBase Query { get; set; }
        public bool ReturnDynamicEntities { get; set; }

        internal override Response Execute(CrmService service)
        {
            return new RetrieveMultipleResponse { BusinessEntityCollection = service.RetrieveMultiple(Query, ReturnDynamicEntities) };
        }
    }

    public class RetrieveMultipleResponse : Response
    {
        public BusinessEntityCollection BusinessEntityCollection { get; set; }
    }
}
