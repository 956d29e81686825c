/*
 * Answers one "attachments" request from the host, joining it to the desktop file choosers,
 * downloads and open requests in WindowsDesktopFiles. Each open dialog gets a batch: the host
 * uploads files into the batch's own folder under the user's local application data, names
 * checked by NameValid and sizes capped by LimitedWriteStream, then submits them, which types
 * their paths into the dialog. The actions are poll, upload, submit, cancel, download,
 * download-ack, open-claim and open-complete, each naming its chooser, download or open by "id".
 * Failures are thrown, so the connection answers with the usual error line.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Cage.GuestClipboard;

internal static class AttachmentsRpc
{
    /// <summary>
    /// Together the files of one batch may hold at most 1 GiB; a batch holds at most 100 files,
    /// the most a multi-select dialog takes.
    /// </summary>
    private const long BatchLimit = 1L << 30;
    private const int FileLimit = 100;
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Batch> Batches = [];
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cage", "Attachments");

    /// <summary>
    /// Validate is the chooser's own check, run before every upload. Busy keeps uploads into one
    /// batch one at a time.
    /// </summary>
    private sealed class Batch(string id, Action validate)
    {
        internal readonly Action Validate = validate;
        internal readonly string Folder = Path.Combine(Root, id);
        internal readonly Dictionary<string, string> Files = new(StringComparer.OrdinalIgnoreCase);
        internal long Bytes;
        internal bool Busy;
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [ModuleInitializer] internal static void Register() => GuestOperations.Register("attachments", Run);

    /// <summary>
    /// A plain Windows file name: 1 to 255 characters, no control character or any of <>:"/\|?*,
    /// not ending in a dot or space, and not a reserved device name with or without extension.
    /// </summary>
    internal static bool NameValid(string name)
    {
        if (name.Length is 0 or > 255 || name.EndsWith('.') || name.EndsWith(' ') ||
            name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c))) return false;
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return stem is not ("CON" or "PRN" or "AUX" or "NUL") &&
            !(stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && "0123456789¹²³".Contains(stem[3]));
    }

    /// <summary>
    /// Passes writes through to inner until limit bytes have been written in total; a write that
    /// would go past it throws and writes nothing. Inner is not disposed.
    /// </summary>
    internal sealed class LimitedWriteStream(Stream inner, long limit) : Stream
    {
        internal long Written { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) { Take(buffer.Length); inner.Write(buffer); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) { Take(buffer.Length); return inner.WriteAsync(buffer, token); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken token) => inner.FlushAsync(token);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        private void Take(int count)
        {
            if (count > limit - Written) throw new InvalidDataException("attachment_limit");
            Written += count;
        }
    }

    internal static JsonObject StartChooserBatch(string id, Action validate)
    {
        lock (Gate)
            if (!Batches.TryAdd(id, new Batch(id, validate))) throw new InvalidDataException("attachment_batch_invalid");
        return new() { ["id"] = id };
    }

    /// <summary>
    /// Forgets the batch and deletes what was uploaded into it. An unknown ID does nothing.
    /// </summary>
    internal static void CancelBatch(string id)
    {
        Batch? batch;
        lock (Gate)
            if (!Batches.Remove(id, out batch)) return;
        try { if (Directory.Exists(batch.Folder)) Directory.Delete(batch.Folder, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static async Task Run(Stream stream, CancellationToken token, Func<bool> available)
    {
        if (!available()) throw new InvalidDataException("requires_gui_login");
        var request = await Protocol.Read(stream, 1 << 20, token) ?? throw new EndOfStreamException();
        var id = request["id"]?.GetValue<string>() ?? "";
        JsonObject reply;
        switch (request["action"]?.GetValue<string>())
        {
            case "poll": reply = WindowsDesktopFiles.Poll(Owner()); break;
            case "upload": reply = await Upload(stream, id, request["name"]?.GetValue<string>() ?? "", token); break;
            case "submit":
            {
                // A batch's files are named by the host; a chooser without a batch, a folder
                // chooser, takes guest paths.
                string[] paths;
                lock (Gate)
                    paths = Batches.TryGetValue(id, out var batch)
                        ? (request["names"] as JsonArray ?? []).Select(name => batch.Files.GetValueOrDefault(name?.GetValue<string>() ?? "") ?? throw new InvalidDataException("file_dialog_selection_invalid")).ToArray()
                        : Protocol.Paths(request["paths"]);
                await WindowsDesktopFiles.Finish(id, paths, token);
                // The application reads the files after its dialog closes, so they stay.
                lock (Gate) Batches.Remove(id);
                reply = new() { ["ok"] = true };
                break;
            }
            case "cancel": WindowsDesktopFiles.Cancel(id); reply = new() { ["ok"] = true }; break;
            case "download":
            {
                var (name, file) = WindowsDesktopDownloads.Open(id);
                using (file)
                {
                    await Protocol.Write(stream, new() { ["id"] = id, ["name"] = name, ["size"] = file.Length }, token);
                    await Protocol.SendFrames(file, stream, token);
                }
                return;
            }
            case "download-ack": WindowsDesktopDownloads.Acknowledge(id); reply = new() { ["ok"] = true }; break;
            case "open-claim": reply = WindowsDesktopFiles.OpenAction(id, false); break;
            case "open-complete": reply = WindowsDesktopFiles.OpenAction(id, true); break;
            default: throw new InvalidDataException("attachments_request_invalid");
        }
        await Protocol.Write(stream, reply, token);
    }

    /// <summary>
    /// Receives one file as frames after the request line. A failed or oversized upload leaves no
    /// file behind.
    /// </summary>
    private static async Task<JsonObject> Upload(Stream stream, string id, string name, CancellationToken token)
    {
        if (!NameValid(name)) throw new InvalidDataException("attachment_name_invalid");
        Batch? batch;
        lock (Gate)
        {
            if (!Batches.TryGetValue(id, out batch)) throw new InvalidDataException("attachment_batch_unavailable");
            if (batch.Busy || batch.Files.ContainsKey(name) || batch.Files.Count >= FileLimit) throw new InvalidDataException("attachment_name_invalid");
            batch.Busy = true;
        }
        try
        {
            batch.Validate();
            Directory.CreateDirectory(batch.Folder);
            var path = Path.Combine(batch.Folder, name);
            try
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var limited = new LimitedWriteStream(file, BatchLimit - batch.Bytes);
                await Protocol.ReceiveFrames(stream, limited, token);
                lock (Gate) { batch.Bytes += limited.Written; batch.Files[name] = path; }
            }
            catch { File.Delete(path); throw; }
            return new() { ["uploaded"] = true, ["id"] = id, ["name"] = name };
        }
        finally { lock (Gate) batch.Busy = false; }
    }

    /// <summary>
    /// The dialogs tracked belong to the bound user's process that owns the foreground window;
    /// when there is none, the owner matches no window and Poll reports only what it already has.
    /// </summary>
    private static WindowsFileDialogNative.Owner Owner()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        try
        {
            using var process = Process.GetProcessById((int)pid);
            if (pid != 0 && SessionGuard.OwnsProcess(process)) return new((int)pid, process.StartTime.ToUniversalTime());
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        return new(0, default);
    }
}
