/*
 * Runs one Node.js helper for phone browser sessions and relays JSON commands to it over standard
 * input and output. Exchange serializes every request under one gate, checks the session id,
 * starts the helper on open, and records which lease opened which session. Release closes a
 * session once its last lease is gone. Only one session is current, so other ids get 410. Timeouts
 * and stream failures tear the helper down through Close, which also forgets every owner.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cage.GuestClipboard;

internal static class WindowsPhoneBrowser
{
	/// <summary>
	/// Guards process, job, replies, current and Owners; Exchange and Release hold it for their
	/// whole run.
	/// </summary>
	private static readonly SemaphoreSlim Gate = new(1, 1);
	/// <summary>
	/// Several leases may map to the same session id.
	/// </summary>
	private static readonly Dictionary<NativeInputCoordinator.Lease, string> Owners = [];
	/// <summary>
	/// Accepts lowercase version 4 UUIDs only.
	/// </summary>
	private static readonly Regex ID = new("^[a-f0-9]{8}-[a-f0-9]{4}-4[a-f0-9]{3}-[89ab][a-f0-9]{3}-[a-f0-9]{12}$", RegexOptions.CultureInvariant);
	private static Process? process;
	private static GuestProcessJob? job;
	private static string current = "";
	private static Stream? replies;

	/// <summary>
	/// True only when the browser and every helper file sit beside the agent.
	/// </summary>
	internal static bool Installed()
	{
		if (!BrowserRpc.BrowserExecutableInstalled()) return false;
		return new[]
			{
				"node.exe", "windows-browser.mjs", "windows-browser-extensions.mjs", "windows-phone-browser.mjs",
				"playwright/index.mjs", "modules/browser-phone.mjs", "modules/browser-phone-network.mjs"
			}.All(file => File.Exists(Path.Combine(AppContext.BaseDirectory, file)));
	}

	private static JsonObject Error(int status) =>
		new() { ["error"] = "phone_browser_unavailable", ["code"] = "phone_browser_error", ["status"] = status };

	internal static async Task<JsonObject> Exchange(JsonObject request, CancellationToken connection, NativeInputCoordinator.Lease owner)
	{
		await Gate.WaitAsync(connection);
		// InvalidDataException becomes 503 without Close. Cancellation, end of stream and IO
		// errors close the helper first, since its reply stream may be out of step.
		try
		{
			var route = request["path"]?.GetValue<string>() ?? "";
			var input = request["input"] as JsonObject ?? [];
			var id = input["id"]?.GetValue<string>() ?? "";
			if (!ID.IsMatch(id)) return Error(400);
			if (route != "/phone-browser/open" && current != id) return Error(410);
			// One 35-second budget covers starting the helper and the command.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
			if (route == "/phone-browser/open")
			{
				if (!Installed()) return Error(501);
				// Start reuses a live helper, so only a fresh helper is configured.
				await Start(await BrowserRpc.ReadConfiguration(timeout.Token, true), timeout.Token);
			}
			if (process is null || process.HasExited) return Error(410);
			var reply = await Control(request, timeout.Token);
			// Ownership changes only after the helper answers without error.
			if (reply["error"] is null && route == "/phone-browser/open") { current = id; Owners[owner] = id; }
			if (reply["error"] is null && route == "/phone-browser/close")
			{
				current = "";
				foreach (var entry in Owners.Where(p => p.Value == id).Select(p => p.Key).ToArray()) Owners.Remove(entry);
			}
			return reply;
		}
		catch (InvalidDataException) { return Error(503); }
		catch (Exception exception) when (exception is OperationCanceledException or EndOfStreamException or IOException) { Close(); return Error(503); }
		finally { Gate.Release(); }
	}

	internal static async Task Release(NativeInputCoordinator.Lease owner)
	{
		// No token is passed, so releasing always waits for the gate.
		await Gate.WaitAsync();
		try
		{
			// Nothing is sent unless this lease held a session, no other lease holds it, and it is
			// still current.
			if (!Owners.Remove(owner, out var session) || Owners.Values.Contains(session) || current != session) return;
			// Any failure while closing kills the helper instead.
			try
			{
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
				await Control(new() { ["method"] = "POST", ["path"] = "/phone-browser/close", ["input"] = new JsonObject { ["id"] = session } }, timeout.Token);
				current = "";
			}
			catch { Close(); }
		}
		finally { Gate.Release(); }
	}

	/// <summary>
	/// A live helper is kept. Otherwise leftovers are cleared, node is started, and a configure
	/// reply with ok true is required; any failure closes and rethrows.
	/// </summary>
	private static async Task Start(JsonObject settings, CancellationToken token)
	{
		if (process is { HasExited: false }) return;
		Close();
		var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "node.exe"))
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = AppContext.BaseDirectory,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardInputEncoding = Protocol.Utf8,
			StandardOutputEncoding = Protocol.Utf8,
			StandardErrorEncoding = Protocol.Utf8
		};
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "windows-phone-browser.mjs"));
		process = Process.Start(start) ?? throw new InvalidDataException("browser_unavailable");
		try
		{
			job = new(process);
			replies = new ReadAheadStream(process.StandardOutput.BaseStream);
			var source = process.StandardError;
			// Standard error is drained and discarded so the child never blocks on a full pipe;
			// disposal ends the loop.
			_ = Task.Run(async () =>
			{
				try
				{
					var buffer = new char[4096];
					while (await source.ReadAsync(buffer) != 0) { }
				}
				catch (ObjectDisposedException) { }
			});
			if ((await Control(new() { ["operation"] = "configure", ["input"] = settings }, token))["ok"]?.GetValue<bool>() != true)
				throw new InvalidDataException("browser_unavailable");
		}
		catch
		{
			Close();
			throw;
		}
	}

	/// <summary>
	/// Writes one request and reads one reply; callers must hold Gate with a started helper.
	/// </summary>
	private static async Task<JsonObject> Control(JsonObject input, CancellationToken token)
	{
		await Protocol.Write(process!.StandardInput.BaseStream, input, token);
		return await Protocol.Read(replies!, 3145728, token) ?? throw new EndOfStreamException();
	}

	internal static void Close()
	{
		// The swap hands the process to only one caller. Closing stdin asks the helper to exit,
		// and after 3 seconds the whole tree is killed.
		var child = Interlocked.Exchange(ref process, null);
		current = "";
		Owners.Clear();
		try
		{
			if (child is not null)
			{
				child.StandardInput.Close();
				if (!child.WaitForExit(3000)) child.Kill(entireProcessTree: true);
				child.WaitForExit(2000);
			}
		}
		catch (InvalidOperationException) { }
		finally
		{
			job?.Dispose();
			job = null;
			replies?.Dispose();
			replies = null;
			child?.Dispose();
		}
	}
}
