namespace Aras.Mediator
{
    /// <summary>
    /// Handles one action type that gives no result.
    /// </summary>
    public interface IActionHandler<TAction>
    {
        void Invoke(TAction action);
    }
}
