// Stand-in du serveur de gestion (hub) : sessions à distance ouvertes et closes, fin par l'utilisateur du poste.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyteVex.Hub;

// Sessions à distance tenues par le hub (ouvertes par une commande réussie, closes par leur
// activité) et l'arrêt par l'utilisateur du poste (fin-utilisateur).
public sealed partial class HubServeur
{
    // session id → device, pour les sessions ouvertes ; celles closes sont gardées à part.
    private readonly ConcurrentDictionary<string, string> _seancesOuvertes = new();
    private readonly ConcurrentDictionary<string, string> _seancesCloses = new();

    /// <summary>Réponses de fin-utilisateur à faire échouer (500) avant d'accepter.</summary>
    public int EchecsFinUtilisateur;
    /// <summary>Champs remplaçant ceux de la réponse de fin-utilisateur (ex. une garde sans décalage).</summary>
    public JsonObject? ReponseFinUtilisateur { get; set; }
    public int GardeSec { get; set; } = 900;

    private void NoterResultat(string commandeId, string deviceId, JsonElement corps)
    {
        if (!_commandesEnvoyees.TryGetValue(commandeId, out var c) || !corps.TryGetProperty("success", out var ok) || !ok.GetBoolean()) return;
        var session = c["params"]?["session_id"]?.GetValue<string>();
        if (session is null) return;
        if (c["type"]?.GetValue<string>() == "start_remote_session") _seancesOuvertes[session] = deviceId;
        else if (c["type"]?.GetValue<string>() == "end_remote_session") Clore(session);
    }

    private void Clore(string session)
    {
        if (_seancesOuvertes.TryRemove(session, out var dev)) _seancesCloses[session] = dev;
    }

    private void RoutesSeances(WebApplication app)
    {
        app.MapPost("/api/agent/commands/{commande}/result", (HttpRequest req, string commande, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder($"commands/{commande}/result", id, corps);
            NoterResultat(commande, id, corps);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/agent/remote-sessions/{session}/activity", (HttpRequest req, string session, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder($"remote-sessions/{session}/activity", id, corps);
            Clore(session);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/agent/remote-sessions/fin-utilisateur", (HttpRequest req, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder("remote-sessions/fin-utilisateur", id, corps);
            if (Interlocked.Decrement(ref EchecsFinUtilisateur) >= 0) return Results.StatusCode(500);
            var demandees = corps.TryGetProperty("session_ids", out var ids)
                ? ids.EnumerateArray().Select(i => i.GetString()!).ToList()
                : _seancesOuvertes.Where(s => s.Value == id).Select(s => s.Key).ToList();
            var fermees = new JsonArray();
            var dejaCloses = new JsonArray();
            foreach (var s in demandees)
            {
                if (_seancesOuvertes.TryGetValue(s, out var d) && d == id) { Clore(s); fermees.Add(s); }
                else if (_seancesCloses.ContainsKey(s)) dejaCloses.Add(s);
            }
            var rep = new JsonObject
            {
                ["fermees"] = fermees,
                ["deja_closes"] = dejaCloses,
                ["garde_jusqu_a"] = DateTimeOffset.UtcNow.AddSeconds(GardeSec).ToString("o"),
                ["garde_sec"] = GardeSec,
            };
            foreach (var (k, v) in ReponseFinUtilisateur ?? new()) rep[k] = v?.DeepClone();
            return Results.Json(rep);
        });
    }
}
