/*
 * Returns an ISessionI18nContext to callers that need session i18n.
 */
namespace Aras.Server.Core
{
    internal interface ISessionI18nProvider
    {
        ISessionI18nContext GetSessionI18nContext();
    }
}
