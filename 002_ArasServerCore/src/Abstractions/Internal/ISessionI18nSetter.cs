namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISessionI18nSetter
    {
        void Set(ISessionI18nContext context);
    }
}
