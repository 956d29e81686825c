/*
 * Picks a mode from the command line: self-test, relay, pairing, network serving, or the default
 * serve mode. Serve mode binds the process to one VM and user SID and loads the paired secret. It
 * then listens on a Hyper-V socket and accepts connections in the background while a Windows Forms
 * message loop runs. Each connection must finish a nonce-and-proof handshake within ten seconds
 * before it is dispatched to status, diagnostics, clipboard streaming, import, export or a
 * registered operation. Application exit cancels the shared lifetime token, disposes the listener
 * and zeroes the secret.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
namespace Cage.GuestClipboard;
/// <summary>
/// Filled in by serve mode before the listener starts.
/// </summary>
internal static class GuestContext
{
    internal static Guid VM {get;set;}
    internal static string SID {get;set;}="";
}

internal static class Program
{
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [STAThread] static int Main(string[] args) {
        try{
            // A failing self-test throws into the catch below and returns exit code 1.
            if(args is ["self-test"]){SelfTest.Run();Console.WriteLine("Windows guest protocol tests passed.");return 0;}
            if(args.Length>1 && args[0]=="--relay-profile"){Relay.Run(args).GetAwaiter().GetResult();return 0;}
            if(args is ["pair","--vm-id",var pairVM,"--sid",var pairSID,"--token-file",var token,"--output",var target]){Pairing.Protect(token,target,Guid.Parse(pairVM),pairSID);return 0;}
            if(args is ["serve-network","--vm-id",var networkVM,"--sid",var networkSID,"--token-file",var networkToken]){
                using var networkLifetime=new CancellationTokenSource();
                // Ctrl+C is intercepted and turned into cancellation, so NetworkRuntime.Run can
                // wind down and Main can return 0 instead of the process being killed.
                Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;networkLifetime.Cancel();};
                NetworkRuntime.Run(Guid.Parse(networkVM),networkSID,networkToken,networkLifetime.Token).GetAwaiter().GetResult();
                return 0;
            }
            // Any argument shape not matched above throws command_invalid, which the catch turns
            // into exit code 1.
            if(args is not ["serve","--vm-id",var raw,"--sid",var sid,"--token-file",var path])throw new InvalidDataException("command_invalid");
            var vm=Guid.Parse(raw);SessionGuard.Target(vm,sid);GuestContext.VM=vm;GuestContext.SID=sid;FreeConsole();
            var secret=Pairing.Load(path,vm,sid,false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);using var lifetime=new CancellationTokenSource();
            using var agent=new ClipboardAgent(Path.Combine(AppContext.BaseDirectory,"cage-guest-files.exe"));
            using var listener=HyperVEndPoint.Socket();
            // The backlog of 64 matches the 64 connection slots in Accept.
            listener.Bind(new HyperVEndPoint(Protocol.Parent,Protocol.Service));listener.Listen(64);
            GuestDiagnostics.Record("lifecycle","started");
            Application.ApplicationExit+=(_,_)=>{lifetime.Cancel();listener.Dispose();CryptographicOperations.ZeroMemory(secret);};
            // Accept runs unawaited, and Application.Run blocks this STA thread pumping messages
            // until the application exits.
            _=Accept(listener,agent,vm,sid,secret,lifetime.Token);Application.Run();return 0;
        }catch(Exception error){
            if(args is ["serve",..] or ["serve-network",..])GuestDiagnostics.Failure("startup",error);
            string phase=error is SocketException native?"socket_"+native.NativeErrorCode:error is Win32Exception win?"win32_"+win.NativeErrorCode:error.GetType().Name;
            Console.Error.WriteLine("Windows guest channel unavailable ("+Relay.Phase+":"+phase+"); check the bound VM, GUI login, pairing and deployed tools.");return 1;}
    }
    private static async Task Accept(Socket listener,ClipboardAgent agent,Guid vm,string sid,byte[] secret,CancellationToken token)
    {
        using var slots=new SemaphoreSlim(64);
        // The blocking Accept runs on the thread pool, and WaitAsync lets cancellation abandon the
        // wait. Disposing the listener on exit surfaces as ObjectDisposedException, which is
        // swallowed. A slot is taken before each accept and released only after that socket is
        // disposed, so a 65th concurrent connection waits.
        try {while(!token.IsCancellationRequested){await slots.WaitAsync(token);var socket=await Task.Run(listener.Accept,CancellationToken.None).WaitAsync(token);
        _ = Task.Run(async()=>{try{await Connection(socket,agent,vm,sid,secret,token);}finally{socket.Dispose();slots.Release();}},CancellationToken.None);}}
        catch(OperationCanceledException){} catch(ObjectDisposedException){} catch{Application.Exit();}
    }
    private static async Task Connection(Socket socket,ClipboardAgent agent,Guid vm,string sid,byte[] secret,CancellationToken lifetime)
    {
        // The NetworkStream does not own the socket, because the task in Accept disposes it.
        using var network=new NetworkStream(socket,false);using var stream=new ReadAheadStream(network);
        // The ten-second limit covers only the hello and the request read. Later writes use the
        // lifetime token.
        using var handshake=CancellationTokenSource.CreateLinkedTokenSource(lifetime);handshake.CancelAfter(TimeSpan.FromSeconds(10));
        bool authenticated=false;string operation="";
        try{
            var nonce=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // The server proof covers the "server" role, nonce, VM, SID and session, with an empty
            // operation and null paths, so the client can check it before sending its request.
            await Protocol.Write(stream,new JsonObject{["nonce"]=nonce,["vm_id"]=vm.ToString("D"),["sid"]=sid,["session"]=agent.Session,["proof"]=Protocol.Proof(secret,"server",nonce,vm,sid,agent.Session,"",null)},handshake.Token);
            // The request may be at most 1 MiB plus 4096 bytes. A stream that closes first throws.
            var request=await Protocol.Read(stream,1024*1024+4096,handshake.Token)??throw new EndOfStreamException();operation=request["operation"]?.GetValue<string>()??"";
            // The client proof also covers the operation and the requested paths, so changing
            // either changes the expected proof. On any mismatch authenticated stays false, so no
            // error reply is sent.
            if(!GuestOperations.Names.Contains(operation)||request["vm_id"]?.GetValue<string>()!=vm.ToString("D")||request["sid"]?.GetValue<string>()!=sid||!Protocol.EqualProof(Protocol.Proof(secret,"client",nonce,vm,sid,agent.Session,operation,request["paths"]),request["proof"]?.GetValue<string>()))throw new InvalidDataException("pairing_invalid");
            authenticated=true;
            // Status skips the hello and the session check, so it still answers when no GUI user
            // is logged in.
            if(operation=="status"){await Protocol.Write(stream,Status(agent,vm,sid),lifetime);return;}
            await Protocol.Write(stream,agent.Hello(),lifetime);
            if(operation=="diagnostics"){await GuestOperations.Run(operation,stream,lifetime);return;}
            if(operation=="stream"){await ClipboardStream(stream,agent,lifetime);return;}
            // Only import, export and registered operations other than diagnostics need a live GUI
            // session.
            SessionGuard.Assert();
            using var activity=CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // Polls every 100 ms and cancels the activity token as soon as the session becomes
            // unavailable, aborting the running operation.
            var guard=Task.Run(async()=>{try{while(true){await Task.Delay(100,activity.Token);if(!SessionGuard.Available())break;}activity.Cancel();}catch(OperationCanceledException){}});
            try{
                if(operation=="import")await agent.Import(stream,activity.Token);
                else if(operation=="export")await agent.Export(stream,request["paths"],activity.Token);
                else await GuestOperations.Run(operation,stream,activity.Token);
            }finally{activity.Cancel();await guard;}
        }catch(Exception error){
            if(authenticated && operation!="diagnostics")GuestDiagnostics.Failure(operation,error);
            // After authentication, any failure except export sends one error message with a
            // one-second timeout; errors while writing it are ignored.
            if(authenticated && operation!="export")try{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(1));await Protocol.Write(stream,new JsonObject{["error"]=SessionGuard.Available()?"guest_operation_failed":"requires_gui_login"},timeout.Token);}catch{}
        }
    }
    private static async Task ClipboardStream(Stream stream,ClipboardAgent agent,CancellationToken lifetime)
    {
        using var channel=CancellationTokenSource.CreateLinkedTokenSource(lifetime);var events=await agent.Subscribe();
        // The writer forwards agent events to the host, and its ending, for any reason, cancels
        // the channel and so stops the read loop.
        var writer=Task.Run(async()=>{try{await foreach(var value in events.ReadAllAsync(channel.Token))await Protocol.Write(stream,value,channel.Token);}finally{channel.Cancel();}});
        // Incoming messages may be up to 30 MiB. A failed Apply is reported on the GUI thread and
        // the stream keeps running, until Read returns null at end of stream.
        try{while(await Protocol.Read(stream,Protocol.WireLimit,channel.Token)is {} value){try{await agent.Apply(value);}catch{await agent.GUI(()=>{agent.ReportError();return true;});}}}
        finally{channel.Cancel();await agent.Unsubscribe();try{await writer;}catch(OperationCanceledException){}}
    }
    private static JsonObject Status(ClipboardAgent agent,Guid vm,string sid)
    {
        // Status is the hello message extended with the binding, the login reason, capabilities
        // and component state.
        var value=agent.Hello();value["vm_id"]=vm.ToString("D");value["gui_user_sid"]=sid;
        value["reason"]=SessionGuard.Available()?"":"requires_gui_login";
        value["capabilities"]=JsonSerializer.SerializeToNode(GuestOperations.Capabilities());
        value["setup_account_disabled"]=SetupAccount.Disabled();var browser=BrowserRpc.Status();value["browser"]=browser;value["components"]=WindowsComponentStatus.Snapshot(browser);return value;
    }
}
