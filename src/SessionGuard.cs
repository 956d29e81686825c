/*
 * Binds serve mode to one VM and one GUI user SID, and answers whether this process may touch the
 * desktop right now: it must run as the bound user, in the console session that is active,
 * connected and unlocked, with the bound user logged on to it. Binding needs no logged-on user, so
 * status still answers before a login. Available is polled often from several threads, so it
 * keeps only immutable state, caches the last account-name lookup and never throws.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
namespace Cage.GuestClipboard;

internal static class SessionGuard
{
    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] static extern bool ProcessIdToSessionId(uint process,out uint session);
    [DllImport("wtsapi32.dll",SetLastError=true)] static extern bool WTSQuerySessionInformationW(nint server,uint session,int infoClass,out nint buffer,out uint bytes);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(nint memory);
    [DllImport("kernel32.dll",SetLastError=true)] static extern nint OpenProcess(uint access,bool inherit,int process);
    [DllImport("advapi32.dll",SetLastError=true)] static extern bool OpenProcessToken(nint process,uint access,out nint token);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    const int WTSSessionInfoEx=25,WTSActive=0,WTS_SESSIONSTATE_UNLOCK=1;
    const uint PROCESS_QUERY_LIMITED_INFORMATION=0x1000,TOKEN_QUERY=0x0008;
    static volatile string sid="";
    /// <summary>
    /// The last account name seen on the console session and the SID it resolved to, swapped as
    /// one object so readers never see a torn pair.
    /// </summary>
    static volatile Tuple<string,string>? account;
    static readonly Lazy<(string? User,uint Session)> self=new(()=>{using var identity=WindowsIdentity.GetCurrent();return(identity.User?.Value,ProcessIdToSessionId((uint)Environment.ProcessId,out var session)?session:uint.MaxValue);});

    /// <summary>
    /// The VM is bound by the listener and the pairing; the session check needs only the SID.
    /// </summary>
    internal static void Target(Guid vm,string user)=>sid=user;
    internal static bool Available()
    {
        try
        {
            var bound=sid;var (user,session)=self.Value;
            if(bound.Length==0||user!=bound||session!=WTSGetActiveConsoleSessionId())return false;
            if(!WTSQuerySessionInformationW(0,session,WTSSessionInfoEx,out var buffer,out var bytes))return false;
            try
            {
                // WTSINFOEXW: Level, then the level-1 data at offset 8 (SessionId, SessionState,
                // SessionFlags, WinStationName[33], UserName[21], DomainName[18]).
                if(bytes<164||Marshal.ReadInt32(buffer)!=1||Marshal.ReadInt32(buffer,12)!=WTSActive||Marshal.ReadInt32(buffer,16)!=WTS_SESSIONSTATE_UNLOCK)return false;
                var name=Marshal.PtrToStringUni(buffer+128)+"\\"+Marshal.PtrToStringUni(buffer+86);
                var known=account;
                if(known is null||known.Item1!=name){known=Tuple.Create(name,new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value);account=known;}
                return known.Item2==bound;
            }
            finally{WTSFreeMemory(buffer);}
        }
        catch{return false;}
    }
    internal static void Assert(){if(!Available())throw new InvalidDataException("requires_gui_login");}
    internal static bool OwnsProcess(Process process)
    {
        nint handle=0,token=0;
        try
        {
            handle=OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION,false,process.Id);
            if(handle==0||!OpenProcessToken(handle,TOKEN_QUERY,out token))return false;
            using var identity=new WindowsIdentity(token);
            return sid.Length>0&&identity.User?.Value==sid;
        }
        catch{return false;}
        finally{if(token!=0)CloseHandle(token);if(handle!=0)CloseHandle(handle);}
    }
}
