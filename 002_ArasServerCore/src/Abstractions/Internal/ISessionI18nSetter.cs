namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Sets the language and locale context of the current session.
    /// </summary>
    internal interface ISessionI18nSetter
    {
        void Set(ISessionI18nContext context);
    }
}
