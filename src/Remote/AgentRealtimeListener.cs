using System.Management;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SyteVex.Update;

namespace SyteVex.Remote;

/// <summary>
/// Background listener : maintient un canal Supabase Realtime dédié dans le
/// LocalSystem session, sur le topic <c>agent:{deviceId}</c>. Sur réception du
/// message applicatif <c>wake</c>, déclenche WakeReceived — le caller peut alors
/// réagir sans attendre le prochain CheckIn.
/// </summary>
public sealed class AgentRealtimeListener : IDisposable
{
    // Instance par défaut ; une cible reçue dans l'état (CibleReveil) prime sur ces valeurs.
    private const string SupabaseUrl = "https://realtime-instance.example";
    private const string AnonKey = "<SUPABASE_ANON_KEY>";

    private readonly State _state;
    private readonly ILogger<AgentRealtimeListener> _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _runTask;
    private SupabaseRealtimeClient? _client;
    private bool _disposed;

    /// <summary>Cible en vigueur : celle reçue dans l'état, à défaut l'instance par défaut.</summary>
    private State.CibleRealtime CibleCourante()
        => _state.CibleReveil ?? new State.CibleRealtime(SupabaseUrl, AnonKey);
    /// <summary>
    /// volatile because Pause and Resume run on caller threads while the loop polls the flag.
    /// </summary>
    private volatile bool _paused;

    /// <summary>Déclenché quand un message <c>wake</c> arrive sur notre canal.</summary>
    public event Action? WakeReceived;

    public AgentRealtimeListener(State state, ILogger<AgentRealtimeListener> log)
    {
        _state = state;
        _log = log;
    }

    public void Start()
    {
        if (_runTask != null) return;
        _runTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Ferme la WebSocket Supabase pendant une session WebRTC et suspend les reconnexions
    /// jusqu'à <see cref="Resume"/>.
    /// </summary>
    public void Pause()
    {
        if (_paused) return;
        _paused = true;
        _log.LogInformation("[realtime-listener] Pause (session WebRTC active)");
        // Dispose le client existant ; la boucle voit _paused et ne reconnecte pas.
        if (_client != null)
        {
            // The wait is capped at 2 s so Pause cannot block its caller for long. _client is
            // cleared even if disposal has not finished.
            try { _client.DisposeAsync().AsTask().Wait(2000); } catch { }
            _client = null;
        }
    }

    /// <summary>VRAI si le canal est joint, vivant et a reçu un message récemment.</summary>
    public bool CanalVivant
    {
        get
        {
            var c = _client;
            // _client is read once into c because the loop or Pause can null it meanwhile. With
            // ValiditePreuveMs at 400_000, no channel message for 400 s counts as dead even while
            // EstVivant holds.
            return !_paused && c != null && c.EstVivant
                && Environment.TickCount64 - c.DernierMessageCanalTick
                    < ValiditePreuveMs;
        }
    }

    /// <summary>Reprend l'écoute après une pause.</summary>
    public void Resume()
    {
        if (!_paused) return;
        _paused = false;
        _log.LogInformation("[realtime-listener] Resume (session terminée)");
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Attendre enrollment
        while (!ct.IsCancellationRequested && string.IsNullOrEmpty(_state.DeviceId))
        {
            try { await Task.Delay(5000, ct); }
            catch (OperationCanceledException) { return; }
        }
        var deviceId = _state.DeviceId!;
        _log.LogInformation("[realtime-listener] Démarrage pour device {DeviceId}", deviceId);

        // Backoff reconnexion : 2s → 60s
        int backoffSec = 2;
        while (!ct.IsCancellationRequested)
        {
            if (_paused)
            {
                // Skip toute tentative de connexion tant que la session remote est active.
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { return; }
                continue;
            }
            try
            {
                // L'adresse et la clé à utiliser sont lues ici, pas au démarrage : une cible reçue
                // prend effet au prochain passage ici.
                var cibleUtilisee = CibleCourante();
                _client = new SupabaseRealtimeClient(cibleUtilisee.Url, cibleUtilisee.AnonKey, _log);
                _client.OnBroadcast("wake", _ =>
                {
                    // A throwing subscriber is logged here so the exception cannot escape into the
                    // client's broadcast handling.
                    try { WakeReceived?.Invoke(); }
                    catch (Exception ex) { _log.LogWarning(ex, "[realtime-listener] WakeReceived handler crash"); }
                });

                await _client.JoinAsync($"agent:{deviceId}", "", ct);
                _log.LogInformation("[realtime-listener] Channel agent:{DeviceId} joint", deviceId);
                backoffSec = 2;

                while (!ct.IsCancellationRequested)
                {
                    try { await Task.Delay(5000, ct); }
                    catch (OperationCanceledException) { return; }
                    if (_paused) { break; }

                    var c = _client;
                    if (c == null) break;
                    // La cible a changé : la boucle recrée un client sur la nouvelle.
                    var nouvelle = _state.CibleReveil;
                    // A null CibleReveil never forces a reconnect. A client built on a received
                    // target stays on it until the link drops, and only the next pass falls back
                    // to the default instance.
                    if (nouvelle != null && nouvelle != cibleUtilisee)
                    {
                        _log.LogInformation(
                            "[realtime-listener] Nouvelle cible du canal de réveil ({Hote}) — reconnexion",
                            new Uri(nouvelle.Url).Host);
                        break;
                    }
                    // A lost link breaks out without backoff, so the next pass reconnects at once.
                    // The backoff only grows on exceptions.
                    if (!c.EstVivant)
                    {
                        _log.LogInformation(
                            "[realtime-listener] Liaison perdue : {Cause} — reconnexion (dernier message il y a {S}s)",
                            c.CauseDePerte, c.SilenceMs / 1000);
                        break;
                    }
                }
                if (_client != null) { try { await _client.DisposeAsync(); } catch { } _client = null; }
            }
            catch (OperationCanceledException)
            {
                // Arrêt pendant la jonction : le client de ce passage n'a pas été vu par Dispose.
                if (_client != null) { try { await _client.DisposeAsync(); } catch { } _client = null; }
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[realtime-listener] Disconnect, retry dans {S}s", backoffSec);
                if (_client != null) { try { await _client.DisposeAsync(); } catch { } _client = null; }
                try { await Task.Delay(TimeSpan.FromSeconds(backoffSec), ct); }
                catch (OperationCanceledException) { break; }
                // The delay doubles up to a cap of 60: 2, 4, 8, 16, 32, then 60 seconds per retry,
                // until a successful join resets it to 2.
                backoffSec = Math.Min(60, backoffSec * 2);
            }
        }
    }

    /// <summary>Âge au-delà duquel le canal n'est plus tenu pour vivant.</summary>
    private const int ValiditePreuveMs = 400_000;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first stops the loop from creating another client while the current one is
        // disposed.
        try { _cts.Cancel(); } catch { }
        try { _client?.DisposeAsync().AsTask().Wait(2000); } catch { }
        _cts.Dispose();
    }
}
