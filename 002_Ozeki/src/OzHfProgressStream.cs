namespace Ozeki;

/// <summary>
/// A read-through stream that raises UpdateProgress with the byte count of every read.
/// </summary>
internal class OzHfProgressStream : Stream
{
    public class ProgressEventArgs : EventArgs
    {
        public long BytesRead { get; init; }
    }

    private readonly Stream _stream;

    public event EventHandler<ProgressEventArgs>? UpdateProgress;

    public OzHfProgressStream(Stream stream)
    {
        _stream = stream;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read = _stream.Read(buffer, offset, count);
        UpdateProgress?.Invoke(this, new ProgressEventArgs { BytesRead = read });
        return read;
    }

    public override bool CanRead => _stream.CanRead;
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
}
