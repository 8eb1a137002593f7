using Agent.Common.Models;

namespace Acquisition_Agent
{
    /// <summary>
    /// Names of the agent messages sent during an acquisition, by the step that sends them.
    /// </summary>
    public static class AgentMessageIdentifiers
    {
        public const string Initialize = AgentMessage.Initialized;
        public const string Arm = AgentMessage.Armed;
        public const string Trigger = AgentMessage.Triggered;
        public const string ImageReady = AgentMessage.ImageReady;
        public const string TriggerSimulation = AgentMessage.TriggerSimulation;
    }
}
