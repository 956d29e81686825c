namespace Cage.GuestClipboard.Tests;

/// <summary>
/// One side of a connection: reads come from what the peer sent, writes are kept for the peer.
/// </summary>
sealed class Duplex(byte[] received) : Stream
{
    readonly MemoryStream input = new(received);
    internal readonly MemoryStream Sent = new();
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => Sent.Write(buffer, offset, count);
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
