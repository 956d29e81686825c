/*
 * Turns desktop save dialogs into downloads for the host. Reserve gives each one a folder of its
 * own under the user's local application data and has the dialog save there under the name it
 * proposed; the host sees it in Snapshot once the application has written it, fetches it with
 * Open and acknowledges it, after which it is no longer listed. FindPath maps a path back to the
 * download that holds it, so an open or reveal request for a downloaded file can name the
 * download instead of a guest path.
 */
using System.Text.Json.Nodes;

namespace Cage.GuestClipboard;

internal static class WindowsDesktopDownloads
{
    internal sealed record Match(string ID, bool Directory);
    private sealed record Download(string ID, string Name, string Folder)
    {
        internal string Path => System.IO.Path.Combine(Folder, Name);
        internal bool Acknowledged;
    }

    private static readonly object Gate = new();
    private static readonly List<Download> Downloads = [];
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cage", "Downloads");

    /// <summary>
    /// Runs save with the reserved path; if it throws, the folder is removed and nothing is kept.
    /// At most 32 downloads wait for the host at a time.
    /// </summary>
    internal static string Reserve(string saveName, Action<string> save)
    {
        var id = Guid.NewGuid().ToString("N");
        var download = new Download(id, saveName, Path.Combine(Root, id));
        lock (Gate)
            if (Downloads.Count(item => !item.Acknowledged) >= 32) throw new InvalidDataException("download_limit");
        Directory.CreateDirectory(download.Folder);
        try { save(download.Path); }
        catch { Directory.Delete(download.Folder, true); throw; }
        lock (Gate) Downloads.Add(download);
        return download.ID;
    }

    /// <summary>
    /// Unacknowledged downloads whose file exists. Ready means no one holds it open for writing.
    /// </summary>
    internal static JsonArray Snapshot()
    {
        Download[] pending;
        lock (Gate) pending = Downloads.Where(item => !item.Acknowledged).ToArray();
        var list = new JsonArray();
        foreach (var item in pending)
        {
            var file = new FileInfo(item.Path);
            if (!file.Exists) continue;
            bool ready;
            try { using (File.Open(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) ready = true; }
            catch (IOException) { ready = false; }
            list.Add(new JsonObject { ["id"] = item.ID, ["name"] = item.Name, ["size"] = file.Length, ["ready"] = ready });
        }
        return list;
    }

    internal static Match? FindPath(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        lock (Gate)
            foreach (var item in Downloads)
            {
                if (string.Equals(full, item.Path, StringComparison.OrdinalIgnoreCase)) return new(item.ID, false);
                if (string.Equals(full, item.Folder, StringComparison.OrdinalIgnoreCase)) return new(item.ID, true);
            }
        return null;
    }

    /// <summary>
    /// Opens a download's file for the host to read, refusing one that is still being written.
    /// </summary>
    internal static (string Name, FileStream File) Open(string id)
    {
        Download item;
        lock (Gate) item = Downloads.FirstOrDefault(value => value.ID == id) ?? throw new InvalidDataException("download_unavailable");
        return (item.Name, new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    internal static void Acknowledge(string id)
    {
        lock (Gate) foreach (var item in Downloads.Where(value => value.ID == id)) item.Acknowledged = true;
    }
}
