namespace Aras.Mediator
{
    /// <summary>
    /// Handles one action type and gives its result.
    /// </summary>
    public interface IActionHandler<TAction, TResult>
    {
        TResult Invoke(TAction action);
    }
}
