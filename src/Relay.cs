/*
 * Relay mode: --relay-profile <profile.json> <operation> [<path>...]. Loads the per-VM profile and
 * its paired secret, connects to the agent's Hyper-V socket, checks the server's hello proof and
 * sends one client request for the operation, with the paths when given, proved the way
 * Program.Connection verifies it. Standard input then flows to the socket and the socket's replies
 * to standard output until the agent closes the connection. Phase names the step reached, for the
 * error line that Main prints in every mode.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
namespace Cage.GuestClipboard;

internal static class Relay
{
    static volatile string phase="startup";
    internal static string Phase=>phase;

    internal static async Task Run(string[] args)
    {
        if(args is not ["--relay-profile",var file,var operation,..])throw new InvalidDataException("command_invalid");
        phase="profile";var profile=WindowsProfile.Load(file);
        JsonArray? paths=args.Length>3?new JsonArray(args[3..].Select(path=>(JsonNode?)path).ToArray()):null;
        phase="pairing";var secret=Pairing.Load(profile.Pairing,profile.VM,profile.SID,false);
        try
        {
            phase="connect";using var socket=HyperVEndPoint.Socket();
            await socket.ConnectAsync(new HyperVEndPoint(profile.VM,Protocol.Service));
            using var network=new NetworkStream(socket,false);using var stream=new ReadAheadStream(network);
            // The same ten seconds the agent allows for its side of the handshake.
            using(var handshake=new CancellationTokenSource(TimeSpan.FromSeconds(10)))await Handshake(stream,secret,profile.VM,profile.SID,operation,paths,handshake.Token);
            phase="relay";
            using var input=Console.OpenStandardInput();using var output=Console.OpenStandardOutput();
            // The upload is not awaited: the relay ends when the agent closes its side, even while
            // standard input stays open.
            _=Task.Run(async()=>{await input.CopyToAsync(stream);socket.Shutdown(SocketShutdown.Send);});
            await stream.CopyToAsync(output);await output.FlushAsync();
        }
        finally{CryptographicOperations.ZeroMemory(secret);}
    }
    /// <summary>
    /// Reads the server hello, refuses it unless it names this VM and SID with a valid server
    /// proof, and writes the proved request.
    /// </summary>
    internal static async Task Handshake(Stream stream,byte[] secret,Guid vm,string sid,string operation,JsonArray? paths,CancellationToken token)
    {
        phase="hello";
        var hello=await Protocol.Read(stream,64*1024,token)??throw new EndOfStreamException();
        string Text(string name)=>hello[name]?.GetValue<string>()??"";
        if(Text("vm_id")!=vm.ToString("D")||Text("sid")!=sid||!Protocol.EqualProof(Protocol.Proof(secret,"server",Text("nonce"),vm,sid,Text("session")),Text("proof")))throw new InvalidDataException("pairing_invalid");
        phase="request";
        var request=new JsonObject{["operation"]=operation,["vm_id"]=vm.ToString("D"),["sid"]=sid};
        if(paths is not null)request["paths"]=paths;
        request["proof"]=Protocol.Proof(secret,"client",Text("nonce"),vm,sid,Text("session"),operation,request["paths"]);
        await Protocol.Write(stream,request,token);
    }
}
