using System.Collections.Concurrent;
using System.Diagnostics;

namespace Ozeki.Tests;

/// <summary>
/// The library call, OzHfDownloader.Download, in this process against the hub stand-in.
/// </summary>
[Collection("hub")]
public class EngineTests(HubFixture hub)
{
    private class Recorder : IOzHfProgressReport
    {
        public ConcurrentQueue<string> Events { get; } = new();
        private readonly HashSet<string> _active = new();
        public int MostActive { get; private set; }
        public Action? Accepting { get; init; }

        public void HandleEvent(OzHfDownloadEvent downloadEvent) => Events.Enqueue(downloadEvent.Message);

        public void HandleProgress(OzHfDownloadProgress progress)
        {
            lock (_active)
            {
                if (progress.Status == OzHfDownloadProgressStatus.OK)
                {
                    _active.Remove(progress.Filename);
                }
                else if (progress.Status != OzHfDownloadProgressStatus.Wait)
                {
                    _active.Add(progress.Filename);
                    MostActive = Math.Max(MostActive, _active.Count);
                }
            }
        }

        public bool AcceptDownloadDetails(OzHfDownloadDetails downloadDetails, out IEnumerable<OzHfDownloadManifest> filteredManifests)
        {
            filteredManifests = downloadDetails.SelectedManifests;
            Accepting?.Invoke();
            return true;
        }
    }

    private Recorder download(string url, string output, bool force = false, int threads = 5, long? speed = null)
    {
        var recorder = new Recorder();
        var parameters = new OzHfDownloadParams(url, null, threads, force, output, 20, speed);
        Assert.True(OzHfDownloader.Download(parameters, out string error, recorder), error);
        return recorder;
    }

    [Fact]
    public void LibraryCallWithoutReporterDownloads()
    {
        string output = HubFixture.NewFolder();
        Assert.True(OzHfDownloader.Download(new OzHfDownloadParams("org/repo", outputLocation: output), out string error), error);
        hub.AssertWholeRepository(output);
    }

    /// <summary>
    /// The hub refuses connections from the moment the files start and, when it comes back, is
    /// back two seconds later, before the check that follows the first 5 s wait.
    /// </summary>
    [Theory]
    [InlineData(true, "")]
    [InlineData(false, "HFDownloader interrupted: Huggingface.co unreachable. Please check your internet connection.")]
    public void HubDownWhenTheFilesStartIsWaitedForOnce(bool comesBack, string error)
    {
        string output = HubFixture.NewFolder();
        var dropped = new ManualResetEventSlim();
        var recorder = new Recorder { Accepting = () => { hub.Proxy.Drop(); dropped.Set(); } };
        var run = Task.Run(() => OzHfDownloader.Download(new OzHfDownloadParams("org/repo", outputLocation: output, numberOfTries: 1), out string message, recorder) ? "" : message);
        Assert.True(dropped.Wait(10_000));
        if (comesBack)
        {
            Thread.Sleep(2000);
            hub.Proxy.Up();
        }
        bool ended = run.Wait(15_000);
        if (!comesBack)
        {
            hub.Proxy.Up();
        }
        Assert.True(ended);
        Assert.Equal(error, run.Result);
        Assert.Contains("Testing connection", recorder.Events);
        if (comesBack)
        {
            hub.AssertWholeRepository(output);
        }
    }

    [Fact]
    public void CompleteFileIsSkippedPartialResumedLargerRepaired()
    {
        string output = HubFixture.NewFolder();
        string repo = Path.Combine(output, "org/repo");
        Directory.CreateDirectory(Path.Combine(repo, "sub"));
        File.Copy(hub.HubFile("org/repo/config.json"), Path.Combine(repo, "config.json"));
        File.WriteAllBytes(Path.Combine(repo, "model.safetensors"), File.ReadAllBytes(hub.HubFile("org/repo/model.safetensors"))[..100_000]);
        File.WriteAllText(Path.Combine(repo, "sub/readme.md"), "hello, and more than the hub has");

        var events = download("org/repo", output).Events;

        Assert.Contains("File already downloaded: config.json", events);
        Assert.Contains("Resuming download: model.safetensors", events);
        // A resume without a Range request would append the whole file and be thrown away.
        Assert.DoesNotContain("Download failed, restarting: model.safetensors", events);
        Assert.DoesNotContain("File already downloaded: sub/readme.md", events);
        hub.AssertWholeRepository(output);
    }

    [Fact]
    public void WrongHashIsDownloadedAgain()
    {
        string output = HubFixture.NewFolder();
        string model = HubFixture.WrongFile(output, "org/repo/model.safetensors", 300_000);

        var events = download("org/repo/model.safetensors", output).Events;

        Assert.DoesNotContain("File already downloaded: model.safetensors", events);
        Assert.Equal(File.ReadAllBytes(hub.HubFile("org/repo/model.safetensors")), File.ReadAllBytes(model));
    }

    [Fact]
    public void ForceDownloadsAgainWhatIsOnDisk()
    {
        string output = HubFixture.NewFolder();
        download("org/repo", output);
        var events = download("org/repo", output, force: true).Events;
        Assert.DoesNotContain(events, x => x.StartsWith("File already downloaded"));
        Assert.Equal(4, events.Count(x => x.EndsWith(" finished.")));
        hub.AssertWholeRepository(output);
    }

    [Fact]
    public void SpeedLimitCapsTheRate()
    {
        var watch = Stopwatch.StartNew();
        download("org/repo/model.safetensors", HubFixture.NewFolder(), speed: 150_000);
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.5), watch.Elapsed.ToString());
    }

    [Fact]
    public void ThreadNumberBoundsTheParallelDownloads()
    {
        Assert.Equal(1, download("org/shard", HubFixture.NewFolder(), threads: 1, speed: 100_000).MostActive);
        Assert.True(download("org/shard", HubFixture.NewFolder(), threads: 3, speed: 100_000).MostActive > 1);
    }
}
