// Stand-in for the CRM 4.0 SDK's query types (Microsoft.Crm.Sdk.Query), written from the callers.
// The CRM stand-in evaluates a query on its records through Matches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CrmStandIn;

namespace Microsoft.Crm.Sdk.Query
{
    public abstract class QueryBase
    {
        public string EntityName { get; set; }
        public ColumnSetBase ColumnSet { get; set; }

        internal abstract bool Matches(DynamicEntity entity);
    }

    public partial class QueryExpression : QueryBase
    {
        public FilterExpression Criteria { get; set; }
        public bool Distinct { get; set; }

        internal override bool Matches(DynamicEntity entity) { return Criteria == null || Criteria.Matches(entity); }
    }

    public abstract class ColumnSetBase
    {
    }

    public class AllColumns : ColumnSetBase
    {
    }

    public enum LogicalOperator
    {
        And,
        Or
    }

    /// <summary>
    /// The SDK's FilterExpression also takes nested filters (Filters); this stub has only
    /// Conditions, joined with And or Or.
    /// </summary>
    public class FilterExpression
    {
        public FilterExpression() { Conditions = new List<ConditionExpression>(); }

        public LogicalOperator FilterOperator { get; set; }
        public List<ConditionExpression> Conditions { get; private set; }

        internal bool Matches(DynamicEntity entity)
        {
            return FilterOperator == LogicalOperator.And ? Conditions.All(c => c.Matches(entity)) : Conditions.Any(c => c.Matches(entity));
        }
    }

    /// <summary>
    /// The SDK's enum has many more operators (Like, GreaterThan, In and others); this stub has
    /// only these four.
    /// </summary>
    public enum ConditionOperator
    {
        Equal,
        NotEqual,
        Null,
        NotNull
    }

    public class ConditionExpression
    {
        public string AttributeName { get; set; }
        public ConditionOperator Operator { get; set; }
        public object[] Values { get; set; }

        internal bool Matches(DynamicEntity entity)
        {
            Property property = entity.Properties.FirstOrDefault(p => p.Name == AttributeName);
            object value = property == null ? null : property.MatchValue;
            switch (Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture),
                        Convert.ToString(Values[0], CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotEqual:
                    return !string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture),
                        Convert.ToString(Values[0], CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                default:
                    throw CrmStore.Fault("The CRM stand-in does not evaluate " + Operator);
            }
        }
    }
}
