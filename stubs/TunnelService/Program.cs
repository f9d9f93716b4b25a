// Stand-in for the JalnoRia corp tunnel service, the background service that runs sing-box. It is
// not the real service and routes nothing: it takes the same HTTP calls on
// 127.0.0.1:18083/jalnoria-corp/, keeps the run state the client shows, counts this machine's
// network traffic from /proc/net/dev and its own CPU and memory, and, as sing-box does at start,
// downloads the config's remote rule sets, ending the run as an unexpected disconnect when one
// fails. Start: dotnet TunnelService.dll [--version 1.2.0] (1.3.0 unless told otherwise).
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:18083");
}

var app = builder.Build();
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var version = app.Configuration["version"] ?? "1.3.0";
var gate = new object();
var logs = new Queue<string>();
using var downloads = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
var run = 0;
var running = false;
DateTimeOffset startedAt = default;
(long Received, long Sent) baseline = default, final = default;
string? lastDisconnectReason = null, lastError = null;
bool lastDisconnectUnexpected = false;
DateTimeOffset? lastDisconnectedAt = null;
int? lastExitCode = null;
var process = Process.GetCurrentProcess();
var cpuSample = (Time: DateTime.UtcNow, Cpu: process.TotalProcessorTime);

app.MapPost("/jalnoria-corp/start", async (HttpRequest request) =>
{
    JsonObject config;
    try
    {
        var body = await JsonNode.ParseAsync(request.Body);
        config = JsonNode.Parse(body?["configJson"]?.GetValue<string>() ?? "") as JsonObject
            ?? throw new JsonException("The config is not a JSON object.");
    }
    catch (Exception exception) when (exception is JsonException or InvalidOperationException)
    {
        return Results.Text("configJson must hold a sing-box config as a JSON object: " + exception.Message, statusCode: 400);
    }

    int thisRun;
    lock (gate)
    {
        thisRun = ++run;
        running = true;
        startedAt = DateTimeOffset.UtcNow;
        baseline = ReadNetworkCounters();
        final = default;
        Log("sing-box started");
    }

    var ruleSets = (config["route"]?["rule_set"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .Where(ruleSet => ruleSet["type"]?.GetValue<string>() == "remote")
        .Select(ruleSet => (Tag: ruleSet["tag"]?.GetValue<string>() ?? "", Url: ruleSet["url"]?.GetValue<string>() ?? ""))
        .ToArray();
    _ = Task.Run(async () =>
    {
        foreach (var (tag, url) in ruleSets)
        {
            try
            {
                using var response = await downloads.GetAsync(url);
                response.EnsureSuccessStatusCode();
                lock (gate) Log($"rule-set {tag} downloaded");
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                lock (gate)
                {
                    if (thisRun != run || !running) return;
                    Stop();
                    lastDisconnectReason = "RuleSetDownloadFailed";
                    lastDisconnectUnexpected = true;
                    lastError = $"rule-set {tag}: {exception.Message}";
                    lastExitCode = 1;
                    Log("sing-box exited: " + lastError);
                }
                return;
            }
        }
    });

    lock (gate) return Results.Json(Status(), web);
});

app.MapPost("/jalnoria-corp/stop", () =>
{
    lock (gate)
    {
        if (running)
        {
            Stop();
            lastDisconnectReason = null;
            lastDisconnectUnexpected = false;
            lastError = null;
            lastExitCode = 0;
            Log("sing-box stopped");
        }
        return Results.Json(Status(), web);
    }
});

app.MapGet("/jalnoria-corp/status", () =>
{
    lock (gate) return Results.Json(Status(), web);
});

// Printed once the port is bound, so a starter can tell this process answers and not another.
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Tunnel service stand-in {version} listening"));
app.Run();

// Ends the run and keeps its traffic totals, so the stop answer still carries them.
void Stop()
{
    final = Traffic();
    running = false;
    lastDisconnectedAt = DateTimeOffset.UtcNow;
}

(long Uploaded, long Downloaded) Traffic()
{
    if (!running) return (final.Sent, final.Received);
    var now = ReadNetworkCounters();
    return (Math.Max(0, now.Sent - baseline.Sent), Math.Max(0, now.Received - baseline.Received));
}

object Status()
{
    var (uploaded, downloaded) = Traffic();
    process.Refresh();
    var now = (Time: DateTime.UtcNow, Cpu: process.TotalProcessorTime);
    var wall = (now.Time - cpuSample.Time).TotalSeconds;
    var cpuPercent = wall <= 0 ? 0 : (now.Cpu - cpuSample.Cpu).TotalSeconds / wall / Environment.ProcessorCount * 100;
    cpuSample = now;
    return new
    {
        running,
        elapsedSeconds = running ? (long)(DateTimeOffset.UtcNow - startedAt).TotalSeconds : 0,
        uploadedBytes = uploaded,
        downloadedBytes = downloaded,
        cpuPercent = Math.Round(cpuPercent, 1),
        memoryBytes = process.WorkingSet64,
        version,
        recentLogs = string.Join('\n', logs),
        lastDisconnectReason,
        lastDisconnectUnexpected,
        lastDisconnectedAt,
        lastExitCode,
        lastError
    };
}

void Log(string line)
{
    logs.Enqueue($"{DateTimeOffset.Now:HH:mm:ss} {line}");
    while (logs.Count > 50) logs.Dequeue();
}

// Sums the received and sent byte counters of every interface in /proc/net/dev.
static (long Received, long Sent) ReadNetworkCounters()
{
    long received = 0, sent = 0;
    foreach (var line in File.ReadLines("/proc/net/dev").Skip(2))
    {
        var fields = line[(line.IndexOf(':') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        received += long.Parse(fields[0]);
        sent += long.Parse(fields[8]);
    }
    return (received, sent);
}
