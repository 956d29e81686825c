/*
 * Relays browser requests from guest connections to one Node.js helper process, starting it on
 * demand and exchanging JSON messages with it over its standard input and output. Run reads each
 * request, checks the GUI session and the route, and passes it to Exchange. Exchange holds the
 * Gate semaphore while it talks to the helper. Besides forwarding the request, Exchange fetches
 * frame and focus proofs through Control, refuses tabs whose project grant no longer resolves to
 * the same folder, and adds clipboard receipts to copy replies. All connections share static
 * state: the helper process, the cached page frame, the active tab id, the editor maps and the
 * lease holding the page pointer. Close resets that state when the helper dies, times out
 * mid-reply or the process exits.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
namespace Cage.GuestClipboard;

internal static class BrowserRpc
{
    /// <summary>
    /// Single-permit semaphore that keeps helper exchanges one at a time. Control writes a message
    /// and then reads the next reply from shared pipes, so two overlapping callers would read each
    /// other's replies. Exchange, RevokeNode and Run's cleanup each take it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The running helper process, or null before the first start and after Close, which swaps it
    /// out atomically.
    /// </summary>
    private static Process? browser;
    /// <summary>
    /// Process job wrapper created right after launch. If it cannot be created the helper is closed
    /// at once. Close disposes it.
    /// </summary>
    private static GuestProcessJob? browserJob;
    /// <summary>
    /// Read-ahead wrapper over the helper's stdout. Control reads every reply from it.
    /// </summary>
    private static Stream? replies;
    /// <summary>
    /// Background task that drains the helper's stderr so diagnostics never block the process.
    /// Close observes it only if it has already finished.
    /// </summary>
    private static Task? errors;
    /// <summary>
    /// Set by any reply without an error and cleared by Close. Status reports it together with
    /// whether the helper is still alive.
    /// </summary>
    private static bool ready;
    /// <summary>
    /// True from the moment Control writes until its reply is read. If a timeout interrupts a call
    /// while this is set, a late reply could still arrive on stdout, so Exchange closes the helper
    /// instead of reusing the stream.
    /// </summary>
    private static bool wirePending;
    /// <summary>
    /// Capabilities copied from the most recent reply that carried them, directly or under state.
    /// Status returns a clone of it.
    /// </summary>
    private static JsonObject features = new JsonObject();
    /// <summary>
    /// Id of the tab last reported active. A request without an explicit id uses it for the editor
    /// grant check, and /close uses it as the tab to forget.
    /// </summary>
    private static string active = "";
    /// <summary>
    /// Last full /frame reply. Its sequence is sent back as after, so the helper can answer
    /// unchanged and the cached copy can be reused.
    /// </summary>
    private static JsonObject? cachedPageFrame;
    /// <summary>
    /// Maps a tab id to the editor connection opened for it. AssertEditorTab uses it to refuse a
    /// tab whose project grant now resolves to a different folder or to none.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WindowsEditorServer.Connection> EditorTabs = new ConcurrentDictionary<string, WindowsEditorServer.Connection>(StringComparer.Ordinal);
    /// <summary>
    /// Maps an editor connection id to its connection. RevokeNode searches it for the connections
    /// that belong to a revoked project and grant.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WindowsEditorServer.Connection> EditorConnections = new ConcurrentDictionary<string, WindowsEditorServer.Connection>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a copy-context id to the clipboard revision observed when the context was registered.
    /// Clipboard events look up their context here to build a receipt.
    /// </summary>
    private static readonly ConcurrentDictionary<string, uint> CopyRevisions = new ConcurrentDictionary<string, uint>(StringComparer.Ordinal);
    /// <summary>
    /// Lease of the connection whose pointer button press went to page content rather than being
    /// handled natively. While it is set, pointer input from any other lease is rejected as a
    /// target change.
    /// </summary>
    private static NativeInputCoordinator.Lease? pagePointerOwner;
    /// <summary>
    /// Set when the owning connection ends before the helper has confirmed the pointer release. The
    /// next Exchange sends the release before doing anything else.
    /// </summary>
    private static bool pagePointerReleasePending;
    /// <summary>
    /// Optional replacement for the file-based readiness check in PacketReady, registered at most
    /// once.
    /// </summary>
    private static Func<bool>? packetReadiness;
    /// <summary>
    /// Paths accepted from the host, without the leading slash. Register adds the paste and
    /// phone-browser routes to this set.
    /// </summary>
    private static readonly HashSet<string> Routes = new HashSet<string>
    {
        "health",
        "tabs",
        "events",
        "frame",
        "new",
        "activate",
        "close",
        "navigate",
        "back",
        "forward",
        "reload",
        "homepage",
        "resize",
        "insert-text",
        "copy-context",
        "ime",
        "copy",
        "cut",
        "paste",
        "select-all",
        "key",
        "pointer",
        "click",
        "wheel",
        "input",
        "editor",
        "editor-restart",
        "upload-start",
        "upload-finish",
        "upload-cancel",
        "download-retry",
        "info",
        "cookies",
        "settings",
        "internal-page",
        "extensions",
        "split",
        "audit",
        "vault",
        "login-open",
        "login-finish",
        "file-open",
        "file-chunk",
        "file-finish",
        "file-read",
        "file-close",
        "image-start",
        "image-chunk",
        "image-finish",
        "image-cancel"
    };

    /// <summary>
    /// The module initializer runs once when the assembly is loaded, so the route extensions and
    /// hooks below are in place before any request can reach Run.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // Phone-browser paths pass Validate here, but Exchange hands them to WindowsPhoneBrowser
        // and they never reach the helper.
        Routes.UnionWith(new[] { "paste-start", "paste-chunk", "paste-finish", "paste-cancel", "tailnet", "phone-browser/open", "phone-browser/frame", "phone-browser/action", "phone-browser/close" });
        GuestOperations.Register("browser", Run);
        // When a project grant is revoked, the editor server drops it and the helper is told to
        // disconnect matching editors. The task RevokeNode returns is discarded; RevokeNode takes
        // Gate itself and swallows its own errors.
        ProjectRpc.Revoked += (project, grant) =>
        {
            WindowsEditorServer.Revoke(project, grant);
            RevokeNode(project, grant);
        };
        // At process exit the phone browser, the editor server and the helper are shut down, in
        // that order.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            WindowsPhoneBrowser.Close();
            WindowsEditorServer.Close();
            Close();
        };
    }

    /// <summary>
    /// The atomic compare-exchange lets only the first verifier in; a second registration throws.
    /// Once a verifier is set, PacketReady calls it instead of inspecting the marker file.
    /// </summary>
    internal static void RegisterPacketReadiness(Func<bool> verifier)
    {
        if (Interlocked.CompareExchange(ref packetReadiness, verifier, null) != null)
        {
            throw new InvalidOperationException("packet_verifier_already_registered");
        }
    }

    /// <summary>
    /// Decides whether packet networking is up by validating a marker file the network component
    /// publishes for this VM and GUI user. Any failed check or exception yields false.
    /// </summary>
    private static bool PacketReady()
    {
        if (packetReadiness != null)
        {
            return packetReadiness();
        }
        try
        {
            var vm = GuestContext.VM;
            // Without a VM id or a GUI user SID there is nothing to match the marker's vm_id and
            // gui_user_sid against.
            if (vm == Guid.Empty || GuestContext.SID.Length == 0)
            {
                return false;
            }
            // The marker path is Program Files, then "Cage Guest Network", then the VM GUID in
            // hyphenated D format, then network-ready.json.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cage Guest Network", vm.ToString("D"));
            var marker = new FileInfo(Path.Combine(root, "network-ready.json"));
            // The marker must be 1 to 16384 bytes, and neither the file nor its directory may be a
            // reparse point such as a symbolic link or junction.
            if (!marker.Exists
                || (marker.Length is < 1 or > 16384)
                || marker.Attributes.HasFlag(FileAttributes.ReparsePoint)
                || new DirectoryInfo(root).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }

            // The owner must be one of the well-known SIDs S-1-5-18 (LocalSystem) or S-1-5-32-544
            // (BUILTIN\Administrators).
            var acl = marker.GetAccessControl();
            var owner = acl.GetOwner(typeof(SecurityIdentifier))?.Value;
            if (owner is not ("S-1-5-18" or "S-1-5-32-544"))
            {
                return false;
            }
            // Explicit and inherited rules are both checked. An allow rule that grants
            // create/write data (CreateFiles shares its bit with WriteData), append, attribute
            // writes, delete, permission changes or ownership to any other identity fails the
            // check. Deny rules are ignored.
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow
                    && (rule.FileSystemRights & (FileSystemRights.CreateFiles
                        | FileSystemRights.AppendData
                        | FileSystemRights.WriteExtendedAttributes
                        | FileSystemRights.WriteAttributes
                        | FileSystemRights.Delete
                        | FileSystemRights.ChangePermissions
                        | FileSystemRights.TakeOwnership)) != 0)
                {
                    var identity = rule.IdentityReference.Value;
                    if (identity is not ("S-1-5-18" or "S-1-5-32-544"))
                    {
                        return false;
                    }
                }
            }

            // The size is checked again on the opened stream because the file can change after the
            // FileInfo snapshot. FileShare.Delete means holding the file open does not block its
            // deletion or renaming.
            using var stream = new FileStream(marker.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length is < 1 or > 16384)
            {
                return false;
            }
            using var reader = new StreamReader(stream);
            var value = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
            // A missing updated_at becomes 0, which makes the age enormous and fails the freshness
            // window below.
            var updated = value?["updated_at"]?.GetValue<long>() ?? 0;
            // Age in milliseconds. A marker stamped 3000 ms ago passes and one stamped 6000 ms ago
            // fails. A stamp up to 1000 ms in the future is still accepted.
            var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - updated;
            // The expected adapter name is "Cage-" plus the first 8 hex digits of the VM GUID in N
            // format. For example, GUID 1234abcd-… must report adapter Cage-1234abcd.
            return value?["version"]?.GetValue<int>() == 1
                && Guid.TryParse(value["vm_id"]?.GetValue<string>(), out var markerVM)
                && markerVM == vm
                && value["gui_user_sid"]?.GetValue<string>() == GuestContext.SID
                && value["network"]?.GetValue<string>() == "packet"
                && value["adapter"]?.GetValue<string>() == "Cage-" + vm.ToString("N").Substring(0, 8)
                && value["interface_index"]?.GetValue<int>() > 0
                && value["session"]?.GetValue<string>() is { Length: > 0 and <= 128 }
                && age is >= -1000 and <= 5000;
        }
        catch
        {
            // Parse errors, wrong value types and access failures all count as not ready.
            return false;
        }
    }

    /// <summary>
    /// Serves one host connection: it reads requests until the peer closes and writes one reply per
    /// request. Errors from the known list are returned to the host; other failures end the
    /// connection. Cleanup releases this connection's pointer ownership and its capture and
    /// phone-browser leases.
    /// </summary>
    internal static async Task Run(Stream stream, CancellationToken token, Func<bool> sessionAvailable)
    {
        // This lease identifies the connection for pointer ownership, pane selection and window
        // capture. The finally block gives it back.
        var input = BrowserWindowCapture.OpenLease();
        Task<JsonObject>? transaction = null;
        try
        {
            while (true)
            {
                // Each request is limited to 128 KiB. A null result means the peer closed the
                // stream, which ends the loop normally.
                var request = await Protocol.Read(stream, 128 * 1024, token);
                if (request == null)
                {
                    break;
                }
                // If the GUI login is gone, the connection is torn down by throwing instead of
                // replying. The same check is repeated after the exchange.
                if (!sessionAvailable())
                {
                    throw new InvalidDataException("requires_gui_login");
                }
                // Validate's exception is thrown outside the try below, so an invalid request ends
                // the connection instead of getting an error reply.
                Validate(request);
                // The task is kept so the finally block can wait for it. WaitAsync only stops
                // waiting on cancellation; Exchange may still hold Gate and be talking to the
                // helper.
                transaction = Exchange(request, token, input);
                JsonObject reply;
                try
                {
                    reply = await transaction.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (InvalidDataException exception)
                {
                    // Only codes in this list reach the host as themselves. Any other
                    // InvalidDataException message, for example image_target_changed, is reported
                    // as browser_operation_failed. Exceptions of other types are not caught and
                    // end the connection.
                    var code = !new HashSet<string> { "project_grant_unavailable", "editor_components_missing", "editor_start_failed", "editor_start_busy", "clipboard_copy_not_observed", "selection_not_authorized", "browser_network_unavailable", "browser_components_missing", "requires_gui_login", "editor_package_invalid", "browser_unavailable", "browser_response_timeout", "browser_target_changed", "browser_window_unavailable", "browser_process_unavailable", "browser_capture_surface_unavailable", "browser_focus_required", "browser_frame_limit", "desktop_target_changed", "desktop_empty_frame", "desktop_capture_buffer_invalid", "desktop_graphics_device_unavailable", "desktop_capture_permission_required", "desktop_capture_geometry_invalid" }.Contains(exception.Message)
                        ? "browser_operation_failed"
                        : exception.Message;
                    GuestDiagnostics.Record("browser", code);
                    reply = new JsonObject { ["error"] = code, ["code"] = code };
                }
                // The login is checked again so no reply is written after the session has gone.
                if (!sessionAvailable())
                {
                    throw new InvalidDataException("requires_gui_login");
                }
                await Protocol.Write(stream, reply, token);
            }
        }
        finally
        {
            // Waiting for the last exchange first means cleanup cannot take Gate while that
            // exchange is still using the helper. Its outcome is ignored.
            if (transaction != null)
            {
                await Observe(transaction);
            }
            // Gate is taken without a token so cleanup still runs after the connection token has
            // been cancelled.
            await Gate.WaitAsync();
            try
            {
                // If this connection holds the page pointer, ownership is cleared and a release is
                // marked pending. The release is sent now, within 5 seconds, only while the
                // session exists. If that attempt fails, the helper is closed. If it is not
                // attempted, the next Exchange sends it.
                if (ReferenceEquals(pagePointerOwner, input))
                {
                    pagePointerOwner = null;
                    pagePointerReleasePending = true;
                    if (sessionAvailable())
                    {
                        using var releaseTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        try
                        {
                            await ReleasePagePointer(releaseTimeout.Token);
                        }
                        catch
                        {
                            Close();
                        }
                    }
                }
                // The capture lease is closed while Gate is still held, so no exchange can use it
                // during teardown.
                BrowserWindowCapture.CloseLease(input);
            }
            finally
            {
                Gate.Release();
            }
            // The phone-browser lease is released after Gate, because phone-browser exchanges
            // never take Gate.
            await WindowsPhoneBrowser.Release(input);
        }
    }

    /// <summary>
    /// Accepts only GET or POST on a listed route, with an optional input that must be an object.
    /// GET is allowed only for /health, /tabs, /events and /frame, so GET /tabs passes and GET /new
    /// fails. Internal helper commands use an operation key, so host requests carrying one are
    /// refused.
    /// </summary>
    private static void Validate(JsonObject value)
    {
        var method = value["method"]?.GetValue<string>();
        var path = value["path"]?.GetValue<string>() ?? "";
        if (value.ContainsKey("operation") ||
            (method is not ("GET" or "POST")) ||
            path.Length < 2 ||
            path[0] != '/' ||
            !Routes.Contains(path.Substring(1)) ||
            (value["input"] is { } node && node is not JsonObject) ||
            (method == "GET" && path is not ("/health" or "/tabs" or "/events" or "/frame")))
        {
            throw new InvalidDataException("browser_request_invalid");
        }
    }

    /// <summary>
    /// Only tabs recorded in EditorTabs are checked; a null or unknown id passes. A recorded tab
    /// fails when its project grant resolves to a folder other than the one the editor was opened
    /// with.
    /// </summary>
    private static void AssertEditorTab(string? id)
    {
        if (id != null && EditorTabs.TryGetValue(id, out var mapping) && ProjectRpc.Resolve(mapping.Project, mapping.Grant) != mapping.Folder)
        {
            throw new InvalidDataException("project_grant_unavailable");
        }
    }

    /// <summary>
    /// The grant check is applied to the frame's own tab, its native proof tab and every split
    /// pane.
    /// </summary>
    private static void AssertFrameEditors(JsonObject frame)
    {
        AssertEditorTab(frame["id"]?.GetValue<string>());
        AssertEditorTab((frame["native"] as JsonObject)?["id"]?.GetValue<string>());
        if (frame["panes"] is JsonArray panes)
        {
            foreach (var pane in panes.OfType<JsonObject>())
            {
                AssertEditorTab(pane["id"]?.GetValue<string>());
            }
        }
    }

    /// <summary>
    /// The grant of the focused tab from the proof is checked. When the request names a tab, that
    /// tab must be the focused one; an empty or missing id accepts whatever tab has focus.
    /// </summary>
    private static void AssertRequestedTab(JsonObject input, JsonObject proof)
    {
        AssertEditorTab(proof["id"]?.GetValue<string>());
        string? requested = input["id"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(requested) && requested != proof["id"]?.GetValue<string>())
        {
            throw new InvalidDataException("browser_target_changed");
        }
    }

    /// <summary>
    /// The release is sent only to a live helper. If Control throws, the two assignments below are
    /// skipped, so a pending release stays pending for the next exchange.
    /// </summary>
    private static async Task ReleasePagePointer(CancellationToken token)
    {
        if (browser != null && !browser.HasExited)
        {
            await Control(new JsonObject { ["operation"] = "input-release-pointer" }, token);
        }
        pagePointerOwner = null;
        pagePointerReleasePending = false;
    }

    /// <summary>
    /// Handles one request under Gate within a shared 35-second budget. It may start the helper,
    /// run special flows for editors, image transfers, native input, edit commands, IME and frames,
    /// and otherwise forward the request unchanged before updating shared state from the reply.
    /// Timeouts and a closed helper stdout are turned into the error codes Run reports.
    /// </summary>
    private static async Task<JsonObject> Exchange(JsonObject request, CancellationToken connection, NativeInputCoordinator.Lease input)
    {
        // Phone-browser requests go to WindowsPhoneBrowser without Gate and without starting the
        // helper.
        if (request["path"]?.GetValue<string>()?.StartsWith("/phone-browser/", StringComparison.Ordinal) == true)
        {
            return await WindowsPhoneBrowser.Exchange(request, connection, input);
        }
        // Gate is acquired before the try, so a cancelled wait never reaches the Release in
        // finally.
        await Gate.WaitAsync(connection);
        try
        {
            // This one budget covers startup, every proof request and the forwarded request.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            var path = request["path"]?.GetValue<string>() ?? "";
            var value = request["input"] as JsonObject ?? new JsonObject();
            // Cancels are handled before Start, so cancelling a transfer never launches the
            // helper.
            if (path == "/paste-cancel" || path == "/image-cancel")
            {
                BrowserPasteInput.Cancel(value["transfer"]?.GetValue<string>() ?? "");
                return new JsonObject { ["ok"] = true };
            }
            // ReleaseInput can consume an input event for this lease natively, in which case the
            // helper is never started.
            if (path == "/input" && BrowserWindowCapture.ReleaseInput(input, value))
            {
                return new JsonObject { ["ok"] = true };
            }
            await Start(timeout.Token);
            // This finishes a release left behind by a connection whose cleanup could not send it.
            if (pagePointerReleasePending)
            {
                await ReleasePagePointer(timeout.Token);
            }
            // Edits, navigation, tab changes, splits and resizes first release a page pointer held
            // by any connection.
            if (pagePointerOwner != null && path is "/paste" or "/copy" or "/cut" or "/select-all" or "/insert-text" or "/navigate" or "/back" or "/forward" or "/reload" or "/new" or "/activate" or "/close" or "/split" or "/resize")
            {
                await ReleasePagePointer(timeout.Token);
            }
            // Starting the helper can take a while, so the request is dropped if its connection
            // was cancelled in the meantime.
            connection.ThrowIfCancellationRequested();
            WindowsEditorServer.Connection? editorConnection = null;
            // Opens or restarts the editor server for the project and grant and records the
            // connection before the helper is told to connect. The request is then rebuilt with
            // only the workspace, so other host input fields are not forwarded.
            if (path is "/editor" or "/editor-restart")
            {
                var project = value["project_id"]?.GetValue<string>() ?? "";
                var grant = value["grant"]?.GetValue<string>() ?? "";
                var editor = await WindowsEditorServer.Open(project, grant, path == "/editor-restart", timeout.Token);
                editorConnection = editor;
                connection.ThrowIfCancellationRequested();
                EditorConnections[editor.ID] = editor;
                await Control(new JsonObject
                {
                    ["operation"] = "editor-connect",
                    ["input"] = new JsonObject { ["workspace"] = project, ["folder"] = editor.Folder, ["url"] = editor.URL, ["connection"] = editor.ID, ["trust_default"] = editor.TrustDefault }
                }, timeout.Token);
                value = new JsonObject { ["workspace"] = project };
                request = new JsonObject { ["method"] = "POST", ["path"] = path, ["input"] = value };
            }
            // When the request names no tab, the grant check applies to the currently active tab.
            string editorRequestID = value["id"]?.GetValue<string>() ?? active;
            // These paths list, create or close tabs, or open editor and non-page UI, so the
            // requested tab's grant is not checked for them.
            if (path is not ("/tabs" or "/events" or "/editor" or "/audit" or "/close" or "/new" or "/settings" or "/extensions" or "/internal-page" or "/editor-restart"))
            {
                AssertEditorTab(editorRequestID);
            }
            // A split that names a left pane checks the grants of both panes.
            if (path == "/split" && value["left"] != null)
            {
                AssertEditorTab(value["left"]?.GetValue<string>());
                AssertEditorTab(value["right"]?.GetValue<string>());
            }
            // Paste transfers are renamed to image transfers and share one flow. An image start
            // always has its MIME type forced to image/png.
            if (path.StartsWith("/image-", StringComparison.Ordinal) || path.StartsWith("/paste-", StringComparison.Ordinal))
            {
                if (path == "/image-start")
                {
                    value["mime"] = "image/png";
                }
                path = path.Replace("/paste-", "/image-", StringComparison.Ordinal);
                if (path == "/image-cancel")
                {
                    BrowserPasteInput.Cancel(value["transfer"]?.GetValue<string>() ?? "");
                    return new JsonObject { ["ok"] = true };
                }
                // Chunks go straight to BrowserPasteInput, with no helper round-trip and no
                // proofs.
                if (path == "/image-chunk")
                {
                    return BrowserPasteInput.Chunk(value);
                }
                // Start and finish both capture the focused frame proof and the focus proof, and
                // the frame's tab grant is checked.
                var proof = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                AssertEditorTab(proof["id"]?.GetValue<string>());
                var focus = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/focus-proof" }, timeout.Token);
                if (path == "/image-start")
                {
                    return await BrowserPasteInput.Start(value, proof, focus);
                }
                if (path == "/image-finish")
                {
                    // Runs when the transfer completes. The target, tab id and focus must still
                    // match the proofs taken for this request, otherwise image_target_changed is
                    // thrown. A native paste is tried first; otherwise the helper pastes into the
                    // proved tab and document.
                    async Task<JsonObject> revalidateAndPaste()
                    {
                        var current = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                        AssertEditorTab(current["id"]?.GetValue<string>());
                        var currentFocus = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/focus-proof" }, timeout.Token);
                        if (current["target"]?.GetValue<string>() != proof["target"]?.GetValue<string>()
                            || current["id"]?.GetValue<string>() != proof["id"]?.GetValue<string>()
                            || currentFocus["focus"]?.GetValue<string>() != focus["focus"]?.GetValue<string>())
                        {
                            throw new InvalidDataException("image_target_changed");
                        }
                        if (BrowserWindowCapture.Edit(browser!, proof, "paste", ""))
                        {
                            return new JsonObject { ["ok"] = true };
                        }
                        return await Control(new JsonObject { ["method"] = "POST", ["path"] = "/paste", ["input"] = new JsonObject { ["id"] = proof["id"]!.DeepClone(), ["document"] = proof["document"]!.DeepClone() } }, timeout.Token);
                    }
                    return await BrowserPasteInput.Finish(value, proof, focus, revalidateAndPaste);
                }
                throw new InvalidDataException("image_request_invalid");
            }
            // The clipboard revision is read before copy, cut or copy-context, so a later Receipt
            // can be based on the revision seen before the operation.
            var clipboard = ClipboardAgent.Current;
            uint? observedRevision = null;
            if (clipboard != null && path is "/copy" or "/cut" or "/copy-context")
            {
                observedRevision = await clipboard.Revision();
            }
            if (clipboard != null && path == "/paste")
            {
                await clipboard.PreparePaste();
            }
            // Records the revision for the copy context. Once the map holds more than 200 entries
            // it is emptied before the insert, so it never exceeds 201 entries. Events for
            // contexts dropped this way later become copy-expired.
            if (path == "/copy-context" && observedRevision is { } contextClipboardRevision)
            {
                if (value["context"]?.GetValue<string>() is { } contextID)
                {
                    if (CopyRevisions.Count > 200) CopyRevisions.Clear();
                    CopyRevisions[contextID] = contextClipboardRevision;
                }
            }
            connection.ThrowIfCancellationRequested();
            if (path == "/input")
            {
                // While a page pointer is held, pointer input from any other connection is
                // rejected. A mask of 0 (all buttons up) from the owner only releases it.
                if (value["kind"]?.GetValue<string>() == "pointer"
                    && pagePointerOwner != null)
                {
                    if (!ReferenceEquals(pagePointerOwner, input))
                    {
                        throw new InvalidDataException("browser_target_changed");
                    }
                    if (value["mask"]?.GetValue<int>() == 0)
                    {
                        // Releasing the pointer does not type text into the
                        // page, so it must not require the ordinary read-only
                        // page-editor or native-input focus proofs.
                        await ReleasePagePointer(timeout.Token);
                        return new JsonObject { ["ok"] = true };
                    }
                }
                // A frame proof is taken before input is handled. FocusRenderer may move focus, so
                // the proof is taken again and rechecked when it does.
                var inputFrame = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                AssertEditorTab(inputFrame["id"]?.GetValue<string>());
                if (BrowserWindowCapture.FocusRenderer(browser!, inputFrame))
                {
                    inputFrame = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                    AssertEditorTab(inputFrame["id"]?.GetValue<string>());
                }
                // Pane selection is tried only when this connection is not mid-drag in the page.
                // After the helper selects the pane at x, a fresh proof is taken and the capture
                // transition is applied.
                if (!ReferenceEquals(pagePointerOwner, input)
                    && BrowserWindowCapture.SelectPane(browser!, input, value, inputFrame))
                {
                    await Control(new JsonObject
                    {
                        ["operation"] = "input-select-pane",
                        ["input"] = new JsonObject
                        {
                            ["target"] = inputFrame["target"]!.DeepClone(),
                            ["x"] = value["x"]!.DeepClone()
                        }
                    }, timeout.Token);
                    inputFrame = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                    AssertEditorTab(inputFrame["id"]?.GetValue<string>());
                    BrowserWindowCapture.Transition(browser!, inputFrame);
                }
                // Input handled natively skips the helper's own input path. Pointer events then
                // reset the helper's input state, and the active tab becomes the proved tab.
                if (BrowserWindowCapture.HandleInput(browser!, input, value, inputFrame, ReferenceEquals(pagePointerOwner, input)))
                {
                    if (value["kind"]?.GetValue<string>() == "pointer")
                    {
                        await Control(new JsonObject { ["operation"] = "input-reset" }, timeout.Token);
                    }
                    BrowserWindowCapture.Transition(browser!, await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token));
                    active = inputFrame["id"]?.GetValue<string>() ?? active;
                    return new JsonObject { ["ok"] = true, ["active"] = active };
                }
                // Input not handled natively falls through and is forwarded to the helper. If any
                // of the low three button bits are set, this lease takes ownership of the page
                // pointer: mask 1 gives 1 & 7 = 1 and takes it, mask 8 gives 0 and does not.
                if (value["kind"]?.GetValue<string>() == "pointer")
                {
                    if (((value["mask"]?.GetValue<int>() ?? 0) & 7) != 0)
                    {
                        pagePointerOwner = input;
                    }
                }
            }
            // Edit commands are checked against the focused tab. When the native edit succeeds,
            // the helper's input state is reset and copy or cut gets a clipboard receipt.
            // Otherwise the request is forwarded to the helper below.
            if (path is "/paste" or "/copy" or "/cut" or "/select-all" or "/insert-text")
            {
                var focusedEditor = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                AssertRequestedTab(value, focusedEditor);
                if (BrowserWindowCapture.Edit(browser!, focusedEditor, path.Substring(1), value["text"]?.GetValue<string>() ?? ""))
                {
                    await Control(new JsonObject { ["operation"] = "input-reset" }, timeout.Token);
                    JsonObject edited = new JsonObject { ["ok"] = true };
                    if (observedRevision != null && path is "/copy" or "/cut")
                    {
                        edited["clipboard"] = await clipboard!.Receipt(observedRevision.Value, true);
                    }
                    return edited;
                }
            }
            if (path == "/ime")
            {
                var target = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                AssertRequestedTab(value, target);
                // Unlike the edit commands, this also rejects a request without an id when the
                // focused tab has one. If BrowserWindowCapture.Ime returns null, the request is
                // forwarded to the helper.
                if (value["id"]?.GetValue<string>() != target["id"]?.GetValue<string>())
                {
                    throw new InvalidDataException("browser_target_changed");
                }
                var changed = await BrowserWindowCapture.Ime(browser!, target, value, timeout.Token);
                if (changed != null)
                {
                    return changed;
                }
            }
            // The caller's after value is kept for FrameReply. The helper instead receives the
            // cached sequence so it can answer unchanged. A request without input gets the new
            // object attached so these fields are sent.
            string? after = path == "/frame" ? value["after"]?.GetValue<string>() : null;
            if (path == "/frame")
            {
                value["after"] = cachedPageFrame?["sequence"]?.DeepClone();
                value["nativeProof"] = true;
                if (request["input"] == null) request["input"] = value;
            }
            var reply = await Control(request, timeout.Token);
            // For an unchanged reply, the sequence must equal the cached one or the target counts
            // as changed. The cached frame is then returned with a fresh native proof. A changed
            // frame is checked and becomes the new cache.
            if (path == "/frame" && reply["error"] == null)
            {
                if (reply["unchanged"]?.GetValue<bool>() == true)
                {
                    if (cachedPageFrame == null || reply["sequence"]?.GetValue<string>() != cachedPageFrame["sequence"]?.GetValue<string>())
                    {
                        throw new InvalidDataException("browser_target_changed");
                    }
                    var nativeProof = reply["native"]?.DeepClone()
                        ?? await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                    reply = (JsonObject)cachedPageFrame.DeepClone();
                    reply["native"] = nativeProof;
                }
                else
                {
                    AssertFrameEditors(reply);
                    cachedPageFrame = (JsonObject)reply.DeepClone();
                }
                // The grants are checked before and after Decorate, whose callback fetches and
                // checks a fresh proof.
                AssertFrameEditors(reply);
                await BrowserWindowCapture.Decorate(browser!, reply, async () =>
                {
                    var proofFrame = await Control(new JsonObject { ["method"] = "GET", ["path"] = "/frame-proof" }, timeout.Token);
                    AssertEditorTab(proofFrame["id"]?.GetValue<string>());
                    return proofFrame;
                });
                AssertFrameEditors(reply);
                reply = BrowserWindowCapture.FrameReply(reply, after);
            }
            // Shared state is updated only from replies without an error.
            if (reply["error"] == null)
            {
                ready = true;
                if (reply["capabilities"] is JsonObject currentFeatures)
                {
                    features = (JsonObject)currentFeatures.DeepClone();
                }
                else if (reply["state"]?["capabilities"] is JsonObject stateFeatures)
                {
                    features = (JsonObject)stateFeatures.DeepClone();
                }
                if (reply["active"]?.GetValue<string>() is { } current)
                {
                    active = current;
                }
                // After activating, creating or opening an editor, the active tab comes from the
                // reply's id, then the requested id, then stays as it was.
                if (path is "/activate" or "/new" or "/editor" or "/editor-restart")
                    active = reply["id"]?.GetValue<string>() ?? value["id"]?.GetValue<string>() ?? active;
                // An editor tab is recorded only if its grant still resolves to the folder it was
                // opened with.
                if (editorConnection != null && reply["id"]?.GetValue<string>() is { } editorTab)
                {
                    if (ProjectRpc.Resolve(editorConnection.Project, editorConnection.Grant) != editorConnection.Folder)
                    {
                        throw new InvalidDataException("project_grant_unavailable");
                    }
                    EditorTabs[editorTab] = editorConnection;
                }
                // The closed tab, whether named explicitly or the active one, stops being treated
                // as an editor tab.
                if (path == "/close")
                {
                    EditorTabs.TryRemove(editorRequestID, out _);
                }
                if (clipboard != null && observedRevision != null && path is "/copy" or "/cut")
                {
                    reply["clipboard"] = await clipboard.Receipt(observedRevision.Value, true);
                }
                // Replace every client-writable marker before any copy payload is
                // emitted. A marker replayed from a compromised page must not be
                // able to certify a receipt-less copy from a different project.
                if (reply["events"] is JsonArray eventValues)
                {
                    foreach (var eventValue in eventValues.OfType<JsonObject>())
                    {
                        if (eventValue["type"]?.GetValue<string>() != "clipboard")
                        {
                            continue;
                        }
                        // Clipboard text and any page-written receipt are removed from each event
                        // before the reply leaves. The receipt is built from the revision recorded
                        // for the event's context. No clipboard agent, an unknown context, or a
                        // receipt that fails, marks the event copy-expired.
                        var sensitive = eventValue["value"] as JsonObject;
                        var context = sensitive?["context"]?.GetValue<string>() ?? "";
                        sensitive?.Remove("text");
                        sensitive?.Remove("receipt");
                        eventValue["type"] = "native-clipboard";
                        try
                        {
                            if (clipboard == null || !CopyRevisions.TryGetValue(context, out var expected))
                            {
                                throw new InvalidDataException("copy_context_expired");
                            }
                            sensitive!["receipt"] = await clipboard.Receipt(expected, true);
                        }
                        catch
                        {
                            eventValue["type"] = "copy-expired";
                        }
                    }
                }
            }
            return reply;
        }
        catch (OperationCanceledException)
        {
            // Every cancellation is reported as a timeout. If it happened while a reply was
            // outstanding, the helper is closed because its next output would belong to the
            // abandoned call.
            if (wirePending)
            {
                Close();
            }
            throw new InvalidDataException("browser_response_timeout");
        }
        catch (EndOfStreamException)
        {
            // The helper closed its stdout, so it is discarded and the next request starts a new
            // one.
            Close();
            throw new InvalidDataException("browser_unavailable");
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Reads the published guest-config.json next to the executable and returns the helper's
    /// configure input. In packet mode the network marker must be valid; otherwise a loopback proxy
    /// URL must be configured. Any failure is reported as browser_network_unavailable.
    /// </summary>
    internal static async Task<JsonObject> ReadConfiguration(CancellationToken token, bool packetOnly = false)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "guest-config.json");
        var snapshot = new FileInfo(path);
        // The snapshot must be 1 to 16384 bytes and not a reparse point. OpenPublishedFile checks
        // the length again on the opened stream.
        if (!snapshot.Exists || snapshot.Length is <= 0 or > 16384 || snapshot.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("browser_network_unavailable");
        }
        using var stream = OpenPublishedFile(path);
        using var reader = new StreamReader(stream);
        var config = JsonNode.Parse(await reader.ReadToEndAsync(token)) as JsonObject;
        if (config == null) throw new InvalidDataException("browser_network_unavailable");
        var packetMode = config["network_mode"]?.GetValue<string>() == "packet";
        if (packetOnly && !packetMode)
        {
            throw new InvalidDataException("browser_network_unavailable");
        }
        var proxy = config["browser_proxy"]?.GetValue<string>();
        Uri? uri = null;
        if (!packetMode && (!Uri.TryCreate(proxy, UriKind.Absolute, out uri) ||
            uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.IsDefaultPort || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != ""))
        {
            throw new InvalidDataException("browser_network_unavailable");
        }
        if (packetMode ? !PacketReady() : uri is null)
        {
            throw new InvalidDataException("browser_network_unavailable");
        }
        var output = packetMode
            ? new JsonObject { ["networkMode"] = "packet" }
            : new JsonObject { ["proxy"] = uri!.GetLeftPart(UriPartial.Authority) };
        // Only scalar timezone and language values are copied into the helper configuration.
        if (config["timezone"] is JsonValue timezone) output["timezone"] = timezone.DeepClone();
        if (config["language"] is JsonValue language) output["language"] = language.DeepClone();
        return output;
    }

    /// <summary>
    /// Does nothing while the helper is alive. Otherwise it launches node with the helper script,
    /// attaches a job object and the stdout/stderr readers, and sends configure as the first
    /// message.
    /// </summary>
    private static async Task Start(CancellationToken token)
    {
        var current = browser;
        if (current != null && !current.HasExited)
        {
            return;
        }
        // Clears state left by an exited helper before launching a new one.
        Close();
        var root = AppContext.BaseDirectory;
        var node = Path.Combine(root, "node.exe");
        var script = Path.Combine(root, "windows-browser.mjs");
        if (!File.Exists(node) || !File.Exists(script))
        {
            throw new InvalidDataException("browser_components_missing");
        }
        // The configuration is read before launch, so a missing network setup fails without
        // spawning a process.
        var config = await ReadConfiguration(token);
        var process = Process.Start(new ProcessStartInfo(node)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = root,
            StandardInputEncoding = Protocol.Utf8,
            StandardOutputEncoding = Protocol.Utf8,
            StandardErrorEncoding = Protocol.Utf8,
            ArgumentList = { script }
        });
        if (process == null) throw new InvalidDataException("browser_unavailable");
        browser = process;
        try
        {
            browserJob = new GuestProcessJob(process);
        }
        catch
        {
            Close();
            throw new InvalidDataException("browser_process_unavailable");
        }
        replies = new ReadAheadStream(process.StandardOutput.BaseStream);
        // Browser diagnostics may rapid-fire many lines. Read them off-thread;
        // stdout remains reserved for the bounded JSON responses.
        errors = Task.Run(async () =>
        {
            // Stderr output is discarded. The loop ends at end of stream, or when Close disposes
            // the process and the stream.
            var buffer = new char[4096];
            try
            {
                while (await process.StandardError.ReadAsync(buffer.AsMemory(), CancellationToken.None) != 0)
                {
                }
            }
            catch (ObjectDisposedException)
            {
            }
        });
        // Anything other than ok true in the configure reply closes the helper and reports the
        // network as unavailable.
        var opened = await Control(new JsonObject { ["operation"] = "configure", ["input"] = config }, token);
        if (opened?["ok"]?.GetValue<bool>() != true)
        {
            Close();
            throw new InvalidDataException("browser_network_unavailable");
        }
    }

    /// <summary>
    /// True if Chrome is bundled next to the executable, or if Chrome or Edge is installed under
    /// either Program Files folder.
    /// </summary>
    internal static bool BrowserExecutableInstalled()
    {
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "chrome", "chrome.exe")))
        {
            return true;
        }
        return new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
            .Any(basePath => new[] { "Google/Chrome/Application/chrome.exe", "Microsoft/Edge/Application/msedge.exe" }
                .Any(relative => File.Exists(Path.Combine(basePath, relative))));
    }

    /// <summary>
    /// Reports component installation, network configuration, readiness and capabilities without
    /// starting or contacting the helper.
    /// </summary>
    internal static JsonObject Status()
    {
        var root = AppContext.BaseDirectory;
        // Every listed helper file must exist, and a browser executable must also be present.
        var files = new[] { "node.exe", "windows-browser.mjs", "windows-browser-extensions.mjs", "playwright/index.mjs", "modules/browser-clipboard.mjs", "modules/browser-uploads.mjs", "modules/browser-downloads.mjs", "modules/browser-cookies.mjs", "modules/browser-extensions.mjs", "modules/browser-vault.mjs", "split-extension/manifest.json", "split-extension/control.html", "split-extension/control.js" };
        var installed = files.All(file => File.Exists(Path.Combine(root, file)));
        installed &= BrowserExecutableInstalled();
        var networkConfigured = false;
        bool packetConfigured = false;
        // Uses the same packet and proxy rules as ReadConfiguration. Any read or parse failure
        // leaves both flags false.
        try
        {
            var configFile = new FileInfo(Path.Combine(root, "guest-config.json"));
            JsonObject? config = null;
            if (configFile.Exists && configFile.Length is > 0 and <= 16384)
            {
                using var stream = OpenPublishedFile(configFile.FullName);
                using var reader = new StreamReader(stream);
                config = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
            }
            packetConfigured = config?["network_mode"]?.GetValue<string>() == "packet" && PacketReady();
            networkConfigured = config?["network_mode"]?.GetValue<string>() == "packet"
                ? packetConfigured
                : Uri.TryCreate(config?["browser_proxy"]?.GetValue<string>(), UriKind.Absolute, out var uri)
                    && uri.Scheme == "http" && uri.Host == "127.0.0.1" && !uri.IsDefaultPort && uri.UserInfo == "" && uri.AbsolutePath == "/" && uri.Query == "" && uri.Fragment == "";
        }
        catch
        {
        }
        return new JsonObject
        {
            ["installed"] = installed,
            ["network_configured"] = networkConfigured,
            ["ready"] = ready && browser is { HasExited: false } && SessionGuard.Available(),
            ["editor_installed"] = WindowsEditorServer.Installed(),
            ["phone_installed"] = WindowsPhoneBrowser.Installed(),
            ["phone_network_configured"] = packetConfigured,
            ["capabilities"] = features.DeepClone()
        };
    }

    /// <summary>
    /// Waits for the task and ignores whatever it throws.
    /// </summary>
    private static async Task Observe(Task task)
    {
        try { await task; }
        catch { }
    }

    /// <summary>
    /// Opens a config file for reading and rejects it unless the opened stream is 1 to 16384 bytes,
    /// disposing the stream before throwing.
    /// </summary>
    private static FileStream OpenPublishedFile(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length is > 0 and <= 16384)
        {
            return stream;
        }
        stream.Dispose();
        throw new InvalidDataException("browser_network_unavailable");
    }

    /// <summary>
    /// Sends one message and reads exactly one reply of up to 31 MiB. Callers hold Gate with the
    /// helper started. If the write or read throws, wirePending stays true, and end of stream
    /// becomes EndOfStreamException.
    /// </summary>
    private static async Task<JsonObject> Control(JsonObject value, CancellationToken token)
    {
        wirePending = true;
        await Protocol.Write(browser!.StandardInput.BaseStream, value, token);
        var reply = await Protocol.Read(replies!, 31 * 1024 * 1024, token) ?? throw new EndOfStreamException();
        wirePending = false;
        return reply;
    }
    /// <summary>
    /// Under Gate and within 5 seconds, asks the helper to disconnect each editor connection for
    /// the project and grant. A connection is forgotten only after its command succeeds; the first
    /// failure stops the loop and is swallowed.
    /// </summary>
    private static async Task RevokeNode(string project, string grant)
    {
        await Gate.WaitAsync();
        try
        {
            if (browser == null || browser.HasExited) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            foreach (var editor in EditorConnections.Values.Where(e => e.Project == project && e.Grant == grant))
            {
                await Control(new JsonObject { ["operation"] = "editor-revoke", ["input"] = new JsonObject { ["workspace"] = project, ["connection"] = editor.ID } }, timeout.Token);
                EditorConnections.TryRemove(editor.ID, out _);
            }
        }
        catch
        {
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Resets shared state and the capture and paste sessions on every call. The atomic exchange
    /// means only one caller disposes a given helper process.
    /// </summary>
    internal static void Close()
    {
        ready = false;
        wirePending = false;
        cachedPageFrame = null;
        pagePointerOwner = null;
        pagePointerReleasePending = false;
        BrowserWindowCapture.Close();
        BrowserPasteInput.Close();
        var process = Interlocked.Exchange(ref browser, null); if (process == null) return;
        // Closing stdin lets the helper exit on its own. After 2 seconds the whole process tree is
        // killed, followed by another bounded wait.
        try { process.StandardInput.Close(); if (!process.WaitForExit(2000)) process.Kill(true); process.WaitForExit(2000); }
        catch (InvalidOperationException) { }
        finally { browserJob?.Dispose(); browserJob = null; replies?.Dispose(); replies = null; process.Dispose(); }
        // The stderr task is observed only if it has already finished; a running one is left to
        // end once the stream is disposed.
        if (errors is { IsCompleted: true }) { try { errors.GetAwaiter().GetResult(); } catch { } }
        errors = null;
    }
}
