/*
 * Enumerates the agent's four connection states, one of them an error state.
 */
namespace ValneRix.Agent
{
    public enum AgentState { Connecting, Connected, TechConnected, Error }
}
