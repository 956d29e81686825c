/*
 * Mounts a host folder through an sshfs-win child process whose traffic is piped over the caller's
 * stream. Each mount is tracked by a 16-hex id and a 64-hex grant in a shared dictionary. A
 * "mount" request takes one of 32 slots, registers the mount, starts the child and pipes the
 * stream to and from it until either side ends. A separate "probe" request reads a probe file
 * through the mountpoint and only then marks the mount ready, which Resolve requires. "unmount",
 * or a new mount with a different grant, cancels the running session and waits for its cleanup to
 * finish.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cage.GuestClipboard;
static class ProjectRpc
{
    /// <summary>
    /// Keyed by mount id; an entry exists from the TryAdd in StartCore until Revoke removes that
    /// exact instance.
    /// </summary>
    static readonly ConcurrentDictionary<string,Mount> Mounts=new(StringComparer.Ordinal);
    /// <summary>
    /// Caps concurrent mount sessions at 32; Start fails at once instead of waiting when none is
    /// free.
    /// </summary>
    static readonly SemaphoreSlim Slots=new(32,32);
    static readonly Regex ID=new("^[a-f0-9]{16}$",RegexOptions.CultureInvariant);
    static readonly Regex Grant=new("^[a-f0-9]{64}$",RegexOptions.CultureInvariant);
    static readonly Regex Probe=new("^\\.cage-mount-probe-[A-Za-z0-9_-]{1,100}$",RegexOptions.CultureInvariant);
    /// <summary>
    /// Raised with (id, grant) once for each mount that Revoke actually removes; exceptions from
    /// handlers are swallowed, so the remaining handlers still run.
    /// </summary>
    internal static event Action<string,string>? Revoked;
    /// <summary>
    /// Ready is set only after a successful probe and cleared by Revoke. Done completes once
    /// StartCore's cleanup has killed the child and drained its pipes.
    /// </summary>
    sealed class Mount
    {
        internal readonly TaskCompletionSource Done;
        internal volatile bool Ready;
        public Mount(string grant,string path,Process child,CancellationTokenSource lifetime)
        {
            Grant=grant; Path=path; Child=child; Lifetime=lifetime;
            // Continuations run asynchronously, so an unmount waiter does not resume inline inside
            // StartCore's finally block.
            Done=new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        internal string Grant{get;}
        internal string Path{get;}
        internal Process Child{get;}
        internal CancellationTokenSource Lifetime{get;}
    }
    /// <summary>
    /// Registers the operation at module load only when both tool installs are found; otherwise
    /// project-mount is never registered.
    /// </summary>
    [ModuleInitializer] internal static void Register(){if(ToolsPresent())GuestOperations.Register("project-mount",Run);}
    /// <summary>
    /// Reads WinFsp's InstallDir from the 32-bit registry view and requires its x64 DLL plus
    /// sshfs-win.exe under Program Files; any registry or IO error counts as absent.
    /// </summary>
    internal static bool ToolsPresent(){try{using var machine=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry32);using var key=machine.OpenSubKey(@"SOFTWARE\WinFsp");var root=key?.GetValue("InstallDir") as string;return root is not null&&File.Exists(Path.Combine(root,"bin","winfsp-x64.dll"))&&File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),@"SSHFS-Win\bin","sshfs-win.exe"));}catch{return false;}}
    /// <summary>
    /// Returns the path only for a probed, still-running mount whose grant matches; every failed
    /// check, including a badly formatted id or grant, throws the same error.
    /// </summary>
    internal static string Resolve(string id,string grant){
        if(!ID.IsMatch(id)||!Grant.IsMatch(grant)||!Mounts.TryGetValue(id,out var mount)||mount.Grant!=grant||!mount.Ready||mount.Child.HasExited||mount.Lifetime.IsCancellationRequested)throw new InvalidDataException("project_grant_unavailable");
        return mount.Path;
    }
    internal static async Task Run(Stream stream,CancellationToken token,Func<bool> available)
    {
        if(!available())throw new InvalidDataException("requires_gui_login");
        // The request line is capped at 16384 bytes; a stream that ends before any byte gives
        // EndOfStreamException.
        var request=await Protocol.Read(stream,16384,token)??throw new EndOfStreamException();
        var id=request["id"]?.GetValue<string>()??"";var grant=request["grant"]?.GetValue<string>()??"";
        if(!ID.IsMatch(id)||!Grant.IsMatch(grant))throw new InvalidDataException("project_grant_invalid");
        switch(request["action"]?.GetValue<string>()){
            case"mount":await Start(stream,id,grant,token,available);break;
            case"probe":
            {
                // Unlike Resolve, this does not require Ready, because a successful probe is what
                // sets it.
                if(!Mounts.TryGetValue(id,out var active)||active.Grant!=grant||active.Child.HasExited)throw new InvalidDataException("project_grant_unavailable");
                // The pattern allows no path separators, so the combined path names a file
                // directly inside the mountpoint.
                var name=request["probe_name"]?.GetValue<string>()??"";if(!Probe.IsMatch(name))throw new InvalidDataException("project_probe_invalid");
                var mounted=false;
                try
                {
                    // Files outside 1..4096 bytes throw project_probe_invalid. IO errors, such as
                    // the file not being visible through the mount yet, are caught and answered
                    // with mounted=false.
                    using(var file=File.OpenRead(Path.Combine(active.Path,name))){long probeLength=file.Length;if(probeLength<1||probeLength>4096)throw new InvalidDataException("project_probe_invalid");
                        using var reader=new StreamReader(file,Protocol.Utf8);var text=await reader.ReadToEndAsync(token);
                    // Checked again after the read because the child may have exited, or the
                    // session been cancelled, while the file was being read.
                    if(!available()||active.Lifetime.IsCancellationRequested||active.Child.HasExited)throw new InvalidDataException("requires_gui_login");
                    active.Ready=true;
                    // The file text is returned as proof alongside the path.
                    await Protocol.Write(stream,new(){["mounted"]=true,["id"]=id,["path"]=active.Path,["proof"]=text},token);mounted=true;}
                }catch(IOException){mounted=false;}
                if(!mounted)await Protocol.Write(stream,new(){["mounted"]=false},token);
                break;
            }
            case"unmount":
                if(!Mounts.TryGetValue(id,out var mount)||mount.Grant!=grant)throw new InvalidDataException("project_grant_unavailable");
                // Revoke runs first so Resolve fails at once; the session is then cancelled, and
                // the reply waits until StartCore's cleanup completes Done.
                Revoke(id,mount);
                mount.Lifetime.Cancel();await mount.Done.Task.WaitAsync(token);
                await Protocol.Write(stream,new(){["unmounted"]=true},token);break;
            default:throw new InvalidDataException("project_operation_invalid");
        }
    }
    static async Task Start(Stream stream,string id,string grant,CancellationToken token,Func<bool> available)
    {
        // WaitAsync(0) tries without waiting; with all 32 slots taken it gives project_limit. The
        // slot is held for the whole session and released when StartCore returns or throws.
        if(!await Slots.WaitAsync(0,token))throw new InvalidDataException("project_limit");
        try{await StartCore(stream,id,grant,token,available);}finally{Slots.Release();}
    }
    static async Task StartCore(Stream stream,string id,string grant,CancellationToken token,Func<bool> available)
    {
        if(Mounts.TryGetValue(id,out var existing))
        {
            // A repeat mount with the same grant is refused; a different grant replaces the old
            // mount, but only after its session has fully ended.
            if(existing.Grant==grant)throw new InvalidDataException("project_mount_busy");
            Revoke(id,existing);existing.Lifetime.Cancel();await existing.Done.Task.WaitAsync(token);
        }
        var user=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);using var identity=WindowsIdentity.GetCurrent();
        var parent=Path.Combine(user,"Cage","Projects");
        // Both levels are created if needed, and each must not be a reparse point and must be
        // owned by the current user's SID; otherwise the request fails.
        foreach(var path in new[]{Path.Combine(user,"Cage"),parent})
        {
            Directory.CreateDirectory(path);var info=new DirectoryInfo(path);
            if(!info.Attributes.HasFlag(FileAttributes.ReparsePoint)&&info.GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value==identity.User?.Value)continue;
            throw new InvalidDataException("project_mount_parent_invalid");
        }
        // Any existing file or directory at the mountpoint path fails the request.
        var mountpoint=Path.Combine(parent,id);if(Path.Exists(mountpoint))throw new InvalidDataException("project_mount_path_exists");
        var executable=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),@"SSHFS-Win\bin","sshfs-win.exe");
        if(!File.Exists(executable))throw new InvalidDataException("project_tools_missing");
        var startInfo=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
        foreach(var arg in new[]{"cmd",":/",CygwinPath(mountpoint),"-f","-o","slave,uid=-1,gid=-1,cache=no,nodev,nosuid"})startInfo.ArgumentList.Add(arg);
        // lifetime is linked to the request token, so cancelling either one ends the session.
        using var child=new Process{StartInfo=startInfo};using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
        var mount=new Mount(grant,mountpoint,child,lifetime);
        // TryAdd can still fail if a concurrent request registered the same id after the earlier
        // lookup.
        if(!Mounts.TryAdd(id,mount))throw new InvalidDataException("project_mount_busy");
        Task? input=null,output=null,stderr=null,exited=null;
        try
        {
            if(!available()||!child.Start())throw new InvalidDataException("requires_gui_login");
            // Kills the process tree as soon as lifetime is cancelled, which also ends the pipe
            // copies below.
            using var stop=lifetime.Token.Register(()=>{try{child.Kill(true);}catch{}});
            // The started reply is the last JSON line; after it the stream carries the child's raw
            // stdin and stdout.
            await Protocol.Write(stream,new(){["started"]=true,["id"]=id,["path"]=mountpoint},lifetime.Token);
            input=stream.CopyToAsync(child.StandardInput.BaseStream,lifetime.Token);
            output=child.StandardOutput.BaseStream.CopyToAsync(stream,lifetime.Token);
            stderr=child.StandardError.BaseStream.CopyToAsync(Stream.Null,lifetime.Token);
            exited=child.WaitForExitAsync(lifetime.Token);
            // Stderr is drained but does not end the session; the first of input end, output end
            // or child exit does.
            await Task.WhenAny(input,output,exited);
        }
        finally
        {
            // Cleanup order: revoke, cancel the copies, close stdin, kill and wait for exit, await
            // every pipe task ignoring errors, and only then signal Done.
            Revoke(id,mount);lifetime.Cancel();
            try{child.StandardInput.Close();}catch{}
            try{if(!child.HasExited)child.Kill(true);await child.WaitForExitAsync();}catch{}
            foreach(var task in new[]{input,output,stderr,exited})if(task is not null)try{await task;}catch{}
            mount.Done.TrySetResult();
        }
    }
    /// <summary>
    /// Removes the pair only if the id still maps to this same instance, so an old session's
    /// cleanup cannot remove a newer mount under the same id; Ready is cleared either way.
    /// </summary>
    static void Revoke(string id,Mount mount){mount.Ready=false;if(!((ICollection<KeyValuePair<string,Mount>>)Mounts).Remove(new(id,mount)))return;Revoked?.GetInvocationList().ToList().ForEach(h=>{try{((Action<string,string>)h)(id,mount.Grant);}catch{}});}
    /// <summary>
    /// Accepts only drive-letter paths and lowercases the letter: D:\A\b becomes /cygdrive/d/A/b.
    /// </summary>
    static string CygwinPath(string path){if(path.Length<4||!char.IsAsciiLetter(path[0])||path[1]!=':'||path[2]!='\\')throw new InvalidDataException("project_mount_path_invalid");return $"/cygdrive/{char.ToLowerInvariant(path[0])}{path[2..].Replace('\\','/')}";}
}
