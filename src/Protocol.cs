/*
 * Provides wire helpers shared by the operation handlers: newline-terminated UTF-8 JSON messages,
 * checks on path lists and PNG headers, and HMAC proofs. It also forwards raw bytes as
 * length-prefixed frames, builds socket endpoints from a VM GUID and a service GUID, and loads a
 * per-VM profile file. SendFrames and ReceiveFrames mirror each other, and a zero-length frame
 * ends the stream. Size limits are kept in Protocol's constants.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace Cage.GuestClipboard;

static class Protocol
{
    /// <summary>
    /// Byte limits: 30 MiB for a written message, 1 MiB for a path list's JSON, 2 MiB for text, 20
    /// MiB for a PNG.
    /// </summary>
    internal const int WireLimit=30<<20,PathLimit=1<<20,TextLimit=2<<20,PngLimit=20<<20;
    internal static readonly Guid Service=new("f4a4c1ce-3c9f-49f1-b7bf-82df6592c0fa");
    internal static readonly Guid Parent=new("a42e7cda-d03f-480c-9cc2-a4de20abb878");
    /// <summary>
    /// Strict UTF-8: no BOM is emitted, and invalid bytes throw when decoded.
    /// </summary>
    internal static readonly UTF8Encoding Utf8=new(false,true);
    internal static JsonObject PublicHello(JsonObject hello)=>new(){["hello"]=hello};

    /// <summary>
    /// Returns null only when the stream ends cleanly before the first byte of a line.
    /// </summary>
    internal static async Task<JsonObject?> Read(Stream input,int limit,CancellationToken token)
    {
        if(input is ReadAheadStream reader)
        {
            var received=await reader.Line(limit,token);
            return received is null?null:JsonNode.Parse(Utf8.GetString(received))as JsonObject??throw new InvalidDataException("message_invalid");
        }
        // Reads one byte at a time, so nothing past the newline is consumed from streams that have
        // no read-ahead buffer.
        using var line=new MemoryStream();var one=new byte[1];
        while(true)
        {
            // An end of stream in the middle of a line is an error, not a message.
            if(await input.ReadAsync(one,token)==0)return line.Length==0?null:throw new EndOfStreamException();
            if(one[0]=='\n')break;
            // The check comes before appending, so a line of exactly limit bytes is accepted and
            // one more byte is rejected.
            if(line.Length>=limit)throw new InvalidDataException("message_limit");
            line.WriteByte(one[0]);
        }
        // Valid JSON that is not an object, such as an array or null, is rejected.
        return JsonNode.Parse(Utf8.GetString(line.GetBuffer(),0,(int)line.Length))as JsonObject??throw new InvalidDataException("message_invalid");
    }
    internal static async Task Write(Stream output,JsonObject data,CancellationToken token)
    {
        // The limit applies to the encoded body, not counting the trailing newline.
        var bytes=Utf8.GetBytes(data.ToJsonString());if(bytes.Length>WireLimit)throw new InvalidDataException("message_limit");
        await output.WriteAsync(bytes,token);await output.WriteAsync("\n"u8.ToArray(),token);await output.FlushAsync(token);
    }
    internal static string[] Paths(JsonNode? value)
    {
        // Accepts 1 to 100 entries; each must be a non-blank, fully qualified path without NUL,
        // and the whole array's JSON must fit within PathLimit.
        if(value is not JsonArray list||list.Count<1||list.Count>100)throw new InvalidDataException("selection_invalid");
        var paths=list.Select(x=>x?.GetValue<string>()??"").ToArray();
        if(paths.Any(x=>string.IsNullOrWhiteSpace(x)||x.Contains('\0')||!Path.IsPathFullyQualified(x))||Utf8.GetByteCount(list.ToJsonString())>PathLimit)
            throw new InvalidDataException("selection_invalid");
        return paths;
    }
    internal static void Png(byte[] data)
    {
        // Requires the PNG signature, IHDR as the first chunk type at offset 12, and at least 33
        // bytes, which is the signature plus a complete IHDR chunk.
        ReadOnlySpan<byte> signature=[137,80,78,71,13,10,26,10];
        if(data.Length<33||data.Length>PngLimit||!data.AsSpan(0,8).SequenceEqual(signature)||!data.AsSpan(12,4).SequenceEqual("IHDR"u8))throw new InvalidDataException("image_invalid");
        var width=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16,4));var height=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20,4));
        // The product is computed as ulong so it cannot overflow: 8000×5000 = 40,000,000 passes,
        // while 8001×5000 fails.
        if(width==0||height==0||(ulong)width*height>40_000_000)throw new InvalidDataException("image_limit");
    }
    internal static string Proof(byte[] secret,string role,string nonce,Guid vm,string sid,string session,string operation="",JsonNode? paths=null)
    {
        // The fields are encoded as a JSON array, so each one's boundaries are unambiguous. The
        // paths are embedded as their own JSON text, or "" when absent, and the GUID uses the D
        // format.
        var canonical=new JsonArray(role,nonce,vm.ToString("D"),sid,session,operation,paths?.ToJsonString()??"");
        return Convert.ToBase64String(HMACSHA256.HashData(secret,Utf8.GetBytes(canonical.ToJsonString())));
    }
    internal static bool EqualProof(string expected,string actual)
    {
        // Malformed base64 on either side counts as a mismatch, and FixedTimeEquals returns false
        // when the lengths differ.
        try{return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(expected),Convert.FromBase64String(actual??""));}
        catch(FormatException){return false;}
    }
    internal static async Task SendFrames(Stream input,Stream output,CancellationToken token)
    {
 // Each read becomes one frame, a 4-byte little-endian length followed by the bytes: a 10-byte
 // read emits 0A 00 00 00 and then the 10 bytes.
 var buffer=new byte[256*256];var header=new byte[4];
 int n;
 while((n=await input.ReadAsync(buffer,token))!=0)
 {
 BinaryPrimitives.WriteUInt32LittleEndian(header,(uint)n);
 await output.WriteAsync(header,token);await output.WriteAsync(buffer.AsMemory(0,n),token);
 }
 // A zero-length header tells ReceiveFrames that the stream has ended.
 Array.Clear(header);await output.WriteAsync(header,token);await output.FlushAsync(token);
    }
    internal static async Task ReceiveFrames(Stream input,Stream output,CancellationToken token)
    {
 var buffer=new byte[256*256];var header=new byte[4];
 while(true)
 {
 await input.ReadExactlyAsync(header,token);uint n=BinaryPrimitives.ReadUInt32LittleEndian(header);
 // Lengths above the 65536-byte buffer, which is also the largest frame SendFrames produces, are
 // rejected.
 if(n==0)break;if(n>buffer.Length)throw new InvalidDataException("frame_invalid");
 await input.ReadExactlyAsync(buffer.AsMemory(0,(int)n),token);await output.WriteAsync(buffer.AsMemory(0,(int)n),token);
 }await output.FlushAsync(token);
    }
}

/// <summary>
/// The 36-byte address holds the VM GUID at offset 4 and the service GUID at offset 20, after the
/// 4-byte prefix.
/// </summary>
sealed class HyperVEndPoint(Guid vm,Guid service):EndPoint
{
    internal Guid VM{get;}=vm;internal Guid Service{get;}=service;
    public override AddressFamily AddressFamily=>(AddressFamily)34;
    public override SocketAddress Serialize()
    {
        var result=new SocketAddress(AddressFamily,36);var guids=VM.ToByteArray().Concat(Service.ToByteArray()).ToArray();
        for(int i=0;i<guids.Length;i++)result[i+4]=guids[i];return result;
    }
    public override EndPoint Create(SocketAddress address)
    {
        if(address.Family!=AddressFamily||address.Size!=36)throw new InvalidDataException("endpoint_invalid");
        var vm=new byte[16];var service=new byte[16];for(int i=0;i<16;i++){vm[i]=address[i+4];service[i]=address[i+20];}
        return new HyperVEndPoint(new(vm),new(service));
    }
    // Address family 34 is AF_HYPERV, and protocol 1 is HV_PROTOCOL_RAW.
    internal static Socket Socket()=>new((AddressFamily)34,SocketType.Stream,(ProtocolType)1);
}

/// <summary>
/// Deserialization rejects unknown properties. Load then requires version 1, a non-empty VM id, a
/// SID starting with S-1-5-21-, and fully qualified paths with no NUL, CR or LF.
/// </summary>
sealed class WindowsProfile
{
    [JsonPropertyName("version")]public int Version{get;set;}
    [JsonPropertyName("vm_id")]public Guid VM{get;set;}
    [JsonPropertyName("gui_user")]public string User{get;set;}
    [JsonPropertyName("gui_user_sid")]public string SID{get;set;}="";
    [JsonPropertyName("instance_directory")]public string Directory{get;set;}="";
    [JsonPropertyName("relay_executable")]public string Executable{get;set;}="";
    [JsonPropertyName("pairing_file")]public string Pairing{get;set;}="";
    [JsonPropertyName("network_pairing_file")]public string? NetworkPairing{get;set;}
    internal static WindowsProfile Load(string file)
    {
        // Pairing.PrivateFile is applied to the file before it is read.
        PairingPrivate(file);
        var options=new JsonSerializerOptions{UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
        var profile=JsonSerializer.Deserialize<WindowsProfile>(File.ReadAllBytes(file),options)??throw new InvalidDataException();
        if(profile.Version!=1||profile.VM==Guid.Empty||!profile.SID.StartsWith("S-1-5-21-",StringComparison.Ordinal)
            ||new[]{profile.Directory,profile.Executable,profile.Pairing}.Any(path=>!Path.IsPathFullyQualified(path)||path.IndexOfAny(['\0','\r','\n'])>=0))throw new InvalidDataException("profile_invalid");
        // The network pairing path is optional, and the same path checks apply only when it is
        // present.
        if(profile.NetworkPairing is not null&&(!Path.IsPathFullyQualified(profile.NetworkPairing)||profile.NetworkPairing.IndexOfAny(['\0','\r','\n'])>=0))throw new InvalidDataException("profile_invalid");
        return profile;
    }
    static void PairingPrivate(string file)=>global::Cage.GuestClipboard.Pairing.PrivateFile(file);
}
