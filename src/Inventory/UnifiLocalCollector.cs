/*
 * Reads the managed-device list from a local UniFi Network controller for inventory, and sends
 * write commands to it. PollAsync sends each poll down the legacy cookie-session path or the
 * API-key Integration path, chosen by Mode, and turns transport failures into a PollResult instead
 * of throwing. ActionAsync works only in legacy mode. It logs in through LoginAsync, which returns
 * the API root and a CSRF token; SendUnifiAsync and GetOneAsync then attach that token to every
 * later request made on the same cookie-holding HttpClient. Each poll or action builds and
 * disposes its own HttpClient, so no session outlives a call.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

// Lecture LOCALE d'un contrôleur UniFi Network (réseau local) pour l'inventaire
// des appareils réseau gérés. DEUX modes :
//   - "legacy" (défaut) : login session classique via le compte ADMIN LOCAL du
//     contrôleur (pas de clé API, pas de Cloud). POST {url}/api/login puis
//     GET {url}/api/s/{site}/stat/device. Pour l'écriture, repli contrôleurs
//     UniFi OS → {url}/api/auth/login, proxy réseau /proxy/network.
//   - "api-key" : header X-API-KEY, Integration API v1
//     /proxy/network/integration/v1/sites → /sites/{id}/devices (v9.5+).
// Sélecteur de site : nom (internalReference / name) ou id. Identifiants en
// clair (Username/Password). Les clefs API ne sont jamais loggées.
public sealed class UnifiLocalCollector
{
    /// <summary>
    /// Used only by the instance methods to log successes; the static helpers never log.
    /// </summary>
    private readonly ILogger<UnifiLocalCollector> _log;
    public UnifiLocalCollector(ILogger<UnifiLocalCollector> log) => _log = log;

    /// <summary>
    /// Mode is compared exactly to "legacy": any other value, including a different case, takes the
    /// Integration path in PollAsync and is rejected by ActionAsync. ApiKey is read only in
    /// Integration mode, Username and Password only in legacy mode.
    /// </summary>
    public sealed record UnifiConfig(
        string ControllerUrl, string Mode, string Site, bool VerifyTls,
        string ApiKey, string? Username, string? Password);

    /// <summary>
    /// Shared target of both poll paths. Only the legacy path fills upgradable and firmware_target,
    /// and only it maps state to "connected"/"offline"; the Integration path copies the
    /// controller's state string as is.
    /// </summary>
    public sealed class UnifiDevice {
        public string? mac { get; set; }
        public string? id { get; set; }
        public string? name { get; set; }
        public string? model { get; set; }
        public string? type { get; set; }
        public string? ip { get; set; }
        public string? state { get; set; }
        public bool? adopted { get; set; }
        public string? firmware { get; set; }
        public long? uptime_sec { get; set; }
        public int? num_clients { get; set; }
        public bool? upgradable { get; set; }
        public string? firmware_target { get; set; }
    }

    /// <summary>
    /// Every failure return in this class passes an empty list, so Devices is never null.
    /// </summary>
    public sealed record PollResult(bool Ok, string? Error, List<UnifiDevice> Devices);

    /// <summary>
    /// With cookies, each client gets its own container, so the session cookie set at login is
    /// replayed on later requests from that client. With verifyTls false, any server certificate is
    /// accepted. Past the 20 s timeout, HttpClient throws TaskCanceledException, which callers
    /// report as a timeout.
    /// </summary>
    private static HttpClient MakeClient(bool verifyTls, bool cookies)
    {
        var handler = new HttpClientHandler { UseCookies = cookies };
        if (cookies) handler.CookieContainer = new System.Net.CookieContainer();
        if (!verifyTls) handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<PollResult> PollAsync(UnifiConfig cfg, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cfg.ControllerUrl))
            return new PollResult(false, "URL du contrôleur manquante", new());
        var baseUrl = cfg.ControllerUrl.TrimEnd('/');
        try {
            // Catch order matters: cancellation through ct also throws TaskCanceledException and
            // is reported as a timeout. JSON parse errors on either path reach the last catch with
            // their own message.
            return cfg.Mode == "legacy" ? await PollLegacyAsync(baseUrl, cfg, ct) : await PollIntegrationAsync(baseUrl, cfg, ct);
        }
        catch (TaskCanceledException) { return new PollResult(false, "Délai dépassé (contrôleur injoignable ?)", new()); }
        catch (HttpRequestException e) { return new PollResult(false, "Connexion impossible : " + e.Message, new()); }
        catch (Exception e) { return new PollResult(false, e.Message, new()); }
    }

    /// <summary>
    /// Payload is set only on success and holds the truncated response body.
    /// </summary>
    public sealed record ActionResult(bool Ok, string? Error, string? Payload = null);

    // Écriture / configuration des réseaux. Demande un mode "legacy" (compte
    // admin local) ; en mode api-key → erreur claire.
    public async Task<ActionResult> ActionAsync(UnifiConfig cfg, string action, JsonObject args, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cfg.ControllerUrl))
            return new ActionResult(false, "URL du contrôleur manquante");
        var baseUrl = cfg.ControllerUrl.TrimEnd('/');
        // Mode is checked before credentials, so an api-key config gets the mode message even
        // without a username.
        if (cfg.Mode != "legacy")
            return new ActionResult(false, "Écriture non supportée en mode Clé API — configure le collecteur en mode Login classique (compte admin local dédié).");
        if (string.IsNullOrWhiteSpace(cfg.Username) || string.IsNullOrWhiteSpace(cfg.Password))
            return new ActionResult(false, "Identifiants manquants (mode Login classique)");
        try
        {
            // Cookies are required here because the login session must travel with the command
            // request on this same client.
            using var http = MakeClient(cfg.VerifyTls, true);
            // apiRoot is baseUrl or baseUrl + "/proxy/network", depending on which login endpoint
            // succeeded.
            var (lok, lerr, apiRoot, csrf) = await LoginAsync(http, baseUrl, cfg, ct);
            if (!lok) return new ActionResult(false, lerr);
            var site = string.IsNullOrWhiteSpace(cfg.Site) ? "default" : cfg.Site;
            var restRoot = apiRoot + "/api/s/" + site;

            switch (action)
            {
                case "restart":
                case "upgrade":
                {
                    // SStr yields null for a non-string value, so a numeric mac is reported as
                    // missing.
                    var mac = SStr(args, "mac");
                    if (string.IsNullOrWhiteSpace(mac)) return new ActionResult(false, "MAC de l'équipement manquante");
                    // The cmd field reuses the action name, which is why restart and upgrade share
                    // one branch; the MAC is lowercased before sending.
                    var cmdBody = new JsonObject { ["cmd"] = action, ["mac"] = mac.ToLowerInvariant() };
                    return await SendUnifiAsync(http, HttpMethod.Post, restRoot + "/cmd/devmgr", cmdBody, csrf, action, ct);
                }
                case "list_networks":
                    return await SendUnifiAsync(http, HttpMethod.Get, restRoot + "/rest/networkconf", null, csrf, action, ct);
                case "create_network":
                {
                    // The config object is sent whole as the new network document; a missing or
                    // non-object config is rejected.
                    if (args?["config"] is not JsonObject conf) return new ActionResult(false, "Configuration réseau manquante");
                    return await SendUnifiAsync(http, HttpMethod.Post, restRoot + "/rest/networkconf", (JsonObject)conf.DeepClone(), csrf, action, ct);
                }
                case "update_network":
                {
                    var id = SStr(args, "id");
                    if (string.IsNullOrWhiteSpace(id)) return new ActionResult(false, "id du réseau manquant");
                    if (args?["config"] is not JsonObject patch) return new ActionResult(false, "Champs à modifier manquants");
                    // Update is read-modify-write: fetch the current object, overlay the given
                    // fields, then PUT the full object back.
                    var (gok, gerr, current) = await GetOneAsync(http, csrf, restRoot + "/rest/networkconf/" + Uri.EscapeDataString(id), ct);
                    if (!gok || current is null) return new ActionResult(false, gerr ?? "réseau introuvable");
                    // Each value is cloned because a JsonNode that already has a parent in patch
                    // cannot be attached to another one. A null value writes JSON null rather than
                    // removing the field. Example: current {name:"LAN", vlan:10} with patch
                    // {vlan:20} gives {name:"LAN", vlan:20}.
                    foreach (var kv in patch) current[kv.Key] = kv.Value?.DeepClone();
                    // _id is set after the overlay, so a patch cannot change the identifier sent
                    // with the PUT.
                    current["_id"] = id;
                    return await SendUnifiAsync(http, HttpMethod.Put, restRoot + "/rest/networkconf/" + Uri.EscapeDataString(id), current, csrf, action, ct);
                }
                case "delete_network":
                {
                    var id = SStr(args, "id");
                    if (string.IsNullOrWhiteSpace(id)) return new ActionResult(false, "id du réseau manquant");
                    return await SendUnifiAsync(http, HttpMethod.Delete, restRoot + "/rest/networkconf/" + Uri.EscapeDataString(id), null, csrf, action, ct);
                }
                case "fetch":
                {
                    // "what" carries the HTTP verb and defaults to get; unrecognised verbs also
                    // fall back to GET in the switch below.
                    var verb = (SStr(args, "what") ?? "get").ToLowerInvariant();
                    var path = SStr(args, "path");
                    // path is appended to apiRoot, not baseUrl, so the /proxy/network prefix is
                    // added automatically after a UniFi OS login.
                    if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/")) return new ActionResult(false, "path (/…) requis");
                    var method = verb switch { "post" => HttpMethod.Post, "put" => HttpMethod.Put, "delete" => HttpMethod.Delete, _ => HttpMethod.Get };
                    var body = args?["body"] as JsonObject;
                    // The label, e.g. "fetch:post", appears in the success log and in error
                    // messages.
                    return await SendUnifiAsync(http, method, apiRoot + path, body == null ? null : (JsonObject)body.DeepClone(), csrf, "fetch:" + verb, ct);
                }
                default:
                    return new ActionResult(false, "Action inconnue : " + action);
            }
        }
        catch (TaskCanceledException) { return new ActionResult(false, "Délai dépassé (contrôleur injoignable ?)"); }
        catch (HttpRequestException e) { return new ActionResult(false, "Connexion impossible : " + e.Message); }
        catch (Exception e) { return new ActionResult(false, e.Message); }
    }

    // Login Network legacy (/api/login) avec repli UniFi OS (/api/auth/login).
    // Retourne (ok, err, apiRoot, csrf).
    private static async Task<(bool ok, string? err, string apiRoot, string? csrf)> LoginAsync(
        HttpClient http, string baseUrl, UnifiConfig cfg, CancellationToken ct)
    {
        // One credential object serves both login attempts.
        var cred = new { username = cfg.Username, password = cfg.Password, remember = true };
        using (var r1 = await http.PostAsJsonAsync(baseUrl + "/api/login", cred, ct))
        {
            // A successful first login keeps apiRoot equal to baseUrl.
            if (r1.IsSuccessStatusCode) return (true, null, baseUrl, ReadCsrf(r1));
            // Only 400 or 404 trigger the UniFi OS fallback; any other failure, such as 401, is
            // returned at once with its status code.
            if (r1.StatusCode != System.Net.HttpStatusCode.BadRequest && r1.StatusCode != System.Net.HttpStatusCode.NotFound)
                return (false, $"Login refusé (HTTP {(int)r1.StatusCode})", baseUrl, null);
        }
        using var r2 = await http.PostAsJsonAsync(baseUrl + "/api/auth/login", cred, ct);
        if (!r2.IsSuccessStatusCode) return (false, $"Login refusé (HTTP {(int)r2.StatusCode})", baseUrl, null);
        // After the fallback login, every REST call goes through the /proxy/network prefix.
        return (true, null, baseUrl + "/proxy/network", ReadCsrf(r2));
    }

    private static string? ReadCsrf(HttpResponseMessage resp)
    {
        // Header names are tried in order and the first non-empty value wins.
        foreach (var h in new[] { "X-CSRF-Token", "X-Csrf-Token", "X-Updated-CSRF-Token" })
            if (resp.Headers.TryGetValues(h, out var vals) && vals.FirstOrDefault() is { Length: > 0 } v) return v;
        // Otherwise the token is taken from a cookie, e.g. "csrf_token=abc; Path=/" yields "abc".
        // With neither, null is returned and requests go out without the header.
        if (resp.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            foreach (var c in cookies)
            {
                var m = System.Text.RegularExpressions.Regex.Match(c, @"csrf_token=([^;]+)");
                if (m.Success) return m.Groups[1].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Fails on a non-success status, or when the UniFi envelope has meta.rc == "error" even under
    /// HTTP 200. The error text prefers meta.msg, else the status code plus the first 160
    /// characters of the body. On success the body is returned, cut to 60000 characters.
    /// </summary>
    private async Task<ActionResult> SendUnifiAsync(HttpClient http, HttpMethod method, string url, JsonObject? body, string? csrf, string act, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(csrf)) req.Headers.TryAddWithoutValidation("X-Csrf-Token", csrf);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        string? rc = null, msg = null;
        // Parse failures are ignored, so for a non-JSON body rc stays null and only the HTTP
        // status decides.
        try { using var doc = JsonDocument.Parse(text); if (doc.RootElement.TryGetProperty("meta", out var meta)) { rc = Str(meta, "rc"); msg = Str(meta, "msg"); } } catch { /* non-JSON */ }
        if (!resp.IsSuccessStatusCode || rc == "error")
            return new ActionResult(false, act + " → " + (msg ?? $"HTTP {(int)resp.StatusCode} : {Trunc(text, 160)}"));
        _log.LogInformation("[unifi] action {Action} OK ({Method})", act, method);
        return new ActionResult(true, null, Trunc(text, 60000));
    }

    // GET d'un objet unique via l'enveloppe UniFi { data: [ {...} ] }.
    private async Task<(bool ok, string? err, JsonObject? obj)> GetOneAsync(HttpClient http, string? csrf, string url, CancellationToken ct)
    {
        // Returns a detached clone of the first element of data, so the caller can edit it and
        // send it back. Empty data or a non-object first element gives "objet introuvable".
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(csrf)) req.Headers.TryAddWithoutValidation("X-Csrf-Token", csrf);
        using var resp = await http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) return (false, $"HTTP {(int)resp.StatusCode}", null);
        try
        {
            if ((JsonNode.Parse(text) as JsonObject)?["data"] is JsonArray arr && arr.FirstOrDefault() is JsonObject o)
                return (true, null, (JsonObject)o.DeepClone());
            return (false, "objet introuvable", null);
        }
        catch (Exception e) { return (false, e.Message, null); }
    }

    /// <summary>
    /// Only JSON string values count; a missing key, a null object, or a number, boolean or nested
    /// value gives null.
    /// </summary>
    private static string? SStr(JsonObject? o, string k) => o is not null && o.TryGetPropertyValue(k, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Null or empty input gives ""; otherwise the first n characters, or the whole string if it is
    /// shorter.
    /// </summary>
    private static string Trunc(string? s, int n) => string.IsNullOrEmpty(s) ? "" : s.Substring(0, Math.Min(n, s.Length));

    private async Task<PollResult> PollIntegrationAsync(string baseUrl, UnifiConfig cfg, CancellationToken ct)
    {
        // The key is checked before any network call.
        if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            return new PollResult(false, "Clé API manquante (mode Integration)", new());
        using var http = MakeClient(cfg.VerifyTls, cookies: false);
        // The key goes into the default headers, so it is sent with both the sites and the devices
        // requests.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-API-KEY", cfg.ApiKey);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        var apiRoot = baseUrl + "/proxy/network/integration/v1";

        string? siteId = null;
        // Un site configuré (autre que « default ») doit exister : pas de repli sur un autre site.
        bool siteTrouve = string.IsNullOrEmpty(cfg.Site) || cfg.Site == "default";
        // At most 200 sites are requested, so a site outside that page cannot be matched.
        using (var sresp = await http.GetAsync(apiRoot + "/sites?limit=200", ct))
        {
            if (sresp.StatusCode == System.Net.HttpStatusCode.Unauthorized || sresp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return new PollResult(false, "Clé API refusée (401/403)", new());
            if (!sresp.IsSuccessStatusCode)
                return new PollResult(false, $"GET /sites → HTTP {(int)sresp.StatusCode}", new());
            using var sdoc = JsonDocument.Parse(await sresp.Content.ReadAsStringAsync(ct));
            if (sdoc.RootElement.TryGetProperty("data", out var sdata) && sdata.ValueKind == JsonValueKind.Array)
                foreach (var s in sdata.EnumerateArray()) {
                    var id = Str(s, "id"); var name = Str(s, "name") ?? Str(s, "internalReference");
                    // The first listed site is kept as the fallback; for Site "default" or empty,
                    // that first site is polled.
                    if (siteId is null) siteId = id;
                    // Matches by exact id, or case-insensitively by name or internalReference. The
                    // first match overrides the fallback and stops the scan.
                    if (!string.IsNullOrEmpty(cfg.Site) && cfg.Site != "default" &&
                        (cfg.Site == id || string.Equals(cfg.Site, name, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(cfg.Site, Str(s, "internalReference"), StringComparison.OrdinalIgnoreCase))) { siteId = id; siteTrouve = true; break; }
                }
        }
        // No sites at all is an error, even when no specific site was requested.
        if (siteId is null) return new PollResult(false, "Aucun site trouvé sur le contrôleur", new());
        // A named site that was not found fails instead of quietly polling the first site.
        if (!siteTrouve) return new PollResult(false, $"Site « {cfg.Site} » introuvable sur le contrôleur", new());

        var devices = new List<UnifiDevice>();
        // Devices are also requested with limit=200, one page only.
        using var dresp = await http.GetAsync(apiRoot + "/sites/" + siteId + "/devices?limit=200", ct);
        if (!dresp.IsSuccessStatusCode)
            return new PollResult(false, $"GET /devices → HTTP {(int)dresp.StatusCode}", new());
        using var ddoc = JsonDocument.Parse(await dresp.Content.ReadAsStringAsync(ct));
        if (ddoc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            foreach (var d in data.EnumerateArray()) {
                // Each field tries the Integration name first, then an alternative name. Entries
                // without a MAC are skipped, so every returned device has one.
                var mac = Str(d, "macAddress") ?? Str(d, "mac");
                if (string.IsNullOrEmpty(mac)) continue;
                devices.Add(new UnifiDevice {
                    mac = mac, id = Str(d, "id"), name = Str(d, "name"), model = Str(d, "model"),
                    type = Str(d, "type"), ip = Str(d, "ipAddress") ?? Str(d, "ip"),
                    state = Str(d, "state"), firmware = Str(d, "firmwareVersion") ?? Str(d, "version"),
                    adopted = Bool(d, "adopted"), uptime_sec = Long(d, "uptimeSec") ?? Long(d, "uptime"),
                    num_clients = Int(d, "clientsCount") ?? Int(d, "numClients")
                });
            }
        _log.LogInformation("[unifi] Integration API : {N} équipement(s) (site {Site})", devices.Count, siteId);
        return new PollResult(true, null, devices);
    }

    private async Task<PollResult> PollLegacyAsync(string baseUrl, UnifiConfig cfg, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cfg.Username) || string.IsNullOrWhiteSpace(cfg.Password))
            return new PollResult(false, "Identifiants manquants (mode legacy)", new());
        using var http = MakeClient(cfg.VerifyTls, cookies: true);
        // Login session (compte admin local).
        using (var login = await http.PostAsJsonAsync(baseUrl + "/api/login",
            new { username = cfg.Username, password = cfg.Password, remember = true }, ct))
        {
            // Unlike LoginAsync, this path tries only /api/login and has no UniFi OS fallback; any
            // non-success status ends the poll.
            if (!login.IsSuccessStatusCode)
                return new PollResult(false, $"Login refusé (HTTP {(int)login.StatusCode})", new());
        }
        var site = string.IsNullOrWhiteSpace(cfg.Site) ? "default" : cfg.Site;
        var devices = new List<UnifiDevice>();
        using (var dresp = await http.GetAsync(baseUrl + "/api/s/" + site + "/stat/device", ct))
        {
            if (!dresp.IsSuccessStatusCode)
                return new PollResult(false, $"GET stat/device → HTTP {(int)dresp.StatusCode}", new());
            using var ddoc = JsonDocument.Parse(await dresp.Content.ReadAsStringAsync(ct));
            if (ddoc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                foreach (var d in data.EnumerateArray()) {
                    var mac = Str(d, "mac");
                    if (string.IsNullOrEmpty(mac)) continue;
                    // A numeric state of 1 maps to "connected" and any other integer to "offline",
                    // e.g. 0 or 5. A missing or non-integer state leaves it null.
                    var state = Int(d, "state");
                    devices.Add(new UnifiDevice {
                        mac = mac, id = Str(d, "_id"), name = Str(d, "name") ?? Str(d, "hostname"),
                        model = Str(d, "model"), type = Str(d, "type"), ip = Str(d, "ip"),
                        state = state == 1 ? "connected" : (state.HasValue ? "offline" : null),
                        firmware = Str(d, "version"), adopted = Bool(d, "adopted"),
                        uptime_sec = Long(d, "uptime"), num_clients = Int(d, "num_sta"),
                        upgradable = Bool(d, "upgradable"), firmware_target = Str(d, "upgrade_to_firmware")
                    });
                }
            // Best-effort logout: the response is disposed and any error is ignored, so it cannot
            // turn a successful poll into a failure.
            try { (await http.PostAsync(baseUrl + "/api/logout", null, ct)).Dispose(); } catch { }
            _log.LogInformation("[unifi] Legacy API : {N} équipement(s) (site {Site})", devices.Count, site);
            return new PollResult(true, null, devices);
        }
    }

    /// <summary>
    /// These helpers return null when the key is missing or the value kind differs, so absent
    /// controller fields never throw.
    /// </summary>
    private static string? Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static bool? Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
    /// <summary>
    /// A number that is not an integer (e.g. 3.5) or does not fit in 32 bits gives null.
    /// </summary>
    private static int? Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    /// <summary>
    /// Same as Int but with a 64-bit range, so large uptime values still parse.
    /// </summary>
    private static long? Long(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;
}
