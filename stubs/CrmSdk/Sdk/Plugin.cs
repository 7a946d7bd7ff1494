// Stand-in for the CRM 4.0 SDK's plug-in types (Microsoft.Crm.Sdk), written from the callers.
using System;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;

namespace Microsoft.Crm.Sdk
{
    public interface IPlugin
    {
        void Execute(IPluginExecutionContext context);
    }

    /// <summary>
    /// The SDK's interface has more members, such as OutputParameters and PrimaryEntityName; this
    /// stub declares only these four.
    /// </summary>
    public interface IPluginExecutionContext
    {
        PropertyBag InputParameters { get; }
        int Stage { get; }
        string MessageName { get; }
        ICrmService CreateCrmService(bool useCurrentUserId);
    }

    public interface ICrmService
    {
        BusinessEntity Retrieve(string entityName, Guid id, ColumnSetBase columnSet);
        Response Execute(Request request);
    }

    public class PropertyBag
    {
        public PropertyBag() { Properties = new PropertyBagCollection(); }
        public PropertyBagCollection Properties { get; private set; }
    }

    public class PropertyBagCollection : Dictionary<string, object>
    {
        public bool Contains(string name) { return ContainsKey(name); }
    }

    public class InvalidPluginExecutionException : Exception
    {
        public InvalidPluginExecutionException(string message, Exception inner) : base(message, inner) { }
    }
}
