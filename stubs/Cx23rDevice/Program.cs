// Stand-in for the CX23R device: serves sign-in, session, SIE file download and delete, the event
// stream and the test data web socket from a folder of its own (users.json and the .sie files).
// Usage: dotnet run --project stubs/Cx23rDevice -- <port> <folder>
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var folder = Path.GetFullPath(args[1]);
var builder = WebApplication.CreateBuilder();
// The client builds ws://<host>/test_stream with no port, so the web socket is served on port 80.
builder.WebHost.UseUrls($"http://127.0.0.1:{args[0]}", "http://127.0.0.1:80");
var app = builder.Build();
app.UseWebSockets();

var keys = new ConcurrentDictionary<string, string>();
JsonNode? User(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "users.json")))![name];
string? UserOf(HttpContext c) =>
    c.Request.Cookies.TryGetValue("authorization_key", out var key) && keys.TryGetValue(key, out var name) ? name : null;
string[] SieFiles() => Directory.GetFiles(folder, "*.sie").Select(f => Path.GetFileName(f)).Order().ToArray();

// Every route but sign-in needs the key of a signed-in user.
app.Use(async (c, next) =>
{
    if (c.Request.Path == "/api/sign_in" || UserOf(c) != null)
        await next();
    else
        c.Response.StatusCode = c.WebSockets.IsWebSocketRequest ? 401 : 403;
});

app.MapGet("/api/sign_in", (string user_name, string password) =>
{
    if (User(user_name)?["password"]?.GetValue<string>() != password)
        return Results.StatusCode(403);
    var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    keys[key] = user_name;
    return Results.Json(new { authorization_key = key });
});

app.MapGet("/api/session", (HttpContext c) =>
    new JsonObject { ["user_name"] = UserOf(c), ["role"] = User(UserOf(c)!)?["role"]?.DeepClone() });

app.MapPost("/api/delete_file", async (HttpRequest request) =>
{
    var all = true;
    foreach (var name in (await JsonSerializer.DeserializeAsync<string[]>(request.Body))!)
    {
        var path = Path.Combine(folder, Path.GetFileName(name));
        all &= File.Exists(path);
        File.Delete(path);
    }
    return new { result = all ? "success" : "file_not_found" };
});

app.MapGet("/api/test/{test}/{file}", (string test, string file) =>
{
    var path = Path.Combine(folder, Path.GetFileName(test) + ".sie");
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapGet("/api/stream.eventsource", async (HttpContext c) =>
{
    c.Response.ContentType = "text/event-stream";
    string? sent = null;
    while (!c.RequestAborted.IsCancellationRequested)
    {
        var data = JsonSerializer.Serialize(new object[] { new object[] { "sie_files", SieFiles() } });
        if (data != sent)
        {
            await c.Response.WriteAsync($"data: {data}\n\n");
            await c.Response.Body.FlushAsync();
            sent = data;
        }
        await Task.Delay(500);
    }
});

// Sends the first .sie file: a Metadata frame (2) with its name, then Data frames (1) of its bytes.
app.Map("/test_stream", async (HttpContext c) =>
{
    using var socket = await c.WebSockets.AcceptWebSocketAsync();
    var name = SieFiles()[0];
    await SendFrame(socket, 2, Encoding.UTF8.GetBytes(name));
    foreach (var chunk in File.ReadAllBytes(Path.Combine(folder, name)).Chunk(4096))
        await SendFrame(socket, 1, chunk);
    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
});

app.Run();

static Task SendFrame(WebSocket socket, byte type, byte[] data)
{
    var frame = new MemoryStream();
    var writer = new BinaryWriter(frame);
    writer.Write(type);
    writer.Write(data.Length);
    writer.Write(data);
    return socket.SendAsync(frame.ToArray(), WebSocketMessageType.Binary, true, default);
}
