// Stand-in du serveur de gestion (hub) : application minimale sur loopback, tout en mémoire.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SyteVex.Hub;

/// <summary>Corps reçu par le hub, gardé pour être relu (GET /stand-in/received).</summary>
public sealed record Recu(string chemin, string? device_id, JsonElement corps, DateTimeOffset recu_a);

public sealed partial class HubServeur : IAsyncDisposable
{
    private readonly WebApplication _app;
    // Jeton agent → device id des appareils enrôlés.
    private readonly ConcurrentDictionary<string, string> _jetons = new();

    public string JetonEnrolement { get; }
    public string Url { get; private set; } = "";
    public ConcurrentQueue<Recu> Recus { get; } = new();
    /// <summary>Propriétés ajoutées à chaque réponse de heartbeat (POST /stand-in/heartbeat-reply).</summary>
    public JsonObject ReponseHeartbeat { get; } = new();
    public int HeartbeatIntervalSec { get; set; } = 60;
    public int InventoryIntervalSec { get; set; } = 3600;

    private HubServeur(string jetonEnrolement, string url)
    {
        JetonEnrolement = jetonEnrolement;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Une seconde adresse en https sur loopback porte le canal Realtime, si un certificat est posé.
        var certificat = Certificat();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificat));
        builder.WebHost.UseUrls(certificat is null ? new[] { url } : new[] { url, "https://127.0.0.1:0" });
        _app = builder.Build();
        Routes(_app);
    }

    /// <summary>Démarre le hub ; « http://127.0.0.1:0 » prend un port libre (voir Url).</summary>
    public static async Task<HubServeur> DemarrerAsync(string jetonEnrolement, string url = "http://127.0.0.1:0")
    {
        var hub = new HubServeur(jetonEnrolement, url);
        await hub._app.StartAsync();
        var adresses = hub._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        hub.Url = adresses.First(a => a.StartsWith("http:"));
        hub.UrlTls = adresses.FirstOrDefault(a => a.StartsWith("https:")) ?? "";
        return hub;
    }

    public Task AttendreArretAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>Corps reçus sur un chemin (ex. « heartbeat », « logs »).</summary>
    public List<Recu> RecusSur(string chemin) => Recus.Where(r => r.chemin == chemin).ToList();

    /// <summary>Device id de la requête si son jeton est connu et correspond, sinon null.</summary>
    public string? Authentifier(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ")) return null;
        return _jetons.TryGetValue(auth[7..], out var id) && id == req.Headers["X-Device-Id"].ToString() ? id : null;
    }

    /// <summary>Oublie les jetons d'un appareil : son prochain appel reçoit 401.</summary>
    public void Purger(string deviceId)
    {
        foreach (var (jeton, id) in _jetons)
            if (id == deviceId) _jetons.TryRemove(jeton, out _);
    }

    private void Garder(string chemin, string? deviceId, JsonElement corps)
        => Recus.Enqueue(new Recu(chemin, deviceId, corps.Clone(), DateTimeOffset.UtcNow));

    private string NouveauJeton(string deviceId)
    {
        var jeton = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _jetons[jeton] = deviceId;
        return jeton;
    }

    private void Routes(WebApplication app)
    {
        app.MapPost("/api/agent/enroll", (JsonElement corps) =>
        {
            Garder("enroll", null, corps);
            var jeton = corps.TryGetProperty("enroll_token", out var t) ? t.GetString() : null;
            var machine = corps.TryGetProperty("machine_id", out var m) ? m.GetString() : null;
            if (jeton != JetonEnrolement || string.IsNullOrEmpty(machine))
                return Results.Json(new { error = "jeton d'enrôlement refusé" }, statusCode: 401);
            // Le même poste garde le même device id d'un enrôlement à l'autre.
            var deviceId = "dev-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)))[..12].ToLowerInvariant();
            return Results.Json(new
            {
                device_id = deviceId,
                agent_token = NouveauJeton(deviceId),
                heartbeat_interval_sec = HeartbeatIntervalSec,
                inventory_interval_sec = InventoryIntervalSec,
                realtime_url = UrlTls,
                realtime_anon_key = CleAnon,
            });
        });

        app.MapPost("/api/agent/heartbeat", (HttpRequest req, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder("heartbeat", id, corps);
            JsonObject rep;
            lock (ReponseHeartbeat) rep = (JsonObject)ReponseHeartbeat.DeepClone();
            rep["ok"] = true;
            return Results.Json(rep);
        });

        // Tout autre POST de l'agent est accepté et gardé.
        app.MapPost("/api/agent/{**chemin}", (HttpRequest req, string chemin, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder(chemin, id, corps);
            return Results.Json(new { ok = true });
        });

        RoutesCommandes(app);
        RoutesVersion(app);
        RoutesSeances(app);
        RoutesRealtime(app);
        RoutesQuickSupport(app);
        RoutesUnifiVeeam(app);

        // ── Contrôles du stand-in (tests, démonstration) ──
        app.MapGet("/stand-in/received", (string? chemin) =>
            Results.Json(chemin is null ? Recus.ToList() : RecusSur(chemin)));
        app.MapPost("/stand-in/heartbeat-reply", (JsonObject ajouts) =>
        {
            lock (ReponseHeartbeat)
                foreach (var (k, v) in ajouts) ReponseHeartbeat[k] = v?.DeepClone();
            return Results.Json(new { ok = true });
        });
        app.MapPost("/stand-in/purge/{deviceId}", (string deviceId) =>
        {
            Purger(deviceId);
            return Results.Json(new { ok = true });
        });
    }
}
