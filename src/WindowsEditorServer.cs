/*
 * Runs one loopback editor server per project and tracks each one in a shared map keyed by
 * project. Open checks the bundled runtime and copies the server package once per commit into
 * local app data. It then writes a fresh token file, starts the CLI and waits for either output
 * stream to print its Web UI address. The editor is registered only if the grant still resolves to
 * the same folder. Revoke and Close take entries out of the same map and dispose them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cage.GuestClipboard;

internal static class WindowsEditorServer
{
    /// <summary>
    /// Holds at most one editor per project; Open, Revoke and Close remove entries with TryRemove,
    /// so only the caller that succeeds disposes a given editor.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Editor> Editors =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The commit must be exactly 40 lowercase hex characters; it also names the per-commit package
    /// folder, so the check keeps separators out of that path.
    /// </summary>
    private static readonly Regex Commit = new(
        "^[a-f0-9]{40}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The port pattern rejects a leading zero, so a printed port of 0 never matches, and needs
    /// the character after the port, so digits still to come in the next read are not cut off.
    /// </summary>
    private static readonly Regex Listening = new(
        @"Web UI available at (http://127\.0\.0\.1:[1-9][0-9]*)(?=[^0-9])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// TrustDefault is null when the settings file is unreadable, is not a JSON object or holds a
    /// non-boolean trust value.
    /// </summary>
    internal sealed record Connection(
        string ID,
        string Project,
        string Grant,
        string Folder,
        string URL,
        bool? TrustDefault = null);

    private sealed class Editor : IDisposable
    {
        /// <summary>
        /// The Connection set here is a placeholder with an empty ID and URL until Open learns the
        /// real port.
        /// </summary>
        internal Editor(
            string project, string grant, string folder, Process process)
        {
            Grant = grant;
            Folder = folder;
            Process = process;
            Connection = new Connection("", project, grant, folder, "");
        }
        internal string Grant { get; }
        internal string Folder { get; }
        internal Process Process { get; }
        internal Connection Connection { get; set; }
        internal Task Output = null!;
        internal Task Errors = null!;
        internal GuestProcessJob? Job;

        public void Dispose()
        {
            // Stdin is closed before the process tree is killed, and the wait is capped at 2
            // seconds; swallowing InvalidOperationException still lets Job and Process be
            // disposed.
            try
            {
                Process.StandardInput.Close();
                if (!Process.HasExited) Process.Kill(entireProcessTree: true);
                Process.WaitForExit(2000);
            }
            catch (InvalidOperationException) { }
            Job?.Dispose();
            Process.Dispose();
        }
    }

    /// <summary>
    /// Any exception, such as a missing manifest, invalid JSON or a non-string commit, yields
    /// false; a missing commit becomes an empty string that fails the pattern.
    /// </summary>
    internal static bool Installed()
    {
        try
        {
            var root = AppContext.BaseDirectory;
            return File.Exists(Path.Combine(root, "vscode-cli", "code.exe")) &&
                File.Exists(Path.Combine(root, "vscode-server", "bin",
                    "code-server.cmd")) &&
                Commit.IsMatch(JsonNode.Parse(File.ReadAllText(
                    Path.Combine(root, "editor-runtime.json"))) as JsonObject is
                    { } manifest && manifest["commit"]?.GetValue<string>() is { } value
                    ? value
                    : "");
        }
        catch { return false; }
    }

    internal static async Task<Connection> Open(
        string project,
        string grant,
        bool restart,
        CancellationToken token)
    {
        // The folder is resolved first, so the reuse check below compares against the grant's
        // current folder.
        var folder = ProjectRpc.Resolve(project, grant);
        if (!Installed()) throw new InvalidDataException("editor_components_missing");
        var home = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Cage", "Editors");
        // This is computed before the reuse check, so a reused editor also reports the current
        // value and the settings file gets patched.
        var trustDefault = WindowsEditorPreferences.TrustDefault(home);
        // An editor is reused only when its grant and folder are unchanged, its process is alive
        // and no restart was asked for; otherwise it is torn down.
        if (Editors.TryGetValue(project, out var existing))
        {
            if (existing.Grant == grant && !existing.Process.HasExited &&
                existing.Folder == folder && !restart)
                return existing.Connection with { TrustDefault = trustDefault };
            if (Editors.TryRemove(project, out var old)) old.Dispose();
        }
        var root = AppContext.BaseDirectory;
        // The manifest is read again and the commit revalidated, because the commit becomes part
        // of a path.
        var runtimeJson = await File.ReadAllTextAsync(
            Path.Combine(root, "editor-runtime.json"), token);
        var commit = JsonNode.Parse(runtimeJson) as JsonObject is { } manifest &&
            manifest["commit"]?.GetValue<string>() is { } value ? value : "";
        if (!Commit.IsMatch(commit)) throw new InvalidDataException("editor_components_missing");
        var runtime = Path.Combine(home, "runtime");
        var package = Path.Combine(runtime, "serve-web", commit);
        // The copy goes to a uniquely suffixed staging folder and is then moved, so the package
        // folder appears only when complete; the finally clears a staging folder left by a failed
        // copy or move.
        if (!Directory.Exists(package))
        {
            var staging = package + "." + Guid.NewGuid().ToString("N");
            try
            {
                CopyPackage(Path.Combine(root, "vscode-server"), staging, token);
                Directory.Move(staging, package);
            }
            // Another Open may have moved its complete copy into place first.
            catch (IOException) when (Directory.Exists(package)) { }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }
        if (!File.Exists(Path.Combine(package, "bin", "code-server.cmd")))
            throw new InvalidDataException("editor_components_missing");
        var profile = Path.Combine(home, "profiles", project);
        Directory.CreateDirectory(profile);
        var tokenFile = Path.Combine(profile, "connection-token");
        var portFile = Path.Combine(profile, "port");
        // A saved port is reused only if the file is at most 16 bytes and parses as a ushort;
        // otherwise 0 is passed. Either way the real port is read back from the output.
        ushort port = 0;
        if (File.Exists(portFile) && new FileInfo(portFile).Length <= 16 &&
            ushort.TryParse(await File.ReadAllTextAsync(portFile, token), out var saved))
            port = saved;
        // 32 random bytes give a 64-character lowercase hex secret, written anew on every launch.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        await File.WriteAllTextAsync(tokenFile, secret, Protocol.Utf8, token);
        var start = new ProcessStartInfo(Path.Combine(root, "vscode-cli", "code.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = folder,
        };
        // ArgumentList quotes each argument on its own, so paths with spaces stay intact.
        foreach (var argument in new[] {
            "serve-web", "--host", "127.0.0.1", "--port",
            port.ToString(CultureInfo.InvariantCulture), "--connection-token-file",
            tokenFile, "--default-folder", folder, "--server-data-dir",
            Path.Combine(home, "server"), "--cli-data-dir", runtime,
            "--commit-id", commit, "--disable-telemetry",
            "--accept-server-license-terms" })
            start.ArgumentList.Add(argument);
        var process = Process.Start(start) ?? throw new InvalidDataException("editor_start_failed");
        var editor = new Editor(project, grant, folder, process);
        try
        {
            editor.Job = new GuestProcessJob(process);
            // Both drain loops share this source and the first match wins; asynchronous
            // continuations keep Open from resuming inside a drain loop.
            var url = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            editor.Output = Drain(process.StandardOutput, url);
            editor.Errors = Drain(process.StandardError, url);
            // Startup is abandoned after 20 seconds or on caller cancellation; WaitAsync then
            // throws and the catch below disposes the editor.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var endpoint = new Uri(await url.Task.WaitAsync(timeout.Token));
            // The port is saved so the next launch for this project asks for the same one.
            await File.WriteAllTextAsync(portFile,
                endpoint.Port.ToString(CultureInfo.InvariantCulture), Protocol.Utf8, token);
            editor.Connection = new Connection(
                Guid.NewGuid().ToString("N"), project, grant, folder,
                $"http://{project}.cage-editor.localhost:{endpoint.Port}/?tkn={Uri.EscapeDataString(secret)}",
                trustDefault);
            // The grant may have changed during the wait, so it is checked again before the editor
            // is published.
            if (ProjectRpc.Resolve(project, grant) != folder || process.HasExited)
                throw new InvalidDataException("project_grant_unavailable");
            // TryAdd fails if another Open registered this project meanwhile; this editor is then
            // disposed by the catch.
            if (!Editors.TryAdd(project, editor)) throw new InvalidDataException("editor_start_busy");
            return editor.Connection;
        }
        catch { editor.Dispose(); throw; }
    }

    /// <summary>
    /// Reads until end of stream even after a match, so the child never stalls on a full pipe.
    /// </summary>
    internal static async Task Drain(
        StreamReader reader,
        TaskCompletionSource<string> listening)
    {
        try
        {
            var buffer = new char[4096];
            var recent = "";
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) != 0)
            {
                recent += new string(buffer, 0, count);
                // A rolling window of at most 8192 characters lets a line split across reads still
                // match: reads of 4096, 4096 and 4096 characters leave the last 8192.
                if (recent.Length > 8192) recent = recent[^8192..];
                var match = Listening.Match(recent);
                if (match.Success) listening.TrySetResult(match.Groups[1].Value);
            }
            // At end of stream the task fails, unless a result was already set, in which case this
            // call does nothing.
            listening.TrySetException(
                new InvalidDataException("editor_start_failed"));
        }
        catch
        {
            listening.TrySetException(new InvalidDataException("editor_start_failed"));
        }
    }

    /// <summary>
    /// Copies recursively and rejects any reparse point. Each subdirectory is checked as the root
    /// of its own call.
    /// </summary>
    private static void CopyPackage(
        string source,
        string target,
        CancellationToken token)
    {
        var root = new DirectoryInfo(source);
        if (root.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("editor_package_invalid");
        Directory.CreateDirectory(target);
        foreach (var file in root.EnumerateFiles())
        {
            token.ThrowIfCancellationRequested();
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("editor_package_invalid");
            // With overwrite false, an existing target file throws instead of being replaced.
            file.CopyTo(Path.Combine(target, file.Name), overwrite: false);
        }
        foreach (var directory in root.EnumerateDirectories())
            CopyPackage(directory.FullName, Path.Combine(target, directory.Name), token);
    }

    internal static void Revoke(string project, string grant)
    {
        // The removal uses both key and value, so only that same editor instance is removed, never
        // one registered after the lookup.
        if (Editors.TryGetValue(project, out var editor) && editor.Grant == grant &&
            Editors.TryRemove(new KeyValuePair<string, Editor>(project, editor)))
            editor.Dispose();
    }
    internal static void Close()
    {
        // TryRemove skips entries already removed by a concurrent Revoke or Open.
        foreach (var entry in Editors)
            if (Editors.TryRemove(entry.Key, out var editor)) editor.Dispose();
    }
}
