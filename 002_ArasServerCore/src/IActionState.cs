namespace Aras.Server.Core
{
    /// <summary>
    /// State that a change tracker returns before an action and receives back after it.
    /// </summary>
    internal interface IActionState
    {
    }
}
