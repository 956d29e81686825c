/*
 * Exercises the attachments operation: which file names it accepts, the write-limited stream, an
 * upload into a chooser batch, and the checks on incoming requests. Request builds what the host
 * would send as a byte buffer. A Duplex replays that buffer as the operation's input and collects
 * its reply in Sent, where the test reads it back. The batch test cancels its batch in finally, so
 * a failed assertion still removes the batch folder.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Cage.GuestClipboard.Tests;

public class AttachmentsTests
{
    [Fact]
    public void NamesArePlainWindowsFileNames()
    {
        Assert.True(AttachmentsRpc.NameValid("中文 O'Brien.txt"));
        Assert.True(AttachmentsRpc.NameValid("console.txt"));
        // The rejected names are: empty, a parent-path escape, reserved device names with and
        // without an extension, LPT followed by a superscript digit, an alternate data stream, a
        // trailing dot, a trailing space, a rooted path, a control character and a 256-character
        // name.
        foreach (var name in new[] { "", "../outside.txt", "CON.txt", "nul", "COM1.log", "LPT¹", "file.txt:stream", "trailing.", "trailing ", "C:\\private.txt", "bad\nname", new string('a', 256) })
            Assert.False(AttachmentsRpc.NameValid(name), name);
    }

    [Fact]
    public void LimitedStreamRefusesTheWriteThatPassesTheLimit()
    {
        var inner = new MemoryStream();
        using var limited = new AttachmentsRpc.LimitedWriteStream(inner, 3);
        limited.Write([1, 2]);
        // The limit is 3 and 2 bytes are already written, so a 2-byte write would reach 4. It is
        // refused whole, with none of its bytes reaching inner. A single byte then reaches exactly
        // 3 and still passes.
        Assert.Equal("attachment_limit", Assert.Throws<InvalidDataException>(() => limited.Write([3, 4])).Message);
        limited.Write([3]);
        Assert.Equal(3, limited.Written);
        Assert.Equal([1, 2, 3], inner.ToArray());
    }

    /// <summary>
    /// The request goes first, written by Protocol.Write. When file is given, its content follows
    /// as frames from Protocol.SendFrames, in the order the operation reads them.
    /// </summary>
    static async Task<Duplex> Request(JsonObject request, byte[]? file = null)
    {
        var received = new MemoryStream();
        await Protocol.Write(received, request, CancellationToken.None);
        if (file != null) await Protocol.SendFrames(new MemoryStream(file), received, CancellationToken.None);
        return new Duplex(received.ToArray());
    }

    [Fact]
    public async Task UploadFillsTheChoosersBatchUntilCancelled()
    {
        var id = Guid.NewGuid().ToString("N");
        var validated = 0;
        // validated counts calls to the batch's callback. After one upload the test expects
        // exactly one call.
        AttachmentsRpc.StartChooserBatch(id, () => validated++);
        try
        {
            var content = Encoding.UTF8.GetBytes("attached");
            var connection = await Request(new JsonObject { ["action"] = "upload", ["id"] = id, ["name"] = "a.txt" }, content);
            // The last argument is the availability check. Passing true lets the request run
            // without a bound GUI session.
            await AttachmentsRpc.Run(connection, CancellationToken.None, () => true);
            // Sent was left at its end by the writes, so it is rewound to read the reply from its
            // start.
            connection.Sent.Position = 0;
            var reply = await Protocol.Read(connection.Sent, 4096, CancellationToken.None);
            Assert.True(reply!["uploaded"]!.GetValue<bool>());
            Assert.Equal(1, validated);
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cage", "Attachments", id, "a.txt");
            Assert.Equal(content, File.ReadAllBytes(path));

            // The same name in other letter case is refused for the same batch with
            // attachment_name_invalid.
            var again = await Assert.ThrowsAsync<InvalidDataException>(async () => await AttachmentsRpc.Run(await Request(new JsonObject { ["action"] = "upload", ["id"] = id, ["name"] = "A.TXT" }, content), CancellationToken.None, () => true));
            Assert.Equal("attachment_name_invalid", again.Message);
            // Cancelling deletes the batch folder and its file. A later upload to the same id
            // reports attachment_batch_unavailable.
            AttachmentsRpc.CancelBatch(id);
            Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
            var gone = await Assert.ThrowsAsync<InvalidDataException>(async () => await AttachmentsRpc.Run(await Request(new JsonObject { ["action"] = "upload", ["id"] = id, ["name"] = "b.txt" }, content), CancellationToken.None, () => true));
            Assert.Equal("attachment_batch_unavailable", gone.Message);
        }
        finally { AttachmentsRpc.CancelBatch(id); }
    }

    [Fact]
    public async Task RequestsNeedTheGuiSessionAndAKnownAction()
    {
        // Routed through GuestOperations.Run, the poll request is refused with requires_gui_login.
        // Calling AttachmentsRpc.Run directly with an availability check of true gets as far as
        // rejecting the unknown action.
        var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await GuestOperations.Run("attachments", await Request(new JsonObject { ["action"] = "poll" }), CancellationToken.None));
        Assert.Equal("requires_gui_login", error.Message);
        error = await Assert.ThrowsAsync<InvalidDataException>(async () => await AttachmentsRpc.Run(await Request(new JsonObject { ["action"] = "other" }), CancellationToken.None, () => true));
        Assert.Equal("attachments_request_invalid", error.Message);
    }
}
