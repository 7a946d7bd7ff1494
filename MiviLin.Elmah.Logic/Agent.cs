/*
 * Holds an agent's name, description, creation time, last heartbeat and liveness flag, all set
 * once through the constructor and read-only afterwards.
 */
using System;

namespace MiviLin.Elmah.Logic
{
    /// <summary>
    /// Contains information about an agent
    /// </summary>
    public class Agent
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public DateTime CreatedOn { get; private set; }
        public DateTime LastHeartbeat { get; private set; }
        public bool IsAlive { get; private set; }

        /// <summary>
        /// The constructor takes lastHeartbeat before createdOn, the reverse of the property order.
        /// </summary>
        public Agent(string name, string description, DateTime lastHeartbeat, DateTime createdOn, bool isAlive)
        {
            Name = name;
            Description = description;
            LastHeartbeat = lastHeartbeat;
            CreatedOn = createdOn;
            IsAlive = isAlive;
        }
    }
}
