/*
 * Runs the built HFDownload.dll inside util-linux script so it gets a pseudo-terminal, writes
 * keystrokes to its input and collects everything it draws into one growing buffer. Each test
 * waits for marker text in that buffer before sending the next keys, then checks which files
 * reached the output folder. The "hub" collection fixture supplies the endpoint the tool downloads
 * from.
 */
using System.Diagnostics;
using System.Text;

namespace Ozeki.Tests;

/// <summary>
/// The console view and the file selector, run in a pseudo-terminal (util-linux script), since
/// they read single keys and draw with the cursor.
/// </summary>
[Collection("hub")]
public class TerminalTests(HubFixture hub)
{
    private sealed class Terminal : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _screen = new();

        public Terminal(string endpoint, params string[] args)
        {
            // A fixed 30 by 160 terminal gives the drawing a known size; each argument is
            // single-quoted so the shell passes it as one word.
            string command = "export TERM=xterm; stty rows 30 cols 160; exec dotnet "
                + string.Join(' ', args.Prepend(Path.Combine(AppContext.BaseDirectory, "HFDownload.dll")).Select(x => $"'{x}'"));
            // Here -q silences script, -f flushes output at once, -e returns the child's exit code
            // and -c runs the command, while /dev/null discards the typescript file.
            var info = new ProcessStartInfo("script") { ArgumentList = { "-qfec", command, "/dev/null" }, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["HF_ENDPOINT"] = endpoint;
            _process = Process.Start(info)!;
            // Reads output until end of stream, so the tool's writes are not held up by a full
            // pipe.
            Task.Run(() =>
            {
                var buffer = new char[4096];
                int read;
                while ((read = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (_screen)
                    {
                        _screen.Append(buffer, 0, read);
                    }
                }
            });
        }

        /// <summary>
        /// The text holds the whole history, escape codes included, so a match can come from an
        /// earlier frame.
        /// </summary>
        public string Screen
        {
            get
            {
                lock (_screen)
                {
                    return _screen.ToString();
                }
            }
        }

        public void WaitFor(string text)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, before the assertion fails and
            // shows the screen.
            for (int i = 0; i < 300 && !Screen.Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(text, Screen);
        }

        public void Type(params string[] keys)
        {
            foreach (var key in keys)
            {
                _process.StandardInput.Write(key);
                _process.StandardInput.Flush();
                // The pause lets the tool read each key as its own keypress and redraw before the
                // next.
                Thread.Sleep(300);
            }
        }

        public void Dispose()
        {
            // The tool gets up to 60 seconds to finish by itself before its whole process tree is
            // killed.
            if (!_process.WaitForExit(60_000))
            {
                _process.Kill(true);
            }
        }
    }

    /// <summary>
    /// ANSI cursor-down and cursor-up sequences, as sent by the arrow keys.
    /// </summary>
    private const string Down = "\u001b[B", Up = "\u001b[A";

    [Fact]
    public void SelectedFilesAloneAreDownloaded()
    {
        string output = HubFixture.NewFolder();
        using (var terminal = new Terminal(hub.Endpoint, "org/repo", "-o", output))
        {
            terminal.WaitFor("[S]elect files?");
            terminal.Type("s\r");
            terminal.WaitFor("Page:");
            // The final space lands on the row toggled first and undoes it before Enter confirms.
            terminal.Type(Down, " ", Down, " ", Up, " ", "\r");
            terminal.WaitFor("HFDownloader ran successfully.");
        }
        Assert.Equal(["config.json", "empty.txt", "sub/readme.md"], HubFixture.Downloaded(output, "org/repo"));
    }

    /// <summary>
    /// The 8 TB file fits once all but 1000 bytes of it are on disk, and is then unselected again.
    /// </summary>
    [Theory]
    [InlineData(false, "Not enough space remaining to select.")]
    [InlineData(true, "Files selected: 2")]
    public void SelectionLargerThanFreeSpaceIsRefused(bool mostlyOnDisk, string answer)
    {
        string output = HubFixture.NewFolder();
        if (mostlyOnDisk)
        {
            Directory.CreateDirectory(Path.Combine(output, "org/huge"));
            using var huge = File.Create(Path.Combine(output, "org/huge/huge.bin"));
            // 8L << 40 is 8,796,093,022,208 bytes; 1000 fewer leaves only 1000 bytes of the large
            // file still to fetch.
            huge.SetLength((8L << 40) - 1000);
        }
        using (var terminal = new Terminal(hub.Endpoint, "org/huge/small.txt", "-o", output))
        {
            terminal.WaitFor("[S]elect files?");
            terminal.Type("s\r");
            terminal.WaitFor("Page:");
            terminal.Type(" ");
            terminal.WaitFor(answer);
            // When the selection was accepted, a second space unselects it again before Enter.
            terminal.Type(mostlyOnDisk ? " \r" : "\r");
            terminal.WaitFor("HFDownloader ran successfully.");
        }
        // huge.bin is listed only because the test wrote it itself.
        Assert.Equal(mostlyOnDisk ? ["huge.bin", "small.txt"] : ["small.txt"], HubFixture.Downloaded(output, "org/huge"));
    }

    [Fact]
    public void LiveViewShowsBarsAndColouredEvents()
    {
        // The 100Kb limit slows the transfer enough for the live view to be drawn.
        using var terminal = new Terminal(hub.Endpoint, "org/repo", "-s", "100Kb", "-o", HubFixture.NewFolder());
        terminal.WaitFor("[S]elect files?");
        terminal.Type("y\r");
        terminal.WaitFor("Download [");
        terminal.WaitFor("Events:");
        terminal.WaitFor("HFDownloader ran successfully.");
        Assert.Matches("ETA:\\d\\d:\\d\\d:\\d\\d model.safetensors", terminal.Screen);
        // ESC[32m sets green text, which must reach " finished." with no other escape code in
        // between.
        Assert.Matches("\u001b\\[32m[^\u001b]* finished\\.", terminal.Screen);
    }
}
