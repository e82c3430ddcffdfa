/*
 * Runs two requests against one in-memory distributed session store. The first sets logon data
 * through InnovatorHttpSession and commits. The second loads the same session key and reads the
 * data back through a fresh InnovatorHttpSession. Each request has its own DistributedSession and
 * DefaultHttpContext, so only what was committed to the shared store can carry across.
 */
using Aras.Server.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Aras.Tests.Core;

public class InnovatorHttpSessionTests
{
    /// <summary>
    /// Static so that both requests of the test write to and read from the same store.
    /// </summary>
    private static readonly IDistributedCache Store = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));

    private static (ISession Session, IInnovatorSession InnovatorSession) Request(string sessionKey)
    {
        // The try-establish delegate returns true, which DistributedSession needs before it
        // accepts values. isNewSessionKey false makes it treat "s1" as an existing key to load.
        var session = new DistributedSession(Store, sessionKey, TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1),
            () => true, NullLoggerFactory.Instance, isNewSessionKey: false);
        var http = new DefaultHttpContext();
        http.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
        return (session, new InnovatorHttpSession(new HttpContextAccessor { HttpContext = http }, Options.Create(new SessionOptions())));
    }

    [Fact]
    public async Task LogonOfOneRequestIsSeenByTheNextRequestOfTheSession()
    {
        var (first, firstSession) = Request("s1");
        // The LogonUserInfo object is dropped at once. Its setters write into the session passed
        // in, which is why a new LogonUserInfo over the next session reads them back.
        new LogonUserInfo(firstSession) { ArasUserId = "U1", ArasUser = "admin" };
        firstSession.ArasSessionId = "A1";
        firstSession["CurrentIdentityList"] = new List<string> { "I1", "I2" };
        firstSession["arasPWD"] = "secret";
        // Setting null clears the password, and that cleared state is what gets committed.
        firstSession["arasPWD"] = null;
        await first.CommitAsync();

        var (next, nextSession) = Request("s1");
        await next.LoadAsync();
        var logon = new LogonUserInfo(nextSession);

        Assert.Equal("U1", logon.ArasUserId);
        Assert.Equal("admin", logon.ArasUser);
        Assert.Null(nextSession["arasPWD"]);
        Assert.Equal("A1", nextSession.ArasSessionId);
        // ArasSessionId is stored apart from SessionID, so setting one does not set the other.
        Assert.NotEqual("A1", nextSession.SessionID);
        // The identity id list survives the trip through the store with its order kept.
        Assert.Equal(new[] { "I1", "I2" }, (IEnumerable<string>)nextSession["CurrentIdentityList"]!);
        Assert.Equal(TimeSpan.FromMinutes(20), nextSession.Timeout);
    }
}
