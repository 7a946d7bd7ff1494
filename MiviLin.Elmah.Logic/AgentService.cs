/*
 * Reads and writes agent records through the inherited provider's data context. It finds one agent
 * by exact creation time and name, builds a list of agents flagged alive or dead from their last
 * heartbeat, and inserts or updates an agent on save. The provider comes from the constructor or
 * is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviLin.Elmah.Logic
{
    using MiviLin.Elmah.Data;

    public class AgentService : ElmahService<Agent>
    {
        public AgentService()
        {
        }

        public AgentService(ElmahDataProvider provider)
        {
            Provider = provider;
        }

        public MiviLin.Elmah.Data.Agent GetByCreatedOn(DateTime creationDate, string agentName)
        {
            // Returns null when no agent matches both the creation time and the name.
            return Provider.Context.Agents.Where(agent => agent.CreatedOn == creationDate && agent.Name == agentName).FirstOrDefault();
        }

        /// <summary>
        /// Gets the list of agents
        /// </summary>
        public IList<Agent> GetAllAgents(int? deathHeartbeats, int? heartbeatInterval)
        {
            // Missing settings default to 6 heartbeats of 30000 ms each.
            if (!deathHeartbeats.HasValue)
                deathHeartbeats = 6;

            if (!heartbeatInterval.HasValue)
                heartbeatInterval = 30000;

            return (from agent in Provider.Context.Agents
                    select new Agent(agent.Name, agent.Description,
                        agent.LastHeartBeat, agent.CreatedOn,
                        (((DateTime.Now - agent.LastHeartBeat).TotalMilliseconds <
                            (deathHeartbeats * heartbeatInterval)))
                                ? true : false
                    )).ToList<Agent>();

        }

        /// <summary>
        /// Saves the agent to the database
        /// </summary>
        public void Save(MiviLin.Elmah.Data.Agent agent)
        {
            // Queues an insert only when the agent is not found in the table. SubmitChanges then
            // writes that insert or any pending edits.
            if (!Provider.Context.Agents.Contains(agent))
            {
                Provider.Context.Agents.InsertOnSubmit(agent);
            }
            Provider.Context.SubmitChanges();
        }

    }
}
