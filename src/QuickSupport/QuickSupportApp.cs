using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Inventory;
using SyteVex.Remote;

namespace SyteVex.QuickSupport;

/// <summary>
/// Orchestration de l'assistance à la volée (« support ephemere »).
///
/// Un vrai agent liste blanche, enrôlé de façon éphémère, avec le
/// RemoteSessionManager (ForceSkipConsent=true — pas de double consentement,
/// le code suffit) et l'AgentRealtimeListener.
/// Aucun nouveau chemin d'exécution.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class QuickSupportApp
{
    // Défaut intégré : un exe poussé via N-able hérite du serveur cible sans
    // avoir à le re-paramétrer. PELNETRA_SERVER_URL le surcharge pour les
    // déploiements on-prem.
    private const string DefaultServerUrl = "https://support.example";
    /// <summary>
    /// Minimum spacing between heartbeats, in seconds. The command poll period (2 s) is independent
    /// of it.
    /// </summary>
    private const int HeartbeatSec = 45;
    private const string MutexName = @"Local\PelnetraAssistanceQuickSupport";

    /// <summary>
    /// Case-insensitive, to match the OrdinalIgnoreCase comparisons used for chat_message and
    /// start_remote_session.
    /// </summary>
    private static readonly HashSet<string> CommandesAutorisees = new(StringComparer.OrdinalIgnoreCase)
    {
        "start_remote_session", "end_remote_session",
        "upload_file", "download_file", "list_files",
        "chat_message"
    };

    // (Ré)enrôlement éphémère avec le code. Retourne les idents +
    // le numéro court.
    private sealed record QsEnrollResponse(string device_id, string agent_token, string short_code);

    // HttpClient PARTAGÉ du processus : 1 seul handler (pool de connexions),
    // au lieu d'un par requête.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // Arrêt fiable de la boucle de commandes. Annulé à la fermeture (voir RunAsync).
    private readonly CancellationTokenSource _cts = new();

    // Signal entre SoumettreCode (thread UI WinForms) et l'orchestration
    // (thread-pool) : un code a été saisi.
    private readonly SemaphoreSlim _codeSaisi = new(0, 1);
    // Réveil anticipé de la boucle de commandes (signal realtime).
    private readonly SemaphoreSlim _wake = new(0, 1);

    private ILoggerFactory _lf = NullLoggerFactory.Instance;
    private ILogger _log = NullLogger.Instance;
    private string _machineId = "";
    // Le code saisi par l'utilisateur, mémorisé pour pouvoir se ré-enrôler
    // après une purge.
    private string _codeCourant = "";
    // Code reçu depuis l'UI (bouton Connexion). Écrit par SoumettreCode depuis le
    // thread UI avant le Release du sémaphore.
    private volatile string _codeEnAttente;

    private ApiClient _api = null!;
    private Config _config = null!;
    private State _state = null!;
    private RemoteSessionManager _remote = null!;
    private CommandExecutor _executor = null!;
    private AgentRealtimeListener? _realtime;
    private StatusWindow? _fenetre;
    private Mutex? _mutex;

    // Détache l'exe du terminal parent sous N-able : sans FreeConsole, tant que
    // le processus reste vivant (-wait, WinForms), la ligne de commande tourne
    // sans rendre la main (« l'invite ne revient pas »).
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    public static Task RunAsync(string code) => new QuickSupportApp().RunInternalAsync(code);

    private async Task RunInternalAsync(string code)
    {
        // Détache du terminal d'appel.
        try { FreeConsole(); } catch { }

        // Une seule instance à la fois : sinon chaque double-clic ouvre une
        // fenêtre + un processus distincts (plusieurs icônes, plusieurs
        // enrôlements éphémères concurrents). Le mutex de session est la
        // source d'autorité.
        bool createdNew;
        // initiallyOwned=true plus the Local\ prefix gives one instance per logon session; a
        // second launch sees createdNew=false, focuses the existing window and exits without
        // enrolling.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out createdNew);
        if (!createdNew)
        {
            try { StatusWindow.TryFocusExisting(); } catch { }
            return;
        }

        // Aucun journal, sans console visible : mode assistance immédiat.
        _lf = NullLoggerFactory.Instance;
        _log = _lf.CreateLogger("quicksupport");

        // Serveur : INTÉGRÉ au binaire (constante). La variable d'env reste une
        // surcharge explicite optionnelle (déploiement on-prem).
        var serveur = Environment.GetEnvironmentVariable("PELNETRA_SERVER_URL");
        // Empty or whitespace-only values fall back to the built-in server.
        if (string.IsNullOrWhiteSpace(serveur)) serveur = DefaultServerUrl;

        // A fresh GUID per process (32 hex digits, no dashes). It stays fixed for the life of the
        // process, so re-enrolment after a purge and the end signal all carry the same machine_id.
        _machineId = "qs-" + Guid.NewGuid().ToString("N");
        _config = new Config(_lf.CreateLogger<Config>(), serveur);
        _state = new State(_lf.CreateLogger<State>(), _machineId);
        _api = new ApiClient(_config, _state, _lf.CreateLogger<ApiClient>());

        _remote = new RemoteSessionManager(_lf.CreateLogger<RemoteSessionManager>(), _api)
        {
            ForceSkipConsent = true // code = consentement, pas de dialogue
        };
        var services = new ServicesCollector(_lf.CreateLogger<ServicesCollector>());
        var liveCache = new LiveDataCache(_lf.CreateLogger<LiveDataCache>(), services);
        _executor = new CommandExecutor(_lf.CreateLogger<CommandExecutor>(), services, _remote, liveCache, new AuditEventsReader(_lf.CreateLogger<AuditEventsReader>()));

        // Chat en direct : message serveur, affiché dans le panneau discret.
        _fenetre = new StatusWindow(
            () => _remote.IsActive,
            () => _cts.Cancel(),
            c => SoumettreCode(c),
            msg => EnvoyerChat(msg));

        // The "----" placeholder is shown until enrolment returns a short code.
        _fenetre.SetCode(string.IsNullOrWhiteSpace(code) ? "----" : code);
        _fenetre.SetStatus("Connexion au serveur…");
        // Starts in the connecting state. The orchestration switches to code entry itself if the
        // code is empty.
        _fenetre.SetNeedCode(false); // démarrage en orchestration ; transition dans Task.Run si pas de code

        // Orchestration : le code arrive soit du CLI soit du bouton Connexion.
        // Task.Run garde RunMessageLoop() sur le thread principal (requis WinForms).
        _ = Task.Run(() => OrchestrerAsync(code, _cts.Token));

        // Must run on the starting thread, because WinForms needs the message loop on the thread
        // that created the window.
        _fenetre.RunMessageLoop(); // bloque jusqu'à fermeture de la fenêtre

        // Arrêt propre : on ARRÊTE la boucle de commandes avant de sortir, sinon elle
        // continue et le processus ne quitte jamais.
        _cts.Cancel();
        // Stopping the remote session may hang, so closing waits for it at most 5 s.
        try { await Task.WhenAny(_remote.StopAsync(), Task.Delay(TimeSpan.FromSeconds(5))); } catch { }
        // Sent after the command loop is cancelled, so no further heartbeat can follow the end
        // signal.
        try { await EnvoyerFinAsync(); } catch { } // signale au serveur la fin de session éphémère
        try { _realtime?.Dispose(); } catch { }
        try { _mutex?.ReleaseMutex(); } catch { }
        // Fin de processus garantie : pas de thread non-daemon résiduel tenant l'exe.
        Environment.Exit(0);
    }

    /// <summary>Soumis par l'UI (bouton Connexion).
    /// Appelé depuis le thread UI WinForms : non bloquant.</summary>
    private void SoumettreCode(string code)
    {
        _codeEnAttente = code;
        // Maximum count is 1, so repeated clicks before the orchestration consumes the signal
        // throw SemaphoreFullException and are ignored. The field is still overwritten, so the
        // last code entered is the one read.
        try { _codeSaisi.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Attend le prochain code saisi par l'utilisateur dans l'UI.
    /// Méthode async : pas de thread bloqué pendant l'attente.</summary>
    private async Task<string?> AttendreCodeAsync(CancellationToken ct)
    {
        await _codeSaisi.WaitAsync(ct);
        // Reads the field only after the semaphore is acquired, which pairs with the
        // write-then-Release order in SoumettreCode.
        return _codeEnAttente;
    }

    /// <summary>
    /// Orchestration · enrôlement · boucle heartbeat + commandes.
    /// S'exécute en tâche de fond (thread-pool) pendant que RunMessageLoop
    /// bloque le thread principal WinForms. Toutes les mutations d'UI passent
    /// par StatusWindow.
    /// </summary>
    private async Task OrchestrerAsync(string? code, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (string.IsNullOrWhiteSpace(code))
                {
                    // Reached when no code came from the command line or after a failed attempt.
                    // The wait throws when cancellation is requested, which ends the
                    // orchestration.
                    _fenetre!.SetNeedCode(true);
                    _fenetre.SetStatus("Saisissez le code communiqué par votre technicien.");
                    code = await AttendreCodeAsync(ct);
                }
                else
                {
                    _fenetre!.SetStatus("Connexion au serveur…");
                    var enr = await EnrolerAsync(code, ct);
                    if (enr == null)
                    {
                        _fenetre.SetNeedCode(true);
                        _fenetre.SetStatus("Code invalide ou serveur injoignable. Réessayez.");
                        code = await AttendreCodeAsync(ct);
                    }
                    else
                    {
                        // Remembered only once the server accepts it, so re-enrolment after a
                        // purge reuses a code that is known to be good.
                        _codeCourant = code;
                        _state.Save(enr.device_id, enr.agent_token);
                        _fenetre.SetNeedCode(false);
                        // Shows the server's short code when one is given, otherwise the code that
                        // was typed.
                        _fenetre.SetCode(string.IsNullOrWhiteSpace(enr.short_code) ? code : enr.short_code);
                        _fenetre.SetStatus("Prêt. En attente d'un technicien.");
                        break;
                    }
                }
            }
            // The enrolment loop can also end because the window was closed. In that case nothing
            // is started.
            if (ct.IsCancellationRequested) return;

            DemarrerRealtime();

            // Heartbeat + commandes.
            await BoucleBattementCommandesAsync(ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogError(ex, "[quicksupport] orchestration");
        }
    }

    // --- Realtime ---

    /// <summary>
    /// (Ré)instancie et démarre l'AgentRealtimeListener contre l'état
    /// d'enrôlement courant. Appelé à l'initial et sur chaque ré-enrôlement
    /// post-purge afin que le réveil reprenne.
    /// </summary>
    private void DemarrerRealtime()
    {
        try { _realtime?.Dispose(); } catch { }
        // The previous listener is disposed first, so only one listener at a time feeds _wake.
        _realtime = new AgentRealtimeListener(_state, _lf.CreateLogger<AgentRealtimeListener>());
        // WakeReceived réveille la boucle de commandes, qui consomme le signal.
        _realtime.WakeReceived += () =>
        {
            // Raised from the listener's thread. A wake already pending is enough, so a full
            // semaphore is ignored.
            try { _wake.Release(); } catch (SemaphoreFullException) { }
        };
        try { _realtime.Start(); }
        catch (Exception rx) { _log.LogWarning(rx, "[quicksupport] realtime start"); }
    }

    /// <summary>
    /// Boucle heartbeat + commandes. Le heartbeat part au plus toutes les
    /// HeartbeatSec ; les commandes sont relevées toutes les 2 s ou au réveil
    /// realtime. Sur purge (heartbeat rejeté), on se ré-enrôle avec le code
    /// courant et on redémarre le listener realtime, sans nouveau code du
    /// technicien ; en cas d'échec, backoff exponentiel.
    /// </summary>
    private async Task BoucleBattementCommandesAsync(CancellationToken ct)
    {
        var dernierBattement = DateTime.MinValue;
        bool listenerEnPause = false;
        int backoffReenroll = 2;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Heartbeat coalescé : au plus toutes les HeartbeatSec.
                var maintenant = DateTime.UtcNow;
                // DateTime.MinValue makes the first pass send a heartbeat at once. After that one
                // goes out at most every 45 s, however often wakes arrive.
                if ((maintenant - dernierBattement).TotalSeconds >= HeartbeatSec)
                {
                    var etat = await BattreCoeurAsync(ct);
                    // Updated whatever the outcome (Ok, Erreur or Purge), so a failing server is
                    // retried only every HeartbeatSec, not on every 2 s pass.
                    dernierBattement = maintenant;
                    if (etat == HeartbeatEtat.Purge)
                    {
                        _fenetre!.SetStatus("Reconnexion…");
                        var reEnrol = await ReEnrolerAsync(ct);
                        if (reEnrol)
                        {
                            // The new listener was started unpaused, so the flag is cleared to
                            // match it.
                            listenerEnPause = false;
                            backoffReenroll = 2;
                            // Skips the command fetch and the wait so the next pass runs straight
                            // away with the new token. The heartbeat timer was just reset, so that
                            // pass goes directly to commands.
                            continue;
                        }
                        // Serveur down · backoff exponentiel (2s · 4s · … · 60s).
                        try { await Task.Delay(TimeSpan.FromSeconds(backoffReenroll), ct); }
                        catch (OperationCanceledException) { break; }
                        // Sequence 2, 4, 8, 16, 32, then capped at 60 s. It resets to 2 only after
                        // a successful re-enrolment.
                        backoffReenroll = Math.Min(60, backoffReenroll * 2);
                        continue;
                    }
                }

                await TraiterCommandesAsync(ct);

                // Pendant la session distante, le realtime est en pause.
                bool actif = _remote.IsActive;
                // Pause and Resume are called only on transitions of IsActive, tracked by
                // listenerEnPause, never on every pass.
                if (actif && !listenerEnPause)
                {
                    _realtime?.Pause();
                    listenerEnPause = true;
                }
                else if (!actif && listenerEnPause)
                {
                    _realtime?.Resume();
                    listenerEnPause = false;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[quicksupport] boucle");
            }

            // The 2 s timeout is the normal poll period; a realtime wake releases the semaphore
            // and cuts the wait short. The semaphore's maximum of 1 collapses several wakes into a
            // single extra pass.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(2), ct); } catch (OperationCanceledException) { break; }
        }
    }

    enum HeartbeatEtat { Ok, Purge, Erreur }

    /// <summary>
    /// Heartbeat coalescé. 200 OK · Purge si 401/404 (token rejeté · device
    /// purgé côté serveur) · erreur silencieuse.
    /// </summary>
    private async Task<HeartbeatEtat> BattreCoeurAsync(CancellationToken ct)
    {
        // Treated as a purge so the loop goes through re-enrolment rather than sending a heartbeat
        // with no token.
        if (!_state.IsEnrolled) return HeartbeatEtat.Purge;
        var msg = new HttpRequestMessage(HttpMethod.Post, $"{_config.ServerUrl}/api/agent/heartbeat")
        {
            Content = JsonContent.Create(new
            {
                uptime_sec = (int)(Environment.TickCount64 / 1000),
                agent_version = _api.AgentVersion
            })
        };
        // Identification de l'appareil par en-têtes.
        msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        msg.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        try
        {
            var r = await _http.SendAsync(msg, ct);
            if (r.IsSuccessStatusCode) return HeartbeatEtat.Ok;
            if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
                return HeartbeatEtat.Purge;
            return HeartbeatEtat.Erreur;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return HeartbeatEtat.Erreur; }
    }

    /// <summary>
    /// Ré-enrôle avec le code courant après une purge.
    /// Nouveau device_id + nouveau token · sauvegardés via _state.Save.
    /// Redémarre le realtime contre l'état frais.
    /// </summary>
    private async Task<bool> ReEnrolerAsync(CancellationToken ct)
    {
        // Empty until the first successful enrolment, so a purge seen before then cannot re-enrol.
        if (string.IsNullOrWhiteSpace(_codeCourant)) return false;
        var enrol = await EnrolerAsync(_codeCourant, ct);
        if (enrol == null) return false;
        _state.Save(enrol.device_id, enrol.agent_token);
        _fenetre!.SetCode(string.IsNullOrWhiteSpace(enrol.short_code) ? _codeCourant : enrol.short_code);
        _fenetre.SetStatus("Prêt. En attente d'un technicien.");
        // The old listener holds the previous device identity, so it is replaced against the
        // freshly saved state.
        DemarrerRealtime();
        return true;
    }

    // --- Commandes (liste blanche · exécuteur unique) ---

    private async Task TraiterCommandesAsync(CancellationToken ct)
    {
        var resp = await _api.FetchCommandsAsync(ct);
        // A null response compares as not true, so a failed fetch is handled like an empty list.
        if (resp?.TryGetProperty("commands", out var commands) != true
            || commands.ValueKind != JsonValueKind.Array || commands.GetArrayLength() == 0)
            return;

        foreach (var c in commands.EnumerateArray())
        {
            var id = c.TryGetProperty("id", out var i) ? i.GetString() : null;
            // Without an id no result can be reported, so the entry is dropped silently.
            if (string.IsNullOrEmpty(id)) continue;
            var type = c.TryGetProperty("type", out var t) ? t.GetString() : null;

            // A type outside the whitelist never reaches the executor. It is reported back as
            // failed so the technician sees the refusal.
            if (string.IsNullOrEmpty(type) || !CommandesAutorisees.Contains(type))
            {
                await _api.CommandResultAsync(id, new
                {
                    success = false,
                    exit_code = (int?)null,
                    output = (string?)null,
                    error = "Commande non autorisée en mode assistance",
                    started_at = DateTime.UtcNow.ToString("o")
                }, ct);
                _log.LogWarning("[quicksupport] commande refusée (hors liste blanche) : {Type}", type);
                continue;
            }
            // Message de chat : affiché dans le panneau du client. Accusé de
            // réception pour que le technicien voie la réception.
            if (string.Equals(type, "chat_message", StringComparison.OrdinalIgnoreCase))
            {
                // params or its fields may be missing. The chat is still acknowledged, and an
                // empty body is not displayed.
                string? corps = c.TryGetProperty("params", out var pp) && pp.TryGetProperty("corps", out var cb) ? cb.GetString() : null;
                string? auteur = c.TryGetProperty("params", out var pp2) && pp2.TryGetProperty("auteur_nom", out var ab) ? ab.GetString() : null;
                if (!string.IsNullOrWhiteSpace(corps))
                    _fenetre!.AjouterMessage(string.IsNullOrWhiteSpace(auteur) ? "Technicien" : auteur!, corps!);
                await _api.CommandResultAsync(id, new
                {
                    success = true,
                    exit_code = 0,
                    output = "affiché",
                    error = (string?)null,
                    started_at = DateTime.UtcNow.ToString("o")
                }, ct);
                continue;
            }
            // The window is marked active before the executor runs, so the UI reflects the session
            // while it is starting.
            if (string.Equals(type, "start_remote_session", StringComparison.OrdinalIgnoreCase))
                _fenetre!.ForcerActive();

            // Only whitelisted, non-chat types reach this line, and they all share the one
            // executor.
            var result = await _executor.ExecuteAsync(c, ct);
            await _api.CommandResultAsync(id, new
            {
                success = result.Success,
                exit_code = result.ExitCode,
                output = result.Output,
                error = result.Error,
                started_at = result.StartedAt
            }, ct);
        }
    }

    // Envoi du chat en arrière-plan (jamais bloquant depuis l'UI). Échec visible.
    private void EnvoyerChat(string corps)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Uses _cts.Token, so a send still in flight when the window closes is cancelled
                // quietly rather than reported as a failure.
                if (!await _api.QuickSupportChatAsync(corps, _cts.Token))
                    _fenetre!.AjouterMessage("Pelnetra", "Message non transmis — vérifiez la connexion.");
            }
            catch (OperationCanceledException) { }
            catch (Exception cx)
            {
                _log.LogWarning(cx, "[quicksupport] chat non transmis");
                _fenetre!.AjouterMessage("Pelnetra", "Message non transmis — vérifiez la connexion.");
            }
        });
    }

    // Éphémère : POST /api/agent/quicksupport-enroll · code + hostname + identité
    // de machine STABLE (_machineId). À la fermeture on envoie /quicksupport/end.
    private async Task<QsEnrollResponse?> EnrolerAsync(string code, CancellationToken ct)
    {
        try
        {
            var url = $"{_config.ServerUrl}/api/agent/quicksupport-enroll";
            var body = new { code, hostname = Environment.MachineName, machine_id = _machineId };
            var r = await _http.PostAsJsonAsync(url, body, ct);
            if (!r.IsSuccessStatusCode)
            {
                // Only the HTTP status is logged. The caller sees null for both a refusal and an
                // exception.
                _log.LogWarning("[quicksupport] enroll {Code} refusé", (int)r.StatusCode);
                return null;
            }
            // The server's JSON must use the snake_case property names of QsEnrollResponse.
            return await r.Content.ReadFromJsonAsync<QsEnrollResponse>(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[quicksupport] enroll exception");
            return null;
        }
    }

    // Fermeture éphémère : signale au serveur que la session est terminée
    // (offline dès maintenant). Délai court (5 s).
    private async Task EnvoyerFinAsync()
    {
        // A process that never enrolled has nothing to sign off.
        if (!_state.IsEnrolled) return;
        var msg = new HttpRequestMessage(HttpMethod.Post, $"{_config.ServerUrl}/api/agent/quicksupport/end")
        {
            Content = JsonContent.Create(new { machine_id = _machineId })
        };
        msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _state.AgentToken);
        msg.Headers.TryAddWithoutValidation("X-Device-Id", _state.DeviceId);
        // Separate 5 s limit, because _cts is already cancelled at this point.
        using var bref = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await _http.SendAsync(msg, bref.Token); } catch { }
    }
}
