namespace Aras.Server.Core
{
    /// <summary>
    /// A command that takes a request and gives nothing back.
    /// </summary>
    internal interface ICommand<in TRequest>
    {
        void Execute(TRequest request);
    }
}
