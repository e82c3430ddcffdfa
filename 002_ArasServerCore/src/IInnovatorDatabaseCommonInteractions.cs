namespace Aras.Server.Core
{
    internal interface IInnovatorDatabaseCommonInteractions
    {
    }
}
