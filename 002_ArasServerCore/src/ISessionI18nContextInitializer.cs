/*
 * Initializes the i18n context, either by default or from a given one.
 */
namespace Aras.Server.Core
{
    internal interface ISessionI18nContextInitializer
    {
        void Initialize();
        void Initialize(ISessionI18nContext context);
    }
}
