// Stand-in replacement of the app's web service (ML_Service.svc) for local runs and tests.
// It is not the original service: it answers the calls the app makes, in the shapes the app
// reads, and keeps its data in the store folder named on the command line.
//
//   dotnet run --project stubs/ScriptService -- <storeFolder> --urls http://127.0.0.1:5099
//   dotnet ScriptService.dll <storeFolder> 5099

using System.Text.Json;
using ScriptService;

string storeDir = null;
string url = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length)
    {
        url = args[++i];
    }
    else if (args[i].StartsWith("--urls="))
    {
        url = args[i].Substring(7);
    }
    else if (storeDir == null)
    {
        storeDir = args[i];
    }
    else if (url == null && int.TryParse(args[i], out int port))
    {
        url = "http://127.0.0.1:" + port;
    }
}
if (string.IsNullOrEmpty(storeDir))
{
    Console.Error.WriteLine("usage: ScriptService <storeFolder> [port | --urls http://127.0.0.1:<port>]");
    return 2;
}

// Positional arguments are kept away from the host's command-line configuration, which would
// read an absolute store path such as /tmp/store as a "--" switch.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
builder.WebHost.UseUrls(url ?? "http://127.0.0.1:5099");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 200L * 1024 * 1024);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var service = new Service(Path.GetFullPath(storeDir));
var app = builder.Build();

app.MapPost("/ML_Service.svc/{method}", async (string method, HttpRequest request) =>
{
    Req q;
    try
    {
        using var doc = await JsonDocument.ParseAsync(request.Body);
        q = Req.From(doc.RootElement);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{method}: unreadable request ({ex.Message})");
        q = null;
    }
    return Results.Text(service.Handle(method, q), "application/json; charset=utf-8");
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"ScriptService listening on {string.Join(", ", app.Urls)} (store: {Path.GetFullPath(storeDir)})"));
app.Run();
return 0;
