/*
 * Gives a stream wrapper that only reads. It passes CanRead, Length, Position and Flush through to
 * the inner stream, refuses seeking, position or length changes and writes with
 * NotSupportedException, and leaves Read to its subclasses.
 */
namespace Ozeki;

/// <summary>
/// A read-only stream over another stream, for the download and hashing wrappers to build on.
/// </summary>
internal abstract class OzHfReadThroughStream : Stream
{
    protected readonly Stream _stream;

    protected OzHfReadThroughStream(Stream stream)
    {
        _stream = stream;
    }

    public override bool CanRead => _stream.CanRead;
    /// <summary>
    /// Reported false whatever the inner stream allows, because a seek would skip bytes that a
    /// subclass's Read counts or paces.
    /// </summary>
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _stream.Length;
    public override long Position
    {
        get => _stream.Position;
        set => throw new NotSupportedException();
    }
    public override void Flush() => _stream.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The wrapper owns the inner stream: disposing the wrapper closes it, and it can't be
            // used afterwards.
            _stream.Dispose();
        }
        base.Dispose(disposing);
    }
}
