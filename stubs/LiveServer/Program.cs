// Stand-in for the agent's backend, the Supabase project's edge functions live-v2 and
// capture-event, which can't be had here. Not the real server: it keeps sessions from
// sessions.json, and access lists and open live streams in memory only.
// Usage: dotnet run --project stubs/LiveServer -- [port] [apikey]
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 54321;
var apiKey = args.Length > 1 ? args[1] : "local-stand-in-key";
var sessions = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sessions.json")))!.AsArray()
    .ToDictionary(s => (long)s!["session_id"]!, s => s!.AsObject());
var accessLists = new Dictionary<long, HashSet<string>>();
var streams = new Dictionary<long, List<HttpListenerResponse>>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"LiveServer stand-in on port {port}, {sessions.Count} sessions");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        if (request.Headers["apikey"] != apiKey || request.Headers["Authorization"] != "Bearer " + apiKey)
            Answer(response, 401, new { error = "missing or wrong apikey / Authorization" });
        else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/functions/v1/live-v2/register")
            Register(response, JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())!);
        else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/functions/v1/live-v2/subscribe")
            Subscribe(request, response);
        else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/functions/v1/capture-event")
            CaptureEvent(response, new StreamReader(request.InputStream).ReadToEnd());
        else
            Answer(response, 404, new { error = $"no such function: {request.HttpMethod} {request.Url!.AbsolutePath}" });
    }
    catch (Exception ex)
    {
        Answer(response, 400, new { error = ex.Message });
    }
}

void Register(HttpListenerResponse response, JsonNode body)
{
    var sessionId = (long)body["session_id"]!;
    if (!sessions.TryGetValue(sessionId, out var session))
        Answer(response, 404, new { error = $"session {sessionId} not found" });
    else if ((int)body["magic_word"]! != (int)session["magic_word"]!)
        Answer(response, 403, new { error = "wrong magic word" });
    else if ((string)session["security_mode"]! != "Access List")
        Answer(response, 400, new { error = "session is not using access list" });
    else
    {
        lock (accessLists)
        {
            var list = accessLists.TryGetValue(sessionId, out var l) ? l : accessLists[sessionId] = new HashSet<string>();
            if (!list.Add((string)body["guest_token"]!))
            {
                Answer(response, 409, new { error = "guest is already on the access list" });
                return;
            }
        }
        Console.WriteLine($"registered on session {sessionId}: {body.ToJsonString()}");
        Answer(response, 200, new { status = "registered" });
    }
}

void Subscribe(HttpListenerRequest request, HttpListenerResponse response)
{
    var sessionId = long.Parse(request.QueryString["session_id"] ?? "");
    if (!sessions.TryGetValue(sessionId, out var session))
    {
        Answer(response, 404, new { error = $"session {sessionId} not found" });
        return;
    }
    string? refusal;
    lock (accessLists)
        refusal = (string)session["security_mode"]! switch
        {
            "PIN" => request.Headers["x-session-pin"] == (string?)session["pin"] ? null : "wrong or missing PIN",
            "Password" => request.Headers["x-session-password"] == (string?)session["password"] ? null : "wrong or missing password",
            "Access List" => accessLists.TryGetValue(sessionId, out var list) && list.Contains(request.Headers["x-guest-token"] ?? "")
                ? null : "guest token is not on the access list",
            _ => null,
        };
    if (refusal != null)
    {
        Answer(response, 403, new { error = refusal });
        return;
    }
    response.ContentType = "text/event-stream";
    response.SendChunked = true;
    // A comment line sends the headers now; subscribers read only data: lines.
    Write(response, $": subscribed to session {sessionId}\n\n");
    lock (streams)
        (streams.TryGetValue(sessionId, out var open) ? open : streams[sessionId] = new()).Add(response);
    Console.WriteLine($"subscriber on session {sessionId}");
}

void CaptureEvent(HttpListenerResponse response, string body)
{
    var captureEvent = JsonNode.Parse(body) as JsonObject ?? throw new JsonException("the body is not a JSON object");
    Console.WriteLine($"capture event: {body}");
    lock (streams)
        if (captureEvent["session_id"] is JsonNode id && streams.TryGetValue((long)id, out var open))
            open.RemoveAll(stream =>
            {
                try { Write(stream, $"data: {captureEvent.ToJsonString()}\n\n"); return false; }
                catch { return true; }   // the subscriber went away
            });
    Answer(response, 200, new { ok = true });
}

static void Write(HttpListenerResponse response, string text)
{
    var bytes = Encoding.UTF8.GetBytes(text);
    response.OutputStream.Write(bytes);
    response.OutputStream.Flush();
}

static void Answer(HttpListenerResponse response, int status, object body)
{
    response.StatusCode = status;
    response.ContentType = "application/json";
    Write(response, JsonSerializer.Serialize(body));
    response.Close();
}
