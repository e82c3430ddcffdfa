/*
 * Runs a request from its start through ValidateUser, with an in-memory session and one chosen
 * header. It then reads the language code and time zone carried by the answer's
 * i18nsessioncontext. The container comes from RequestScopeTests. Each test registers the user's
 * identities and the language and locale lists, either as cache entries or through
 * ICacheI18NHelper. One test checks that the answer is also what the IOM connection returns as its
 * ValidateUser result. The other checks that a LOCALE header naming a neutral culture gives the
 * language its locale links to.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Security;
using Aras.Tests.Core;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Aras.Tests.SoapActions;

[Collection("Server configuration file")]
public class ValidateUserTests
{
    /// <summary>
    /// Gives the user the single identity A1 in both lists the manager is created from. Hold
    /// throws, so any call to it fails the test.
    /// </summary>
    private sealed class UserIdentities : IIdentityIdsContainerHolder
    {
        public IIdentityIdsContainer Container { get; } = new IdentityListMemoryContainer(IdentitiesManager.Create(new[] { "A1" }, new[] { "A1" }));

        public void Hold(IIdentityIdsContainer identityListManager) => throw new NotSupportedException();
    }

    /// <summary>
    /// The request (with a session and the given header) from its start, past the opening of its database
    /// (the database prepared already), to the log-on of its user.
    /// </summary>
    private static (ICallContextInternal, XmlDocument) ValidateUser(ILifetimeScope scope, string header, string value)
    {
        // The session is a DistributedSession over an in-memory cache, with key s1, a 20-minute
        // idle timeout and a 1-minute I/O timeout, marked as a new key.
        var http = new DefaultHttpContext();
        http.Features.Set<ISessionFeature>(new SessionFeature
        {
            Session = new DistributedSession(new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions())), "s1",
                TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, isNewSessionKey: true),
        });
        // The header under test, TIMEZONE_NAME or LOCALE.
        http.Request.Headers[header] = value;
        scope.Resolve<IHttpContextAccessor>().HttpContext = http;
        // The entry's name ends with InnovatorSolutions, the same database name PrepareRequest is
        // given.
        scope.Resolve<IInnovatorApplicationState>()["RebuildInnovatorSqlModulesOnceInnovatorSolutions"] = true;
        Program.PrepareRequest(scope, "InnovatorSolutions");
        var callContext = scope.Resolve<ICallContextInternal>();
        // The user id and name are set after PrepareRequest and before ValidateUser logs the user
        // on.
        callContext.LogonUserInfo.ArasUserId = "U1";
        callContext.LogonUserInfo.ArasUser = "tester";
        var outDom = new XmlDocument();
        callContext.Permissions.ValidateUser(new XmlDocument(), outDom);
        return (callContext, outDom);
    }

    [Fact]
    public void TheValidateUserAnswerCarriesTheRequestsLanguageAndTimeZoneAndIsKeptForTheServersOwnConnection()
    {
        using var container = RequestScopeTests.BuildContainer();
        // The user's identities, given where the database would give them at log-on.
        using var scope = container.BeginLifetimeScope(builder => builder.RegisterInstance<IIdentityIdsContainerHolder>(new UserIdentities()));
        // The languages (English, the default) and locales (none) as the database gives them.
        var english = new LanguagesList(0);
        // The list's constructor number is the last index. LanguagesList(0) holds the one entry at
        // index 0, and LanguagesList(1) below holds entries 0 and 1.
        english.List[0] = new LanguagesList.LanguageInfo("L1", "English", "en", string.Empty, "database_default", true);
        scope.Resolve<ICache>().CacheDriver(LanguagesList.GetKey(), _ => english);
        // LocalesList(-1) gives an empty locale list.
        scope.Resolve<ICache>().CacheDriver(LocalesList.GetKey(), _ => new LocalesList(-1));

        var (callContext, outDom) = ValidateUser(scope, "TIMEZONE_NAME", "Europe/Berlin");

        // English is the only language listed, so the code is en. The time zone is the one named
        // in the TIMEZONE_NAME header.
        Assert.Equal(("en", "Europe/Berlin"), (outDom.SelectSingleNode("//i18nsessioncontext/language_code")?.InnerText,
            outDom.SelectSingleNode("//i18nsessioncontext/time_zone")?.InnerText));
        // The text returned by the IOM connection's GetValidateUserXmlResult equals this answer
        // exactly.
        Assert.Equal(outDom.OuterXml, callContext.IOMConnection.GetValidateUserXmlResult());
    }

    /// <summary>
    /// Hands the two lists straight to the request instead of through cache entries as in the first
    /// test.
    /// </summary>
    private sealed class Languages(LanguagesList languages, LocalesList locales) : ICacheI18NHelper
    {
        public LanguagesList GetLanguagesList() => languages;

        public LocalesList GetLocalesList() => locales;
    }

    [Fact]
    public void ANeutralLocaleThatTheLocalesHoldBesideItsSpecificCultureGivesItsLanguage()
    {
        // The languages (English, the default, and German) and the locales (German, neutral and for
        // Germany) as the database gives them.
        var languages = new LanguagesList(1);
        languages.List[0] = new LanguagesList.LanguageInfo("L1", "English", "en", string.Empty, "database_default", true);
        languages.List[1] = new LanguagesList.LanguageInfo("L2", "German", "de", "_de", "database_default", false);
        var locales = new LocalesList(1);
        // Locale C1 is the neutral de and C2 the specific de-DE; both link to language L2, German.
        locales.List[0] = new LocalesList.LocaleInfo("C1", "German", "de", "L2");
        locales.List[1] = new LocalesList.LocaleInfo("C2", "German (Germany)", "de-DE", "L2");
        using var container = RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope(builder =>
        {
            builder.RegisterInstance<IIdentityIdsContainerHolder>(new UserIdentities());
            builder.RegisterInstance<ICacheI18NHelper>(new Languages(languages, locales));
        });

        // The header names only the neutral culture de, which C1 holds beside C2's de-DE.
        var (_, outDom) = ValidateUser(scope, "LOCALE", "de");

        // C1 links to L2, whose code is de.
        Assert.Equal("de", outDom.SelectSingleNode("//i18nsessioncontext/language_code")?.InnerText);
    }
}
