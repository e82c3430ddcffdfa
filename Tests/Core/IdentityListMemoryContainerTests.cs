/*
 * Revokes ADMINISTRATORS, which the user does not hold, inside a using scope and disposes the
 * scope at once. It then checks that the identity does not appear in the container afterwards.
 */
using Aras.Server.Security;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class IdentityListMemoryContainerTests
{
    [Fact]
    public void RevokingForAScopeAnIdentityTheUserDoesNotHaveLeavesItNotHeldAfterwards()
    {
        var container = new IdentityListMemoryContainer(IdentitiesManager.Create(["ALIAS"], ["ALIAS", "WORLD"]));
        var permissions = new SecurityPermissionsInternal(Fake.Of<IPermissionsProvider>((m, a) => new Permissions(container)), null!);

        // Disposing the returned value at the end of the empty block ends the revocation.
        using (permissions.RevokeIdentity(Identity.GetById("ADMINISTRATORS")))
        {
        }

        Assert.DoesNotContain("ADMINISTRATORS", container.AllIdentitiesList);
    }
}
