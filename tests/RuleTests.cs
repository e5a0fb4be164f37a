/*
 * Unit checks that call the URL parser, the speed parser, the throttling types and the estimators
 * directly, with each test building its own instances so no state carries between tests.
 */
namespace Ozeki.Tests;

/// <summary>
/// The rules under the jobs: URL forms, speed units, the throttle split, the estimates.
/// </summary>
public class RuleTests
{
    [Theory]
    [InlineData("org/repo", "org/repo", "", true)]
    [InlineData("https://huggingface.co/org/repo/tree/main", "org/repo", "", true)]
    [InlineData("/org/repo/dir/file.json", "org/repo", "dir/file.json", false)]
    [InlineData("org/repo/dir/file.json?download=true", "org/repo", "dir/file.json", false)]
    [InlineData("https://huggingface.co/org/repo/resolve/main/dir/file.json", "org/repo", "dir/file.json", false)]
    public void UrlFormsGiveIdAndPath(string url, string id, string path, bool repository)
    {
        // The cases cover a bare id, a hub tree URL, a leading slash, a trailing query string and
        // a resolve/main URL; the last three name a file and so are not a repository.
        var parser = new OzHfURLParser(url);
        Assert.True(parser.IsValid);
        Assert.Equal((id, path, repository), (parser.Id, parser.FilePath, parser.IsRepository));
    }

    [Theory]
    [InlineData("https://example.com/org/repo")]
    [InlineData("http://huggingface.co/org/repo")]
    [InlineData("https://huggingface.co/org/repo/blob/dev/file")]
    [InlineData("org")]
    public void OtherUrlsAreInvalid(string url)
    {
        // Refused forms are another host, plain http, a blob URL on the dev branch and a single
        // path segment.
        Assert.False(new OzHfURLParser(url).IsValid);
    }

    [Theory]
    [InlineData("5", 5_000_000)]
    [InlineData("3Mb", 3_000_000)]
    [InlineData("100b", 100)]
    public void SpeedIsParsedToBytes(string speed, long bytes)
    {
        // A bare number counts as decimal megabytes, so "5" and "3Mb" both scale by 1,000,000,
        // while a "b" suffix means plain bytes.
        Assert.True(HFDownloadRootCommand.parseDownloadSpeed(speed, out long parsed));
        Assert.Equal(bytes, parsed);
    }

    [Fact]
    public void UnreadableSpeedIsRefused()
    {
        // A space between number and unit makes the string unreadable.
        Assert.False(HFDownloadRootCommand.parseDownloadSpeed("5 MB", out _));
    }

    [Fact]
    public void ThrottleShareSplitsEvenlyAndGivesBackOnLeave()
    {
        long a = 0, b = 0;
        // With a total of 1000, a lone member gets all of it and two members get 500 each.
        var share = new OzHfThrottleShare(1000);
        share.Register(x => a = x, "a");
        Assert.Equal(1000, a);
        share.Register(x => b = x, "b");
        Assert.Equal((500, 500), (a, b));
        share.Leave("b");
        // A second Leave for a name already gone must keep the remaining member at the full 1000.
        share.Leave("b");
        Assert.Equal(1000, a);
    }

    [Fact]
    public void ThrottledStreamHoldsItsRate()
    {
        // 30,000 bytes at 20,000 bytes per second need about 1.5 seconds; the upper bound of 3
        // leaves room for a slow machine.
        using var stream = new OzHfThrottledStream(new MemoryStream(new byte[30_000])) { MaxBytesPerSecond = 20_000 };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        stream.CopyTo(Stream.Null);
        Assert.InRange(watch.Elapsed.TotalSeconds, 1.4, 3);
    }

    [Fact]
    public void EmptyFileIsComplete()
    {
        // A zero-byte total at zero bytes done must report 100 percent.
        Assert.Equal(100, new OzHfIOPerformanceEstimator(0).CalculateEstimation(0).ProgressPercentage);
    }

    [Fact]
    public void EtaShowsTotalHours()
    {
        // One day, 3 hours, 3 minutes and 4 seconds prints as 27 hours, so hours do not wrap at
        // 24.
        Assert.Equal("27:03:04", new OzHfIOPerformanceEstimation(1, 1, new TimeSpan(1, 3, 3, 4)).ETAToString());
    }
}
