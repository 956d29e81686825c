/*
 * Publishes a staged file over its destination in one step, so a reader sees either the old
 * contents or the new ones and never a half-written file. The stage is flushed through to disk
 * first, then renamed over the destination on the same volume. A destination that another
 * process holds open without delete sharing blocks the rename; Replace retries for about a second
 * and then gives up, leaving the destination as it was.
 */
namespace Cage.GuestClipboard;

internal static class WindowsFilePublication
{
    /// <summary>
    /// The largest file published or read back as a settings document: 1 MiB.
    /// </summary>
    internal const long MaximumBytes = 1 << 20;

    internal static async Task Replace(string stage, string destination, CancellationToken token = default)
    {
        using (var staged = new FileStream(stage, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        {
            if (staged.Length > MaximumBytes) throw new InvalidDataException("publication_limit");
            staged.Flush(true);
        }
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(stage, destination, true); return; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException && attempt < 20 && File.Exists(stage))
            {
                await Task.Delay(50, token);
            }
        }
    }
}
