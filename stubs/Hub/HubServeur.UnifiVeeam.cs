// Stand-ins d'un contrôleur UniFi Network (/unifi classique, /unifi-os console UniFi OS) et d'une console Veeam VSPC (/veeam).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyteVex.Hub;

public sealed partial class HubServeur
{
    // Identifiants acceptés (fixes) : clé de l'API Integration, compte admin local, clé API de la console VSPC.
    public const string UnifiCle = "unifi-cle", UnifiUtilisateur = "admin", UnifiMotDePasse = "unifi-mdp";
    public const string VeeamCle = "veeam-cle";
    private const string UnifiSite = "default", UnifiSiteId = "6f3a1c2e-5b7d-4e90-8a1b-2c3d4e5f6a7b";

    // Listes UniFi servies telles que données (POST /stand-in/unifi/devices|networks).
    private readonly Dictionary<string, JsonArray> _unifi = new() { ["devices"] = new(), ["networks"] = new() };
    // Jeton de session (cookie unifises / TOKEN) → jeton CSRF attendu sur les écritures.
    private readonly ConcurrentDictionary<string, string> _unifiSessions = new();
    // Listes VSPC par chemin sous /api/v3 (POST /stand-in/veeam/{chemin}), servies par pages (limit, 100 par défaut,
    // à partir d'offset) ; un chemin non donné répond 404.
    private readonly Dictionary<string, JsonArray> _veeam = new(StringComparer.OrdinalIgnoreCase);

    private void RoutesUnifiVeeam(WebApplication app)
    {
        // ── UniFi : contrôleur classique sous /unifi, console UniFi OS sous /unifi-os ──
        app.MapPost("/unifi/api/login", (HttpContext ctx, JsonElement corps) => ConnexionUnifi(ctx, corps, os: false));
        app.MapPost("/unifi-os/api/auth/login", (HttpContext ctx, JsonElement corps) => ConnexionUnifi(ctx, corps, os: true));
        app.MapPost("/unifi/api/logout", (HttpContext ctx) =>
        {
            _unifiSessions.TryRemove(ctx.Request.Cookies["unifises"] ?? "", out _);
            return Results.Json(new { meta = new { rc = "ok" }, data = Array.Empty<object>() });
        });
        string[] verbes = ["GET", "POST", "PUT", "DELETE"];
        app.MapMethods("/unifi/api/s/{site}/{**reste}", verbes, ReseauUnifiAsync);
        app.MapMethods("/unifi-os/proxy/network/api/s/{site}/{**reste}", verbes, ReseauUnifiAsync);
        app.MapGet("/unifi-os/proxy/network/integration/v1/sites", (HttpRequest req) => req.Headers["X-API-KEY"] != UnifiCle
            ? Results.Json(new { statusCode = 401, statusName = "UNAUTHORIZED" }, statusCode: 401)
            : Results.Json(new { count = 1, data = new[] { new { id = UnifiSiteId, internalReference = UnifiSite, name = "Default" } } }));
        app.MapGet("/unifi-os/proxy/network/integration/v1/sites/{id}/devices", (HttpRequest req, string id) =>
            req.Headers["X-API-KEY"] != UnifiCle ? Results.Json(new { statusCode = 401, statusName = "UNAUTHORIZED" }, statusCode: 401)
            : id != UnifiSiteId ? Results.Json(new { statusCode = 404, statusName = "NOT_FOUND" }, statusCode: 404)
            : Appareils());

        // ── Veeam : listes /api/v3 et actions, clé en Bearer ──
        app.MapGet("/veeam/api/v3/{**chemin}", (HttpRequest req, string chemin) =>
        {
            if (req.Headers.Authorization != "Bearer " + VeeamCle) return RefusVeeam(401, "Unauthorized");
            lock (_veeam)
            {
                if (!_veeam.TryGetValue(chemin, out var l)) return RefusVeeam(404, "Not found");
                int offset = int.TryParse(req.Query["offset"], out var o) ? o : 0, limite = int.TryParse(req.Query["limit"], out var n) ? n : 100;
                var page = new JsonArray(l.Skip(offset).Take(limite).Select(e => e?.DeepClone()).ToArray());
                return Results.Json(new { data = page, meta = new { pagingInfo = new { total = l.Count, count = page.Count, offset } } });
            }
        });
        app.MapPost("/veeam/api/v3/infrastructure/backupServers/jobs/{uid}/{action}", (HttpRequest req, string uid, string action) =>
            ActionVeeam(req, "infrastructure/backupServers/jobs", uid, action is "start" or "stop" or "retry" ? action : null));
        app.MapPost("/veeam/api/v3/infrastructure/backupServers/{uid}/upgrade", (HttpRequest req, string uid) =>
            ActionVeeam(req, "infrastructure/backupServers", uid, "upgrade_server"));

        // ── Contrôles : les données servies ──
        app.MapPost("/stand-in/unifi/{liste}", (string liste, JsonArray elements) =>
        {
            lock (_unifi)
            {
                if (!_unifi.ContainsKey(liste)) return Results.NotFound();
                _unifi[liste] = elements;
            }
            return Results.Json(new { ok = true });
        });
        app.MapPost("/stand-in/veeam/{**chemin}", (string chemin, JsonArray elements) =>
        {
            lock (_veeam) _veeam[chemin] = elements;
            return Results.Json(new { ok = true });
        });
    }

