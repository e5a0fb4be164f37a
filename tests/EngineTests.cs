/*
 * Calls OzHfDownloader.Download inside the test process, where HubFixture has set HF_ENDPOINT to
 * its droppable proxy. Each run is watched through Recorder, a reporter that keeps every event
 * message, tracks the peak number of files in progress and can run an action at acceptance. The
 * download helper runs a call with a fresh Recorder and fails the test with the returned error
 * text. Tests seed the output folder or the hub's folder to steer each case, and bound every
 * background run with a timeout so a hang fails the test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Ozeki.Tests;

/// <summary>
/// The library call, OzHfDownloader.Download, in this process against the hub stand-in.
/// </summary>
[Collection("hub")]
public class EngineTests(HubFixture hub)
{
    /// <summary>
    /// Reports can come from several download threads, hence the concurrent queue for events and
    /// the lock around the active set.
    /// </summary>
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
                // A file leaves the active set on OK and joins it on any status other than OK or
                // Wait, so waiting files are not counted and MostActive is the peak of files
                // transferring at once.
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

        /// <summary>
        /// Accepts exactly the selection, then runs Accepting, which lets a test act between the
        /// listing and the first transfer.
        /// </summary>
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
        // The returned error becomes the assertion message, so a failed run shows its reason.
        Assert.True(OzHfDownloader.Download(parameters, out string error, recorder), error);
        return recorder;
    }

    [Fact]
    public void LibraryCallWithoutReporterDownloads()
    {
        string output = HubFixture.NewFolder();
        // With no reporter given, the default one accepts the selection without prompting.
        Assert.True(OzHfDownloader.Download(new OzHfDownloadParams("org/repo", outputLocation: output), out string error), error);
        hub.AssertWholeRepository(output);
    }

    /// <summary>
    /// The hub refuses connections from the moment the files start and, when it comes back, is
    /// back two seconds later, before the check that follows the first 5 s wait. Parallel calls
    /// all reach their prompt before it drops, so they test the connection at the same time.
    /// </summary>
    [Theory]
    [InlineData(1, true, "")]
    [InlineData(2, true, "")]
    [InlineData(1, false, "HFDownloader interrupted: Huggingface.co unreachable. Please check your internet connection.")]
    public void HubDownWhenTheFilesStartIsWaitedForOnce(int calls, bool comesBack, string error)
    {
        var outputs = Enumerable.Range(0, calls).Select(_ => HubFixture.NewFolder()).ToArray();
        var dropped = new ManualResetEventSlim();
        // The barrier's post-phase action runs once, after every call has reached acceptance: it
        // drops the shared proxy and signals. This way all calls meet the dropped hub together,
        // after their listings succeeded.
        var prompts = new Barrier(calls, _ => { hub.Proxy.Drop(); dropped.Set(); });
        var recorders = outputs.Select(_ => new Recorder { Accepting = () => prompts.SignalAndWait() }).ToArray();
        var runs = outputs.Zip(recorders, (output, recorder) => Task.Run(() => OzHfDownloader.Download(new OzHfDownloadParams("org/repo", outputLocation: output, numberOfTries: 1), out string message, recorder) ? "" : message)).ToArray();
        // Fails if the calls don't all reach their prompts within 10 s.
        Assert.True(dropped.Wait(10_000));
        if (comesBack)
        {
            Thread.Sleep(2000);
            hub.Proxy.Up();
        }
        // Fifteen seconds covers the 5 s wait, the retest and the transfers. When the hub doesn't
        // come back, Up runs only after the calls end, so it stays away for all their checks yet
        // is restored for later tests before any assertion can throw.
        bool ended = Task.WaitAll(runs, 15_000);
        if (!comesBack)
        {
            hub.Proxy.Up();
        }
        Assert.True(ended);
        // Every call must return the same text: empty after a comeback, the unreachable message
        // otherwise.
        Assert.All(runs, run => Assert.Equal(error, run.Result));
        Assert.Contains(recorders, x => x.Events.Contains("Testing connection"));
        if (comesBack)
        {
            Assert.All(outputs, hub.AssertWholeRepository);
        }
    }

    /// <summary>
    /// The hub loses a file between the listing and its download, and answers 404 for it.
    /// </summary>
    [Fact]
    public void FileTheHubRefusesEndsTheDownload()
    {
        // Deleting the hub's copy at acceptance, after the listing, makes that file's request
        // answer 404, and the run must end with that error within 15 s.
        var recorder = new Recorder { Accepting = () => File.Delete(hub.HubFile("org/gone/gone.txt")) };
        var run = Task.Run(() => OzHfDownloader.Download(new OzHfDownloadParams("org/gone", outputLocation: HubFixture.NewFolder()), out string message, recorder) ? "" : message);
        Assert.True(run.Wait(15_000));
        Assert.Contains("404 (Not Found)", run.Result);
    }

    /// <summary>
    /// A text file that begins with "version" is no LFS pointer: it is downloaded, then skipped.
    /// </summary>
    [Fact]
    public void TextFileStartingWithVersionIsNoPointer()
    {
        string output = HubFixture.NewFolder();
        // Both runs use the same folder, one after the other on a bounded task; the skip message
        // can come only from the second run.
        var runs = Task.Run(() => download("org/notes", output).Events.Concat(download("org/notes", output).Events));
        Assert.True(runs.Wait(15_000));
        Assert.Contains("File already downloaded: version.yaml", runs.Result);
    }

    [Fact]
    public void CompleteFileIsSkippedPartialResumedLargerRepaired()
    {
        string output = HubFixture.NewFolder();
        string repo = Path.Combine(output, "org/repo");
        Directory.CreateDirectory(Path.Combine(repo, "sub"));
        // Seeds three cases: config.json complete, model cut to its first 100_000 of 300_000
        // bytes, and readme longer than the hub's 5 bytes; empty.txt is left absent.
        File.Copy(hub.HubFile("org/repo/config.json"), Path.Combine(repo, "config.json"));
        File.WriteAllBytes(Path.Combine(repo, "model.safetensors"), File.ReadAllBytes(hub.HubFile("org/repo/model.safetensors"))[..100_000]);
        File.WriteAllText(Path.Combine(repo, "sub/readme.md"), "hello, and more than the hub has");

        var events = download("org/repo", output).Events;

        Assert.Contains("File already downloaded: config.json", events);
        Assert.Contains("Resuming download: model.safetensors", events);
        // A resume without a Range request would append the whole file and be thrown away.
        Assert.DoesNotContain("Download failed, restarting: model.safetensors", events);
        // A file larger than the hub's must not count as done; AssertWholeRepository then proves
        // it was replaced.
        Assert.DoesNotContain("File already downloaded: sub/readme.md", events);
        hub.AssertWholeRepository(output);
    }

    [Fact]
    public void WrongHashIsDownloadedAgain()
    {
        string output = HubFixture.NewFolder();
        // Same size as the hub's model but different random content, so only the hash check can
        // tell them apart.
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
        // The forced second run must skip nothing and finish all four files of org/repo, including
        // the empty one.
        var events = download("org/repo", output, force: true).Events;
        Assert.DoesNotContain(events, x => x.StartsWith("File already downloaded"));
        Assert.Equal(4, events.Count(x => x.EndsWith(" finished.")));
        hub.AssertWholeRepository(output);
    }

    [Fact]
    public void SpeedLimitCapsTheRate()
    {
        var watch = Stopwatch.StartNew();
        // 300_000 bytes at 150_000 B/s needs about 2 s; the 1.5 s floor leaves margin for timing.
        download("org/repo/model.safetensors", HubFixture.NewFolder(), speed: 150_000);
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.5), watch.Elapsed.ToString());
    }

    [Fact]
    public void ThreadNumberBoundsTheParallelDownloads()
    {
        // The speed limit stretches each 50_000-byte shard so that transfers overlap. One thread
        // must never show two active files, and three threads must show more than one.
        Assert.Equal(1, download("org/shard", HubFixture.NewFolder(), threads: 1, speed: 100_000).MostActive);
        Assert.True(download("org/shard", HubFixture.NewFolder(), threads: 3, speed: 100_000).MostActive > 1);
    }
}
