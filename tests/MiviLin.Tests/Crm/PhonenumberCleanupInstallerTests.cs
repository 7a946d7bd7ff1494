/*
 * Runs the phone number cleanup installer as a separate process under mono, then checks what it
 * left in the CRM store. It should have created the country and area code entities and filled them
 * with every record from Country.Load and AreaCode.Load. Each area code should point at Belgium's
 * new id, and there should be a Create step and an Update step for account, contact and lead. The
 * installer writes files into its working folder, so it runs in a temporary folder that is removed
 * afterwards even when the run fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using MiviLin.CRM.Plugins.PhonenumberCleanupInstaller;
using Xunit;

namespace MiviLin.Tests.Crm
{
    [Collection("CRM stand-in")]
    public class PhonenumberCleanupInstallerTests : CrmTestData
    {
        [Fact]
        public void InstallerCreatesEntitiesUploadsRecordsWithMappedCountryIdsAndRegistersTheSteps()
        {
            // The installer with its config and PluginRegistration.exe beside it, in a folder of its own: it writes its
            // registration files in the working folder.
            string folder = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                // Copies the installer, its config, the registration tool and the two assemblies
                // they load out of the test output folder.
                foreach (string file in new[] { "PhonenumberCleanupInstaller.exe", "PhonenumberCleanupInstaller.exe.config", "PluginRegistration.exe", "Microsoft.Crm.Sdk.dll", "MiviLin.CRM.dll" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
                // Redirecting standard output requires UseShellExecute to be false. The output is
                // only scanned for the word "Exception", because the exit code is not checked.
                ProcessStartInfo start = new ProcessStartInfo("mono", "PhonenumberCleanupInstaller.exe")
                    { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
                using (Process installer = Process.Start(start))
                    // read to the end once PluginRegistration.exe, which the installer starts without waiting, has ended too
                    Assert.DoesNotContain("Exception", installer.StandardOutput.ReadToEnd());
            }
            finally
            {
                // The delete is recursive, so it also removes the registration files that the
                // installer wrote.
                Directory.Delete(folder, true);
            }

            // The store is reopened after the process ends, so it reads what the installer saved
            // rather than cached state.
            CrmStore store = CrmStore.Open();
            Assert.Contains(store.Entities(), e => e.LogicalName == "new_country");
            Assert.Contains(store.Entities(), e => e.LogicalName == "new_areacode");
            var countries = store.Records("new_country");
            Assert.Equal(Country.Load().Count, countries.Count);
            // Belgium's id is the key the installer created, not one from the source data, so the
            // area code lookups below show that ids were mapped.
            Guid belgium = ((Key)countries.Single(c => (string)c.Properties["new_name"] == "Belgium").Properties["new_countryid"]).Value;
            var areaCodes = store.Records("new_areacode");
            Assert.Equal(AreaCode.Load().Count, areaCodes.Count);
            Assert.All(areaCodes, a => Assert.Equal(belgium, ((Lookup)a.Properties["new_countryid"]).Value));
            // Sorting the message and entity pairs makes the check independent of the order in
            // which steps were registered.
            Assert.Equal(new[] { "Create account", "Create contact", "Create lead", "Update account", "Update contact", "Update lead" },
                store.Records("sdkmessageprocessingstep").Select(s => s.Properties["messagename"] + " " + s.Properties["primaryentityname"]).OrderBy(s => s));
        }
    }
}