    /// <summary>Login : contrôleur classique (cookies unifises + csrf_token, 400 si refusé) ou UniFi OS (cookie TOKEN, en-tête X-CSRF-Token, 401).</summary>
    private IResult ConnexionUnifi(HttpContext ctx, JsonElement corps, bool os)
    {
        string? Champ(string k) => corps.TryGetProperty(k, out var v) ? v.GetString() : null;
        if (Champ("username") != UnifiUtilisateur || Champ("password") != UnifiMotDePasse)
            return os ? Results.Json(new { code = "AUTHENTICATION_FAILED_INVALID_CREDENTIALS" }, statusCode: 401)
                : ErreurUnifi(400, "api.err.Invalid");
        var jeton = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var csrf = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _unifiSessions[jeton] = csrf;
        ctx.Response.Cookies.Append(os ? "TOKEN" : "unifises", jeton);
        if (os) ctx.Response.Headers["X-CSRF-Token"] = csrf;
        else ctx.Response.Cookies.Append("csrf_token", csrf);
        return Results.Json(new { meta = new { rc = "ok" }, data = Array.Empty<object>() });
    }

    /// <summary>API réseau d'un site : appareils, commandes devmgr (gardées), réseaux (networkconf). Session requise, CSRF sur les écritures.</summary>
    private async Task<IResult> ReseauUnifiAsync(HttpContext ctx, string site, string reste)
    {
        var req = ctx.Request;
        var jeton = req.Cookies["unifises"] ?? req.Cookies["TOKEN"];
        if (jeton is null || !_unifiSessions.TryGetValue(jeton, out var csrf)) return ErreurUnifi(401, "api.err.LoginRequired");
        if (!HttpMethods.IsGet(req.Method) && req.Headers["X-Csrf-Token"] != csrf) return ErreurUnifi(403, "api.err.InvalidCSRFToken");
        if (site != UnifiSite) return ErreurUnifi(400, "api.err.NoSiteContext");
        var corps = req.ContentLength > 0 ? await JsonNode.ParseAsync(req.Body) as JsonObject : null;
        lock (_unifi)
        {
            var reseaux = _unifi["networks"];
            switch (req.Method, reste)
            {
                case ("GET", "stat/device"): return OkUnifi(_unifi["devices"]);
                case ("GET", "rest/networkconf"): return OkUnifi(reseaux);
                case ("POST", "cmd/devmgr"):
                    var mac = corps?["mac"]?.ToString();
                    if (mac is null || !_unifi["devices"].Any(d => string.Equals((d?["mac"] ?? d?["macAddress"])?.ToString(), mac, StringComparison.OrdinalIgnoreCase)))
                        return ErreurUnifi(400, "api.err.UnknownDevice");
                    Garder("unifi/devmgr", null, JsonSerializer.SerializeToElement(corps));
                    return OkUnifi(new JsonArray());
                case ("POST", "rest/networkconf") when corps is not null:
                    corps["_id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
                    reseaux.Add(corps);
                    return OkUnifi(new JsonArray(corps.DeepClone()));
            }
            if (!reste.StartsWith("rest/networkconf/")) return ErreurUnifi(404, "api.err.NotFound");
            var id = reste["rest/networkconf/".Length..];
            var reseau = reseaux.FirstOrDefault(n => n?["_id"]?.ToString() == id);
            if (reseau is null) return ErreurUnifi(400, "api.err.IdInvalid");
            switch (req.Method)
            {
                case "PUT" when corps is not null:
                    reseaux[reseaux.IndexOf(reseau)] = corps;
                    return OkUnifi(new JsonArray(corps.DeepClone()));
                case "DELETE":
                    reseaux.Remove(reseau);
                    return OkUnifi(new JsonArray());
                default:
                    return OkUnifi(new JsonArray(reseau.DeepClone()));
            }
        }
    }

    private IResult ActionVeeam(HttpRequest req, string liste, string uid, string? action)
    {
        if (req.Headers.Authorization != "Bearer " + VeeamCle) return RefusVeeam(401, "Unauthorized");
        bool connu;
        lock (_veeam)
            connu = _veeam.TryGetValue(liste, out var l) && l.Any(e => e?["instanceUid"]?.ToString() == uid);
        if (!connu || action is null) return RefusVeeam(404, "Not found");
        Garder("veeam/" + action, null, JsonSerializer.SerializeToElement(new { uid }));
        return Results.Json(new { data = new { uid, action } });
    }

    private IResult Appareils() { lock (_unifi) return Results.Json(new { data = _unifi["devices"].DeepClone() }); }
    private static IResult OkUnifi(JsonArray donnees) => Results.Json(new { meta = new { rc = "ok" }, data = donnees.DeepClone() });
    private static IResult ErreurUnifi(int code, string msg) => Results.Json(new { meta = new { rc = "error", msg }, data = Array.Empty<object>() }, statusCode: code);
    private static IResult RefusVeeam(int code, string message) => Results.Json(new { errors = new[] { new { message } } }, statusCode: code);
}
