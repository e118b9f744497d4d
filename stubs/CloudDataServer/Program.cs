// A stand-in for the configuration data server, written from what DownloadController asks of it.
// Usage: CloudDataServer <folder> <port>. It serves the folder on https://localhost:<port> with the
// self-signed certificate beside it (clients trust it through SSL_CERT_FILE=localhost.crt):
// a path naming a file serves that file, a folder serves its file "index", and a path naming
// nothing serves what its parent path serves. So /data/en-US/<payload id> gives the patch kept as
// data/en-US/<payload id>, or else the full payload data/en-US/index.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
var port = int.Parse(args[1]);
var certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.Run(async context =>
{
    var path = Path.Combine(root, context.Request.Path.Value!.Trim('/'));
    while (!File.Exists(path) && !Directory.Exists(path) && path.Length > root.Length)
    {
        path = Path.GetDirectoryName(path)!;
    }
    if (Directory.Exists(path))
    {
        path = Path.Combine(path, "index");
    }
    if (!File.Exists(path) || !(HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)))
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }

    // HTTP dates carry whole seconds.
    var writeTime = File.GetLastWriteTimeUtc(path);
    var lastModified = new DateTimeOffset(writeTime.Ticks - writeTime.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
    var response = context.Response.GetTypedHeaders();
    response.LastModified = lastModified;
    if (context.Request.GetTypedHeaders().IfModifiedSince >= lastModified)
    {
        context.Response.StatusCode = StatusCodes.Status304NotModified;
        return;
    }

    var content = await File.ReadAllBytesAsync(path);
    context.Response.Headers["X-DSA-Hash"] = Convert.ToHexString(SHA256.HashData(content));
    context.Response.ContentLength = content.Length;
    if (HttpMethods.IsGet(context.Request.Method))
    {
        await context.Response.Body.WriteAsync(content);
    }
});

app.Run();
