/*
 * Puts a session i18n context in place through the injected setter. The context is either a new
 * I18nSessionContext built from the request context, language cache, server variables and
 * corporate time zone provider, or one supplied by the caller.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class SessionI18nContextInitializer : ISessionI18nContextInitializer
  {
    private readonly ISessionI18nSetter _contextSetter;
    private readonly ICacheI18NHelper _cacheHelper;
    private readonly IInnovatorContext _innovatorContext;
    private readonly IInnovatorVariables _innovatorVariables;
    private readonly ICorporateTimeZoneProvider _corporateTimeZoneProvider;

    public SessionI18nContextInitializer(
      IInnovatorContext innovatorContext,
      ICacheI18NHelper cacheHelper,
      IInnovatorVariables innovatorVariables,
      ICorporateTimeZoneProvider corporateTimeZoneProvider,
      ISessionI18nSetter contextSetter)
    {
      _cacheHelper = cacheHelper;
      _innovatorContext = innovatorContext;
      _innovatorVariables = innovatorVariables;
      _corporateTimeZoneProvider = corporateTimeZoneProvider;
      _contextSetter = contextSetter;
    }

    /// <summary>
    /// A fresh context object is built on every call.
    /// </summary>
    public void Initialize()
    {
      var newContext = new I18nSessionContext(_innovatorContext, _cacheHelper, _innovatorVariables, _corporateTimeZoneProvider);
      _contextSetter.Set(newContext);
    }

    /// <summary>
    /// No null check happens here; the setter decides what a null context does.
    /// </summary>
    public void Initialize(ISessionI18nContext context)
    {
      _contextSetter.Set(context);
    }
  }
}
