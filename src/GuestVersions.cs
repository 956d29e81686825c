/*
 * Answers the "versions" operation with a component check from Snapshot plus a map of tool
 * versions. Snapshot checks the manifest file's ownership and permissions, then hashes each listed
 * file to decide whether the install is complete. Tools beside the helper are run with --version
 * as found, while tools named in cli-tools.json run only after their SHA-256 matches the recorded
 * value. The browser version is read from file metadata instead.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Cage.GuestClipboard;
internal static class GuestVersions {
	[ModuleInitializer]
	internal static void Register() => GuestOperations.Register("versions", Read);
	private static async Task Read(
Stream stream, CancellationToken token, Func<bool> available) {
		JsonObject result = Snapshot();
		JsonObject tools = new() {
["node"] = await Version(Path.Combine(
AppContext.BaseDirectory, "node.exe"), token),
["code_server"] = await Version(Path.Combine(
AppContext.BaseDirectory, "vscode-cli", "code.exe"), token)
		};
		// The bundled browser is checked first, then the two system locations; the first file that
		// exists wins, and its product version is read without starting it.
		string[] browsers = [Path.Combine(AppContext.BaseDirectory, "chrome", "chrome.exe"),
Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
"Google", "Chrome", "Application", "chrome.exe"),
Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
"Microsoft", "Edge", "Application", "msedge.exe")];
		string? browser = browsers.FirstOrDefault(File.Exists);
		tools["chromium"] = browser == null ? ""
			: FileVersionInfo.GetVersionInfo(browser).ProductVersion ?? "";
		// An IO, access or JSON error, including an executable that cannot be opened, ends this
		// loop; tools already added stay in the result.
		try {
			string path = Path.Combine(AppContext.BaseDirectory, "cli-tools.json");
			Pairing.PrivateFile(path);
			if (JsonNode.Parse(File.ReadAllBytes(path)) is JsonObject receipt) {
				foreach (string name in new[] { "python", "gallebex", "git_bash", "gh" }) {
					string? executable = receipt[name]?.GetValue<string>();
					string? expected = receipt[$"{name}_sha256"]?.GetValue<string>();
					if (executable == null || expected == null || !Path.IsPathRooted(executable)) continue;
					// A hash mismatch skips the tool, so only files that match the receipt are
					// executed, and the file is closed before it runs.
					using (FileStream file = File.OpenRead(executable)) {
						if (!Convert.ToHexString(SHA256.HashData(file))
								.Equals(expected, StringComparison.OrdinalIgnoreCase)) continue;
					}
					// git_bash points at a shell two folders deep, so C:\Git\bin\bash.exe maps to
					// C:\Git\cmd\git.exe, which is reported as git. That file runs only when it also
					// matches the receipt's git_sha256.
					if (name == "git_bash") {
						string git = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(executable)!)!, "cmd", "git.exe");
						if (!File.Exists(git)) continue;
						using (FileStream file = File.OpenRead(git)) {
							if (!Convert.ToHexString(SHA256.HashData(file))
									.Equals(receipt["git_sha256"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase)) continue;
						}
						tools["git"] = await Version(git, token);
					}
					else tools[name] = await Version(executable, token);
				}
			}
		} catch (IOException) { } catch (UnauthorizedAccessException) { } catch (JsonException) { }
		result["tools"] = tools;
		await Protocol.Write(stream, result, token);
	}
	internal static JsonObject Snapshot() {
		// These defaults remain unless the whole check finishes; a caught error only adds a
		// message, leaving manifest null and installed false.
		JsonObject result = new() {
			["manifest"] = null,
			["installed"] = false,
			["missing"] = new JsonArray()
		};
		try {
			string path = Path.Combine(
AppContext.BaseDirectory, "native-components.json");
			CheckReceipt(path);
			JsonObject? receipt = JsonNode.Parse(File.ReadAllText(path))
as JsonObject;
			// Requires protocol 1, system windows-11 and a files array of at most 10,000 entries.
			if (receipt is not { } || receipt["protocol"]?.GetValue<int>() != 1
				|| receipt["system"]?.GetValue<string>() != "windows-11"
				|| receipt["files"] is not JsonArray files || files.Count > 10000)
				throw new InvalidDataException("component_manifest_invalid");
			JsonArray missing = new();
			foreach (JsonObject item in files.OfType<JsonObject>()) {
				string target = item["target"]?.GetValue<string>() ?? "";
				if (target.Length == 0) continue;
				string fullPath = Target(target);
				try {
					using FileStream stream = File.OpenRead(fullPath);
					// A differing or absent expected hash counts as missing. The list stops
					// growing at 20 entries, but any mismatch still makes the count nonzero, so
					// installed stays accurate.
					if (!Convert.ToHexString(SHA256.HashData(stream))
							.Equals(item["installed_sha256"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase)
						&& missing.Count < 20) missing.Add(target);
				} catch (IOException) {
					if (missing.Count < 20) missing.Add(target);
				}
			}
			result["manifest"] = new JsonObject {
["protocol"] = 1,
["revision"] = missing.Count == 0 ? receipt["revision"]?.DeepClone() : "",
["app_version"] = receipt["app_version"]?.DeepClone()
			};
			result["installed"] = missing.Count == 0;
			result["missing"] = missing;
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or InvalidDataException) {
			result["error"] = "客机尚无可核验的组件记录，请同步环境组件。";
		}
		return result;
	}
	private static void CheckReceipt(string path) {
		var info = new FileInfo(path);
		// The manifest must be 1 byte to 4 MiB, and neither it nor any ancestor folder may be a
		// reparse point.
		if (!info.Exists || info.Length < 1 || info.Length > 4 * 1024 * 1024
				|| info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("component_manifest_invalid");
		for (DirectoryInfo? ancestor = info.Directory; ancestor != null; ancestor = ancestor.Parent)
			if (ancestor.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("component_manifest_invalid");
		var security = info.GetAccessControl();
		// The well-known SIDs of LocalSystem and the built-in Administrators group; one of them
		// must own the file, and inheritance must be turned off.
		HashSet<string> trustedOwners = new() { "S-1-5-18", "S-1-5-32-544" };
		string? owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;
		if (!security.AreAccessRulesProtected || owner == null || !trustedOwners.Contains(owner))
			throw new InvalidDataException("component_permissions_invalid");
		const FileSystemRights guestReadable =
			FileSystemRights.ListDirectory
			| FileSystemRights.ReadExtendedAttributes
			| FileSystemRights.ExecuteFile
			| FileSystemRights.ReadAttributes
			| FileSystemRights.ReadPermissions
			| FileSystemRights.Synchronize;
		foreach (var rule in security.GetAccessRules(true, true,
				typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()) {
			// Every allow rule must belong to a trusted SID, or to GuestContext.SID with only the
			// read-style rights above, so a guest rule that adds WriteData fails; deny rules are
			// not checked.
			if (rule.AccessControlType == AccessControlType.Allow
					&& !trustedOwners.Contains(rule.IdentityReference.Value)
					&& (rule.IdentityReference.Value != GuestContext.SID
						|| (rule.FileSystemRights & ~guestReadable) != 0))
				throw new InvalidDataException("component_permissions_invalid");
		}
	}
	private static string Target(string target) {
		// Targets are slash-separated with at least two clean segments, and the first segment
		// picks the root: bridge/lib/a.dll resolves to lib\a.dll under the helper's folder, and an
		// unknown root throws.
		string[] parts = target.Split('/');
		if (parts.Length < 2 || parts.Any(part => part.Length == 0 || part is "." or ".."
				|| part.Contains('\\') || part.Contains(':')))
			throw new InvalidDataException("component_target_invalid");
		string root = parts[0] switch {
			"bridge" => AppContext.BaseDirectory,
			"network" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				"Cage Guest Network", GuestContext.VM.ToString("D")),
			_ => throw new InvalidDataException("component_target_invalid")
		};
		return Path.Combine([root, .. parts.Skip(1)]);
	}
	private static async Task<string> Version(string executable, CancellationToken parent) {
		if (!File.Exists(executable)) return "";
		// Linked to the caller's token and capped at three seconds; when either fires, the
		// registration below kills the whole process tree.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(parent);
		timeout.CancelAfter(TimeSpan.FromSeconds(3));
		ProcessStartInfo start = new(executable) {
			UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardInput = true, RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		start.ArgumentList.Add("--version");
		start.Environment["DISABLE_AUTOUPDATER"] = "1";
		Process? process;
		try { process = Process.Start(start); }
		catch (Exception error) when (error is Win32Exception or IOException) {
			return "";
		}
		if (process == null) return "";
		using Process running = process;
		running.StandardInput.Close();
		using CancellationTokenRegistration cancellation = timeout.Token.Register(() => {
			try { running.Kill(true); }
			catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
		});
		try {
			// Stderr is drained alongside stdout so neither pipe can fill up and stall the child
			// before it exits.
			Task errorRead = running.StandardError.BaseStream.CopyToAsync(
Stream.Null, timeout.Token);
			char[] output = new char[512];
			// Keeps only what this single read returns, at most 512 characters, and discards the
			// rest of stdout.
			int read = await running.StandardOutput.ReadAsync(output, timeout.Token);
			await running.StandardOutput.BaseStream.CopyToAsync(
Stream.Null, timeout.Token);
			await running.WaitForExitAsync(timeout.Token);
			await errorRead;
			// Returns the first trimmed line, cut to 200 characters; a nonzero exit, timeout,
			// missing file or failed start gives an empty string.
			string line = new string(output, 0, read).Split('\n')[0].Trim();
			return running.ExitCode == 0
				? line[..Math.Min(line.Length, 200)] : "";
		} catch (OperationCanceledException) { return ""; }
	}
}
