/*
 * Runs the guest side of a host-to-VM network link over a Hyper-V socket. Run checks that the
 * process is LocalSystem and that the VM id in the registry matches the paired one, loads the
 * pairing secret, then serves up to four connections at once. Each connection proves pairing both
 * ways with a nonce exchange. It then either applies one settings document or bridges IP packets
 * between a Wintun adapter and the host by wrapping them in Ethernet frames; only one connection
 * at a time can bridge. While bridging, a readiness file naming the session is rewritten every
 * second, and connection failures are recorded in an error file.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text;

namespace Cage.GuestClipboard;

internal static partial class NetworkRuntime
{
    /// <summary>
    /// Hyper-V socket service id that the listener binds to.
    /// </summary>
    internal static readonly Guid Service = new("f4a4c1ce-3c9f-49f1-b7bf-82df6592c0fb");
    /// <summary>
    /// Guest address; Arp answers only requests for this address, which it spells out again as
    /// bytes.
    /// </summary>
    internal const string IP = "192.168.127.2";
    internal const string Gateway = "192.168.127.1";
    /// <summary>
    /// One permit shared by all connections, so only one network-stream bridge owns the adapter at
    /// a time; it is tried without waiting, so a second stream is refused rather than queued.
    /// </summary>
    private static readonly SemaphoreSlim PacketSlot = new(1, 1);
    /// <summary>
    /// Source address of every frame sent to the host, the only unicast destination accepted from
    /// it, and the hardware address given in ARP replies.
    /// </summary>
    private static readonly byte[] GuestMac = [0x5A, 0x94, 0xEF, 0xE4, 0x0C, 0xEE];
    /// <summary>
    /// Destination address written into every outgoing frame.
    /// </summary>
    private static readonly byte[] GatewayMac = [0x5A, 0x94, 0xEF, 0xE4, 0x0C, 0xDD];

    internal static async Task Run(Guid vm, string sid, string keyPath, CancellationToken token)
    {
        // S-1-5-18 is the LocalSystem SID; any other account, or no user SID at all, stops
        // startup.
        if (WindowsIdentity.GetCurrent().User?.Value != "S-1-5-18") throw new InvalidDataException("network_requires_system");
        // A missing key or value, an unparseable id or a mismatch with vm all give the same error;
        // sid must carry the S-1-5-21- prefix used by machine and domain accounts.
        if (!Guid.TryParse(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\Guest\Parameters")?.GetValue("VirtualMachineId")?.ToString(), out var bound) || bound != vm || !sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) throw new InvalidDataException("network_vm_invalid");
        var secret = Pairing.Load(keyPath, vm, sid, false);
        using var listener = HyperVEndPoint.Socket();
        // Disposing the listener on cancellation is what breaks the blocking Accept; the
        // ObjectDisposedException that follows is swallowed below only when the token is
        // cancelled.
        using var interrupt = token.Register(listener.Dispose);
        listener.Bind(new HyperVEndPoint(Protocol.Parent, Service));
        listener.Listen(1);
        // Caps live connections at four: a slot is taken before each Accept and released when that
        // connection ends.
        var slots = new SemaphoreSlim(4, 4);
        try
        {
            var active = new HashSet<Task>();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await slots.WaitAsync(token);
                    Socket socket;
                    // Accept runs on a pool thread and WaitAsync lets cancellation abandon it; if
                    // either throws, the slot taken above is returned before the loop exits.
                    try { socket = await Task.Run(listener.Accept, CancellationToken.None).WaitAsync(token); }
                    catch { slots.Release(); throw; }
                    Task? task = null;
                    // The lock ensures the Add below happens before the task's finally can Remove
                    // it, because that Remove also takes the lock; task is assigned before the
                    // lock is released.
                    lock (active)
                    {
                        task = Task.Run(async () =>
                        {
                            // A connection's error is recorded rather than rethrown, so one bad
                            // client does not stop the loop; during shutdown the error is dropped.
                            try { await Connection(socket, vm, sid, secret, token); }
                            catch (Exception error) when (!token.IsCancellationRequested)
                            {
                                try
                                {
                                    // stage comes from NetworkFailure, otherwise a default label;
                                    // native_code is taken from a Win32Exception that is either
                                    // the error or its inner exception, otherwise 0. The write is
                                    // best effort, and each failure overwrites the previous file.
                                    var result = new JsonObject
                                    {
                                        ["error_type"] = error.GetType().Name,
                                        ["hresult"] = error.HResult.ToString("X8"),
                                        ["stage"] = (error as NetworkFailure)?.Stage ?? "handshake-or-stream",
                                        ["native_code"] = (error.InnerException as Win32Exception ?? error as Win32Exception)?.NativeErrorCode ?? 0,
                                        ["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                                    };
                                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "network-error.json"), result.ToJsonString());
                                }
                                catch
                                {
                                }
                            }
                            catch when (token.IsCancellationRequested) { }
                            finally { socket.Dispose(); slots.Release(); lock (active) active.Remove(task!); }
                        }, CancellationToken.None);
                        active.Add(task);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (ObjectDisposedException) when (token.IsCancellationRequested) { }
            finally { Task[] pending; lock (active) pending = active.ToArray(); await Task.WhenAll(pending); CryptographicOperations.ZeroMemory(secret); }
        }
        finally { slots.Dispose(); }
    }

    private static async Task Connection(Socket socket, Guid vm, string sid, byte[] secret, CancellationToken token)
    {
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancelling the linked source disposes the socket, which unblocks any pending read or
        // write; the NetworkStream does not own the socket.
        using var cancel = connection.Token.Register(socket.Dispose);
        using var network = new NetworkStream(socket, false);
        using var stream = new ReadAheadStream(network);
        JsonObject request;
        string operation;
        string session;
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
            handshake.CancelAfter(TimeSpan.FromSeconds(10));
            var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            session = Guid.NewGuid().ToString("N");
            // This server proof uses an empty operation, while the client proof is checked against
            // one computed over the operation the client chose.
            await Protocol.Write(stream, new JsonObject { ["nonce"] = nonce, ["vm_id"] = vm.ToString("D"), ["sid"] = sid, ["session"] = session, ["proof"] = Protocol.Proof(secret, "server", nonce, vm, sid, session, "", null) }, handshake.Token);
            // If the stream closes before a request arrives, the connection ends with
            // EndOfStreamException.
            request = await Protocol.Read(stream, 4096, handshake.Token) ?? throw new EndOfStreamException();
            operation = request["operation"]?.GetValue<string>() ?? "";
            // An unknown operation, a paths field, a different vm_id or sid, or a proof that fails
            // EqualProof all give the same pairing_invalid error.
            if ((operation != "network-stream" && operation != "network-settings") || request["paths"] != null || request["vm_id"]?.GetValue<string>() != vm.ToString("D") || request["sid"]?.GetValue<string>() != sid || !Protocol.EqualProof(Protocol.Proof(secret, "client", nonce, vm, sid, session, operation, null), request["proof"]?.GetValue<string>())) throw new InvalidDataException("pairing_invalid");
            // Settings path: acknowledge, read one settings document inside the same 10-second
            // window, apply it under the connection token, reply ok, then return without touching
            // PacketSlot.
            if (operation == "network-settings")
            {
                await Protocol.Write(stream, new JsonObject { ["version"] = 1, ["session"] = session, ["available"] = true }, handshake.Token);
                await WindowsSystemSettings.Apply(await Protocol.Read(stream, 4096, handshake.Token) ?? throw new EndOfStreamException(), vm, sid, connection.Token);
                await Protocol.Write(stream, new JsonObject { ["ok"] = true }, connection.Token);
                return;
            }
            // A zero timeout makes this a single try; the slot is released only by the finally
            // below, which is reached only after the slot is held.
            if (!await PacketSlot.WaitAsync(0, connection.Token)) throw new InvalidDataException("network_stream_already_connected");
        }
        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
            // Creating and configuring the adapter, and the announcement below, must finish within
            // 20 seconds.
            handshake.CancelAfter(TimeSpan.FromSeconds(20));
            using var tun = new Wintun(vm);
            await tun.Configure(handshake.Token);
            await Protocol.Write(stream, new JsonObject { ["version"] = 1, ["os"] = "windows", ["vm_id"] = vm.ToString("D"), ["gui_user_sid"] = sid, ["session"] = session, ["available"] = true, ["network"] = "packet" }, handshake.Token);
            // Serialises Send, because both Outgoing and the ARP replies from Incoming write to
            // the stream, and each length prefix must stay next to its frame.
            using var writes = new SemaphoreSlim(1, 1);
            var readyPath = Path.Combine(AppContext.BaseDirectory, "network-ready.json");
            // Each frame is sent as a 4-byte big-endian length followed by the bytes; for example,
            // a 54-byte frame is preceded by 00 00 00 36.
            async Task Send(byte[] frame)
            {
                await writes.WaitAsync(connection.Token);
                try
                {
                    var prefix = new byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(prefix, (uint)frame.Length);
                    await stream.WriteAsync(prefix, connection.Token);
                    await stream.WriteAsync(frame, connection.Token);
                    await stream.FlushAsync(connection.Token);
                }
                finally { writes.Release(); }
            }
            // Rewrites the readiness file every second through a per-session staging file, so
            // updated_at shows the bridge is alive; a write or replace failure ends this task and
            // with it the bridge.
            async Task Receipt()
            {
                while (!connection.IsCancellationRequested)
                {
                    var ready = new JsonObject { ["version"] = 1, ["vm_id"] = vm.ToString("D"), ["gui_user_sid"] = sid, ["adapter"] = tun.Name, ["interface_index"] = tun.Index, ["session"] = session, ["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["network"] = "packet" };
                    await PublishReceipt(readyPath + "." + session, readyPath, ready.ToJsonString(), connection.Token);
                    await Task.Delay(1000, connection.Token);
                }
            }
            // Polls the adapter and sleeps 5 ms when nothing is waiting. Each packet gets a
            // 14-byte header addressed from GuestMac to GatewayMac, and the version nibble picks
            // the EtherType: 6 gives 86 DD, anything else 08 00. For example, a packet starting
            // 0x45 goes out as IPv4.
            async Task Outgoing()
            {
                while (!connection.IsCancellationRequested)
                {
                    var packet = tun.Receive();
                    if (packet is null) { await Task.Delay(5, connection.Token); continue; }
                    var frame = new byte[14 + packet.Length];
                    GatewayMac.CopyTo(frame, 0);
                    GuestMac.CopyTo(frame, 6);
                    frame[12] = packet[0] >> 4 == 6 ? (byte)0x86 : (byte)0x08;
                    frame[13] = packet[0] >> 4 == 6 ? (byte)0xDD : (byte)0x00;
                    packet.CopyTo(frame.AsSpan(14));
                    await Send(frame);
                }
            }
            // Sizes from 14 (a bare header) to 65549 (a 65535-byte packet plus its header) are
            // accepted; anything else ends the bridge. ARP frames may be answered. IPv4 or IPv6
            // frames addressed to GuestMac or to broadcast go to the adapter without their header,
            // and other frames are dropped. An IP payload under 20 bytes makes tun.Send throw.
            async Task Incoming()
            {
                var header = new byte[4];
                while (!connection.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(header, connection.Token);
                    var size = BinaryPrimitives.ReadUInt32BigEndian(header);
                    if (size is < 14 or > 65549) throw new InvalidDataException("network_packet_invalid");
                    var frame = new byte[size];
                    await stream.ReadExactlyAsync(frame, connection.Token);
                    if (frame[12] == 0x08 && frame[13] == 0x06)
                    {
                        if (Arp(frame) is { } reply) await Send(reply);
                    }
                    else if ((frame[12] == 0x08 && frame[13] == 0x00) || (frame[12] == 0x86 && frame[13] == 0xDD))
                    {
                        if (frame.AsSpan(0, 6).SequenceEqual(GuestMac) || frame.AsSpan(0, 6).SequenceEqual(new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff })) tun.Send(frame.AsSpan(14));
                    }
                }
            }
            // The three loops run concurrently; whichever finishes first, by error or by
            // returning, ends the bridge.
            var receipt = Task.Run(Receipt, connection.Token);
            var outgoing = Task.Run(Outgoing, connection.Token);
            var incoming = Task.Run(Incoming, connection.Token);
            Task completed;
            try { completed = await Task.WhenAny(incoming, outgoing, receipt); }
            finally
            {
                // Disposing the socket stops the other loops, whose errors are ignored; the ready
                // file is deleted only if it still names this session, so another session's file
                // stays.
                connection.Cancel();
                socket.Dispose();
                try { await Task.WhenAll(incoming, outgoing, receipt); } catch { }
                try { if (File.Exists(readyPath) && JsonNode.Parse(File.ReadAllText(readyPath))?["session"]?.GetValue<string>() == session) File.Delete(readyPath); } catch { }
                try { File.Delete(readyPath + "." + session); } catch { }
            }
            // When the caller's token is cancelled the bridge ends quietly. Otherwise the finished
            // loop's error is wrapped with a stage naming that loop, and a loop that returned
            // normally still reports EndOfStreamException; an existing NetworkFailure, such as
            // receipt-write, keeps its own stage.
            if (!token.IsCancellationRequested)
            {
                var stage = ReferenceEquals(completed, incoming) ? "stream-incoming" : ReferenceEquals(completed, outgoing) ? "stream-outgoing" : "stream-receipt";
                try { await completed; }
                catch (NetworkFailure) { throw; }
                catch (Exception error) { throw new NetworkFailure(stage, error); }
                throw new NetworkFailure(stage, new EndOfStreamException());
            }
        }
        finally { PacketSlot.Release(); }
    }

    /// <summary>
    /// Writes contents to stage, then has WindowsFilePublication.Replace put it over destination.
    /// Each step's failure is wrapped with its own stage name unless cancellation was requested, in
    /// which case the original exception propagates.
    /// </summary>
    internal static async Task PublishReceipt(string stage, string destination, string contents, CancellationToken token)
    {
        try { await File.WriteAllTextAsync(stage, contents, token); }
        catch (Exception error) when (!token.IsCancellationRequested) { throw new NetworkFailure("receipt-write", error); }
        try { await WindowsFilePublication.Replace(stage, destination, token); }
        catch (Exception error) when (!token.IsCancellationRequested) { throw new NetworkFailure("receipt-replace", error); }
    }

    /// <summary>
    /// Carries a stage label for the error file and copies the inner error's HResult, so the
    /// recorded hresult is the underlying one.
    /// </summary>
    private sealed class NetworkFailure : Exception
    {
        internal NetworkFailure(string stage, Exception error) : base("network_stage_failed", error)
        {
            Stage = stage;
            HResult = error.HResult;
        }
        internal string Stage { get; }
    }
    private sealed class NetworkConfigurationFailure : Exception
    {
        /// <summary>
        /// The HResult is set to the given status code.
        /// </summary>
        internal NetworkConfigurationFailure(int hresult) : base("network_configuration_failed")
        {
            HResult = hresult;
        }
    }

    /// <summary>
    /// Answers only an Ethernet/IPv4 ARP request (hardware 1, protocol 0800, lengths 6 and 4,
    /// opcode 1) whose target is the guest address, and returns null otherwise. The 42-byte reply
    /// goes from GuestMac to the requester, copies the eight fixed bytes, sets opcode 2, and names
    /// GuestMac and the guest IP as sender. The request's sender MAC and IP (bytes 22 to 31) become
    /// the reply's target fields.
    /// </summary>
    private static byte[]? Arp(byte[] frame)
    {
        if (frame.Length < 42 || frame[14] != 0 || frame[15] != 1 || frame[16] != 8 || frame[17] != 0 || frame[18] != 6 || frame[19] != 4 || frame[20] != 0 || frame[21] != 1 || !frame.AsSpan(38, 4).SequenceEqual(new byte[] { 192, 168, 127, 2 })) return null;
        var reply = new byte[42];
        frame.AsSpan(6, 6).CopyTo(reply);
        GuestMac.CopyTo(reply, 6); reply[12] = 8; reply[13] = 6;
        frame.AsSpan(14, 8).CopyTo(reply.AsSpan(14));
        reply[21] = 2;
        GuestMac.CopyTo(reply, 22);
        new byte[] { 192, 168, 127, 2 }.CopyTo(reply, 28);
        frame.AsSpan(22, 10).CopyTo(reply.AsSpan(32));
        return reply;
    }

    private sealed partial class Wintun : IDisposable
    {
        /// <summary>
        /// library holds the loaded wintun.dll, and adapter and session the created adapter and its
        /// packet session; the delegates are resolved in the constructor.
        /// </summary>
        private readonly nint library;
        private readonly nint adapter;
        private readonly nint session;
        private readonly Close close;
        private readonly Close end;
        private readonly ReceivePacket receive;
        private readonly ReleasePacket release;
        /// <summary>
        /// Reuses the ReleasePacket signature because WintunSendPacket takes the same session and
        /// packet arguments.
        /// </summary>
        private readonly ReleasePacket send;
        private readonly AllocatePacket allocate;
        internal string Name { get; }
        internal uint Index { get; }

        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true, CharSet = CharSet.Unicode)]
        private delegate nint Create(string name, string type, ref Guid id);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void Close(nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void Luid(nint adapter, out ulong luid);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate nint Start(nint adapter, uint capacity);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate nint ReceivePacket(nint session, out uint size);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void ReleasePacket(nint session, nint packet);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate nint AllocatePacket(nint session, uint size);
        [DllImport("iphlpapi.dll")]
        private static extern uint ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);

        private T Load<T>(string name) where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
        }

        /// <summary>
        /// The name is Cage- plus the first 8 hex digits of vm, so an id beginning 0123abcd gives
        /// Cage-0123abcd; vm also becomes the adapter's GUID. Failures inside the try dispose what
        /// was made and are wrapped with stage driver.
        /// </summary>
        internal Wintun(Guid vm)
        {
            Name = "Cage-" + vm.ToString("N")[..8];
            library = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "wintun.dll"));
            close = Load<Close>("WintunCloseAdapter"); end = Load<Close>("WintunEndSession");
            receive = Load<ReceivePacket>("WintunReceivePacket"); release = Load<ReleasePacket>("WintunReleaseReceivePacket"); send = Load<ReleasePacket>("WintunSendPacket"); allocate = Load<AllocatePacket>("WintunAllocateSendPacket");
            try
            {
                adapter = Load<Create>("WintunCreateAdapter")(Name, "Cage", ref vm);
                if (adapter == nint.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError());
                Load<Luid>("WintunGetAdapterLUID")(adapter, out var luid);
                // A nonzero status, or an index of 0, is treated as an unusable adapter.
                if (ConvertInterfaceLuidToIndex(ref luid, out var index) != 0 || index == 0) throw new InvalidDataException("network_adapter_invalid");
                Index = index;
                // 0x400000 is the capacity passed to WintunStartSession.
                session = Load<Start>("WintunStartSession")(adapter, 0x400000);
                if (session == nint.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            catch (Exception error) { Dispose(); throw new NetworkFailure("driver", error); }
        }

        /// <summary>
        /// Returns null when no packet is waiting, which Outgoing takes as a cue to sleep.
        /// Otherwise it copies the packet out and releases it back to Wintun even when the size
        /// check (20 to 65535) throws.
        /// </summary>
        internal byte[]? Receive()
        {
            nint packet = receive(session, out uint size);
            if (packet == nint.Zero) return null;
            try
            {
                if (size is < 20 or > 65535) throw new InvalidDataException("network_packet_invalid");
                var data = new byte[size];
                Marshal.Copy(packet, data, 0, checked((int)size));
                return data;
            }
            finally { release(session, packet); }
        }

        /// <summary>
        /// Sizes outside 20 to 65535 throw, and if allocation fails the packet is dropped with no
        /// error. The span is copied to an array because this Marshal.Copy overload takes arrays.
        /// </summary>
        internal void Send(ReadOnlySpan<byte> data)
        {
            if (data.Length is < 20 or > 65535) throw new InvalidDataException("network_packet_invalid");
            nint packet = allocate(session, (uint)data.Length);
            if (packet == nint.Zero) return;
            Marshal.Copy(data.ToArray(), 0, packet, data.Length);
            send(session, packet);
        }

        /// <summary>
        /// Ends the session before closing the adapter, then unloads the library; zero handles are
        /// skipped, so a partly built instance is also handled.
        /// </summary>
        public void Dispose()
        {
            if (session != nint.Zero) end(session);
            if (adapter != nint.Zero) close(adapter);
            NativeLibrary.Free(library);
        }
    }
}
