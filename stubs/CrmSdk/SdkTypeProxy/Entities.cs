// Stand-in for the CRM 4.0 SDK's typed entity classes (Microsoft.Crm.SdkTypeProxy): only the fields callers read.
using Microsoft.Crm.Sdk;

namespace Microsoft.Crm.SdkTypeProxy
{
    public class contact : BusinessEntity
    {
        public string firstname { get; set; }
        public string lastname { get; set; }
    }

    public class account : BusinessEntity
    {
        public string name { get; set; }
    }

    public class lead : BusinessEntity
    {
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string companyname { get; set; }
    }
}
