namespace AgentService
{
    /// <summary>
    /// Reads the settings that the agent service client uses.
    /// </summary>
    internal interface IAgentClientConfigurationProvider
    {
        AgentClientConfiguration GetAgentClientConfiguration();
    }
}
