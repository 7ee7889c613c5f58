using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SyteVex;

/// <summary>
/// Client for the management server's agent API. It owns one HttpClient for all calls. Apart from
/// enrollment, every call needs an enrolled state and sends the agent token plus the device id.
/// Failures come back as null or false rather than exceptions, so callers must treat them as "try
/// later".
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Config _config;
    private readonly State _state;
    private readonly ILogger<ApiClient> _log;
    private readonly string _agentVersion;

    // Cache des identifiants TURN/ICE : valable (ttl annoncé − 5 min),
    // ou 55 min si le serveur n'annonce pas de ttl, avec un plancher de 1 min.
    private JsonElement? _iceEnCache;
    private DateTimeOffset _iceValideJusqua = DateTimeOffset.MinValue;
    private readonly object _iceVerrou = new();

    public ApiClient(Config config, State state, ILogger<ApiClient> log)
    {
        _config = config;
        _state = state;
        _log = log;
        // Three-part version (major.minor.build). It is sent in the User-Agent, with "0.0.0" when
        // the assembly carries no version.
        _agentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        // This 30 s limit applies to every call unless a shorter token is passed in.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SyteVex/" + _agentVersion);
    }

    public string AgentVersion => _agentVersion;

    public void Dispose() => _http.Dispose();

    public async Task<EnrollResponse?> EnrollAsync(EnrollRequest req, CancellationToken ct)
    {
        var url = _config.ServerUrl + "/api/agent/enroll";
        try
        {
            var resp = await _http.PostAsJsonAsync(url, req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read only for the log. Enrollment sends no Authorization
                // header.
                var body = await resp.Content.ReadAsStringAsync(ct);
                _log.LogError("Enroll a échoué {Code} : {Body}", (int)resp.StatusCode, body);
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<EnrollResponse>(ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Enroll exception");
            return null;
        }
    }

    public Task<bool> HeartbeatAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/heartbeat", payload, ct);

    // Mémorise un refus d'authentification renvoyé par le serveur (401/403) ;
    // toute réponse sous 400 l'efface.
    public bool AuthRefusee { get; private set; }

    private void NoterCodeAuth(System.Net.HttpStatusCode code)
    {
        // Only 401 and 403 set the flag, and only codes below 400 clear it. Other 4xx and 5xx
        // codes leave it as it was. Only the heartbeat with reply, the end-of-session report and
        // the command fetch update it.
        if (code == System.Net.HttpStatusCode.Unauthorized || code == System.Net.HttpStatusCode.Forbidden)
        {
            AuthRefusee = true;
        }
        else if ((int)code < 400)
        {
            AuthRefusee = false;
        }
    }

    public async Task<JsonElement?> HeartbeatWithReplyAsync(object payload, CancellationToken ct)
    {
        // Returns null before any network call when the agent is not enrolled, the same as a
        // failure.
        if (!_state.IsEnrolled) return null;
        var url = _config.ServerUrl + "/api/agent/heartbeat";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            NoterCodeAuth(resp.StatusCode);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Clone is needed because the JsonDocument is disposed at the end of the scope.
            // Without it, the returned element would point to freed memory.
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Heartbeat exception");
            return null;
        }
    }

    public Task<bool> InventoryAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/inventory", payload, ct);

    public Task<bool> AlertsAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/alerts", payload, ct);

    public Task<bool> MetricsAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/metrics", payload, ct);

    public Task<bool> PrintersAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/printers", payload, ct);

    public Task<bool> PackageResultAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/package-result", payload, ct);

    public Task<bool> UnifiLocalAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/unifi-local", payload, ct);

    public Task<bool> SnmpDevicesAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/snmp-devices", payload, ct);

    public Task<bool> VeeamLocalAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/veeam-local", payload, ct);

    public Task<bool> VbrLocalAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/vbr-local", payload, ct);

    public Task<bool> NetworkAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/network", payload, ct);

    public Task<bool> UsbEventsAsync(object payload, CancellationToken ct)
        => PostAuthedAsync("/api/agent/usb-events", payload, ct);

    public Task<bool> RemoteSessionConsentAsync(string sessionId, object payload, CancellationToken ct)
        => PostAuthedAsync($"/api/agent/remote-sessions/{sessionId}/consent", payload, ct);

    /// <summary>
    /// Pousse la réponse de consentement et renvoie immédiatement la
    /// réponse du serveur (décision courante).
    /// </summary>
    public async Task<JsonElement?> RemoteSessionConsentWithReplyAsync(string sessionId, object payload, CancellationToken ct)
    {
        if (!_state.IsEnrolled) return null;
        var url = _config.ServerUrl + $"/api/agent/remote-sessions/{sessionId}/consent";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Consent push (avec réponse) a échoué {Code}", (int)resp.StatusCode);
                return null;
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Consent push (avec réponse) exception");
            return null;
        }
    }

    public async Task<JsonElement?> GetRemoteConsentDecisionAsync(string sessionId, CancellationToken ct)
    {
        if (!_state.IsEnrolled) return null;
        var url = _config.ServerUrl + $"/api/agent/remote-sessions/{sessionId}/consent";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            // A 404 means there is no decision or no session. It returns null without logging,
            // unlike other failures.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogDebug("GetRemoteConsentDecision a échoué {Code}", (int)resp.StatusCode);
                return null;
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "GetRemoteConsentDecision exception");
            return null;
        }
    }

    public Task<bool> RemoteSessionActivityAsync(string sessionId, object payload, CancellationToken ct)
        => PostAuthedAsync($"/api/agent/remote-sessions/{sessionId}/activity", payload, ct);

    /// <summary>
    /// Signale au serveur que l'utilisateur du poste a mis fin aux sessions.
    /// via = origine de la fin ; at = instant de décision local (UTC, format "o") ;
    /// session_ids : au plus 50 sessions concernées ; arret_local_ok : vrai si
    /// l'arrêt local est déjà fait. Best effort : 2 essais de 5 s au plus chacun,
    /// puis null.
    /// </summary>
    public async Task<FinUtilisateurRendu?> FinUtilisateurAsync(
        string via,
        IReadOnlyList<string>? sessionIds,
        bool arretLocalOk,
        DateTimeOffset at,
        CancellationToken ct)
    {
        if (!_state.IsEnrolled) return null;
        // Only the first 50 ids are sent. A null or empty list leaves out "session_ids" entirely
        // instead of sending an empty array.
        var ids = sessionIds?.Take(50).ToArray();
        var payload = new Dictionary<string, object?>
        {
            ["via"] = via,
            ["arret_local_ok"] = arretLocalOk,
            ["at"] = at.UtcDateTime.ToString("o"),
        };
        if (ids is { Length: > 0 }) payload["session_ids"] = ids;
        for (var essai = 1; essai <= 2; essai++)
        {
            // A new request is built on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            var req = new HttpRequestMessage(HttpMethod.Post, _config.ServerUrl + "/api/agent/remote-sessions/fin-utilisateur")
            {
                Content = JsonContent.Create(payload),
            };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
            req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
            try
            {
                // The per-attempt token joins the caller's token with a 5 s limit, so one attempt
                // never waits for the 30 s client timeout. The catch filter below relies on this:
                // a cancel from the caller returns null at once, while a timeout from this token
                // counts as a failed attempt.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                var resp = await _http.SendAsync(req, cts.Token);
                NoterCodeAuth(resp.StatusCode);
                if (!resp.IsSuccessStatusCode)
                {
                    _log.LogWarning("Fin par l'utilisateur du poste refusée {Code} (essai {N}/2)", (int)resp.StatusCode, essai);
                    if (essai == 2) return null;
                }
                else
                {
                    var body = await resp.Content.ReadAsStringAsync(cts.Token);
                    using var doc = JsonDocument.Parse(body);
                    var racine = doc.RootElement;
                    // Only the array lengths are kept. A missing or non-array field counts as 0.
                    var fermees = racine.TryGetProperty("fermees", out var fe) && fe.ValueKind == JsonValueKind.Array ? fe.GetArrayLength() : 0;
                    var dejaCloses = racine.TryGetProperty("deja_closes", out var dc) && dc.ValueKind == JsonValueKind.Array ? dc.GetArrayLength() : 0;
                    DateTimeOffset? gardeJusquA = null;
                    // A timestamp without an offset is read as UTC, and the result is normalised
                    // to UTC. A missing or unparsable value leaves GardeJusquA null.
                    if (racine.TryGetProperty("garde_jusqu_a", out var gja) && gja.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(gja.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
                    {
                        gardeJusquA = parsed;
                    }
                    // Null when absent, not a number, or out of Int32 range (for example, 3.5 or
                    // 1e12).
                    int? gardeSec = racine.TryGetProperty("garde_sec", out var gs) && gs.ValueKind == JsonValueKind.Number && gs.TryGetInt32(out var gsInt)
                        ? gsInt
                        : null;
                    return new FinUtilisateurRendu(fermees, dejaCloses, gardeJusquA, gardeSec);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Fin par l'utilisateur du poste : exception (essai {N}/2)", essai);
                if (essai == 2) return null;
            }
        }
        return null;
    }

    public sealed record FinUtilisateurRendu(int Fermees, int DejaCloses, DateTimeOffset? GardeJusquA, int? GardeSec);

    /// <summary>
    /// Push opportuniste du journal de diagnostic. Best effort, pas de retry.
    /// Silence si pas enrôlé.
    /// </summary>
    public async Task<bool> LogsAsync(object payload, CancellationToken ct)
    {
        if (!_state.IsEnrolled) return false;
        var url = _config.ServerUrl + "/api/agent/logs";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Envoie un message de la barre QuickSupport au serveur. Best-effort.
    /// </summary>
    public async Task<bool> QuickSupportChatAsync(string corps, CancellationToken ct)
    {
        if (!_state.IsEnrolled) return false;
        var url = _config.ServerUrl + "/api/agent/quicksupport-chat";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new { body = corps }),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<JsonElement?> FetchCommandsAsync(CancellationToken ct)
    {
        if (!_state.IsEnrolled) return null;
        var url = _config.ServerUrl + "/api/agent/commands";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            NoterCodeAuth(resp.StatusCode);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("FetchCommands a échoué {Code}", (int)resp.StatusCode);
                return null;
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "FetchCommands exception");
            return null;
        }
    }

    public Task<bool> CommandResultAsync(string commandId, object payload, CancellationToken ct)
        => PostAuthedAsync($"/api/agent/commands/{commandId}/result", payload, ct);

    public async Task<JsonElement?> GetIceServersAsync(CancellationToken ct)
    {
        if (!_state.IsEnrolled) return null;

        // Jeu en cache encore valide → servi tout de suite, sans aller-retour serveur.
        var enCache = LireIceEnCache();
        if (enCache != null)
        {
            // Rafraîchissement en tâche de fond, sans bloquer l'appelant.
            _ = Task.Run(async () =>
            {
                try { await RafraichirIceAsync(CancellationToken.None); }
                catch { /* garde le jeu courant */ }
            }, CancellationToken.None);
            return enCache;
        }

        // With no valid cache, the caller waits for the full retry sequence: up to 3 calls with
        // 400 ms between them.
        return await RafraichirIceAsync(ct);
    }

    // Appel du serveur avec 3 essais espacés de 400 ms ; un refus 4xx arrête.
    private async Task<JsonElement?> RafraichirIceAsync(CancellationToken ct)
    {
        for (var essai = 1; essai <= 3; essai++)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, _config.ServerUrl + "/api/remote/ice-servers");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
            req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
            try
            {
                var resp = await _http.SendAsync(req, ct);
                if (resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync(ct);
                    using var doc = JsonDocument.Parse(body);
                    var element = doc.RootElement.Clone();
                    MemoriserIce(element);
                    if (essai > 1)
                        _log.LogInformation("[remote] Identifiants TURN obtenus au {Essai}e essai", essai);
                    return element;
                }
                // A 4xx response stops the attempts. 5xx responses, other non-success codes and
                // exceptions are retried.
                if ((int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500)
                {
                    // Refus définitif (autorisations) : inutile de marteler.
                    _log.LogWarning("GetIceServers refusé {Code}", (int)resp.StatusCode);
                    break;
                }
                _log.LogWarning("GetIceServers a échoué {Code} (essai {Essai}/3)", (int)resp.StatusCode, essai);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "GetIceServers exception (essai {Essai}/3)", essai);
            }
            if (essai < 3)
            {
                // A cancel during the pause falls back to the cached set, which may be null,
                // instead of throwing.
                try { await Task.Delay(400, ct); }
                catch (OperationCanceledException) { return LireIceEnCache(); }
            }
        }
        // Dernier jeu connu encore valide plutôt qu'une session morte.
        var enCache = LireIceEnCache();
        if (enCache != null)
            _log.LogWarning("[remote] Serveur injoignable pour les identifiants TURN → réutilisation du dernier jeu encore valide");
        return enCache;
    }

    // ttl absent → 3600. Marge 5 min avant expiration, plancher 60 s.
    private void MemoriserIce(JsonElement element)
    {
        var ttl = 3600;
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("ttl", out var ttlProp)
            && ttlProp.ValueKind == JsonValueKind.Number
            && ttlProp.TryGetInt32(out var ttlVal) && ttlVal > 0)
        {
            ttl = ttlVal;
        }
        // Example: ttl 3600 is valid for 3300 s. Without ttl, 3600 also gives 3300 s (55 min). A
        // ttl of 200 gives max(60, −100) = 60 s. A zero, negative, non-integer, text or null ttl
        // falls back to 3600.
        var validFor = Math.Max(60, ttl - 300);
        // The element and its expiry are written together under the lock, so a reader never pairs
        // a new set with an old deadline.
        lock (_iceVerrou)
        {
            _iceEnCache = element;
            // The deadline is counted from when the response was stored, not from when the server
            // issued the credentials.
            _iceValideJusqua = DateTimeOffset.UtcNow.AddSeconds(validFor);
        }
    }

    private JsonElement? LireIceEnCache()
    {
        lock (_iceVerrou)
        {
            // An expired entry stays in memory but is never returned.
            if (_iceEnCache != null && _iceValideJusqua > DateTimeOffset.UtcNow)
                return _iceEnCache;
            return null;
        }
    }

    /// <summary>
    /// Not enrolled logs a warning and returns false, so every wrapper above reports it as a failed
    /// send.
    /// </summary>
    private async Task<bool> PostAuthedAsync(string path, object payload, CancellationToken ct)
    {
        if (!_state.IsEnrolled)
        {
            _log.LogWarning("Skip POST {Path} : pas encore enrôlé", path);
            return false;
        }
        var url = _config.ServerUrl + path;
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        req.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The response body is logged to help diagnose rejected payloads. A success
                // returns true without reading the body.
                var body = await resp.Content.ReadAsStringAsync(ct);
                _log.LogWarning("POST {Path} a échoué {Code} : {Body}", path, (int)resp.StatusCode, body);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "POST {Path} exception", path);
            return false;
        }
    }
}
