// Stand-in for the CRM 4.0 SDK's requests and typed query entities the CRM updater calls (Microsoft.Crm.SdkTypeProxy),
// written from the callers. Each runs against the CRM stand-in's data file (CrmStandIn.CrmStore); a bulk deletion
// job runs at once instead of being scheduled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.SdkTypeProxy
{
    public partial class CrmService
    {
        /// <summary>Returns the page the query asks for (PageInfo) with only the columns it asks for (ColumnSet).</summary>
        static IEnumerable<DynamicEntity> Page(QueryBase query, IEnumerable<DynamicEntity> records, BusinessEntityCollection result)
        {
            List<DynamicEntity> list = records.ToList();
            QueryExpression expression = query as QueryExpression;
            PagingInfo page = expression == null ? null : expression.PageInfo;
            if (page != null && page.Count > 0)
            {
                int number = Math.Max(page.PageNumber, 1);
                // The cookie holds only the page number, and this code never reads it back, so a
                // later page comes from PageNumber alone. The CRM server's cookie also marks the
                // first and last record of the page.
                result.PagingCookie = "<cookie page=\"" + number + "\" />";
                list = list.Skip((number - 1) * page.Count).Take(page.Count).ToList();
            }
            ColumnSet columns = query.ColumnSet as ColumnSet;
            if (columns != null)
                foreach (DynamicEntity entity in list)
                {
                    Property[] kept = entity.Properties.Where(p => columns.Attributes.Contains(p.Name)).ToArray();
                    entity.Properties = new PropertyCollection();
                    entity.Properties.AddRange(kept);
                }
            return list;
        }

        /// <summary>A web service proxy only reaches an http(s) address: the stand-in checks it where a program signs in.</summary>
        internal static void CheckUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new WebException("Invalid CRM web service URL \"" + url + "\": the server must be an http:// or https:// address");
        }
    }

    public class WhoAmIRequest : Request
    {
        /// <summary>The stand-in keeps no user records: a user's id is derived from the sign-in name.</summary>
        internal override Response Execute(CrmService service)
        {
            CrmService.CheckUrl(service.Url);
            NetworkCredential credential = service.Credentials as NetworkCredential;
            string user = credential == null ? "" : (credential.Domain + "\\" + credential.UserName).ToLowerInvariant();
            using (MD5 md5 = MD5.Create())
                return new WhoAmIResponse { UserId = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(user))) };
        }
    }

    public class WhoAmIResponse : Response
    {
        public Guid UserId { get; set; }
    }

    /// <summary>Turns a fetch XML's entity, attributes and top-level filter conditions into a QueryExpression.</summary>
    public class FetchXmlToQueryExpressionRequest : Request
    {
        static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>
        {
            { "eq", ConditionOperator.Equal }, { "ne", ConditionOperator.NotEqual }, { "null", ConditionOperator.Null }, { "not-null", ConditionOperator.NotNull }
        };

        public string FetchXml { get; set; }

        internal override Response Execute(CrmService service)
        {
            XElement entity = XElement.Parse(FetchXml).Element("entity");
            XElement filter = entity.Element("filter");
            if (entity.Element("link-entity") != null || (filter != null && filter.Element("filter") != null))
                throw CrmStore.Fault("The CRM stand-in does not convert linked entities or nested filters");
            // Order elements and the fetch's count and page attributes are dropped, whereas CRM
            // carries them into Orders and PageInfo.
            QueryExpression query = new QueryExpression((string)entity.Attribute("name"));
            if (entity.Element("all-attributes") != null)
                query.ColumnSet = new AllColumns();
            else
            {
                ColumnSet columns = new ColumnSet();
                columns.AddColumns(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
                query.ColumnSet = columns;
            }
            if (filter != null)
            {
                query.Criteria = new FilterExpression { FilterOperator = (string)filter.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And };
                foreach (XElement condition in filter.Elements("condition"))
                {
                    ConditionOperator op;
                    if (!Operators.TryGetValue((string)condition.Attribute("operator"), out op))
                        throw CrmStore.Fault("The CRM stand-in does not convert the operator " + (string)condition.Attribute("operator"));
                    query.Criteria.Conditions.Add(new ConditionExpression
                    {
                        AttributeName = (string)condition.Attribute("attribute"),
                        Operator = op,
                        Values = condition.Attribute("value") == null ? new object[0] : new object[] { (string)condition.Attribute("value") }
                    });
                }
            }
            return new FetchXmlToQueryExpressionResponse { Query = query };
        }
    }

    public class FetchXmlToQueryExpressionResponse : Response
    {
        public QueryExpression Query { get; set; }
    }

    public class BulkDeleteRequest : Request
    {
        public string JobName { get; set; }
        public QueryBase[] QuerySet { get; set; }
        public CrmDateTime StartDateTime { get; set; }
        public string RecurrencePattern { get; set; }
        public bool SendEmailNotification { get; set; }
        public Guid[] ToRecipients { get; set; }
        public Guid[] CCRecipients { get; set; }

        /// <summary>Deletes every record that one of the queries matches.</summary>
        internal override Response Execute(CrmService service)
        {
            // StartDateTime, RecurrencePattern and the notification fields are ignored and no job
            // id is returned, whereas CRM queues an asynchronous job and answers with its id.
            CrmStore store = CrmStore.Open();
            foreach (QueryBase query in QuerySet)
                store.Delete(query.EntityName, query.Matches);
            store.Save();
            return new BulkDeleteResponse();
        }
    }

    public class BulkDeleteResponse : Response
    {
    }

    /// <summary>A system view of an entity.</summary>
    public class savedquery : BusinessEntity
    {
        public string name { get; set; }
        public string fetchxml { get; set; }
        public string layoutxml { get; set; }
    }

    /// <summary>A view a user saved.</summary>
    public class userquery : BusinessEntity
    {
        public string name { get; set; }
        public string fetchxml { get; set; }
        public string layoutxml { get; set; }
    }
}
