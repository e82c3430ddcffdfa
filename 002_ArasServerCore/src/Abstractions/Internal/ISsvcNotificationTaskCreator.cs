namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Creates the conversion task that delivers SSVC notifications.
    /// </summary>
    internal interface ISsvcNotificationTaskCreator
    {
        string CreateTask(string userData);
    }
}
