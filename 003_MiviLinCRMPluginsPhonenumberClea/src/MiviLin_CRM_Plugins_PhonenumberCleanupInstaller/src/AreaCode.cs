using System;

namespace MiviLin.CRM.Plugins.PhonenumberCleanupInstaller
{
    partial class AreaCode
    {
        public Guid CountryId { get; set; }
        public string Name { get; set; }
        public string Areacode { get; set; }
    }
}
