namespace Ozeki;

/// <summary>
/// A read-through stream that raises UpdateProgress with the byte count of every read.
/// </summary>
internal class OzHfProgressStream : OzHfReadThroughStream
{
    public class ProgressEventArgs : EventArgs
    {
        public long BytesRead { get; init; }
    }

    public event EventHandler<ProgressEventArgs>? UpdateProgress;

    public OzHfProgressStream(Stream stream) : base(stream)
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read = _stream.Read(buffer, offset, count);
        UpdateProgress?.Invoke(this, new ProgressEventArgs { BytesRead = read });
        return read;
    }
}
