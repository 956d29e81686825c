/*
 * Lets a phone type into whatever editable element has UI Automation focus in the given process.
 * Handle checks the request, probes focus and cursor shape on a worker thread under a one-permit
 * semaphore with a two-second wait, then moves one shared Composition record through begin,
 * update, and then commit or cancel. After begin, a session's sequence numbers must strictly
 * increase. The session is dropped when focus moves to another context, after 30 seconds without
 * activity, or when the session guard reports unavailable. RequirePhoneFocus reuses a status probe
 * to refuse input when focus no longer matches what the phone saw.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Cage.GuestClipboard;

internal static class WindowsIme
{
	/// <summary>
	/// The permit is released inside the worker task, so a probe that outlives the two-second wait
	/// keeps it until UI Automation returns.
	/// </summary>
	private static readonly SemaphoreSlim Probes = new(1, 1);
	/// <summary>
	/// Only one session exists at a time; a begin from any id replaces it.
	/// </summary>
	private static Composition? composition;

	/// <summary>
	/// Requests without phone_focus pass. Otherwise status must report an available, non-password
	/// field whose context equals the requested value; an empty value never passes. The commit
	/// callback throws because status never commits.
	/// </summary>
	internal static async Task RequirePhoneFocus(JsonObject input, int process, string windowTarget, CancellationToken token)
	{
		if (!input.ContainsKey("phone_focus")) return;
		var requested = input["phone_focus"]?.GetValue<string>() ?? "";

		var focus = await Handle(new() { ["mode"] = "status" }, process, windowTarget, 0, 0,
			static _ => throw new InvalidDataException("desktop_phone_focus_changed"), token);
		if (requested.Length == 0 || focus["available"]?.GetValue<bool>() != true
			|| focus["password"]?.GetValue<bool>() is true || focus["context"]?.GetValue<string>() != requested)
			throw new InvalidDataException("desktop_phone_focus_changed");
	}

	internal static async Task<JsonObject> Handle(JsonObject input, int process, string windowTarget, double x, double y,
		Action<string> commit, CancellationToken token)
	{
		var mode = input["mode"]?.GetValue<string>() ?? "";
		var id = input["session"]?.GetValue<string>() ?? "";
		var sequence = input["sequence"]?.GetValue<int>() ?? 0;
		if (mode is not "status" and not "begin" and not "update" and not "commit" and not "cancel")
			throw new InvalidDataException("input_mode_invalid");
		// Only status may omit the session; other modes need 32 hex characters and a non-negative
		// sequence.
		if (mode != "status" && (id.Length != 32 || id.Any(static c => !char.IsAsciiHexDigit(c)) || sequence < 0))
			throw new InvalidDataException("input_session_invalid");
		if (mode == "cancel")
		{
			// Cancel skips the probe, and a cancel with an older sequence leaves a newer session
			// alone.
			if (composition?.ID == id && sequence > composition.Sequence) composition = null;
			return new() { ["available"] = false };
		}

		// A zero-timeout wait means a probe already running makes this call report unavailable
		// instead of queueing.
		if (!await Probes.WaitAsync(0, token)) return new() { ["available"] = false };
		var cursor = "default";
		var probe = Task.Run(() =>
		{
			try
			{
				try { cursor = CursorShape(process); } catch { }
				return Probe(process, windowTarget, x, y);
			}
			finally { Probes.Release(); }
		}
		);
		Focus? focus;
		// A slow or failing probe reports unavailable, but cancellation still propagates.
		try { focus = await probe.WaitAsync(TimeSpan.FromSeconds(2), token); }
		catch (Exception exception) when (exception is not OperationCanceledException) { return new() { ["available"] = false }; }
		// Lost focus ends any session, but the cursor shape is still reported.
		if (focus is null || !SessionGuard.Available()) { composition = null; return new() { ["available"] = false, ["cursor"] = cursor }; }
		// A different context hash means focus moved to another element.
		if (composition is not null && (composition.Context != focus.Context || DateTime.UtcNow - composition.Updated > TimeSpan.FromSeconds(30))) composition = null;
		if (mode == "status")
		{
			// Status from the owning session acts as a keep-alive without moving the sequence.
			if (composition?.ID == id) composition = composition with { Updated = DateTime.UtcNow };
			return State(focus, cursor);
		}
		if (mode == "begin")
		{
			// A mismatch leaves the existing session alone; a match replaces it, and its sequence
			// becomes the floor.
			if (input["context"]?.GetValue<string>() != focus.Context) return new() { ["available"] = false };
			composition = new(id, focus.Context, sequence, DateTime.UtcNow);
			return State(focus, cursor);
		}

		// After a begin at 5, an update at 5 is refused and one at 6 is accepted.
		if (composition?.ID != id || sequence <= composition.Sequence) return new() { ["available"] = false };
		var text = input["text"]?.GetValue<string>() ?? "";
		// The limit counts UTF-8 bytes: 3000 three-byte characters (9000 bytes) exceed it.
		if (Protocol.Utf8.GetByteCount(text) > 8192) throw new InvalidDataException("input_text_limit");
		// Update keeps only the sequence and the time, not the text.
		if (mode == "commit") { commit(text); composition = null; }
		else composition = composition with { Sequence = sequence, Updated = DateTime.UtcNow };
		return State(focus, cursor);
	}

	[DllImport("user32.dll")]
	private static extern bool GetCursorInfo(ref CursorInfo info);

	[DllImport("user32.dll")]
	private static extern nint LoadCursorW(nint instance, nint name);

	/// <summary>
	/// Two stock system cursors map directly to text and pointer; otherwise an enabled, visible
	/// Edit element of the process under the cursor counts as text.
	/// </summary>
	private static string CursorShape(int process)
	{
		var cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
		if (!GetCursorInfo(ref cursor)) return "default";
		if (cursor.Handle == LoadCursorW(0, 32513)) return "text";
		if (cursor.Handle == LoadCursorW(0, 32649)) return "pointer";
		var hovered = AutomationElement.FromPoint(new(cursor.Point.X, cursor.Point.Y));
		return hovered?.Current.ProcessId == process && hovered.Current.IsEnabled && !hovered.Current.IsOffscreen
			? hovered.Current.ControlType == ControlType.Edit ? "text" : "default" : "default";
	}

	private sealed record Focus(string Context, double[] Rect, bool Password);
	private sealed record Composition(string ID, string Context, int Sequence, DateTime Updated);

	/// <summary>
	/// Size must hold the struct size before GetCursorInfo fills it.
	/// </summary>
	private struct CursorInfo
	{
		public int Size;
		public int Flags;
		public nint Handle;
		public System.Drawing.Point Point;
	}

	/// <summary>
	/// The element must be writable through ValuePattern, or through a TextPattern whose read-only
	/// attribute is exactly false; a mixed value is not a bool and fails.
	/// </summary>
	private static Focus? Probe(int process, string windowTarget, double x, double y)
	{
		var element = AutomationElement.FocusedElement;
		if (element is null || element.Current.ProcessId != process || !element.Current.IsEnabled || element.Current.IsOffscreen) return null;
		var editable = element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) && !((ValuePattern)value).Current.IsReadOnly
			|| element.TryGetCurrentPattern(TextPattern.Pattern, out var patternValue) && ((TextPattern)patternValue).DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute) is bool readOnly && !readOnly;
		if (!editable) return null;
		var bounds = element.Current.BoundingRectangle;
		// Bounds (110, 220, 0, 18) with origin (100, 200) become [10, 20, 1, 18].
		var rect = new[] { bounds.X - x, bounds.Y - y, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height) };
		// With exactly one selection range, its first bounding rectangle replaces the element
		// bounds.
		if (element.TryGetCurrentPattern(TextPattern.Pattern, out patternValue))
		{
			var range = ((TextPattern)patternValue).GetSelection();
			System.Windows.Rect[] rectangles = range.Length == 1 ? range[0].GetBoundingRectangles() : [];
			if (rectangles.Length > 0) rect = [rectangles[0].X - x, rectangles[0].Y - y, Math.Max(1, rectangles[0].Width), Math.Max(1, rectangles[0].Height)];
		}
		// Context is the first 16 SHA-256 bytes as 32 lowercase hex characters, so the same
		// element in the same window hashes the same on each probe.
		var identity = windowTarget + ":" + string.Join(',', element.GetRuntimeId());
		return new(Convert.ToHexString(SHA256.HashData(Protocol.Utf8.GetBytes(identity)).AsSpan(0, 16)).ToLowerInvariant(), rect, element.Current.IsPassword);
	}

	private static JsonObject State(Focus focus, string cursor) => new() {
		["available"] = true, ["cursor"] = cursor, ["context"] = focus.Context,
		["rect"] = new JsonArray(focus.Rect.Select(static v => JsonValue.Create(v)).ToArray()),
		["preedit_supported"] = false, ["password"] = focus.Password
	};
}
