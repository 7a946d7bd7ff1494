/*
 * Maps the error-log database onto LINQ to SQL. A DataContext subclass exposes each table through
 * GetTable<T>, and plain classes whose Table and Column attributes bind properties to table and
 * column names; a Column with no Name uses the property name. The caller supplies the connection;
 * ElmahDataProvider creates it from configuration. Filter rules are linked to XPath strings
 * through ErrorFilterRuleXPathMap, one row per rule and XPath pair.
 */
using System;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Xml.Linq;

namespace MiviLin.Elmah.Data
{
    /// <summary>
    /// The ELMAH database (ElmahDatabase.sql): logged errors, agents and the error filter rules.
    /// </summary>
    public class ElmahDataContext : DataContext
    {
        /// <summary>
        /// The connection may arrive unopened; DataContext opens it when a query or SubmitChanges
        /// needs it.
        /// </summary>
        public ElmahDataContext(IDbConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// Each property returns the context's table for that type. Queries built on it are
        /// deferred and run only when enumerated.
        /// </summary>
        public Table<ELMAH_Error> ELMAH_Errors
        {
            get { return GetTable<ELMAH_Error>(); }
        }

        public Table<Agent> Agents
        {
            get { return GetTable<Agent>(); }
        }

        public Table<XPath> XPaths
        {
            get { return GetTable<XPath>(); }
        }

        public Table<ErrorFilterRule> ErrorFilterRules
        {
            get { return GetTable<ErrorFilterRule>(); }
        }

        public Table<ErrorFilterRuleXPathMap> ErrorFilterRuleXPathMaps
        {
            get { return GetTable<ErrorFilterRuleXPathMap>(); }
        }
    }

    [Table(Name = "ELMAH_Error")]
    public class ELMAH_Error
    {
        /// <summary>
        /// The Guid key identifies an error, so identity tracking holds at most one object per
        /// ErrorId within a context.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public Guid ErrorId { get; set; }

        [Column]
        public DateTime HappeningTime { get; set; }

        [Column]
        public string ApplicationName { get; set; }

        [Column]
        public string HostName { get; set; }

        [Column]
        public string ErrorMessage { get; set; }

        [Column]
        public string ExceptionType { get; set; }

        [Column]
        public string ErrorType { get; set; }

        /// <summary>
        /// An int level that Utility.GetErrorLevelImageName groups into 0–1, 2–3 and 4 or more.
        /// </summary>
        [Column]
        public int ErrorLevel { get; set; }

        [Column]
        public string Source { get; set; }

        [Column]
        public string UserName { get; set; }

        [Column]
        public int StatusCode { get; set; }

        [Column]
        public string AppliedRules { get; set; }

        /// <summary>
        /// The full error document is stored in an xml column. UpdateCheck.Never keeps it out of
        /// the concurrency check on update and delete, because SQL Server cannot compare xml
        /// values.
        /// </summary>
        [Column(DbType = "Xml", UpdateCheck = UpdateCheck.Never)]
        public XElement AllXml { get; set; }
    }

    [Table(Name = "Agent")]
    public class Agent
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public string Description { get; set; }

        [Column]
        public DateTime CreatedOn { get; set; }

        [Column]
        public DateTime LastHeartBeat { get; set; }

        [Column]
        public bool IsActive { get; set; }
    }

    [Table(Name = "XPath")]
    public class XPath
    {
        [Column(IsPrimaryKey = true)]
        public int Id { get; set; }

        [Column]
        public string XPathString { get; set; }
    }

    [Table(Name = "ErrorFilterRule")]
    public class ErrorFilterRule
    {
        [Column(IsPrimaryKey = true)]
        public int Id { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public int Level { get; set; }

        [Column]
        public string Type { get; set; }
    }

    [Table(Name = "ErrorFilterRuleXPathMap")]
    public class ErrorFilterRuleXPathMap
    {
        /// <summary>
        /// XPathId and ErrorFilterRuleId are both marked as key columns, so together they form a
        /// composite key: the same pair can't appear twice, but one rule may map to many XPaths.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public int XPathId { get; set; }

        [Column(IsPrimaryKey = true)]
        public int ErrorFilterRuleId { get; set; }
    }
}
