using System;
using System.Linq;
using MiviLin.Elmah.Logic;
using MiviLin.Elmah.WebService;
using MiviLin.Tests.ElmahLogic;
using Xunit;

namespace MiviLin.Tests.WebService
{
    /// <summary>
    /// Each web method through the Service class as the site creates it, on a test database made from the script.
    /// </summary>
    [Collection("ElmahDatabase")]
    public class ServiceTests
    {
        public ServiceTests()
        {
            // Each test starts from a newly created database, so Single() below sees only that
            // test's rows.
            ElmahDatabase.Create();
        }

        [Fact]
        public void LogError_StoresTheErrorAndRefusesOtherXml()
        {
            Guid id = Guid.NewGuid();
            string xml = ElmahDatabase.ErrorXml(id, "shop", "m", "/", "", ElmahDatabase.Googlebot, "83.134.1.2", DateTime.Now);

            Assert.Equal(0, new Service().LogError(xml, id));
            // XML that is not an error is refused with an XmlException, and nothing is stored for
            // it.
            Assert.Throws<System.Xml.XmlException>(() => new Service().LogError("<notAnError errorId=\"" + Guid.NewGuid() + "\" />", Guid.NewGuid()));

            Assert.Equal(id, new MiviLinElmahErrorService().Provider.Context.ELMAH_Errors.Single().ErrorId);
        }

        [Fact]
        public void HeartbeatInterval_IsTheConfiguredValue()
        {
            Assert.Equal(10000, new Service().HeartbeatInterval());
        }

        [Fact]
        public void SetHeartbeat_CreatesTheAgentThenUpdatesIt()
        {
            DateTime createdOn = new DateTime(2026, 12, 1, 8, 0, 0);
            new Service().SetHeartbeat(new HeartbeatRequest { Current = DateTime.Now.AddHours(-1), CreatedOn = createdOn, Name = "web01", Description = "first" });
            // The same name updates the first agent rather than adding one. Current is now, so it
            // counts as alive.
            new Service().SetHeartbeat(new HeartbeatRequest { Current = DateTime.Now, CreatedOn = createdOn, Name = "web01", Description = "second" });

            var agent = new AgentService().GetAllAgents(null, null).Single();
            Assert.Equal("web01 second True", agent.Name + " " + agent.Description + " " + agent.IsAlive);
        }

        [Fact]
        public void OnHeartBeat_CreatesTheAgentByNameThenUpdatesIt()
        {
            // An hour-old first heartbeat, then a current one: the single agent is alive only if
            // the second call updated it.
            new Service().OnHeartBeat(DateTime.Now.AddHours(-1), "web02");
            new Service().OnHeartBeat(DateTime.Now, "web02");

            var agent = new AgentService().GetAllAgents(null, null).Single();
            Assert.Equal("web02 True", agent.Name + " " + agent.IsAlive);
        }
    }
}
