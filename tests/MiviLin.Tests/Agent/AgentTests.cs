/*
 * Runs the agent's Program.Beat once over a temporary error folder and checks what it does with
 * each file, against the web service site that WebServiceFixture serves at the URL in the test
 * App.config. Each test builds its own AgentConfiguration under a new temp root, and InOwnFolder
 * deletes that root afterwards whether the test passes or fails. The first test covers new,
 * already logged, malformed, wrongly rooted and unmatched files. The second points the agent at a
 * closed port and checks that no file is touched.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MiviLin.Elmah.Agent;
using MiviLin.Elmah.Agent.ElmahWebService;
using MiviLin.Tests.Elmah;
using MiviLin.Tests.ElmahLogic;
using Xunit;

namespace MiviLin.Tests.Agent
{
    /// <summary>
    /// The web service site on the agent's URL of the test App.config, served unless it answers.
    /// </summary>
    public class WebServiceFixture : SiteFixture
    {
        public WebServiceFixture()
        {
            Serve("MiviLin.Elmah.WebService", AgentConfiguration.Load().ElmahWebServiceUrl);
        }
    }

    /// <summary>
    /// The agent's pass over a folder, against the web service site.
    /// </summary>
    public class AgentTests : IClassFixture<WebServiceFixture>
    {
        [Fact]
        public void PassLogsAndRemovesFilesAndMovesInvalidOnes()
        {
            InOwnFolder(root =>
            {
                var configuration = Configuration(root, AgentConfiguration.Load().ElmahWebServiceUrl);
                var service = new Service { Url = configuration.ElmahWebServiceUrl };
                // Logging loggedId first makes error-logged.xml a duplicate. The test expects
                // LogError to return 0 for an id it has not seen, and later to return 1 for newId,
                // which shows that the beat sent error-new.xml.
                Guid newId = Guid.NewGuid(), loggedId = Guid.NewGuid();
                Assert.Equal(0, service.LogError(ErrorXml(loggedId), loggedId));
                var fresh = Write(configuration, "error-new.xml", ErrorXml(newId));
                var already = Write(configuration, "error-logged.xml", ErrorXml(loggedId));
                // Both the truncated document and the well-formed one whose root is not error are
                // expected to end up in the invalid folder rather than be logged.
                var broken = Write(configuration, "error-broken.xml", "<error errorId=");
                var refused = Write(configuration, "error-order.xml", "<order errorId=\"" + Guid.NewGuid() + "\"/>");
                // notes.txt does not match the error-*.xml pattern, so the beat must leave it
                // where it is.
                var other = Write(configuration, "notes.txt", "not matched by the filter");
                // A file of the same name already in the invalid folder checks that moving
                // error-broken.xml still succeeds when the destination exists.
                File.WriteAllText(Path.Combine(configuration.InvalidLogFileFolder, "error-broken.xml"), "moved by an earlier beat");

                // When the service is reachable, the beat is expected to return the service's own
                // heartbeat interval, not the -1 passed in.
                Assert.Equal(service.HeartbeatInterval(), Program.Beat(configuration, service, -1));

                Assert.False(File.Exists(fresh));
                Assert.False(File.Exists(already));
                Assert.False(File.Exists(broken));
                Assert.False(File.Exists(refused));
                Assert.True(File.Exists(Path.Combine(configuration.InvalidLogFileFolder, "error-broken.xml")));
                Assert.True(File.Exists(Path.Combine(configuration.InvalidLogFileFolder, "error-order.xml")));
                Assert.True(File.Exists(other));
                Assert.Equal(1, service.LogError(ErrorXml(newId), newId));
            });
        }

        [Fact]
        public void UnreachableServiceLeavesFilesForTheNextBeat()
        {
            InOwnFolder(root =>
            {
                // Binding to port 0 gets a free port from the system, and stopping the listener
                // leaves nothing listening on it, so the agent's requests to that URL fail.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                var configuration = Configuration(root, new UriBuilder(AgentConfiguration.Load().ElmahWebServiceUrl) { Port = port }.Uri.ToString());
                var file = Write(configuration, "error-new.xml", ErrorXml(Guid.NewGuid()));

                // When the service cannot be reached, the beat is expected to hand back the
                // interval it was given, unchanged.
                Assert.Equal(1234, Program.Beat(configuration, new Service { Url = configuration.ElmahWebServiceUrl }, 1234));

                Assert.True(File.Exists(file));
            });
        }

        /// <summary>
        /// The root is removed with everything under it, even when the test throws.
        /// </summary>
        private static void InOwnFolder(Action<string> test)
        {
            var root = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid());
            try
            {
                test(root);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        private static AgentConfiguration Configuration(string root, string url)
        {
            var configuration = new AgentConfiguration(new DateTime(2026, 1, 1), "AgentTests", "agent tests",
                Path.Combine(root, "errors"), "error-*.xml", Path.Combine(root, "invalid"), url);
            Directory.CreateDirectory(configuration.ErrorXmlSourceFolder);
            Directory.CreateDirectory(configuration.InvalidLogFileFolder);
            return configuration;
        }

        private static string Write(AgentConfiguration configuration, string name, string content)
        {
            var path = Path.Combine(configuration.ErrorXmlSourceFolder, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static string ErrorXml(Guid errorId)
        {
            return ElmahDatabase.ErrorXml(errorId, "AgentTests", "agent test", "/", "", ElmahDatabase.Firefox, "83.134.1.2", DateTime.Now);
        }
    }
}
