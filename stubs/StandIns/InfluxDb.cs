// Stand-in for an InfluxDB 2 server (Debian's influxdb is 1.x, without the v2 API): the org and
// bucket endpoints and line-protocol writes that HistorianWriter uses, token-checked, in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class InfluxDb : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly string _org;
    private const string OrgId = "0a1b2c3d4e5f6071";
    private readonly List<JsonObject> _buckets = [];
    private readonly List<string> _points = [];

    /// <summary>Buckets given as name or name:everySeconds.</summary>
    public InfluxDb(string ip, int port, string token, string org, IEnumerable<string> buckets)
    {
        if (!IPAddress.IsLoopback(IPAddress.Parse(ip)))
            throw new ArgumentException($"stand-ins bind to loopback only, not {ip}");
        _token = token;
        _org = org;
        foreach (var b in buckets)
        {
            var parts = b.Split(':');
            AddBucket(parts[0], parts.Length > 1 ? long.Parse(parts[1]) : 0);
        }
        _listener.Prefixes.Add($"http://{ip}:{port}/");
        _listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    /// <summary>Every stored point, as "bucket: line".</summary>
    public List<string> Points { get { lock (_points) return [.. _points]; } }

    /// <summary>A bucket's retention in seconds (0 = forever), or null when there is no such bucket.</summary>
    public long? Retention(string bucket)
    {
        lock (_buckets)
            return _buckets.FirstOrDefault(b => (string?)b["name"] == bucket) is { } found
                ? EverySeconds(found["retentionRules"])
                : null;
    }

    private JsonObject AddBucket(string name, long everySeconds)
    {
        var bucket = new JsonObject
        {
            ["id"] = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..8]).ToLowerInvariant(),
            ["name"] = name,
            ["orgID"] = OrgId,
            ["retentionRules"] = Rules(everySeconds),
        };
        lock (_buckets) _buckets.Add(bucket);
        return bucket;
    }

    /// <summary>The retention of a retentionRules array: its first everySeconds, 0 when there is none.</summary>
    private static long EverySeconds(JsonNode? rules) =>
        rules?.AsArray().Select(r => (long)r!["everySeconds"]!).FirstOrDefault() ?? 0;

    private static JsonArray Rules(long everySeconds) =>
        everySeconds > 0 ? [new JsonObject { ["type"] = "expire", ["everySeconds"] = everySeconds }] : [];

    private void Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; }
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 400, new JsonObject { ["message"] = ex.Message }); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        if (req.Headers["Authorization"] != "Token " + _token)
        {
            Reply(ctx, 401, new JsonObject { ["code"] = "unauthorized", ["message"] = "unauthorized access" });
            return;
        }
        var path = req.Url!.AbsolutePath;
        var query = req.QueryString;
        var body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        var orgKnown = query["org"] == _org;

        lock (_buckets)
        {
            // Only an org query matching the configured name finds anything here, in the bucket
            // list and in writes; the real InfluxDB 2 API lists all accessible orgs or buckets
            // when unfiltered and also takes orgID, which this stub ignores.
            if (req.HttpMethod == "GET" && path == "/api/v2/orgs")
                Reply(ctx, 200, new JsonObject { ["orgs"] = orgKnown
                    ? new JsonArray(new JsonObject { ["id"] = OrgId, ["name"] = _org }) : new JsonArray() });
            else if (req.HttpMethod == "GET" && path == "/api/v2/buckets")
                Reply(ctx, 200, new JsonObject { ["buckets"] = new JsonArray(_buckets
                    .Where(b => orgKnown && (query["name"] is null || (string?)b["name"] == query["name"]))
                    .Select(b => (JsonNode)b.DeepClone()).ToArray()) });
            else if (req.HttpMethod == "POST" && path == "/api/v2/buckets")
            {
                // Duplicate bucket names and retention under an hour are accepted here; the real
                // server answers both with 422.
                var create = JsonNode.Parse(body)!;
                if ((string?)create["orgID"] != OrgId)
                    Reply(ctx, 404, new JsonObject { ["message"] = "organization not found" });
                else
                    Reply(ctx, 201, AddBucket((string)create["name"]!, EverySeconds(create["retentionRules"])).DeepClone());
            }
            else if (req.HttpMethod == "PATCH" && path.StartsWith("/api/v2/buckets/"))
            {
                var bucket = _buckets.FirstOrDefault(b => (string?)b["id"] == path["/api/v2/buckets/".Length..]);
                if (bucket is null)
                    Reply(ctx, 404, new JsonObject { ["message"] = "bucket not found" });
                else
                {
                    // Without retentionRules in the body the bucket resets to keep data forever,
                    // since EverySeconds gives 0; the real server leaves fields omitted from a
                    // PATCH unchanged.
                    bucket["retentionRules"] = Rules(EverySeconds(JsonNode.Parse(body)!["retentionRules"]));
                    Reply(ctx, 200, bucket.DeepClone());
                }
            }
            else if (req.HttpMethod == "POST" && path == "/api/v2/write")
            {
                var bucket = query["bucket"];
                if (!orgKnown || !_buckets.Any(b => (string?)b["name"] == bucket))
                {
                    Reply(ctx, 404, new JsonObject { ["code"] = "not found", ["message"] = $"bucket \"{bucket}\" not found" });
                    return;
                }
                // Lines are stored unparsed, so malformed line protocol succeeds here, where the
                // real server answers 400.
                foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    lock (_points) _points.Add($"{bucket}: {line}");
                    Console.WriteLine($"InfluxDB {bucket}: {line}");
                }
                Reply(ctx, 204, null);
            }
            else
                Reply(ctx, 404, new JsonObject { ["message"] = "path not found" });
        }
    }

    private static void Reply(HttpListenerContext ctx, int status, JsonNode? json)
    {
        ctx.Response.StatusCode = status;
        if (json is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes);
        }
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
