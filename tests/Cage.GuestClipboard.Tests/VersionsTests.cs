/*
 * Checks that GuestVersions.Snapshot, when it finds no manifest, reports installed as false, a
 * null manifest and a non-null error.
 */
using Xunit;

namespace Cage.GuestClipboard.Tests;

public class VersionsTests
{
    [Fact]
    public void SnapshotReportsAManifestItCannotVerify()
    {
        // No native-components.json lies beside the test assembly.
        var result = GuestVersions.Snapshot();
        Assert.False(result["installed"]!.GetValue<bool>());
        Assert.Null(result["manifest"]);
        Assert.NotNull(result["error"]);
    }
}
