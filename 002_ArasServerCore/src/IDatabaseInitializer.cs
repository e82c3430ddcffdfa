namespace Aras.Server.Core
{
    internal interface IDatabaseInitializer
    {
    }
}
