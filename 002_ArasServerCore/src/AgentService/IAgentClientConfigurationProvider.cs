namespace AgentService
{
    internal interface IAgentClientConfigurationProvider
    {
        AgentClientConfiguration GetAgentClientConfiguration();
    }
}
