/*
 * Checks three outcomes of Replace. The stage is moved over the destination and removed. A missing
 * stage raises FileNotFoundException. A stage one byte over MaximumBytes is refused and the
 * destination keeps "new". Each run uses a fresh temporary folder, deleted in finally.
 */
using Xunit;

namespace Cage.GuestClipboard.Tests;

public class FilePublicationTests
{
    [Fact]
    public async Task ReplacePublishesTheStageOrLeavesTheDestination()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string stage = Path.Combine(folder, "settings.json.new"), destination = Path.Combine(folder, "settings.json");
            File.WriteAllText(destination, "old");
            File.WriteAllText(stage, "new");
            await WindowsFilePublication.Replace(stage, destination);
            Assert.Equal("new", File.ReadAllText(destination));
            Assert.False(File.Exists(stage));

            await Assert.ThrowsAsync<FileNotFoundException>(() => WindowsFilePublication.Replace(stage, destination));
            // 1,048,577 bytes, one past the 1 MiB limit.
            File.WriteAllBytes(stage, new byte[WindowsFilePublication.MaximumBytes + 1]);
            Assert.Equal("publication_limit", (await Assert.ThrowsAsync<InvalidDataException>(() => WindowsFilePublication.Replace(stage, destination))).Message);
            Assert.Equal("new", File.ReadAllText(destination));
        }
        finally { Directory.Delete(folder, true); }
    }
}
