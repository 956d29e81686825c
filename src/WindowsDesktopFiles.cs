/*
 * Finds the open, save and folder dialogs of one owner process through UI Automation and records
 * each as a chooser under an ID. The host can then submit paths into a chooser or cancel it. It
 * also keeps a short-lived queue of open and reveal requests. Poll retires stale choosers,
 * inspects new candidate windows, reserves save dialogs as downloads and registers the others as
 * upload choosers, then reports the choosers, downloads and unclaimed opens. Finish, and the
 * callback registered for a save dialog, write a path into the filename edit and accept, checking
 * the chooser's session and window stamp around each step. Both dictionaries are guarded by Gate,
 * and every stored entry carries the session and epoch it was created under.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Text.RegularExpressions;

namespace Cage.GuestClipboard;

internal static class WindowsDesktopFiles
{
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool PostMessageW(nint window, uint message, nint wparam, nint lparam);

    /// <summary>
    /// Guards Choosers and Opens. Finish holds it only around its lookup and around Retire, not
    /// while it waits for the dialog to close.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Tracked dialogs keyed by chooser ID: a download reservation ID for save dialogs, a batch ID
    /// for open dialogs, or a fresh GUID for folder dialogs. Poll throws once 12 are tracked.
    /// </summary>
    private static readonly Dictionary<string, Chooser> Choosers = [];
    private static readonly Dictionary<string, OpenRequest> Opens = [];

    /// <summary>
    /// Window and Stamp together identify the exact dialog instance, and Session and Epoch tie it
    /// to the session it was found in. SaveName is non-empty only for save dialogs.
    /// </summary>
    private sealed record Chooser(WindowsFileDialogNative.Owner Owner, nint Window, nint Stamp, bool Directory, bool Multiple, string Session,
        long Epoch, string SaveName = "")
    {
        internal string ID = "";
        /// <summary>
        /// True while Finish drives the dialog. It hides the chooser from Poll's uploads and stops
        /// Retire from cancelling its batch.
        /// </summary>
        internal bool Submitting;
        internal readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        /// <summary>
        /// True only while the session guard is available and the current agent still has the same
        /// session and epoch as at detection; any change to either invalidates the chooser.
        /// </summary>
        internal bool SessionValid =>
            SessionGuard.Available() && ClipboardAgent.Current is { SessionEventsRegistered: true } agent &&
            agent.Session == Session && agent.SessionEpoch == Epoch;

        /// <summary>
        /// Throws file_dialog_changed when the session no longer matches, then passes the window,
        /// stamp and foreground flag to the native check.
        /// </summary>
        internal void Assert(bool foreground = false)
        {
            if (!SessionValid) throw new InvalidDataException("file_dialog_changed");
            WindowsFileDialogNative.Assert(Owner, Window, Stamp, foreground);
        }

        /// <summary>
        /// Runs the foreground form of Assert just before the native accept, so accept is not sent
        /// if that check throws.
        /// </summary>
        internal void AcceptSelection()
        {
            Assert(true);
            WindowsFileDialogNative.Accept(Owner, Window, Stamp);
        }
    }
    /// <summary>
    /// Validate is the caller's check and is run again when the request is claimed. Claimed extends
    /// the request's lifetime from 60 seconds to 30 minutes.
    /// </summary>
    private sealed record OpenRequest(string Path, string Action, string Session, long Epoch, Action Validate)
    {
        internal readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        internal bool Claimed;
    }

    /// <summary>
    /// Removes every ampersand, then a trailing parenthesized single-letter key, then surrounding
    /// spaces, then trailing dots and ellipses. Example: "Save (&amp;S)" becomes "Save (S)" and
    /// then "Save".
    /// </summary>
    private static string ButtonLabel(string name)
    {
        return Regex.Replace(name.Replace("&", ""), @"\s*\([A-Za-z]\)\s*$", "").Trim().TrimEnd('.', '…');
    }

    /// <summary>
    /// Checks the element and up to three control-view ancestors for the listed control IDs or
    /// automation IDs. Reaching the dialog window itself returns false, so a match on the top-level
    /// window never counts.
    /// </summary>
    private static bool FilenameControl(AutomationElement element, nint dialog)
    {
        AutomationElement? current = element;
        for (var depth = 0; current != null && depth < 4; depth++)
        {
            var handle = new nint(current.Current.NativeWindowHandle);
            if (handle == dialog) return false;
            var control = handle == 0 ? 0 : WindowsFileDialogNative.GetDlgCtrlID(handle);
            if (control is 1148 or 1152 || current.Current.AutomationId is "1148" or "1152" or "FileNameControlHost") return true;
            current = TreeWalker.ControlViewWalker.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Returns the handle of the single visible, writable edit in the owner process that
    /// FilenameControl accepts. Finding none or more than one throws file_dialog_selection_invalid,
    /// so text never goes to an ambiguous target.
    /// </summary>
    private static nint FilenameHandle(Chooser chooser)
    {
        chooser.Assert(true);
        var candidates = AutomationElement.FromHandle(chooser.Window)
            .FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
        var found = nint.Zero;
        foreach (AutomationElement candidate in candidates)
        {
            var current = candidate.Current;
            if (current.ProcessId == chooser.Owner.PID && !current.IsOffscreen && FilenameControl(candidate, chooser.Window) &&
                candidate.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && !((ValuePattern)pattern).Current.IsReadOnly)
            {
                if (found != 0) throw new InvalidDataException("file_dialog_selection_invalid");
                found = new nint(current.NativeWindowHandle);
            }
        }
        // The scan is slow, so the dialog is checked again before its result is used.
        chooser.Assert(true);
        if (found == 0) throw new InvalidDataException("file_dialog_selection_invalid");
        return found;
    }

    /// <summary>
    /// One scan of all descendants. It requires an on-screen accept control with control or
    /// automation ID 1 and a writable filename edit, both in the owner process, and returns null
    /// otherwise. Any list or data grid that allows multiple selection makes the chooser
    /// multi-select. The normalized accept label picks the kind: folder labels, save labels or open
    /// labels, each from a fixed set of localized strings; any other label is ignored.
    /// </summary>
    private static Chooser? Inspect(WindowsFileDialogNative.Owner owner, nint window)
    {
        var candidates = AutomationElement.FromHandle(window).FindAll(TreeScope.Descendants, Condition.TrueCondition);
        // Throws instead of skipping, which ends the whole Poll.
        if (candidates.Count > 4096) throw new InvalidDataException("file_dialog_control_limit");
        AutomationElement? accept = null;
        AutomationElement? filename = null;
        var multiple = false;
        foreach (AutomationElement candidate in candidates)
        {
            var item = candidate.Current;
            if (item.ProcessId != owner.PID || item.IsOffscreen) continue;
            var control = item.NativeWindowHandle == 0 ? 0 : WindowsFileDialogNative.GetDlgCtrlID(new nint(item.NativeWindowHandle));
            // When several controls match, the last one in scan order becomes accept or filename.
            if ((control == 1 || item.AutomationId == "1") &&
                (candidate.TryGetCurrentPattern(InvokePattern.Pattern, out _) || control == 1 && item.ClassName == "Button"))
                accept = candidate;
            if (item.ControlType == ControlType.Edit && FilenameControl(candidate, window) &&
                candidate.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern) && !((ValuePattern)valuePattern).Current.IsReadOnly)
                filename = candidate;
            if (item.ControlType == ControlType.List || item.ControlType == ControlType.DataGrid)
            {
                if (candidate.TryGetCurrentPattern(SelectionPattern.Pattern, out var pattern))
                    multiple |= ((SelectionPattern)pattern).Current.CanSelectMultiple;
            }
        }
        if (accept == null || filename == null) return null;
        var acceptName = ButtonLabel(accept.Current.Name);
        var directory = acceptName is "Select Folder" or "Choose Folder" or "选择文件夹" or "選擇資料夾";
        var save = acceptName is "Save" or "保存" or "儲存" or "저장" or "Enregistrer" or "Speichern" or "Сохранить" or "Guardar" or "Salvar" or "Salva";
        if (!directory && !save && acceptName is not ("Open" or "Apri" or "打开" or "開啟" or "開く" or
            "열기" or "Ouvrir" or "Öffnen" or "Openen" or "Abrir" or "Открыть")) return null;
        // Only save dialogs read the filename text. It becomes SaveName and must pass
        // AttachmentsRpc.NameValid, otherwise the dialog is ignored. Open and folder dialogs get
        // an empty SaveName, which is how Poll tells the kinds apart.
        var fileName = save ? ((ValuePattern)filename.GetCurrentPattern(ValuePattern.Pattern)).Current.Value : "";
        if (save && !AttachmentsRpc.NameValid(fileName)) return null;
        var agent = ClipboardAgent.Current;
        if (agent == null || !agent.SessionEventsRegistered) throw new InvalidDataException("file_dialog_session_unavailable");
        var stamp = WindowsFileDialogNative.Stamp(owner, window);
        // A folder chooser is never multi-select, even if a list allows it.
        return new Chooser(owner, window, stamp, directory, multiple && !directory, agent.Session, agent.SessionEpoch, fileName);
    }

    /// <summary>
    /// First retires choosers that are older than 30 minutes, belong to another session, or whose
    /// window and stamp are no longer alive. It then inspects only candidate windows that are not
    /// already tracked.
    /// </summary>
    internal static JsonObject Poll(WindowsFileDialogNative.Owner owner)
    {
        lock (Gate)
        {
            foreach (var pair in Choosers.ToArray())
                if (DateTimeOffset.UtcNow - pair.Value.Created > TimeSpan.FromMinutes(30) ||
                    !pair.Value.SessionValid || !WindowsFileDialogNative.Alive(pair.Value.Owner, pair.Value.Window, pair.Value.Stamp))
                    Retire(pair.Key);
            foreach (var window in WindowsFileDialogNative.Candidates(owner))
            {
                if (Choosers.Values.Any(value => value.Window == window)) continue;
                if (Choosers.Count >= 12) throw new InvalidDataException("file_dialog_request_limit");
                var chooser = Inspect(owner, window);
                if (chooser == null) continue;
                // On failure, WindowsFileDialogNative.Remove is called for the window and stamp
                // before the exception is rethrown.
                try
                {
                    // Save dialogs become download reservations. The callback writes the chosen
                    // path into the filename edit and accepts, with Assert checks between the
                    // steps. Open dialogs start an attachments batch whose validator is the
                    // chooser's Assert.
                    if (chooser.SaveName != "")
                    {
                        chooser.ID = WindowsDesktopDownloads.Reserve(chooser.SaveName, path =>
                        {
                            chooser.Assert(true);
                            var target = FilenameHandle(chooser);
                            WindowsFileDialogNative.SetFilename(chooser.Owner, chooser.Window, chooser.Stamp, target, path);
                            chooser.Assert(true);
                            chooser.AcceptSelection();
                        });
                    }
                    else chooser.ID = chooser.Directory ? Guid.NewGuid().ToString("D") :
                        AttachmentsRpc.StartChooserBatch(Guid.NewGuid().ToString("N"), () => chooser.Assert())["id"]!.GetValue<string>();
                    Choosers.Add(chooser.ID, chooser);
                }
                catch { WindowsFileDialogNative.Remove(window, chooser.Stamp); throw; }
            }
            // Uploads list only open and folder choosers that are not being submitted. Save
            // choosers are left out.
            return new() { ["available"] = true,
                ["uploads"] = new JsonArray(Choosers.Values.Where(value => !value.Submitting && value.SaveName == "").Select(value => (JsonNode)new JsonObject {
                ["id"] = value.ID, ["target"] = "desktop", ["kind"] = "chooser",
                ["multiple"] = value.Multiple, ["directory"] = value.Directory }).ToArray()),
                ["downloads"] = WindowsDesktopDownloads.Snapshot(), ["downloadAck"] = true, ["opens"] = OpenSnapshot() };
        }
    }

    /// <summary>
    /// Caller must hold Gate. Drops a request when its session or epoch no longer matches, or when
    /// it reaches 60 seconds unclaimed or 30 minutes once claimed. Example: one claimed 5 minutes
    /// ago stays, while an unclaimed one aged 61 seconds goes.
    /// </summary>
    private static void ExpireOpens()
    {
        var agent = ClipboardAgent.Current;
        var sessionAvailable = SessionGuard.Available();
        foreach (var pair in Opens.ToArray())
        {
            var sessionIdentity = agent is { SessionEventsRegistered: true } &&
                                  sessionAvailable && pair.Value.Session == agent.Session &&
                                  pair.Value.Epoch == agent.SessionEpoch;
            var lifetime = DateTimeOffset.UtcNow - pair.Value.Created;
            if (!sessionIdentity || lifetime >= (pair.Value.Claimed ? TimeSpan.FromMinutes(30) : TimeSpan.FromSeconds(60))) Opens.Remove(pair.Key);
        }
    }

    internal static void QueueOpen(string path, string action, Action validate) => QueueOpen([path], action, validate);

    /// <summary>
    /// Arguments are checked outside the lock: 1 to 32 paths, action "open" or "reveal", and each
    /// path fully qualified, non-empty, at most 32767 characters and free of NUL. Paths are then
    /// normalized with GetFullPath.
    /// </summary>
    internal static void QueueOpen(string[] paths, string action, Action validate)
    {
        if (paths.Length is < 1 or > 32 || action is not ("open" or "reveal") ||
            paths.Any(path => string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) ||
                path.Length > 32767 || path.Contains('\0'))) throw new InvalidDataException("file_open_request_invalid");
        var absolute = paths.Select(Path.GetFullPath).ToArray();
        lock (Gate)
        {
            SessionGuard.Assert();
            ExpireOpens();
            var agent = ClipboardAgent.Current;
            if (agent is not { SessionEventsRegistered: true }) throw new InvalidDataException("file_open_request_unavailable");
            var epoch = agent.SessionEpoch;
            // validate runs between two reads of ClipboardAgent.Current. If the agent object or its
            // epoch changed meanwhile, the request is rejected.
            validate();
            var stillCurrent = ClipboardAgent.Current;
            if (!ReferenceEquals(stillCurrent, agent) || agent.SessionEpoch != epoch) throw new InvalidDataException("file_open_target_changed");
            // The cap counts existing and new entries together: 30 queued plus 3 new throws, and
            // none of the three is added.
            if (Opens.Count + absolute.Length > 32) throw new InvalidDataException("file_open_request_limit");
            foreach (var path in absolute) Opens.Add(Guid.NewGuid().ToString("D"), new(path, action, agent.Session, epoch, validate));
        }
    }

    /// <summary>
    /// Returns only the IDs of unclaimed requests, after expiry. Paths are handed out only by
    /// OpenAction.
    /// </summary>
    internal static JsonArray OpenSnapshot()
    {
        lock (Gate)
        {
            ExpireOpens();
            return new(Opens.Where(pair => !pair.Value.Claimed)
                .Select(pair => (JsonNode)new JsonObject { ["id"] = pair.Key }).ToArray());
        }
    }

    /// <summary>
    /// With complete false it claims the request: Validate runs again, and on failure the entry is
    /// dropped and file_open_target_changed is thrown. It then returns the action plus either the
    /// matching download's ID and directory flag or the raw path. With complete true it removes the
    /// entry. An unknown or expired ID reports success in both modes, and a second claim returns
    /// handled with no data.
    /// </summary>
    internal static JsonObject OpenAction(string id, bool complete)
    {
        lock (Gate)
        {
            ExpireOpens();
            if (!Opens.TryGetValue(id, out var open)) return new JsonObject { [complete ? "ok" : "handled"] = true };
            if (complete)
            {
                Opens.Remove(id);
                // Exceptions from Validate are ignored here; the entry is already removed.
                try { open.Validate(); }
                catch { }
                return new JsonObject { ["ok"] = true };
            }
            if (open.Claimed) return new JsonObject { ["handled"] = true };
            try { open.Validate(); }
            catch { Opens.Remove(id); throw new InvalidDataException("file_open_target_changed"); }
            JsonObject value = new() { ["id"] = id, ["action"] = open.Action };
            var download = WindowsDesktopDownloads.FindPath(open.Path);
            if (download is { } item)
            {
                value["download_id"] = item.ID;
                value["directory"] = item.Directory;
            }
            else value["path"] = open.Path;
            open.Claimed = true;
            return value;
        }
    }

    /// <summary>
    /// Caller must hold Gate. The attachments batch is cancelled only when Finish is not
    /// mid-submission.
    /// </summary>
    private static void Retire(string id)
    {
        if (!Choosers.Remove(id, out var chooser)) return;
        WindowsFileDialogNative.Remove(chooser.Window, chooser.Stamp);
        if (!chooser.Submitting) AttachmentsRpc.CancelBatch(id);
    }

    internal static bool Contains(string id) { lock (Gate) return Choosers.ContainsKey(id); }

    /// <summary>
    /// Posts a message to the dialog only while the session and window are still valid, then
    /// retires the chooser and cancels its batch. An unknown ID does nothing.
    /// </summary>
    internal static void Cancel(string id)
    {
        lock (Gate)
        {
            if (!Choosers.TryGetValue(id, out var chooser)) return;
            if (chooser.SessionValid && WindowsFileDialogNative.Alive(chooser.Owner, chooser.Window, chooser.Stamp))
                PostMessageW(chooser.Window, 0x0111, 2, 0);
            Retire(id); AttachmentsRpc.CancelBatch(id);
        }
    }

    /// <summary>
    /// Marks the chooser Submitting under Gate, then works outside the lock. It accepts one path,
    /// or up to 100 when multi-select. Each path must be fully qualified, contain no quote or NUL,
    /// and exist as a directory for folder choosers or as a file otherwise.
    /// </summary>
    internal static async Task Finish(string id, string[] paths, CancellationToken token)
    {
        Chooser chooser;
        lock (Gate)
        {
            if (!Choosers.TryGetValue(id, out chooser!) || chooser.Submitting || paths.Length == 0 ||
                paths.Length > (chooser.Multiple ? 100 : 1)) throw new InvalidDataException("file_dialog_selection_invalid");
            chooser.Assert(true);
            chooser.Submitting = true;
        }
        // Submitting is cleared in finally on every exit. After a failure the chooser stays
        // registered and shows up again in Poll's uploads.
        try
        {
            foreach (var path in paths)
                if (!Path.IsPathFullyQualified(path) || path.Contains('"') || path.Contains('\0') ||
                    (chooser.Directory ? !Directory.Exists(path) : !File.Exists(path)))
                    throw new InvalidDataException("file_dialog_selection_invalid");
            var value = paths.Length == 1 ? paths[0] : string.Join(" ", paths.Select(path => "\"" + path + "\""));
            chooser.Assert(true);
            var target = FilenameHandle(chooser);
            WindowsFileDialogNative.SetFilename(chooser.Owner, chooser.Window, chooser.Stamp, target, value);
            chooser.Assert(true);
            chooser.AcceptSelection();
            // Checks every 50 ms for about 4 seconds until the window is gone, then throws
            // file_dialog_still_open. The token can cancel the wait. Only a dialog that closed is
            // retired.
            var deadline = Stopwatch.StartNew();
            while (WindowsFileDialogNative.Alive(chooser.Owner, chooser.Window, chooser.Stamp))
            {
                chooser.Assert();
                if (deadline.Elapsed > TimeSpan.FromSeconds(4)) throw new InvalidDataException("file_dialog_still_open");
                await Task.Delay(50, token);
            }
            lock (Gate) Retire(id);
        }
        finally { lock (Gate) chooser.Submitting = false; }
    }
}
