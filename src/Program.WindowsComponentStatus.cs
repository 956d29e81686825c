/*
 * Produces a JSON status entry for each helper component: installed, registered and ready, plus a
 * reason whenever it is not ready. Slow checks run as probes on long-running background tasks.
 * Their results are cached in each Probe under the shared Gate lock and refreshed by Refresh.
 * Snapshot reads the cached values and overlays the registered capabilities and the
 * desktop-session state. It then derives the clipboard, browser, editor, phone and desktop-adapter
 * entries from those results and from the caller's browser flags.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Cage.GuestClipboard;

internal static class WindowsComponentStatus
{
    /// <summary>
    /// Both Snapshot and Refresh take this lock before touching any Probe field.
    /// </summary>
    static readonly object Gate = new();
    static readonly Dictionary<string,Probe> Probes = new(StringComparer.Ordinal){
        ["desktop"]=new(GallebexWindowRpc.ComponentStatus),
        ["cli"]=new(WindowsCliRpc.ComponentStatus),
        ["audio"]=new(WindowsAudioRpc.ComponentStatus),
        ["terminal"]=new(()=>State(File.Exists(TerminalRpc.PowerShellPath()),"terminal_components_missing")),
        ["project-mount"]=new(()=>State(ProjectRpc.ToolsPresent(),"project_components_missing"))
    };

    /// <summary>
    /// Value stays null until the first refresh finishes, and Pending blocks a second task while
    /// one runs. Checked is wall-clock Unix milliseconds for reporting. CheckedTick is monotonic
    /// and is used only for age comparisons.
    /// </summary>
    sealed class Probe(Func<JsonObject> read)
    {
        internal readonly Func<JsonObject> Read = read;
        internal JsonObject? Value;
        internal bool Pending;
        internal long Checked;
        internal long CheckedTick;
    }

    /// <summary>
    /// Ready simply mirrors installed, and the reason is empty whenever installed is true.
    /// </summary>
    static JsonObject State(bool installed,string reason)
        => new(){["installed"]=installed,["ready"]=installed,["reason"]=installed?"":reason};

    internal static JsonObject Snapshot(JsonObject browser)
    {
        bool Flag(string name)=>browser[name]?.GetValue<bool>()==true;
        bool session=SessionGuard.Available();
        var registered=GuestOperations.Capabilities().ToHashSet(StringComparer.Ordinal);
        long now=Environment.TickCount64;
        var components=new JsonObject();
        lock(Gate)
        {
            foreach(var pair in Probes)
            {var probe=pair.Value;
                // A refresh starts only with a session, none pending, and either no value or one
                // at least 15,000 ms old. For example, a value checked at tick 100,000 is
                // refreshed at tick 115,000.
                if(session&&!probe.Pending&&(probe.Value is null||now-probe.CheckedTick>=15_000))
                {
                    probe.Pending=true;
                    Task.Factory.StartNew(()=>Refresh(pair.Key,probe),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
                }
                // Working on a clone keeps the overrides below out of the cache. Before any result
                // arrives, the entry shows a pending placeholder.
                var value=(JsonObject?)probe.Value?.DeepClone()??new(){["installed"]=false,["ready"]=false,["reason"]="component_check_pending"};
                if(pair.Key=="audio")
                {
                    // Before the first probe result, audio counts as installed only if the build
                    // supports it and the capability is registered.
                    bool supported=Environment.OSVersion.Version.Build>=20348;
                    value["supported"]=supported;if(probe.Value is null)value["installed"]=supported&&registered.Contains("audio");
                }
                value["registered"]=registered.Contains(pair.Key);
                value["checked_at_ms"]=probe.Checked;
                // A value older than 30,000 ms means refreshes have stalled, so the entry reports
                // not ready while keeping its installed flag.
                if(probe.Value is not null&&now-probe.CheckedTick>30_000)
                {value["ready"]=false;value["reason"]="component_check_pending";}
                if(!registered.Contains(pair.Key))
                {value["ready"]=false;if(value["installed"]?.GetValue<bool>()==true)value["reason"]="component_restart_required";}
                // This runs last so that requires_gui_login replaces any earlier reason.
                if(!session){value["ready"]=false;value["reason"]="requires_gui_login";}
                components[pair.Key]=value;
            }
        }
        components["clipboard"]=new JsonObject{["registered"]=true,["installed"]=true,["ready"]=session,["reason"]=session?"":"requires_gui_login"};
        foreach(string name in new[]{"attachments","resources"})components[name]=new JsonObject{
            ["registered"]=registered.Contains(name),["installed"]=registered.Contains(name),
            ["ready"]=session&&registered.Contains(name),["reason"]=session?"":"requires_gui_login"};
        // The browser reason is checked in order: session first, then components, then network. A
        // missing registration alone leaves an empty reason.
        bool browserInstalled=Flag("installed"),browserReady=session&&registered.Contains("browser")&&browserInstalled&&Flag("network_configured");
        components["browser"]=new JsonObject{
            ["registered"]=registered.Contains("browser"),["installed"]=browserInstalled,
            ["ready"]=browserReady,["reason"]=browserReady?"":!session?"requires_gui_login":!browserInstalled?"browser_components_missing":!Flag("network_configured")?"browser_network_unavailable":""};
        // Editor readiness depends on browser readiness, and its registered value comes from the
        // browser capability.
        bool editorInstalled=Flag("editor_installed"),editorReady=browserReady&&editorInstalled;
        components["editor"]=new JsonObject{
            ["registered"]=registered.Contains("browser"),["installed"]=editorInstalled,
            ["ready"]=editorReady,["reason"]=!editorInstalled?"editor_components_missing":!browserReady?"browser_unavailable":""};
        bool phoneInstalled=Flag("phone_installed"),phoneReady=session&&registered.Contains("browser")&&phoneInstalled&&Flag("phone_network_configured");
        components["phone-browser"]=new JsonObject{
            ["supported"]=true,["registered"]=registered.Contains("browser"),["installed"]=phoneInstalled,
            ["ready"]=phoneReady,["reason"]=!session?"requires_gui_login":!phoneInstalled?"phone_browser_components_missing":
                !Flag("phone_network_configured")?"browser_network_unavailable":
                !registered.Contains("browser")?"component_restart_required":""};
        // These copies are made after the loop, so they carry the final desktop entry with all of
        // its overrides.
        var phoneDesktop=(JsonObject)components["desktop"]!.DeepClone();
        phoneDesktop["supported"]=true;components["phone-desktop"]=phoneDesktop;
        foreach(string id in new[]{"desktop-file-chooser","desktop-downloads"})
        {
            var adapter=(JsonObject)components["desktop"]!.DeepClone();
            adapter["supported"]=true;
            // Adapters additionally need the current agent to have session events registered, or
            // they ask for a restart.
            if(adapter["ready"]?.GetValue<bool>()==true&&ClipboardAgent.Current?.SessionEventsRegistered!=true)
            {adapter["ready"]=false;adapter["reason"]="component_restart_required";}
            components[id]=adapter;
        }
        components["legacy-mobile-migration"]=new JsonObject{["registered"]=false,["installed"]=false,["ready"]=false,["reason"]="not_implemented"};
        return components;
    }

    static void Refresh(string name,Probe probe)
    {JsonObject value;try{value=probe.Read();}catch{value=new(){["installed"]=name=="audio"&&Environment.OSVersion.Version.Build>=20348,["ready"]=false,["reason"]=$"{name}_status_unavailable"};}
        // Pending is cleared only here. Both timestamps are stamped together so the age checks and
        // the reported time stay consistent.
        lock(Gate){probe.Value=value;probe.Checked=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();probe.CheckedTick=Environment.TickCount64;probe.Pending=false;}
    }
}
