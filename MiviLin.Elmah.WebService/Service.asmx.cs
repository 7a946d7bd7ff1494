/*
 * Receives error reports and agent heartbeats over SOAP and also serves the heartbeat interval.
 * LogError passes the error XML and id to MiviLinElmahErrorService, and HeartbeatInterval parses a
 * string read from a custom configuration section. Both heartbeat methods find or create an Agent,
 * stamp its last heartbeat and save it through AgentService. They log any exception and swallow
 * it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Services;
using log4net;
using log4net.Config;
using MiviLin.Elmah.Data;
using MiviLin.Elmah.Logic;
using Agent = MiviLin.Elmah.Data.Agent;

namespace MiviLin.Elmah.WebService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Service : System.Web.Services.WebService
    {

        public Service() {

            // This runs on every construction, so log4net is configured from the application's own
            // config file and watched for changes before any method logs.
            var configFile = new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            XmlConfigurator.ConfigureAndWatch(configFile);
            _logger.Info("Service constructed");
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(Service));

        [WebMethod]
        public int LogError(string errorXml, Guid errorId)
        {
            _logger.Debug(string.Concat("Logging error : ", errorId));
            var errorService = new MiviLinElmahErrorService();
            // SaveError's result is cast to int to form the SOAP reply.
            return (int)errorService.SaveError(errorXml, errorId);
        }

        [WebMethod()]
        public int HeartbeatInterval()
        {
            var interval = MiviLinElmahConfiguration.Load().HeartbeatInterval;
            // The setting is stored as text, so a missing or non-numeric value makes int.Parse
            // throw here.
            return int.Parse(interval);
        }

        /// <summary>
        /// This method is obsolete, please use the HeartbeatInterval method.
        /// </summary>
        [WebMethod()]
        [Obsolete("This method is obsolete, please use the HeartbeatInterval method.")]
        public int GetHeartBeatInterval()
        {
            return this.HeartbeatInterval();
        }


        /// <summary>
        /// This method is obsolete, 
        /// please use the SetHeartbeat method (and pass a HeartbeatRequest object).
        /// </summary>
        [WebMethod]
        [Obsolete("This method is obsolete, please use the SetHeartbeat method.")]
        public void OnHeartBeat(DateTime dateTime, string agentName)
        {
            try
            {
                _logger.Debug(string.Concat("OnHeartBeat : ", agentName));
                AgentService agentService = new AgentService();
                // Agents are matched by name alone, taking the first match, so two agents sharing
                // a name cannot be told apart here.
                Agent agent = agentService.Provider.Context.Agents.FirstOrDefault(
                    a => a.Name == agentName);

                if (agent == null)
                {
                    // An unknown name registers a new agent, using the name as its description and
                    // the caller's time as its creation time.
                    agent = new Agent
                    {
                        Id = Guid.NewGuid(),
                        Name = agentName,
                        Description = agentName,
                        CreatedOn = dateTime,
                        IsActive = true,
                    };
                }

                // Set for both found and newly created agents.
                agent.LastHeartBeat = dateTime;

                agentService.Save(agent);
            }
            catch (Exception ex)
            {
                // The caller receives no error, because the exception is only logged.
                _logger.Error(ex);
            }
        }

        [WebMethod]
        public void SetHeartbeat(HeartbeatRequest request)
        {
            try
            {
                _logger.Debug("SetHeartbeat : " + request.Name);
                AgentService agentService = new AgentService();
                // Agents are identified by creation time together with name, so one name can map
                // to several agents.
                Agent agent = agentService.GetByCreatedOn(request.CreatedOn, request.Name);

                // A match whose name differs from the request produces a new agent rather than a
                // rename. For example, the same CreatedOn with name "B" instead of "A" saves a
                // second record.
                if (agent == null || agent.Name != request.Name)
                {
                    agent = new Agent
                    {
                        Id = Guid.NewGuid(),
                        Name = request.Name,
                        CreatedOn = request.CreatedOn,
                        IsActive = true
                    };
                }

                agent.LastHeartBeat = request.Current;

                // A new agent keeps no description unless the request supplies one.
                if (!String.IsNullOrEmpty(request.Description)
                    && request.Description != agent.Description) //empty string would overwrite existing description 
                {
                    agent.Description = request.Description;
                }

                agentService.Save(agent);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }

    public class MiviLinElmahConfiguration : ConfigurationSection
    {

        [ConfigurationProperty("HeartbeatInterval", IsRequired = false)]
        public string HeartbeatInterval
        {
            get { return base["HeartbeatInterval"].ToString(); }
            set { base["HeartbeatInterval"] = value; }

        }

        public MiviLinElmahConfiguration(string heartbeatInterval)
        {
            HeartbeatInterval = heartbeatInterval;
        }

        public MiviLinElmahConfiguration(){}

        public static MiviLinElmahConfiguration Load()
        {
            // The section must be registered under exactly this name. The cast requires it to be
            // declared with this type.
            return ((MiviLinElmahConfiguration)ConfigurationManager.GetSection("MiviLinElmahConfiguration"));
        }
    }

    /// <summary>
    /// CreatedOn and Name identify the agent, and Current becomes its last heartbeat.
    /// </summary>
    public class HeartbeatRequest
    {
        public DateTime Current { get; set; }

        public DateTime CreatedOn { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
