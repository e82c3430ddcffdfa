namespace Aras.Server.Core
{
    internal interface IActionState
    {
    }
}
