global using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Ozeki.Tests;

/// <summary>
/// Makes a folder of repositories in a temp folder, serves it with the hub stand-in on a loopback
/// port, and points HF_ENDPOINT at it: directly for the program's processes, through a proxy that
/// a test can drop for this one. org/gated is gated by the token; org/gone/gone.txt is for one
/// test to delete.
/// </summary>
public sealed class HubFixture : IDisposable
{
    public const string Token = "secret";
    public string Root { get; } = Directory.CreateTempSubdirectory("hub").FullName;
    public string Endpoint { get; }
    public DroppingProxy Proxy { get; }
    private readonly Process _hub;

    public HubFixture()
    {
        // The library call blocks pool threads on its requests; from a cold pool, a request made
        // while the hub is dropped could start only after it is back.
        ThreadPool.SetMinThreads(64, 64);
        write("org/repo/config.json", "{\"a\":1}"u8.ToArray());
        write("org/repo/empty.txt", []);
        write("org/repo/model.safetensors", RandomBytes(300_000, 1));
        write("org/repo/sub/readme.md", "hello"u8.ToArray());
        write("org/shard/model-00001-of-00002.safetensors", RandomBytes(50_000, 2));
        write("org/shard/model-00002-of-00002.safetensors", RandomBytes(50_000, 3));
        write("org/shard/other.txt", "x"u8.ToArray());
        write("org/huge/small.txt", "small"u8.ToArray());
        write("org/gated/model.safetensors", RandomBytes(100_000, 4));
        write("org/gone/gone.txt", "gone"u8.ToArray());
        write("org/notes/version.yaml", "version: 1\nname: notes\n"u8.ToArray());
        // Sparse: the hub reports 8 TB, more than any disk here has free, and nothing reads it.
        using (var huge = File.Create(Path.Combine(Root, "org/huge/huge.bin")))
        {
            huge.SetLength(8L << 40);
        }
        int port = FreePort();
        Endpoint = $"http://127.0.0.1:{port}/";
        _hub = StartHub(port);
        Proxy = new DroppingProxy(port);
        Environment.SetEnvironmentVariable("HF_ENDPOINT", $"http://127.0.0.1:{Proxy.Port}/");
    }

    public static byte[] RandomBytes(int count, int seed)
    {
        var data = new byte[count];
        new Random(seed).NextBytes(data);
        return data;
    }

    private void write(string path, byte[] content)
    {
        string file = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
    }

    public string HubFile(string path) => Path.Combine(Root, path);

    /// <summary>
    /// Puts a file of the given size and random content at path under output, and returns its path.
    /// </summary>
    public static string WrongFile(string output, string path, int size)
    {
        string file = Path.Combine(output, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, RandomBytes(size, 9));
        return file;
    }

    /// <summary>
    /// The files downloaded into output for a repository, relative to it, in order.
    /// </summary>
    public static IEnumerable<string> Downloaded(string output, string repo) =>
        Directory.GetFiles(Path.Combine(output, repo), "*", SearchOption.AllDirectories)
            .Select(x => Path.GetRelativePath(Path.Combine(output, repo), x)).Order();

    /// <summary>
    /// Every file of org/repo was downloaded into output byte for byte.
    /// </summary>
    public void AssertWholeRepository(string output)
    {
        foreach (var file in new[] { "config.json", "empty.txt", "model.safetensors", "sub/readme.md" })
        {
            Assert.Equal(File.ReadAllBytes(HubFile("org/repo/" + file)), File.ReadAllBytes(Path.Combine(output, "org/repo", file)));
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the stand-in over this fixture's folder and waits until it answers.
    /// </summary>
    public Process StartHub(int port)
    {
        var hub = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "HubStub.dll"), "--root", Root, "--token", Token, "--gated", "org/gated", "--urls", $"http://127.0.0.1:{port}" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        using var client = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (client.GetAsync($"http://127.0.0.1:{port}/").Result.IsSuccessStatusCode)
                {
                    return hub;
                }
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(100);
        }
        throw new Exception("The hub stand-in did not start");
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("out").FullName;

    /// <summary>
    /// Runs the built program as a user would, with the answer on standard input.
    /// </summary>
    public (int Code, string Output) Run(string input, params string[] args) => RunAt(Endpoint, input, args);

    public static (int Code, string Output) RunAt(string endpoint, string input, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HFDownload.dll"));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        info.Environment["HF_ENDPOINT"] = endpoint;
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
        }
        return (process.ExitCode, output.Result + error.Result);
    }

    public void Dispose()
    {
        _hub.Kill(true);
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("hub")]
public class HubCollection : ICollectionFixture<HubFixture>
{
}
