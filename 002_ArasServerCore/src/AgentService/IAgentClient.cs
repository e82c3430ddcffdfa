namespace AgentService
{
    /// <summary>
    /// Calls the agent service to start a conversion task.
    /// </summary>
    internal interface IAgentClient
    {
        void StartConversion(string taskId, string ruleName);
    }
}
