namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISsvcNotificationTaskCreator
    {
        string CreateTask(string userData);
    }
}
