using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace SyteVex.Update;

/// <summary>
/// Client d'un canal Phoenix (protocole v1, trames JSON {topic, event, payload, ref}) de
/// Supabase Realtime : socket sur /realtime/v1/websocket, join d'un topic, heartbeat
/// périodique, broadcasts distribués par nom d'événement, et état de la liaison.
/// </summary>
public sealed class SupabaseRealtimeClient : IAsyncDisposable
{
    // Heartbeat Phoenix ; sans réponse au suivant, la liaison est tenue pour morte.
    private const int HeartbeatMs = 25_000;
    // Délai de connexion + réponse au join.
    private const int DelaiJoinMs = 10_000;

    private readonly Uri _uri;
    private readonly ILogger _log;
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _envoi = new(1, 1);
    private readonly Dictionary<string, Action<JsonElement>> _handlers = new(StringComparer.Ordinal);
    private readonly TaskCompletionSource<JsonElement> _reponseJoin = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _canal = "";
    private string _refJoin = "";
    private volatile string? _refHeartbeat; // heartbeat en attente de réponse
    private int _ref;
    private long _dernierTick;
    private volatile bool _vivant;
    private string? _cause;
    private int _ferme;
    private Task? _reception, _battement;

    /// <summary>VRAI tant que le canal est joint et que la liaison n'a pas été perdue.</summary>
    public bool EstVivant => _vivant;
    /// <summary>Environment.TickCount64 de la dernière trame reçue du serveur (réponses de heartbeat comprises).</summary>
    public long DernierMessageCanalTick => Interlocked.Read(ref _dernierTick);
    /// <summary>Raison de la perte de liaison, null tant qu'elle est vivante.</summary>
    public string? CauseDePerte => Volatile.Read(ref _cause);
    /// <summary>Millisecondes depuis la dernière trame reçue.</summary>
    public long SilenceMs => Environment.TickCount64 - DernierMessageCanalTick;

    /// <param name="url">Racine https (ou http) de l'instance : https://hote[:port].</param>
    public SupabaseRealtimeClient(string url, string anonKey, ILogger log)
    {
        _log = log;
        var racine = new Uri(url);
        _uri = new UriBuilder(racine)
        {
            Scheme = racine.Scheme == Uri.UriSchemeHttp ? "ws" : "wss",
            Path = "/realtime/v1/websocket",
            Query = "apikey=" + Uri.EscapeDataString(anonKey) + "&vsn=1.0.0",
        }.Uri;
    }

    /// <summary>Enregistre le handler d'un événement broadcast (reçoit le payload applicatif).</summary>
    public void OnBroadcast(string evenement, Action<JsonElement> handler) => _handlers[evenement] = handler;

