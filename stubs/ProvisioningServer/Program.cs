// Stand-in for the GarreTix provisioning server (https://provisioning.softphone.example/api/index.php),
// the CallTrust caller lookup and the update server, which cannot be had here.
// Every answer is computed per request from data.json beside this file (made from seed.json when
// missing); activation and handed-out commands are written back to it. Heartbeats are appended to
// /tmp/evsalin-provisioning/heartbeats.log. HTTPS on 127.0.0.1:443 with the certificate setup.sh makes.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Answers JSON requests for activation, provisioning, heartbeats and command polling, plus caller
// lookups and update downloads. Every request rereads one data file under a single lock.
// Activation and command delivery write the file back by replacing it with a temporary copy. At
// start it builds an update zip and a manifest signed with ECDSA P-256.
var here = Directory.GetCurrentDirectory();
var dataPath = Path.Combine(here, "data.json");
var updatesDir = Path.Combine(here, "updates");
const string RunDir = "/tmp/evsalin-provisioning";
var heartbeatLog = Path.Combine(RunDir, "heartbeats.log");
var gate = new object();

Directory.CreateDirectory(RunDir);
MakeUpdate();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(
    X509Certificate2.CreateFromPemFile("/var/lib/evsalin-stubs/provisioning.crt", "/var/lib/evsalin-stubs/provisioning.key"))));
var app = builder.Build();

app.MapMethods("/api/index.php", ["GET", "POST"], async (HttpContext ctx) =>
{
    var action = ctx.Request.Query["action"].ToString();
    var body = action == "activate" ? await new StreamReader(ctx.Request.Body).ReadToEndAsync() : "";
    lock (gate)
    {
        var data = Load();
        return action switch
        {
            "activate" => Activate(ctx, data, body),
            "provision" => Provision(ctx, data),
            "heartbeat" => Heartbeat(ctx, data),
            "commands" => Commands(ctx, data),
            _ => Error(400, "unknown action")
        };
    }
});

app.MapGet("/calltrust/{number}", (HttpContext ctx, string number) =>
{
    JsonObject data;
    lock (gate) data = Load();
    if (ctx.Request.Headers["X-API-Key"].ToString() != (string?)data["calltrust_key"])
        return Error(401, "invalid api key");
    var found = data["callers"]?[number] != null;
    var site = BaseUrl(ctx) + "/customers/";
    return Results.Json(new
    {
        phone_number = number,
        found,
        view_url = found ? site + number : null,
        update_url = site + "new?phone=" + number,
        expires_in = 300
    });
});

app.MapGet("/updates/{name}", (string name) =>
{
    var path = Path.Combine(updatesDir, Path.GetFileName(name));
    return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
});

Load(); // data.json is there from the start, for a tester to edit
app.Run();

IResult Activate(HttpContext ctx, JsonObject data, string body)
{
    string? code = null, deviceId = null, appType = null;
    try
    {
        var req = JsonNode.Parse(body);
        code = (string?)req?["code"];
        deviceId = (string?)req?["device_id"];
        appType = (string?)req?["app_type"];
    }
    catch (JsonException) { }
    if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(deviceId))
        return Error(422, "code and device_id are required");

    var entry = data["codes"]?[code];
    switch ((string?)entry?["state"])
    {
        case null: return Error(404, "unknown activation code");
        case "used": return Error(409, "activation code already used");
        case "expired": return Error(410, "activation code expired");
    }

    var token = "dt-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    entry!["state"] = "used";
    entry["used_by"] = deviceId;
    data["devices"]![deviceId] = new JsonObject
    {
        ["token"] = token,
        ["code"] = code,
        ["app_type"] = appType,
        ["activated_at"] = DateTime.UtcNow.ToString("u"),
        ["revoked"] = false,
        ["overrides"] = entry["overrides"]?.DeepClone() ?? new JsonObject(),
        ["commands"] = new JsonArray()
    };
    Save(data);

    var cfg = ConfigFor(ctx, data, deviceId);
    cfg["device"]!["device_token"] = token;
    return Results.Json(cfg);
}

IResult Provision(HttpContext ctx, JsonObject data)
{
    var deviceId = DeviceFor(ctx, data);
    return deviceId == null ? Error(401, "unknown or revoked device token") : Results.Json(ConfigFor(ctx, data, deviceId));
}

