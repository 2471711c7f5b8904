/*
 * Checks that BoundedStream stops at a set length when more bytes follow in the same stream. The
 * first test compresses Data with deflate, the second stores it as it is, and both place the
 * `Next` bytes right after it. Each test then checks the output and that the source position ends
 * exactly at the limit.
 */
using System.IO.Compression;
using BravoFen;
using Xunit;

namespace BravoFen.Tests;

public class BoundedStreamTests
{
    static readonly byte[] Data = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7 % 251)).ToArray();
    /// <summary>
    /// These bytes stand for the next entry's data, and none of them may be read.
    /// </summary>
    static readonly byte[] Next = Enumerable.Repeat((byte)0x50, 64 * 1024).ToArray();   // proxima entrada do trecho

    [Fact]
    public void DeflateEndsAtTheCompressedSizeAlthoughMoreBytesFollow()
    {
        var packed = new MemoryStream();
        using (var z = new DeflateStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(Data);
        long csize = packed.Length;
        packed.Write(Next);
        packed.Position = 0;

        using var bounded = new BoundedStream(packed, csize);
        using var src = new DeflateStream(bounded, CompressionMode.Decompress);
        var got = new MemoryStream();
        src.CopyTo(got);

        Assert.Equal(Data, got.ToArray());
        // The position proves that the decompressor's read-ahead was cut off at the compressed
        // size.
        Assert.Equal(csize, packed.Position);
    }

    [Fact]
    public void StoredEntryReadsOnlyItsOwnBytes()
    {
        var slice = new MemoryStream(Data.Concat(Next).ToArray());
        var got = new MemoryStream();
        new BoundedStream(slice, Data.Length).CopyTo(got);

        Assert.Equal(Data, got.ToArray());
        Assert.Equal(Data.Length, slice.Position);
    }
}
