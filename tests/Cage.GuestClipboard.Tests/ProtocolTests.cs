/*
 * Checks the proofs that bind a connection to the pairing secret, the VM, the SID and the session,
 * the relay's side of the handshake, and which operation names may be registered. Hello builds the
 * newline-ended JSON line the agent sends first. It carries a nonce, the VM id, the SID, the
 * session s1 and a proof. A Duplex replays that line to Relay.Handshake and keeps everything the
 * relay writes.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Cage.GuestClipboard.Tests;

public class ProtocolTests
{
    static readonly byte[] Secret = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();
    static readonly Guid VM = Guid.Parse("0f3c1e55-8a4b-4d2e-9b61-2c7d5e0a9f13");
    const string Sid = "S-1-5-21-1-2-3-1001";

    [Fact]
    public void ClientProofCoversOperationAndPaths()
    {
        var paths = new JsonArray("C:\\Users\\a\\one.txt");
        var proof = Protocol.Proof(Secret, "client", "nonce", VM, Sid, "session", "export", paths);
        // Paths parsed back from their JSON text give an equal proof, so the proof follows the
        // paths' content, not the node instance.
        Assert.True(Protocol.EqualProof(Protocol.Proof(Secret, "client", "nonce", VM, Sid, "session", "export", JsonNode.Parse(paths.ToJsonString())), proof));
        Assert.False(Protocol.EqualProof(Protocol.Proof(Secret, "client", "nonce", VM, Sid, "session", "import", paths), proof));
        Assert.False(Protocol.EqualProof(Protocol.Proof(Secret, "client", "nonce", VM, Sid, "session", "export", new JsonArray("C:\\Users\\a\\two.txt")), proof));
        // The server role gives a different proof than the client role. A proof that is not valid
        // base64 compares unequal instead of throwing.
        Assert.False(Protocol.EqualProof(Protocol.Proof(Secret, "server", "nonce", VM, Sid, "session"), proof));
        Assert.False(Protocol.EqualProof("not base64!", proof));
    }

    static byte[] Hello(string nonce, Guid vm, string proof)
        => Encoding.UTF8.GetBytes(new JsonObject { ["nonce"] = nonce, ["vm_id"] = vm.ToString("D"), ["sid"] = Sid, ["session"] = "s1", ["proof"] = proof }.ToJsonString() + "\n");

    [Fact]
    public async Task RelaySendsTheRequestTheAgentAccepts()
    {
        // The hello as Program.Connection writes it.
        var connection = new Duplex(Hello("n1", VM, Protocol.Proof(Secret, "server", "n1", VM, Sid, "s1", "", null)));
        // The handshake reads the hello, which holds a valid server proof for nonce n1. It then
        // writes a request carrying the operation, the VM id, the paths and a client proof over
        // the same nonce and session.
        await Relay.Handshake(connection, Secret, VM, Sid, "export", new JsonArray("C:\\a.txt"), CancellationToken.None);
        connection.Sent.Position = 0;
        var request = await Protocol.Read(connection.Sent, 4096, CancellationToken.None);
        Assert.Equal("export", request!["operation"]!.GetValue<string>());
        Assert.Equal(VM.ToString("D"), request["vm_id"]!.GetValue<string>());
        // Checked as Program.Connection checks it.
        Assert.True(Protocol.EqualProof(Protocol.Proof(Secret, "client", "n1", VM, Sid, "s1", "export", request["paths"]), request["proof"]!.GetValue<string>()));
    }

    [Fact]
    public async Task RelayRefusesAnUnprovedHello()
    {
        var other = Guid.NewGuid();
        // One hello is proved with a different secret, the other names a different VM. Both fail
        // with pairing_invalid, and the relay writes nothing back.
        foreach (var hello in new[] {
            Hello("n1", VM, Protocol.Proof(new byte[32], "server", "n1", VM, Sid, "s1")),
            Hello("n1", other, Protocol.Proof(Secret, "server", "n1", other, Sid, "s1")) })
        {
            var connection = new Duplex(hello);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Relay.Handshake(connection, Secret, VM, Sid, "status", null, CancellationToken.None));
            Assert.Equal("pairing_invalid", error.Message);
            Assert.Equal(0, connection.Sent.Length);
        }
        // An empty connection ends the handshake with EndOfStreamException rather than
        // pairing_invalid.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Relay.Handshake(new Duplex([]), Secret, VM, Sid, "status", null, CancellationToken.None));
    }

    [Fact]
    public void RegistrationTakesOnlyFreeOptionalNames()
    {
        Task Handler(Stream stream, CancellationToken token, Func<bool> available) => Task.CompletedTask;
        // Every name here, whether a built-in operation or not, is refused with
        // InvalidOperationException.
        foreach (var name in new[] { "unknown", "stream", "status", "import", "export", "attachments" })
            Assert.Throws<InvalidOperationException>(() => GuestOperations.Register(name, Handler));
        var capabilities = GuestOperations.Capabilities();
        // clipboard comes first and the remaining capabilities follow in ordinal order.
        Assert.Equal("clipboard", capabilities[0]);
        Assert.Contains("attachments", capabilities);
        Assert.Equal(capabilities.Skip(1).Order(StringComparer.Ordinal), capabilities.Skip(1));
        // The call is not awaited, so the exception must be thrown synchronously, before any task
        // is returned.
        Assert.IsType<InvalidOperationException>(Record.Exception(() => { _ = GuestOperations.Run("terminal", Stream.Null, CancellationToken.None); }));
    }
}
