/*
 * Limits reads from another stream to a fixed number of bytes from its current position, so a
 * caller can read one span, such as a zip entry's data, without going past it; seeking and writing
 * are unsupported.
 */
using System.IO;

namespace BravoFen;

// Leitura so dos proximos N bytes de outro stream (dados de uma entrada do zip)
public class BoundedStream(Stream inner, long length) : Stream
{
    long _pos;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_pos >= length) return 0;
        // Asks only for the bytes left: with length 10, _pos 8 and count 4096, it requests 2.
        int n = inner.Read(buffer, offset, (int)Math.Min(count, length - _pos));
        _pos += n;
        return n;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => length;
    public override long Position { get => _pos; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
