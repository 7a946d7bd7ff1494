using System;
using System.Linq;
using System.Reflection;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using MiviLin.CRM.Plugins.PhonenumberCleanupInstaller;
using Xunit;

namespace MiviLin.Tests.Crm
{
    [Collection("CRM stand-in")]
    public class PhonenumberCleanupInstallerTests : CrmTestData
    {
        [Fact]
        public void InstallerCreatesEntitiesAndUploadsRecordsWithMappedCountryIds()
        {
            Type installer = typeof(Country).Assembly.GetType("MiviLin.CRM.Plugins.PhonenumberCleanupInstaller.PhonenumberCleanupInstaller");
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            installer.GetField("m_service", flags).SetValue(null, new CrmService());
            installer.GetField("m_metadataService", flags).SetValue(null, new MetadataService());

            installer.GetMethod("createNewEntities", flags).Invoke(null, null);
            installer.GetMethod("populateNewEntities", flags).Invoke(null, null);

            CrmStore store = CrmStore.Open();
            EntityMetadata areaCode = store.Entities().Single(e => e.LogicalName == "new_areacode");
            Assert.Equal("new_areacodeid", areaCode.PrimaryKey);
            Assert.Equal(AttributeType.Lookup, areaCode.Attributes.Single(a => a.LogicalName == "new_countryid").AttributeType.Value);
            Assert.Contains(store.Entities(), e => e.LogicalName == "new_country");

            var countries = store.Records("new_country");
            Assert.Equal(Country.Load().Count, countries.Count);
            Guid belgium = ((Key)countries.Single(c => (string)c.Properties["new_name"] == "Belgium").Properties["new_countryid"]).Value;
            var areaCodes = store.Records("new_areacode");
            Assert.Equal(AreaCode.Load().Count, areaCodes.Count);
            Assert.All(areaCodes, a => Assert.Equal(belgium, ((Lookup)a.Properties["new_countryid"]).Value));
        }

        [Fact]
        public void EveryAreaCodeBelongsToACountryOfCountryLoad()
        {
            var countryIds = Country.Load().Select(c => c.Id).ToList();

            Assert.All(AreaCode.Load(), a => Assert.Contains(a.CountryId, countryIds));
        }
    }
}
