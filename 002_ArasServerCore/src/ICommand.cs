namespace Aras.Server.Core
{
    /// <summary>
    /// A command that takes a request and gives a response.
    /// </summary>
    internal interface ICommand<in TRequest, out TResponse>
    {
        TResponse Execute(TRequest request);
    }
}
