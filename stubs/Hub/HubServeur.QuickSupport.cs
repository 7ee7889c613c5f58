// Stand-in du serveur de gestion (hub) : assistance à la volée QuickSupport (enrôlement par code, chat, fin).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyteVex.Hub;

// Assistance à la volée (QuickSupport) : enrôlement éphémère par code, chat, fin.
public sealed partial class HubServeur
{
    /// <summary>Codes d'assistance acceptés → numéro court affiché.</summary>
    public ConcurrentDictionary<string, string> CodesQuickSupport { get; } = new();

    private void RoutesQuickSupport(WebApplication app)
    {
        app.MapPost("/api/agent/quicksupport-enroll", (JsonElement corps) =>
        {
            Garder("quicksupport-enroll", null, corps);
            var code = corps.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            var machine = corps.TryGetProperty("machine_id", out var m) ? m.GetString() ?? "" : "";
            if (!CodesQuickSupport.TryGetValue(code, out var court) || machine.Length == 0)
                return Results.Json(new { error = "code inconnu" }, statusCode: 404);
            var deviceId = "qs-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)))[..12].ToLowerInvariant();
            return Results.Json(new { device_id = deviceId, agent_token = NouveauJeton(deviceId), short_code = court });
        });

        // Le message de l'utilisateur est gardé ; la réponse du technicien est une commande chat_message
        // mise en file par POST /stand-in/commands/{device}.
        app.MapPost("/api/agent/quicksupport-chat", (HttpRequest req, JsonElement corps) =>
        {
            var id = Authentifier(req);
            if (id is null) return Results.StatusCode(401);
            Garder("quicksupport-chat", id, corps);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/stand-in/quicksupport-codes", (JsonObject corps) =>
        {
            var code = corps["code"]!.GetValue<string>();
            CodesQuickSupport[code] = corps["short_code"]?.GetValue<string>() ?? code;
            return Results.Json(new { ok = true });
        });
    }
}