    /// <summary>
    /// Ouvre la socket et joint <c>realtime:{topic}</c>. Jeton vide = accès avec la seule clé anonyme.
    /// Lève une exception si le serveur refuse le join ou ne répond pas à temps.
    /// </summary>
    public async Task JoinAsync(string topic, string accessToken, CancellationToken ct)
    {
        _canal = "realtime:" + topic;
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
        delai.CancelAfter(DelaiJoinMs);
        JsonElement reponse;
        try
        {
            await _ws.ConnectAsync(_uri, delai.Token);
            _reception = Task.Run(() => BoucleReceptionAsync(_cts.Token));
            var payload = new JsonObject
            {
                ["config"] = new JsonObject
                {
                    ["broadcast"] = new JsonObject { ["self"] = false },
                    ["presence"] = new JsonObject { ["key"] = "" },
                },
            };
            if (!string.IsNullOrEmpty(accessToken)) payload["access_token"] = accessToken;
            _refJoin = ProchainRef();
            await EnvoyerAsync(_canal, "phx_join", payload, _refJoin, delai.Token);
            reponse = await _reponseJoin.Task.WaitAsync(delai.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Pas d'OperationCanceledException vers l'appelant : elle signifie l'arrêt, pas un échec.
            throw new TimeoutException($"[realtime] Pas de réponse au join de {_canal} sous {DelaiJoinMs / 1000}s");
        }
        var statut = reponse.TryGetProperty("status", out var s) ? s.GetString() : null;
        if (statut != "ok")
            throw new InvalidOperationException($"[realtime] Join de {_canal} refusé ({statut}) : "
                + (reponse.TryGetProperty("response", out var r) ? r.GetRawText() : ""));
        _vivant = true;
        _battement = Task.Run(() => BoucleBattementAsync(_cts.Token));
    }

    private string ProchainRef() => Interlocked.Increment(ref _ref).ToString();

    private async Task EnvoyerAsync(string topic, string evenement, JsonObject payload, string reference, CancellationToken ct)
    {
        var trame = new JsonObject { ["topic"] = topic, ["event"] = evenement, ["payload"] = payload, ["ref"] = reference };
        var octets = Encoding.UTF8.GetBytes(trame.ToJsonString());
        await _envoi.WaitAsync(ct);
        try { await _ws.SendAsync(octets, WebSocketMessageType.Text, true, ct); }
        finally { _envoi.Release(); }
    }

    private async Task BoucleReceptionAsync(CancellationToken ct)
    {
        var tampon = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(tampon, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    Perdre($"socket fermée par le serveur ({_ws.CloseStatus} {_ws.CloseStatusDescription})".TrimEnd());
                    return;
                }
                message.Write(tampon, 0, r.Count);
                if (!r.EndOfMessage) continue;
                Interlocked.Exchange(ref _dernierTick, Environment.TickCount64);
                Traiter(message.GetBuffer().AsMemory(0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { Perdre("réception : " + ex.Message); }
    }

    private void Traiter(ReadOnlyMemory<byte> octets)
    {
        try
        {
            using var doc = JsonDocument.Parse(octets);
            var trame = doc.RootElement;
            var topic = trame.GetProperty("topic").GetString();
            var evenement = trame.GetProperty("event").GetString();
            var reference = trame.TryGetProperty("ref", out var rf) && rf.ValueKind == JsonValueKind.String ? rf.GetString() : null;
            var payload = trame.GetProperty("payload");
            switch (evenement)
            {
                case "phx_reply" when topic == _canal && reference == _refJoin:
                    _reponseJoin.TrySetResult(payload.Clone());
                    break;
                case "phx_reply" when topic == "phoenix" && reference == _refHeartbeat:
                    _refHeartbeat = null;
                    break;
                case "broadcast" when topic == _canal:
                    var nom = payload.TryGetProperty("event", out var e) ? e.GetString() : null;
                    if (nom != null && _handlers.TryGetValue(nom, out var handler))
                    {
                        var contenu = payload.TryGetProperty("payload", out var p) ? p.Clone() : default;
                        try { handler(contenu); }
                        catch (Exception ex) { _log.LogWarning(ex, "[realtime] Handler {Event} en échec", nom); }
                    }
                    break;
                case "phx_error" when topic == _canal:
                    Perdre("erreur du canal (phx_error)");
                    break;
                case "phx_close" when topic == _canal:
                    Perdre("canal fermé par le serveur (phx_close)");
                    break;
            }
        }
        catch (Exception ex) { _log.LogDebug("[realtime] Trame illisible ignorée : {Msg}", ex.Message); }
    }

    private async Task BoucleBattementAsync(CancellationToken ct)
    {
        try
        {
            while (_vivant)
            {
                await Task.Delay(HeartbeatMs, ct);
                if (_refHeartbeat != null)
                {
                    Perdre($"heartbeat sans réponse depuis {HeartbeatMs / 1000}s");
                    return;
                }
                _refHeartbeat = ProchainRef();
                await EnvoyerAsync("phoenix", "heartbeat", new JsonObject(), _refHeartbeat, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { Perdre("heartbeat : " + ex.Message); }
    }

    // Première cause retenue ; les suivantes (conséquences de la première) sont ignorées.
    private void Perdre(string cause)
    {
        _vivant = false;
        _reponseJoin.TrySetException(new WebSocketException(cause));
        if (Interlocked.CompareExchange(ref _cause, cause, null) == null)
            _log.LogDebug("[realtime] Liaison perdue sur {Canal} : {Cause}", _canal, cause);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _ferme, 1) == 1) return;
        Interlocked.CompareExchange(ref _cause, "client fermé", null);
        _vivant = false;
        try
        {
            // Fermeture propre si possible, bornée à 1 s.
            using var delai = new CancellationTokenSource(1000);
            await _envoi.WaitAsync(delai.Token);
            if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, delai.Token);
        }
        catch { }
        _cts.Cancel();
        try { await Task.WhenAll(new[] { _reception, _battement }.OfType<Task>()); } catch { }
        _ws.Dispose();
        _cts.Dispose();
    }
}
