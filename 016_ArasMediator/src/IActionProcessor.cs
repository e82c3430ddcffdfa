namespace Aras.Mediator
{
    /// <summary>
    /// Runs an action through the handler registered for its runtime type, so a caller needs to
    /// know only the action, never its handler.
    /// </summary>
    public interface IActionProcessor
    {
        void Process(IAction action);

        TResult Process<TResult>(IAction<TResult> action);
    }
}
