namespace AgentService
{
    internal interface IAgentClient
    {
        void StartConversion(string taskId, string ruleName);
    }
}
