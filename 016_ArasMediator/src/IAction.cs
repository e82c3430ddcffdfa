namespace Aras.Mediator
{
    /// <summary>
    /// An action that gives no result. The processor routes it by its runtime type to the one
    /// IActionHandler&lt;TAction&gt; registered for that type.
    /// </summary>
    public interface IAction
    {
    }
}
