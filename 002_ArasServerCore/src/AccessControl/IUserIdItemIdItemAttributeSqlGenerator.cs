namespace Aras.Server.Core.AccessControl
{
    internal interface IUserIdItemIdItemAttributeSqlGenerator
    {
    }
}
