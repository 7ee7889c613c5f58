// Stand-in du serveur de gestion (hub) : commandes par appareil, serveurs ICE, accord et activité des sessions à distance.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyteVex.Hub;

// Commandes par appareil, serveurs ICE, accord et activité des sessions à distance.
public sealed partial class HubServeur
{
    // File des commandes en attente, par appareil.
    private readonly ConcurrentDictionary<string, ConcurrentQueue<JsonObject>> _commandes = new();
    // Commandes remises aux agents, par id.
    private readonly ConcurrentDictionary<string, JsonObject> _commandesEnvoyees = new();
    // Décision d'accord posée côté serveur, par session.
    private readonly ConcurrentDictionary<string, JsonObject> _decisions = new();

    /// <summary>Durée de validité (s) annoncée avec les serveurs ICE, telle que servie.</summary>
    public JsonNode? IceTtl { get; set; } = 3600;

    /// <summary>Met une commande en file pour l'appareil ; rend son id.</summary>
    public string AjouterCommande(string deviceId, string type, JsonNode? parametres = null)
    {
        var id = Guid.NewGuid().ToString("N");
        _commandes.GetOrAdd(deviceId, _ => new()).Enqueue(new JsonObject
        {
            ["id"] = id, ["type"] = type, ["params"] = parametres?.DeepClone() ?? new JsonObject(),
        });
        CommandeAjoutee?.Invoke(deviceId);
        return id;
    }

    /// <summary>Déclenché à chaque commande mise en file.</summary>
    public event Action<string>? CommandeAjoutee;

    /// <summary>Résultat posté par l'agent pour cette commande, ou null.</summary>
    public JsonElement? Resultat(string commandeId)
        => RecusSur($"commands/{commandeId}/result").Select(r => (JsonElement?)r.corps).FirstOrDefault();

    private void RoutesCommandes(WebApplication app)
    {
        app.MapGet("/api/agent/commands", (HttpRequest req) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            var liste = new JsonArray();
            if (_commandes.TryGetValue(id, out var file))
                while (file.TryDequeue(out var c))
                {
                    _commandesEnvoyees[c["id"]!.GetValue<string>()] = c;
                    liste.Add(c.DeepClone());
                }
            return Results.Json(new JsonObject { ["commands"] = liste });
        });

        app.MapGet("/api/remote/ice-servers", (HttpRequest req) => Authentifier(req) is null
            ? Results.StatusCode(401)
            : Results.Json(new { iceServers = new[] { new { urls = "stun:127.0.0.1:3478" } }, ttl = IceTtl }));

        app.MapGet("/api/agent/remote-sessions/{session}/consent", (HttpRequest req, string session) =>
            Authentifier(req) is null ? Results.StatusCode(401)
            : _decisions.TryGetValue(session, out var d) ? Results.Json(d) : Results.NotFound());

        app.MapPost("/api/agent/remote-sessions/{session}/consent", (HttpRequest req, string session, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder($"remote-sessions/{session}/consent", id, corps);
            return Results.Json(_decisions.TryGetValue(session, out var d) ? d : new JsonObject { ["decision"] = "pending" });
        });

        // ── Contrôles ──
        app.MapPost("/stand-in/commands/{deviceId}", (string deviceId, JsonObject corps) =>
            Results.Json(new { id = AjouterCommande(deviceId, corps["type"]?.GetValue<string>() ?? "", corps["params"]) }));
        app.MapGet("/stand-in/commands/{commandeId}/result", (string commandeId) =>
            Resultat(commandeId) is { } r ? Results.Json(r) : Results.NotFound());
        app.MapPost("/stand-in/consent/{session}", (string session, JsonObject decision) =>
        {
            _decisions[session] = decision;
            return Results.Json(new { ok = true });
        });
    }
}
