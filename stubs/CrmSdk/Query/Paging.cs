// Stand-in for the CRM 4.0 SDK's column sets and paging (Microsoft.Crm.Sdk.Query), written from the callers.
// The CRM stand-in applies both when it retrieves records (CrmService.Page).
using System.Collections.Generic;

namespace Microsoft.Crm.Sdk.Query
{
    public partial class QueryExpression
    {
        public QueryExpression() { }
        public QueryExpression(string entityName) { EntityName = entityName; }

        public PagingInfo PageInfo { get; set; }
    }

    /// <summary>The attributes a query returns.</summary>
    public class ColumnSet : ColumnSetBase
    {
        public ColumnSet() { Attributes = new List<string>(); }

        public List<string> Attributes { get; private set; }

        public void AddColumns(params string[] columns) { Attributes.AddRange(columns); }
    }

    /// <summary>Which page (from 1, of Count records) a query returns.</summary>
    public class PagingInfo
    {
        public int Count { get; set; }
        public int PageNumber { get; set; }
        public string PagingCookie { get; set; }
    }
}

namespace Microsoft.Crm.Sdk
{
    public partial class BusinessEntityCollection
    {
        public string PagingCookie { get; set; }
    }
}
