// CRM server stand-in: the execution context CRM hands a plug-in; the host that runs the plug-ins fills it in.
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;

namespace CrmStandIn
{
    public class PluginExecutionContext : IPluginExecutionContext
    {
        public PluginExecutionContext(string messageName, int stage, DynamicEntity target)
        {
            MessageName = messageName;
            Stage = stage;
            InputParameters = new PropertyBag();
            InputParameters.Properties["target"] = target;
        }

        public PropertyBag InputParameters { get; private set; }
        public int Stage { get; private set; }
        public string MessageName { get; private set; }

        public ICrmService CreateCrmService(bool useCurrentUserId)
        {
            return new CrmService();
        }
    }
}
