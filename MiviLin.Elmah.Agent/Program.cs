using System;
using System.IO;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using MiviLin.Elmah.Agent.ElmahWebService;

namespace MiviLin.Elmah.Agent
{
    /// <summary>
    /// Starts the agent as a console program that runs until stopped (Mono has no Windows service manager).
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The web service's LogStatus.Failed.
        /// </summary>
        private const int Failed = 2;

        public static void Main()
        {
            var configuration = AgentConfiguration.Load();
            var service = new Service { Url = configuration.ElmahWebServiceUrl };
            // 30000 ms is only the starting wait. It is kept while no beat has reached the
            // service.
            var interval = 30000;
            while (true)
            {
                // Beat hands back the last known interval when the service can't be reached, so
                // the loop keeps waiting that long.
                interval = Beat(configuration, service, interval);
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Sends a heartbeat, then each error XML file of the source folder.
        /// When the service can't be reached, that is logged and the files wait for the next beat.
        /// </summary>
        /// <returns>The service's heartbeat interval in milliseconds, else the given one.</returns>
        public static int Beat(AgentConfiguration configuration, Service service, int interval)
        {
            try
            {
                // The interval is read first. If the service is down, this throws, which skips the
                // heartbeat and all files and leaves the interval unchanged.
                interval = service.HeartbeatInterval();
                service.SetHeartbeat(new HeartbeatRequest
                {
                    Current = DateTime.Now,
                    CreatedOn = configuration.AgentCreatedOn,
                    Name = configuration.AgentName,
                    Description = configuration.AgentDescription
                });

                // Any exception that is not a SoapException, such as an IO error, ends this beat.
                // The remaining files stay in the folder for the next beat.
                foreach (var file in Directory.GetFiles(configuration.ErrorXmlSourceFolder, configuration.ErrorXmlFileFilter))
                {
                    Send(configuration, service, file);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0:u} Beat failed, files wait for the next one: {1}", DateTime.Now, ex.Message);
            }

            return interval;
        }

        /// <summary>
        /// Logs one file: removed once logged, moved to the invalid folder when it can't be logged (Failed, not error XML,
        /// or a fault the service answers for it).
        /// </summary>
        private static void Send(AgentConfiguration configuration, Service service, string file)
        {
            var xml = File.ReadAllText(file);
            // Guid.Empty marks the file as not error XML. This covers a parse failure and a
            // missing or malformed errorId attribute.
            var errorId = Guid.Empty;
            try
            {
                errorId = new Guid((string)XElement.Parse(xml).Attribute("errorId"));
            }
            catch (Exception)
            {
                // not error XML
            }

            // The status stays Failed when there is no errorId or the service faults, so the file
            // goes to the invalid folder.
            var status = Failed;
            try
            {
                if (errorId != Guid.Empty)
                {
                    status = service.LogError(xml, errorId);
                }
            }
            catch (SoapException)
            {
                // the service's fault for this file: it can't be logged
            }

            if (status == Failed)
            {
                // This copies with overwrite and then deletes, instead of moving, so a file of the
                // same name already in the invalid folder is replaced rather than stopping the
                // beat.
                File.Copy(file, Path.Combine(configuration.InvalidLogFileFolder, Path.GetFileName(file)), true);
                File.Delete(file);
                Console.WriteLine("{0:u} Not logged, moved to the invalid folder: {1}", DateTime.Now, file);
            }
            else
            {
                File.Delete(file);
                Console.WriteLine("{0:u} Logged: {1}", DateTime.Now, file);
            }
        }
    }
}
