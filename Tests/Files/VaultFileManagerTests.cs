/*
 * Checks how a preferable vault is chosen from the non-stale vaults: read-priority order first,
 * then the default vault, then a fallback.
 */
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Files;

public class VaultFileManagerTests
{
    [Fact]
    public void ThePreferableVaultIsTheFirstHoldingACurrentCopyByReadPriorityThenDefaultThenNewest()
    {
        var nonStale = new[] { "V1", "V2", "V3" };

        // V9 is not current, and "v3" matches V3 regardless of case, so V3 is returned as spelled
        // in the non-stale list.
        Assert.Equal("V3", VaultFileManager.ChoosePreferableVault(nonStale, new[] { "V9", "v3", "V2" }, "V1"));
        Assert.Equal("V2", VaultFileManager.ChoosePreferableVault(nonStale, new[] { "V9" }, "V2"));
        // With no default, the choice is V1.
        Assert.Equal("V1", VaultFileManager.ChoosePreferableVault(nonStale, new[] { "V9" }, null));
    }
}