IResult Heartbeat(HttpContext ctx, JsonObject data)
{
    var q = ctx.Request.Query;
    if (q["token"].ToString() != (string?)data["heartbeat_token"]) return Error(403, "invalid heartbeat token");
    File.AppendAllText(heartbeatLog,
        $"{DateTime.UtcNow:u} event={q["event"]} device_id={q["device_id"]} mac={q["mac"]} ip={q["ip"]}\n");
    return Results.Json(new { status = "ok" });
}

IResult Commands(HttpContext ctx, JsonObject data)
{
    var deviceId = DeviceFor(ctx, data);
    if (deviceId == null) return Error(401, "unknown or revoked device token");
    var device = data["devices"]![deviceId]!;
    var pending = device["commands"]?.DeepClone() ?? new JsonArray();
    if (pending.AsArray().Count > 0)
    {
        device["commands"] = new JsonArray();
        Save(data);
    }
    return Results.Json(new JsonObject { ["commands"] = pending });
}

// The device id whose token the request carries, unless unknown or revoked.
string? DeviceFor(HttpContext ctx, JsonObject data)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ")) return null;
    var token = auth["Bearer ".Length..].Trim();
    foreach (var (id, device) in data["devices"]!.AsObject())
        if ((string?)device?["token"] == token && device?["revoked"]?.GetValue<bool>() != true)
            return id;
    return null;
}

// The shared config with the device's overrides laid over it, and the addresses of this stand-in.
JsonObject ConfigFor(HttpContext ctx, JsonObject data, string deviceId)
{
    var cfg = data["config"]!.DeepClone().AsObject();
    Merge(cfg, data["devices"]![deviceId]!["overrides"] as JsonObject);
    var site = BaseUrl(ctx);
    var api = site + "/api/index.php?action=";
    cfg["device"] = new JsonObject { ["device_id"] = deviceId };
    cfg["services"] = new JsonObject
    {
        ["provisioning_url"] = api + "provision",
        ["heartbeat_url"] = api + "heartbeat",
        ["commands_url"] = api + "commands"
    };
    cfg["security"] = new JsonObject
    {
        ["calltrust_url"] = site + "/calltrust/",
        ["calltrust_key"] = data["calltrust_key"]?.DeepClone(),
        ["heartbeat_token"] = data["heartbeat_token"]?.DeepClone()
    };
    var management = cfg["management"] as JsonObject ?? new JsonObject();
    management["update_url"] = site + "/updates/update.json";
    cfg["management"] = management;
    return cfg;
}

static void Merge(JsonObject into, JsonObject? over)
{
    if (over == null) return;
    foreach (var (key, value) in over)
    {
        if (value is JsonObject o && into[key] is JsonObject existing) Merge(existing, o);
        else into[key] = value?.DeepClone();
    }
}

JsonObject Load()
{
    if (!File.Exists(dataPath)) File.Copy(Path.Combine(here, "seed.json"), dataPath);
    return JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
}

void Save(JsonObject data)
{
    var temp = dataPath + ".tmp";
    File.WriteAllText(temp, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    File.Move(temp, dataPath, true);
}

// Version 0.8.2 for both macOS platforms: a zip of update-src/, its manifest and the manifest's
// signature (ECDSA P-256, SHA-256, DER, base64) made with update-key.pem.
void MakeUpdate()
{
    Directory.CreateDirectory(updatesDir);
    var zipName = "EvsaLin-0.8.2-mac.zip";
    var zipPath = Path.Combine(updatesDir, zipName);
    File.Delete(zipPath);
    ZipFile.CreateFromDirectory(Path.Combine(here, "update-src"), zipPath);
    var zip = File.ReadAllBytes(zipPath);
    var file = new JsonObject
    {
        ["url"] = zipName,
        ["sha256"] = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(),
        ["size"] = zip.Length
    };
    var manifest = new JsonObject
    {
        ["product"] = "garretix-softphone",
        ["version"] = "0.8.2",
        ["files"] = new JsonObject { ["mac-arm64"] = file.DeepClone(), ["mac-x64"] = file }
    };
    var body = Encoding.UTF8.GetBytes(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(Path.Combine(here, "update-key.pem")));
    var signature = key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    File.WriteAllBytes(Path.Combine(updatesDir, "update.json"), body);
    File.WriteAllText(Path.Combine(updatesDir, "update.json.sig"), Convert.ToBase64String(signature));
}

static string BaseUrl(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;

static IResult Error(int status, string message) =>
    Results.Json(new { status = "error", error = message }, statusCode: status);
