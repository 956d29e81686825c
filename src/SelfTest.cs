/*
 * Runs a fixed series of in-process checks against the helper's own components and throws as soon
 * as one fails, so the caller only needs to know whether Run returned. Run first exercises receipt
 * replacement in a throwaway temp folder. It then checks native tunnel exports if the driver
 * library is present, followed by settings parsing, protocol proofs, input validation, framed
 * streaming, line reading, blank-frame detection and frame-change replies. Later frame checks feed
 * on sequences returned by earlier ones, so their order matters.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Cage.GuestClipboard;

internal static class SelfTest
{
    static void Assert(bool value)
    {
        if (!value) throw new Exception("self_test_failed");
    }
    /// <summary>
    /// Passes only if the action throws. Any exception type counts, so a failure for an unrelated
    /// reason also satisfies it; only a normal return fails.
    /// </summary>
    static void Reject(Action action)
    {
        try { action(); }
        catch { return; }
        throw new Exception("self_test_failed");
    }

    /// <summary>
    /// Receipt checks run first because they need no socket or endpoint, and a failure there stops
    /// the run before anything else is created.
    /// </summary>
    internal static void Run()
    {
        ReceiptPublication();
        var wintun = Path.Combine(AppContext.BaseDirectory, "wintun.dll");
        // The export check is skipped entirely when the driver library is not beside the
        // executable, so its absence is not a failure.
        if (File.Exists(wintun))
        {
            var library = NativeLibrary.Load(wintun);
            try
            {
                // A missing symbol makes GetExport throw; the finally still frees the loaded
                // handle.
                foreach (var symbol in new[]
                {
                    "WintunCreateAdapter", "WintunCloseAdapter", "WintunGetAdapterLUID",
                    "WintunStartSession", "WintunEndSession", "WintunReceivePacket",
                    "WintunReleaseReceivePacket", "WintunAllocateSendPacket", "WintunSendPacket"
                })
                    Assert(NativeLibrary.GetExport(library, symbol) != IntPtr.Zero);
            }
            finally { NativeLibrary.Free(library); }
        }
        var vm = Guid.NewGuid();
        var endpoint = new HyperVEndPoint(vm, Protocol.Service);
        // An explicit browser_language wins over a conflicting locale.
        Assert(WindowsSystemSettings.BrowserLanguage(new JsonObject
        {
            ["locale"] = "zh_CN.UTF-8",
            ["browser_language"] = "en-GB"
        }) == "en-GB");
        // Values carrying quote or statement characters must be refused, not passed through.
        Reject(() => WindowsSystemSettings.BrowserLanguage(new JsonObject
        {
            ["browser_language"] = "en-US';exit"
        }));
        // A locale alone, with no browser_language key, must also be refused.
        Reject(() => WindowsSystemSettings.BrowserLanguage(new JsonObject
        {
            ["locale"] = "en_US.UTF-8"
        }));
        // An observed zone that fits the Windows zone is kept; one that does not fit is not echoed
        // back.
        Assert(NativeSafetyRpc.ObservedTimezone("China Standard Time", "Asia/Hong_Kong")
            == "Asia/Hong_Kong");
        Assert(NativeSafetyRpc.ObservedTimezone("China Standard Time", "America/New_York")
            != "America/New_York");
        var publicHello = Protocol.PublicHello(new JsonObject
        {
            ["version"] = 1, ["os"] = "windows", ["available"] = true
        });
        // The public reply nests fields under hello and drops the top-level version key.
        Assert(publicHello["hello"]?["os"]?.GetValue<string>() == "windows"
               && !publicHello.ContainsKey("version"));
        var testSocket = HyperVEndPoint.Socket();
        // The socket opened above is released in finally even when a check throws.
        try
        {
            var parsed = (HyperVEndPoint)endpoint.Create(endpoint.Serialize());
            Assert(parsed.VM == vm && parsed.Service == Protocol.Service
                && endpoint.Serialize().Size == 36);
            // Changing the role, the VM id or the SID must each change the proof, and a malformed
            // string must never compare equal.
            var secret = RandomNumberGenerator.GetBytes(32);
            var sid = "S-1-5-21-1-2-3-1001";
            var proof = Protocol.Proof(secret, "server", "nonce", vm, sid, "session");
            Assert(Protocol.EqualProof(proof, proof));
            Assert(!Protocol.EqualProof(proof, "invalid"));
            Assert(!Protocol.EqualProof(proof, Protocol.Proof(
                secret, "client", "nonce", vm, sid, "session")));
            Assert(!Protocol.EqualProof(proof, Protocol.Proof(
                secret, "server", "nonce", Guid.NewGuid(), sid, "session")));
            Assert(!Protocol.EqualProof(proof, Protocol.Proof(
                secret, "server", "nonce", vm, sid + "2", "session")));
            var paths = new JsonArray("C:\\test\\中文😀.txt");
            // Trailing arguments bind the operation name and path list into the proof, so swapping
            // either invalidates it.
            var argBound = Protocol.Proof(secret, "client", "nonce", vm, sid, "session",
                "export", paths);
            Assert(!Protocol.EqualProof(argBound, Protocol.Proof(secret, "client", "nonce",
                vm, sid, "session", "import", paths)));
            Assert(!Protocol.EqualProof(argBound, Protocol.Proof(secret, "client", "nonce",
                vm, sid, "session", "export", new JsonArray("C:\\other.txt"))));
            // Empty lists and relative paths are refused; an absolute path with non-ASCII
            // characters is accepted.
            Reject(() => Protocol.Paths(new JsonArray()));
            Reject(() => Protocol.Paths(new JsonArray("relative.txt")));
            Assert(Protocol.Paths(paths).Length == 1);
            // Builds a minimal PNG header with width at offset 16 and height at offset 20. 8000 by
            // 5000 (40,000,000 pixels) must pass, while 8000 by 5001 (40,008,000) must be
            // rejected.
            var image = new byte[33];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.CopyTo(image, 0);
            "IHDR"u8.CopyTo(image.AsSpan(12));
            BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(16, 4), 8000);
            BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(20, 4), 5000);
            Protocol.Png(image);
            BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(20, 4), 5001);
            Reject(() => Protocol.Png(image));
            // 200,000 random bytes must survive a send and receive round trip. Dropping the final
            // encoded byte must make decoding fail rather than return a short result.
            var payload = RandomNumberGenerator.GetBytes(200_000);
            using var encoded = new MemoryStream();
            Protocol.SendFrames(new MemoryStream(payload), encoded,
                CancellationToken.None).GetAwaiter().GetResult();
            encoded.Position = 0;
            using var decoded = new MemoryStream();
            Protocol.ReceiveFrames(encoded, decoded, CancellationToken.None).GetAwaiter().GetResult();
            Assert(payload.AsSpan().SequenceEqual(decoded.ToArray()));
            Reject(() => Protocol.ReceiveFrames(
                new MemoryStream(encoded.ToArray()[..^1]),
                Stream.Null, CancellationToken.None).GetAwaiter().GetResult());
            Assert(AttachmentsRpc.NameValid("中文 O'Brien.txt"));
            // The rejected names cover parent traversal, a reserved device name, a stream suffix,
            // a trailing dot, a drive-qualified path and an embedded newline.
            foreach (var bad in new[]
            {
                "../outside.txt", "CON.txt", "file.txt:stream", "trailing.",
                "C:\\private.txt", "bad\nname"
            })
                Assert(!AttachmentsRpc.NameValid(bad));
            // With a limit of 3, writing exactly three bytes succeeds and any further byte throws.
            using (var limited = new AttachmentsRpc.LimitedWriteStream(Stream.Null, 3))
            {
                limited.Write(new byte[] { 1, 2, 3 }, 0, 3);
                Reject(() => limited.Write(new byte[] { 4 }, 0, 1));
            }
            // Both JSON lines sit in one buffer. The first Read must stop at its newline so the
            // second record stays readable, and the escaped newline inside the string must not end
            // the record early.
            using var combined = new ReadAheadStream(new MemoryStream(
                "{\"text\":\"中文😀\\nsecond\"}\n{\"ack\":2}\n"u8.ToArray()));
            Assert(Protocol.Read(combined, 1024, CancellationToken.None)
                .GetAwaiter().GetResult()["text"]!.GetValue<string>() == "中文😀\nsecond");
            Assert(Protocol.Read(combined, 1024, CancellationToken.None)
                .GetAwaiter().GetResult()["ack"]!.GetValue<int>() == 2);

            // Gallebex's status may occupy the top edge.  A single legitimate
            // center marker must not be mistaken for an empty frame.
            using var small = new Bitmap(240, 240);
            using (var graphics = Graphics.FromImage(small))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.Black, 210, 0, 25, 16);
            }
            // The top-edge block alone must still count as empty.
            Assert(!GallebexGraphicsCapture.HasContent(small));
            using (var graphics = Graphics.FromImage(small))
                graphics.FillRectangle(Brushes.Black, 70, 110, 100, 30);
            Assert(GallebexGraphicsCapture.HasContent(small));

            // Native-window frames carry both a client-resolution guard and
            // an opaque visual sequence.  A resolution-only poll is complete
            // without re-encoding.  A same-resolution pixel change forces a
            // fresh frame, including when native popup overlays are withheld
            // and later become available without a scaled-frame change.
            var frameRequest = new JsonObject
            {
                ["jpeg"] = "page-pixels",
                ["target"] = "native-window",
                ["sequence"] = "cdp-first",
                ["width"] = 800,
                ["height"] = 600
            };
            // Each call gets its own clone, so later edits to frameRequest cannot alter an object
            // already passed in.
            var firstFrame = BrowserWindowCapture.FrameReply(
                (JsonObject)frameRequest.DeepClone(), null);
            var firstVisualSequence = firstFrame["sequence"]!.GetValue<string>();
            Assert(firstFrame["target"]!.GetValue<string>() == "native-window");
            frameRequest["sequence"] = "cdp-next";
            // Resending the same request with the previous sequence must report unchanged.
            Assert((BrowserWindowCapture.FrameReply(
                (JsonObject)frameRequest.DeepClone(), firstVisualSequence)["unchanged"]
                ?.GetValue<bool>() ?? false));
            frameRequest["overlays"] = new JsonArray(new JsonObject
            {
                ["png"] = "native-menu-pixels", ["x"] = 20, ["y"] = 30,
                ["width"] = 50, ["height"] = 60
            });
            var visualChange = BrowserWindowCapture.FrameReply(
                (JsonObject)frameRequest.DeepClone(), firstVisualSequence);
            Assert(visualChange["unchanged"] == null
                   && visualChange["sequence"]!.GetValue<string>() != firstVisualSequence);
            var withoutOverlays = (JsonObject)frameRequest.DeepClone();
            withoutOverlays.Remove("overlays");
            // Removing overlays is itself a visual change, so it must also produce a fresh frame.
            Assert(BrowserWindowCapture.FrameReply(withoutOverlays,
                visualChange["sequence"]!.GetValue<string>())["unchanged"] == null);
            // A changed target must never be reported as unchanged, even when given the latest
            // sequence.
            frameRequest["target"] = "resized-native-window";
            Assert(BrowserWindowCapture.FrameReply(frameRequest,
                visualChange["sequence"]!.GetValue<string>())["unchanged"] == null);
            CryptographicOperations.ZeroMemory(secret);
        }
        finally { testSocket.Dispose(); }
    }

    /// <summary>
    /// Checks receipt replacement in a unique temp folder that is removed recursively whatever the
    /// outcome.
    /// </summary>
    static void ReceiptPublication()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, "receipt.json");
        var stage = Path.Combine(directory, "receipt.stage");
        try
        {
            File.WriteAllText(destination, "old-complete");
            // This reader allows delete sharing, so publishing may replace the file under it. The
            // old handle must still read the old text while the path now yields the new text.
            using (var oldReader = new FileStream(destination, FileMode.Open,
                       FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                NetworkRuntime.PublishReceipt(stage, destination, "new-complete",
                    CancellationToken.None).GetAwaiter().GetResult();
                using var reader = new StreamReader(oldReader);
                Assert(reader.ReadToEnd() == "old-complete"
                       && File.ReadAllText(destination) == "new-complete");
            }

            // OpenRead allows no delete sharing, so publishing is blocked until the background
            // task closes this handle after 100 ms. The call must wait and then succeed.
            using (var blocker = File.OpenRead(destination))
            {
                var close = Task.Run(async () => { await Task.Delay(100); blocker.Dispose(); });
                // The finally waits for the closing task so the handle is released before the next
                // step.
                try
                {
                    NetworkRuntime.PublishReceipt(stage, destination,
                        "after-short-reader", CancellationToken.None).GetAwaiter().GetResult();
                }
                finally { close.GetAwaiter().GetResult(); }
            }
            Assert(File.ReadAllText(destination) == "after-short-reader");

            // Here the blocking handle stays open for the whole call, so publishing must fail and
            // the previous receipt must remain untouched.
            using (File.OpenRead(destination))
                Reject(() => NetworkRuntime.PublishReceipt(stage, destination,
                    "must-not-publish", CancellationToken.None).GetAwaiter().GetResult());
            Assert(File.ReadAllText(destination) == "after-short-reader");
        }
        finally { Directory.Delete(directory, true); }
    }
}
