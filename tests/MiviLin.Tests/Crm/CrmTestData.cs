using System;
using System.IO;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Xunit;

namespace MiviLin.Tests.Crm
{
    /// <summary>Tests that use the CRM stand-in run one at a time: its data file comes from a process-wide setting.</summary>
    [CollectionDefinition("CRM stand-in", DisableParallelization = true)]
    public class CrmStandInCollection
    {
    }

    /// <summary>Points the CRM stand-in at a fresh data file for one test.</summary>
    public abstract class CrmTestData : IDisposable
    {
        /// <summary>
        /// Each test gets its own file name, so no test sees records that another test left behind.
        /// </summary>
        readonly string m_file = Path.Combine(Path.GetTempPath(), "crm-test-" + Guid.NewGuid() + ".xml");

        protected CrmTestData()
        {
            // CrmStore.DataFile reads this variable on every access, so every store opened in this
            // process during the test uses the fresh file.
            Environment.SetEnvironmentVariable("MIVILIN_CRM_DATA", m_file);
        }

        public void Dispose()
        {
            // Clearing the variable sends later stores back to the default file. File.Delete does
            // not throw when the test never saved a store.
            Environment.SetEnvironmentVariable("MIVILIN_CRM_DATA", null);
            File.Delete(m_file);
        }

        protected static Guid Store(string entityName, params Property[] properties)
        {
            DynamicEntity entity = new DynamicEntity(entityName);
            entity.Properties.AddRange(properties);
            return new CrmService().Create(entity);
        }

        /// <summary>Runs the plug-in at stage 10 the way CRM calls it and returns the target it changed.</summary>
        protected static DynamicEntity Run(IPlugin plugin, string message, string entityName, params Property[] properties)
        {
            DynamicEntity target = new DynamicEntity(entityName);
            target.Properties.AddRange(properties);
            plugin.Execute(new PluginExecutionContext(message, 10, target));
            return target;
        }
    }
}
