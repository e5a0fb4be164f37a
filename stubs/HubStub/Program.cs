// Stand-in for the Hugging Face hub: serves a folder laid out <root>/<owner>/<name>/<files> as
// the hub's repositories, with only the requests HFDownload makes, everything computed from the
// files. Start: dotnet run --project stubs/HubStub -- --root DIR [--token T] [--gated OWNER/NAME] --urls http://127.0.0.1:PORT
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
string root = Path.GetFullPath(app.Configuration["root"] ?? ".");
string? token = app.Configuration["token"];
string? gated = app.Configuration["gated"];
string[] lfsExtensions = { ".safetensors", ".bin", ".gguf" };

string repoFolder(string owner, string name) => Path.Combine(root, owner, name);

// The gated repository's listing, files and pointers answer 401 without the start token.
app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value ?? "";
    if (gated != null && (path == "/api/models/" + gated || path.StartsWith("/" + gated + "/")) && context.Request.Headers.Authorization != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/", () => Results.Ok());

app.MapGet("/api/whoami-v2", (HttpRequest request) =>
    token != null && request.Headers.Authorization == "Bearer " + token
        ? Results.Json(new { name = "user" })
        : Results.Unauthorized());

// The listing gives only id and siblings, while the real hub's model API also returns fields such
// as sha and tags.
app.MapGet("/api/models/{owner}/{name}", (string owner, string name) =>
{
    string folder = repoFolder(owner, name);
    if (!Directory.Exists(folder))
    {
        return Results.NotFound();
    }
    var siblings = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/'))
        .Order(StringComparer.Ordinal)
        .Select(file => new { rfilename = file });
    return Results.Json(new { id = $"{owner}/{name}", siblings });
});

app.MapMethods("/{owner}/{name}/resolve/main/{**path}", new[] { "GET", "HEAD" }, (string owner, string name, string path) =>
{
    string file = Path.Combine(repoFolder(owner, name), path);
    return File.Exists(file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.MapGet("/{owner}/{name}/raw/main/{**path}", (string owner, string name, string path) =>
{
    string file = Path.Combine(repoFolder(owner, name), path);
    if (!File.Exists(file))
    {
        return Results.NotFound();
    }
    // Whether a file answers as an LFS pointer is fixed here by its extension; on the real hub it
    // follows the repository's .gitattributes.
    if (!lfsExtensions.Contains(Path.GetExtension(file)))
    {
        return Results.File(file, "text/plain");
    }
    using var stream = File.OpenRead(file);
    string oid = Convert.ToHexStringLower(SHA256.HashData(stream));
    return Results.Text($"version https://git-lfs.github.com/spec/v1\noid sha256:{oid}\nsize {stream.Length}\n");
});

app.Run();
