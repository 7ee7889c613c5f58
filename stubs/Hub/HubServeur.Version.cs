// Stand-in du serveur de gestion (hub) : release de l'agent et binaire servi pour la mise à jour.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SyteVex.Hub;

// Release servie aux agents (GET /api/agent/version) et son binaire, servi par le hub lui-même.
public sealed partial class HubServeur
{
    private JsonObject? _release;
    private byte[] _binaire = Array.Empty<byte>();

    /// <summary>Téléchargements du binaire servis.</summary>
    public int Telechargements;
    /// <summary>Contrôles de version reçus (requête complète).</summary>
    public ConcurrentQueue<string> ControlesVersion { get; } = new();

    /// <summary>Publie une release ; checksum null = celle du binaire, "" = release sans empreinte.</summary>
    public void Publier(string version, byte[] binaire, string? checksum = null, bool allowDowngrade = false, bool mandatory = false)
    {
        _binaire = binaire;
        _release = new JsonObject
        {
            ["version"] = version,
            ["download_url"] = Url + "/stand-in/download",
            ["checksum_sha256"] = checksum ?? Convert.ToHexString(SHA256.HashData(binaire)).ToLowerInvariant(),
            ["mandatory"] = mandatory,
            ["allow_downgrade"] = allowDowngrade,
        };
        if (checksum == "") _release.Remove("checksum_sha256");
    }

    private void RoutesVersion(WebApplication app)
    {
        app.MapGet("/api/agent/version", (HttpRequest req) =>
        {
            ControlesVersion.Enqueue(req.QueryString.Value ?? "");
            return _release is null ? Results.NotFound() : Results.Json(_release);
        });
        app.MapGet("/stand-in/download", () =>
        {
            Interlocked.Increment(ref Telechargements);
            return Results.Bytes(_binaire, "application/octet-stream");
        });
        app.MapPost("/stand-in/release", (JsonObject r) =>
        {
            Publier(r["version"]!.GetValue<string>(), Convert.FromBase64String(r["content"]?.GetValue<string>() ?? ""),
                r["checksum_sha256"]?.GetValue<string>(), r["allow_downgrade"]?.GetValue<bool>() ?? false,
                r["mandatory"]?.GetValue<bool>() ?? false);
            return Results.Json(new { ok = true });
        });
    }
}
