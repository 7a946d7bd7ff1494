// Stand-in for the CRM 4.0 SDK's helper code (Microsoft.Crm.Sdk.Utility), written from the callers.
using Microsoft.Crm.Sdk.Metadata;

namespace Microsoft.Crm.Sdk.Utility
{
    public static class CrmServiceUtility
    {
        public static CrmLabel CreateSingleLabel(string label, int languageCode)
        {
            return new CrmLabel { Label = label, LanguageCode = languageCode };
        }
    }
}
