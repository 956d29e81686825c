/*
 * Checks how WindowsEditorServer.Drain reads the editor's output to find its address and complete
 * the given task. Parts returns one string per Read call, so an address split across two reads
 * shows whether Drain waits for the rest of the line.
 */
using System.Text;
using Xunit;

namespace Cage.GuestClipboard.Tests;

public class EditorServerTests
{
    /// <summary>
    /// Hands out one part per read, as a pipe does when the writer flushes in between.
    /// </summary>
    sealed class Parts(params string[] parts) : Stream
    {
        readonly Queue<byte[]> pending = new(parts.Select(Encoding.UTF8.GetBytes));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Each part is assumed to fit in count. Returning 0 once the queue is empty ends the
            // stream for the reader.
            if (!pending.TryDequeue(out var part)) return 0;
            part.CopyTo(buffer, offset);
            return part.Length;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    [Fact]
    public async Task TheAddressIsTakenOnlyOnceThePortEnds()
    {
        var url = new TaskCompletionSource<string>();
        // The first read ends mid-port at 80, and the next adds 00 and the line end. The expected
        // address is port 8000, with the query after the question mark left out.
        await WindowsEditorServer.Drain(new StreamReader(new Parts("Web UI available at http://127.0.0.1:80", "00?tkn=a\n")), url);
        Assert.Equal("http://127.0.0.1:8000", await url.Task);

        url = new TaskCompletionSource<string>();
        // Output that ends without an address line faults the task with editor_start_failed
        // instead of leaving it pending.
        await WindowsEditorServer.Drain(new StreamReader(new Parts("starting\n")), url);
        Assert.Equal("editor_start_failed", (await Assert.ThrowsAsync<InvalidDataException>(() => url.Task)).Message);
    }
}
