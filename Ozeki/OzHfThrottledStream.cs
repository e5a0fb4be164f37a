using System.Diagnostics;

namespace Ozeki;

/// <summary>
/// A read-through stream that holds its read rate to MaxBytesPerSecond, as -s gives it; 0 means no
/// limit.
/// </summary>
internal class OzHfThrottledStream : OzHfReadThroughStream
{
    private readonly Stopwatch _window = new();
    private long _windowBytes;
    private long _windowLimit;

    public long MaxBytesPerSecond { get; set; }

    public OzHfThrottledStream(Stream stream) : base(stream)
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        long limit = MaxBytesPerSecond;
        if (limit <= 0)
        {
            return _stream.Read(buffer, offset, count);
        }
        // Reads are cut to a tenth of a second's worth, so no single read sleeps for long.
        int read = _stream.Read(buffer, offset, (int)Math.Min(count, Math.Max(1, limit / 10)));
        // A new limit starts a new measuring window.
        if (limit != _windowLimit)
        {
            _windowLimit = limit;
            _windowBytes = 0;
            _window.Restart();
        }
        _windowBytes += read;
        long wait = _windowBytes * 1000 / limit - _window.ElapsedMilliseconds;
        if (wait > 0)
        {
            Thread.Sleep((int)wait);
        }
        return read;
    }
}
