/*
 * Runs the built program as its own process through HubFixture.Run or RunAt, feeds the prompt
 * answer on standard input, and checks the merged output, the files written and, in one test, the
 * time taken. Most tests use the fixture's hub directly. The unreachable-hub and dropped-hub tests
 * point HF_ENDPOINT elsewhere through RunAt. Each run writes into a fresh temp folder. Tests in
 * the "hub" collection share one fixture and, under xUnit, don't run in parallel with each other.
 */
namespace Ozeki.Tests;

/// <summary>
/// The jobs as users run them: the built program as a process, its answer on standard input.
/// </summary>
[Collection("hub")]
public class CommandLineTests(HubFixture hub)
{
    [Fact]
    public void HelpIsPrintedWithoutUrlAndForQuestionMark()
    {
        // With no URL and no arguments the program prints its banner, and "-?" prints the usage
        // text; nothing is prompted, so the input is empty.
        Assert.Contains("OZEKI HFDownloader v1.0.0", hub.Run("").Output);
        Assert.Contains("Usage:", hub.Run("", "-?").Output);
    }

    [Fact]
    public void VersionIsPrinted()
    {
        // The output is compared whole after trimming, so anything printed besides the version
        // fails the test.
        Assert.Equal("1.0.0", hub.Run("", "-v").Output.Trim());
    }

    [Theory]
    [InlineData("Invalid Download Speed", "org/repo", "-s", "fast")]
    [InlineData("Invalid Thread Number", "org/repo", "-n", "0")]
    [InlineData("Invalid Retry Number", "org/repo", "-r", "0")]
    [InlineData("Invalid Output Path", "org/repo", "-o", "/proc/no/such")]
    [InlineData("Invalid Download Url", "https://example.com/org/repo")]
    public void BadArgumentsEndWithTheirOwnError(string message, params string[] args)
    {
        string output = HubFixture.NewFolder();
        // Every case except "-o" gets a new empty folder as its output, and that folder must still
        // be empty afterwards. This shows validation ends the run before anything is written.
        var result = hub.Run("y\n", args.Contains("-o") ? args : [.. args, "-o", output]);
        Assert.Contains(message, result.Output);
        Assert.Empty(Directory.EnumerateFileSystemEntries(output));
    }

    [Fact]
    public void WholeRepositoryIsDownloadedAfterYes()
    {
        string output = HubFixture.NewFolder();
        // A tree URL with a branch selects the whole repository; the count of 4 includes
        // empty.txt.
        var result = hub.Run("y\n", "https://huggingface.co/org/repo/tree/main", "-o", output);
        Assert.Contains("Number of files to download: 4, Total space required:", result.Output);
        Assert.Contains("HFDownloader ran successfully.", result.Output);
        hub.AssertWholeRepository(output);
    }

