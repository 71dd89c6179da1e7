// A plain stand-in of the NorriRia backend for running the program on this machine; it is not the real service.
// It is the licence server, so it refuses every activation, and it refuses every device call, because no device
// can be activated here. Usage: dotnet run --project stubs/NorriRiaBackend [-- http://localhost:5080/]
using System.Net;
using System.Text;
using System.Text.Json;

var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("NorriRia stand-in backend on " + prefix);
while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath;
    var (status, body) = path switch
    {
        "/api/public/v1/activate" => (403, Error("INVALID_USERNAME", Domain(context.Request) + " har ingen NorriRia-licens på denne testserver.")),
        _ when path.StartsWith("/api/", StringComparison.Ordinal) => (401, Error("AUTH_FAILED", "Ingen aktiveret enhed.")),
        _ => (404, Error("INVALID_REQUEST", "Ukendt adresse.")),
    };
    Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static string Error(string code, string message) => JsonSerializer.Serialize(new { error = new { code, message } });

static string Domain(HttpListenerRequest request)
{
    try
    {
        using var json = JsonDocument.Parse(request.InputStream);
        var username = json.RootElement.GetProperty("username").GetString() ?? "";
        return username.Contains('@') ? username[(username.IndexOf('@') + 1)..] : "Skolen";
    }
    catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { return "Skolen"; }
}
