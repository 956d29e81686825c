/*
 * Writes validated source and reason codes as JSON lines into a per-user folder and returns them
 * through the registered "diagnostics" operation. Record and Read share one lock, so appending,
 * rotation, pruning and reading do not interleave. Both first prepare the folder with
 * DirectoryPath and prune old files with Clean. New lines go to events.jsonl, which rotates into
 * numbered files, and Read walks the files from oldest to newest so that only the latest entries
 * are returned.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace Cage.GuestClipboard;
internal static class GuestDiagnostics {
	private static readonly object Sync = new();
	/// <summary>
	/// A code is 1 to 96 characters long and starts with a letter; both Record and Read drop
	/// anything else.
	/// </summary>
	private static readonly Regex Code = new("^[a-zA-Z][a-zA-Z0-9_]{0,95}$", RegexOptions.CultureInvariant);
	/// <summary>
	/// Fingerprint and time of the last written event, guarded by Sync; Record skips an identical
	/// event that arrives within five seconds of it.
	/// </summary>
	private static string last = "";
	private static DateTime lastAt;
	private const long FileBytes = 1048576;
	/// <summary>
	/// Yields at most ten paths, events.jsonl first and then events-1 to events-9, and keeps only
	/// those that exist.
	/// </summary>
	private static IEnumerable<string> Files(string directory) =>
Enumerable.Range(0, 10).Select(index => Path.Combine(directory, index == 0 ? "events.jsonl" : $"events-{index}.jsonl")).Where(File.Exists);
	[ModuleInitializer]
	internal static void Register() => GuestOperations.Register("diagnostics", Read);
	private static string DirectoryPath() {
		string path = Path.Combine(Environment.GetFolderPath(
Environment.SpecialFolder.LocalApplicationData), "Cage", "Diagnostics");
		// Refuses a reparse point at either level, then replaces the folder's permissions with
		// non-inherited full control for the current user and LocalSystem, passed down to files
		// and subfolders.
		foreach (string point in new[] { Path.GetDirectoryName(path), path }) {
			_ = Directory.CreateDirectory(point);
			if (new DirectoryInfo(point).Attributes.HasFlag(
FileAttributes.ReparsePoint)) throw new IOException("diagnostic_path_invalid");
		}
		using WindowsIdentity identity = WindowsIdentity.GetCurrent();
		DirectorySecurity rules = new();
		rules.SetAccessRuleProtection(true, false);
		foreach (SecurityIdentifier sid in new[] {
identity.User!, new SecurityIdentifier(
WellKnownSidType.LocalSystemSid, null) }) rules.AddAccessRule(new FileSystemAccessRule(
sid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit
| InheritanceFlags.ObjectInherit, PropagationFlags.None,
AccessControlType.Allow));
		new DirectoryInfo(path).SetAccessControl(rules);
		return path;
	}
	private static void Clean(string directory) {
		foreach (string file in Files(directory)) {
			var info = new FileInfo(file);
			if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("diagnostic_path_invalid");
			// Age comes from the last write time, so any file left untouched for fourteen days is
			// deleted.
			if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14)) File.Delete(file);
		}
	}
	internal static void Record(string source, string reason) {
		if (!Code.IsMatch(source) || !Code.IsMatch(reason)) return;
		try {
			lock (Sync) {
				var now = DateTime.UtcNow;
				string fingerprint = source + "/" + reason;
				if (fingerprint == last && now - lastAt < TimeSpan.FromSeconds(5)) return;
				string path = DirectoryPath();
				Clean(path);
				string file = Path.Combine(path, "events.jsonl");
				string line = JsonSerializer.Serialize(new { time = now, source, reason }) + "\n";
				// Rotates when the new line would push the file past 1 MiB, for example 1,048,500
				// bytes plus a 100-byte line, or when the file was created on another UTC day.
				if (File.Exists(file) && (new FileInfo(file).Length + Protocol.Utf8.GetByteCount(line) > FileBytes
						|| File.GetCreationTimeUtc(file).Date != now.Date)) {
					// Shifts from the highest index down so that no file is overwritten before it
					// moves: events-8 becomes events-9, and so on, until events.jsonl becomes
					// events-1; the old events-9 is replaced.
					for (int index = 9; index >= 1; index--) {
						string old = Path.Combine(path, index == 1 ? "events.jsonl" : $"events-{index - 1}.jsonl");
						string target = Path.Combine(path, $"events-{index}.jsonl");
						if (File.Exists(old)) File.Move(old, target, true);
					}
					// A file made again under the moved name keeps the old creation time through file
					// tunnelling, so the new file is created here and stamped with this day.
					using (File.Create(file)) { }
					File.SetCreationTimeUtc(file, now);
				}
				File.AppendAllText(file, line, Protocol.Utf8);
				// Updated only after the append succeeds; any exception inside the try is
				// swallowed and leaves the fingerprint unchanged.
				last = fingerprint;
				lastAt = now;
			}
		} catch { }
	}
	internal static void Failure(string source, Exception error) =>
Record(source, error.GetType().Name);
	private static async Task Read(
Stream stream, CancellationToken token, Func<bool> available) {
		JsonNode? request = await Protocol.Read(stream, 1024, token);
		if (request?["action"]?.GetValue<string>() != "read")
			throw new InvalidDataException("diagnostic_request_invalid");
		Queue<string> output = new(); int bytes = 0;
		lock (Sync) {
			string path = DirectoryPath();
			Clean(path);
			// Reversed so the oldest file comes first and the queue ends with the newest lines.
			foreach (string file in Files(path).Reverse()) {
				if (new FileInfo(file).Length > FileBytes + 4096) continue;
				foreach (string entry in File.ReadLines(file, Protocol.Utf8)) {
					if (entry.Length > 4096) continue;
					try {
						using JsonDocument document = JsonDocument.Parse(entry);
						JsonElement root = document.RootElement;
						string source = root.GetProperty("source").GetString() ?? "";
						string reason = root.GetProperty("reason").GetString() ?? "";
						DateTime occurred = root.GetProperty("time").GetDateTime();
						// Each line is checked again and re-serialized, so only the three known
						// fields reach the caller; malformed or stale lines are skipped.
						if (!Code.IsMatch(source) || !Code.IsMatch(reason)
							|| occurred < DateTime.UtcNow.AddDays(-14)) continue;
						string line = JsonSerializer.Serialize(new { time = occurred, source, reason }) + "\n";
						output.Enqueue(line);
						bytes += Protocol.Utf8.GetByteCount(line);
						while (output.Count > 150 || bytes > 49152) bytes -= Protocol.Utf8.GetByteCount(output.Dequeue());
					} catch (Exception error) when (error is JsonException or InvalidOperationException
						or KeyNotFoundException or FormatException) { continue; }
				}
			}
		}
		await Protocol.Write(stream, new JsonObject {
			["version"] = 1,
			["lines"] = string.Concat(output)
		}, token);
	}
}
