/*
 * Wraps a stream with a 64 KiB read buffer, so that Line can pull out newline-delimited messages
 * while the bytes after each newline stay buffered for later ordinary reads. Writes and flushes go
 * straight to the inner stream.
 */
namespace Cage.GuestClipboard;

internal sealed class ReadAheadStream:Stream
{
    /// <summary>
    /// The unread buffered bytes run from position to count, and position equal to count means the
    /// buffer is empty.
    /// </summary>
    private Stream inner;readonly byte[] buffer;int position,count;
    public ReadAheadStream(Stream inner){this.inner=inner;buffer=new byte[65536];}
    /// <summary>
    /// Returns the bytes before the next LF and consumes the LF itself. A CR is kept. Null is
    /// returned only when the stream ends before a line starts; ending mid-line throws. The limit
    /// excludes the newline: with limit 4, "abcde\n" throws message_limit once 5 bytes are seen.
    /// </summary>
    internal async Task<byte[]?> Line(int limit,CancellationToken token)
    {
        using var line=new MemoryStream();
        while(true)
        {
            if(position==count){count=await inner.ReadAsync(buffer,token);position=0;if(count==0){if(line.Length==0)return null;throw new EndOfStreamException();}}
            int newline=buffer.AsSpan(position,count-position).IndexOf((byte)10);int length=newline<0?count-position:newline;
            if(line.Length+length>limit)throw new InvalidDataException("message_limit");
            line.Write(buffer,position,length);position+=length;
            if(newline>=0){position++;return line.ToArray();}
        }
    }
    public override bool CanRead=>true;public override bool CanSeek=>false;public override bool CanWrite=>true;
    public override long Length=>throw new NotSupportedException();
    public override long Position{get=>throw new NotSupportedException();set=>throw new NotSupportedException();}
    /// <summary>
    /// Buffered bytes are served first, and the inner stream is read only when the buffer is empty.
    /// A read may therefore return fewer bytes than requested, and 0 means end of stream.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> destination,CancellationToken token=default)
    {
        if(destination.Length==0)return 0;
        if(position==count){count=await inner.ReadAsync(buffer,token);position=0;if(count==0)return 0;}
        int length=Math.Min(destination.Length,count-position);buffer.AsMemory(position,length).CopyTo(destination);position+=length;return length;
    }
    /// <summary>
    /// The synchronous read blocks on the async path, so both share one buffer.
    /// </summary>
    public override int Read(byte[] bytes,int offset,int size)=>ReadAsync(bytes.AsMemory(offset,size)).AsTask().GetAwaiter().GetResult();
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> bytes,CancellationToken token=default)=>inner.WriteAsync(bytes,token);
    public override void Write(byte[] bytes,int offset,int size)=>inner.Write(bytes,offset,size);
    public override void Flush()=>inner.Flush();public override Task FlushAsync(CancellationToken token)=>inner.FlushAsync(token);
    public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();
    public override void SetLength(long length)=>throw new NotSupportedException();
}