    [Fact]
    public void AnswerNoDeniesAndEmptyAnswerAccepts()
    {
        string output = HubFixture.NewFolder();
        // The second run reuses the folder, which only works because the denied run created
        // nothing; an empty line is taken as yes.
        Assert.Contains("Download prompt denied.", hub.Run("n\n", "org/shard", "-o", output).Output);
        Assert.False(Directory.Exists(Path.Combine(output, "org/shard")));
        Assert.Contains("HFDownloader ran successfully.", hub.Run("\n", "org/shard", "-o", output).Output);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(output, "org/shard")).Length);
    }

    [Theory]
    [InlineData("/org/repo/sub/readme.md", "sub/readme.md")]
    [InlineData("org/repo/config.json", "config.json")]
    [InlineData("https://huggingface.co/org/repo/blob/main/config.json", "config.json")]
    [InlineData("https://huggingface.co/org/repo/tree/main/sub", "sub/readme.md")]
    public void OneFileOrFolderIsDownloaded(string url, string file)
    {
        string output = HubFixture.NewFolder();
        Assert.Contains("HFDownloader ran successfully.", hub.Run("y\n", url, "-o", output).Output);
        // Downloaded must list exactly the one file, so a path, blob URL or tree folder may not
        // pull in the rest of the repository.
        Assert.Equal([file], HubFixture.Downloaded(output, "org/repo"));
    }

    [Fact]
    public void MissingPathEndsWithItsError()
    {
        // The error names the path relative to the repository, not the full URL.
        Assert.Contains("Specified resource does not exist: no/such.txt", hub.Run("y\n", "org/repo/no/such.txt", "-o", HubFixture.NewFolder()).Output);
    }

    [Fact]
    public void PartsAnswerDownloadsEveryShard()
    {
        string output = HubFixture.NewFolder();
        // Asking for one shard of a "-00001-of-00002" set offers a parts choice; "p" fetches both
        // shards but not other.txt.
        var result = hub.Run("p\n", "org/shard/model-00001-of-00002.safetensors", "-o", output);
        Assert.Contains("[P]arts?", result.Output);
        Assert.Contains("HFDownloader ran successfully.", result.Output);
        Assert.Equal(["model-00001-of-00002.safetensors", "model-00002-of-00002.safetensors"], HubFixture.Downloaded(output, "org/shard"));
    }

    /// <summary>
    /// A file of the right size but the wrong content is on disk, so the gated repository's
    /// hash must be read with the token for it to be downloaded again.
    /// </summary>
    [Fact]
    public void TokenIsCheckedWithTheHubAndOpensAGatedRepository()
    {
        string output = HubFixture.NewFolder();
        string model = HubFixture.WrongFile(output, "org/gated/model.safetensors", 100_000);
        // The three runs share one folder. A wrong token is refused by the token check, and no
        // token gets a 401 on the listing. Only the right token ends with the wrong file replaced
        // by the hub's bytes.
        Assert.Contains("Invalid access token", hub.Run("y\n", "org/gated", "-t", "wrong", "-o", output).Output);
        Assert.Contains("Repository not found or access denied: org/gated (401)", hub.Run("y\n", "org/gated", "-o", output).Output);
        Assert.Contains("HFDownloader ran successfully.", hub.Run("y\n", "org/gated", "-t", HubFixture.Token, "-o", output).Output);
        Assert.Equal(File.ReadAllBytes(hub.HubFile("org/gated/model.safetensors")), File.ReadAllBytes(model));
    }

    [Fact]
    public void NotEnoughSpaceNamesTheExtraSpace()
    {
        string output = HubFixture.NewFolder();
        var result = hub.Run("y\n", "org/huge", "-o", output);
        // huge.bin is reported at 8 TB, so the space check fails, names the output folder, and no
        // org folder may be made.
        Assert.Contains("Not enough space at location: " + output + ". Additional space of", result.Output);
        Assert.False(Directory.Exists(Path.Combine(output, "org")));
    }

    [Fact]
    public void UnreachableHubEndsAtOnce()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // FreePort returns a port that was just released, so the connection is refused; the 5 s
        // bound shows the program gives up quickly instead of waiting.
        var result = HubFixture.RunAt($"http://127.0.0.1:{HubFixture.FreePort()}/", "y\n", "org/repo", "-o", HubFixture.NewFolder());
        Assert.Contains("Huggingface.co is unreachable.", result.Output);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The hub drops a second into a slow download and, when it comes back, is back two seconds
    /// later, before the check that follows the first 5 s wait.
    /// </summary>
    [Theory]
    [InlineData(true, "HFDownloader ran successfully.")]
    [InlineData(false, "Huggingface.co unreachable")]
    public void DroppedHubIsWaitedForOnce(bool comesBack, string message)
    {
        // A private proxy in front of the fixture's hub, so dropping it affects only this run.
        var proxy = new DroppingProxy(new Uri(hub.Endpoint).Port);
        string output = HubFixture.NewFolder();
        string model = Path.Combine(output, "org/repo/model.safetensors");
        // The low speed limit keeps the model download running long enough for the drop to land
        // mid-transfer.
        var run = Task.Run(() => HubFixture.RunAt($"http://127.0.0.1:{proxy.Port}/", "y\n", "org/repo/model.safetensors", "-s", "50Kb", "-r", "1", "-o", output));
        // Waits up to 200 × 50 ms = 10 s for the file to appear, that is for the transfer to
        // start, then one more second before dropping.
        for (int i = 0; i < 200 && !File.Exists(model); i++)
        {
            Thread.Sleep(50);
        }
        Thread.Sleep(1000);
        proxy.Drop();
        if (comesBack)
        {
            Thread.Sleep(2000);
            proxy.Up();
        }
        // Result blocks until the process has exited.
        Assert.Contains(message, run.Result.Output);
        // Closes the proxy's listener and relayed connections in either case before the test ends.
        proxy.Drop();
        if (comesBack)
        {
            // After the comeback, the resumed file must match the hub's bytes exactly.
            Assert.Equal(File.ReadAllBytes(hub.HubFile("org/repo/model.safetensors")), File.ReadAllBytes(model));
        }
    }
}
