using System;
using System.ComponentModel;
using System.Configuration;

namespace MiviLin.Elmah.Agent
{
    /// <summary>
    /// A configuration wrapper for the Service Configuration
    /// </summary>
    public class AgentConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Gets or sets the Agent Name
        /// </summary>
        /// <value>The name of the agent.</value>
        [ConfigurationProperty("AgentName", IsRequired = false)]
        public string AgentName
        {
            // Calling ToString means a stored null value would throw here.
            get { return this["AgentName"].ToString(); }
            set { this["AgentName"] = value; }
        }
        /// <summary>
        /// Gets or sets the Agent Description
        /// </summary>
        /// <value>The agent description.</value>
        [ConfigurationProperty("AgentDescription", IsRequired = false)]
        public string AgentDescription
        {
            get { return this["AgentDescription"].ToString(); }
            set { this["AgentDescription"] = value; }
        }

        /// <summary>
        /// Gets or sets the date the Agent was created
        /// </summary>
        /// <value>The agent created on.</value>
        [ConfigurationProperty("AgentCreatedOn", IsRequired = true)]
        public DateTime AgentCreatedOn
        {
            // The attribute is required, so reading the section fails when it is missing rather
            // than this cast meeting an absent value.
            get { return (DateTime)this["AgentCreatedOn"]; }
            set { this["AgentCreatedOn"] = value; }
        }

         /// <summary>
         /// Gets or sets the Location of the Elmah Error log XML files
        /// </summary>
        /// <value>The error XML source folder.</value>
        [ConfigurationProperty("ErrorXmlSourceFolder", IsRequired = true)]
        public string ErrorXmlSourceFolder
        {
            get { return this["ErrorXmlSourceFolder"].ToString(); }
            set { this["ErrorXmlSourceFolder"] = value; }
        }

        /// <summary>
        /// Gets or sets a file filter for any XML files to be processed as Elmah logs
        /// </summary>
        /// <value>The error XML file filter.</value>
        [ConfigurationProperty("ErrorXmlFileFilter", IsRequired = false, DefaultValue = "*.xml")]
        public string ErrorXmlFileFilter
        {
            // Falls back to "*.xml" when the attribute is omitted.
            get { return this["ErrorXmlFileFilter"].ToString(); }
            set { this["ErrorXmlFileFilter"] = value; }
        }

        /// <summary>
        /// Gets or sets a location for any failed Error XML entries
        /// </summary>
        /// <value>The invalid log file folder.</value>
        [ConfigurationProperty("InvalidLogFileFolder", IsRequired = true)]
        public string InvalidLogFileFolder
        {
            get { return this["InvalidLogFileFolder"].ToString(); }
            set { this["InvalidLogFileFolder"] = value; }
        }

        /// <summary>
        /// Gets or sets the web service URL.
        /// </summary>
        /// <value>The web service URL.</value>
        [ConfigurationProperty("ElmahWebServiceUrl", IsRequired = true)]
        public string ElmahWebServiceUrl
        {
            get { return this["ElmahWebServiceUrl"].ToString(); }
            set { this["ElmahWebServiceUrl"] = value; }
        }

        /// <summary>
        /// Builds the section in code rather than from the configuration file. Each value goes
        /// through its property setter.
        /// </summary>
        public AgentConfiguration(DateTime agentCreatedOn, string agentName, string agentDescription, string errorXmlSourceFolder, string errorXmlFileFilter, string invalidLogFileFolder, string elmahWebServiceUrl)
        {
            this.AgentCreatedOn = agentCreatedOn;
            this.AgentName = agentName;
            this.AgentDescription = agentDescription;
            this.ErrorXmlSourceFolder = errorXmlSourceFolder;
            this.ErrorXmlFileFilter = errorXmlFileFilter;
            this.InvalidLogFileFolder = invalidLogFileFolder;
            this.ElmahWebServiceUrl = elmahWebServiceUrl;
        }

        /// <summary>
        /// The configuration system builds the section through this parameterless constructor when
        /// reading the file, so it must stay.
        /// </summary>
        public AgentConfiguration()
        {
        }

        public static AgentConfiguration Load()
        {
            // Returns null when no section named "AgentConfiguration" is present, so callers must
            // check for null. The name must match the section name declared in the configuration
            // file.
            return (AgentConfiguration)ConfigurationManager.GetSection("AgentConfiguration");
        }
    }
}
