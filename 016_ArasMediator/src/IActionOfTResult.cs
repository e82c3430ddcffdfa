namespace Aras.Mediator
{
    /// <summary>
    /// An action that gives a result of TResult. The processor routes it by its runtime type to the
    /// one IActionHandler&lt;TAction, TResult&gt; registered for that type.
    /// </summary>
    public interface IAction<TResult>
    {
    }
}
