using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace SyteVex.Remote;

/// <summary>
/// Sessions de prise en main : politique du poste, accord de l'utilisateur, pair WebRTC,
/// journal d'activité ; une session se termine par commande, par l'arrêt du service, par
/// l'utilisateur du poste (session Windows) ou quand la liaison tombe.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RemoteSessionManager
{
    // Durée d'affichage de la demande d'accord ; sans réponse, c'est un refus.
    private const int DelaiAccordSec = 60;

    private readonly ILogger<RemoteSessionManager> _log;
    private readonly ApiClient _api;
    private readonly object _verrou = new();
    private readonly Dictionary<string, Seance> _seances = new(StringComparer.Ordinal);

    public RemoteSessionManager(ILogger<RemoteSessionManager> log, ApiClient api)
    {
        _log = log;
        _api = api;
    }

    /// <summary>Assistance ponctuelle (QuickSupport) : le code vaut accord, pas de dialogue.</summary>
    public bool ForceSkipConsent { get; set; }

    public bool IsActive { get { lock (_verrou) return _seances.Count > 0; } }

    /// <summary>Une session s'ouvre ou se ferme.</summary>
    public event Action? SeancesChangees;
    /// <summary>Une session s'est fermée : session Windows capturée, motif.</summary>
    public event Action<uint?, string>? SeanceFermee;

    public sealed record SeanceInstantane(string SessionId, uint? SessionWindows, DateTimeOffset Debut, string Intervenant);

    private sealed class Seance
    {
        public Seance(ILogger log, string id, string intervenant, uint? sessionWindows, WebRtcPeer pair)
        {
            Id = id;
            Intervenant = intervenant;
            SessionWindows = sessionWindows;
            Pair = pair;
            Media = new SeanceMedia(log, id, pair, Activite, () => Interlocked.Increment(ref InjectionsRefusees));
        }

        public string Id { get; }
        public string Intervenant { get; }
        public uint? SessionWindows { get; }
        public DateTimeOffset Debut { get; } = DateTimeOffset.UtcNow;
        public WebRtcPeer Pair { get; }
        public SessionActivityLog Activite { get; } = new();
        public SeanceMedia Media { get; }
        public int InjectionsRefusees;
    }

    public IReadOnlyList<SeanceInstantane> Instantane()
    {
        lock (_verrou)
            return _seances.Values.Select(s => new SeanceInstantane(s.Id, s.SessionWindows, s.Debut, s.Intervenant)).ToList();
    }

    /// <summary>
    /// Ouvre une session depuis la commande start_remote_session : {session_id, sdp (offre du
    /// navigateur), technicien, sans_accord, auteur_client, candidates}. Rend l'answer SDP, ou le
    /// motif du refus.
    /// </summary>
    public async Task<(bool Ok, string Texte)> DemarrerAsync(JsonElement p, CancellationToken ct)
    {
        var sessionId = CommandExecutor.Texte(p, "session_id");
        var offre = CommandExecutor.Texte(p, "sdp");
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(offre))
            return (false, "session_id et sdp requis");
        var intervenant = CommandExecutor.Texte(p, "technicien") ?? "technicien";
        lock (_verrou)
            if (_seances.ContainsKey(sessionId)) return (false, $"Session {sessionId} déjà ouverte");

        // La politique du poste est relue à chaque session.
        var politique = VerrouLocal.Lire(_log);
        var motif = VerrouLocal.MotifRefus(politique, sessionId, intervenant, _log)
            ?? await AccordAsync(sessionId, intervenant, CommandExecutor.Booleen(p, "sans_accord"),
                CommandExecutor.Booleen(p, "auteur_client"), politique, ct);
        if (motif is not null)
        {
            RemoteLog.Write(sessionId, $"session refusée : {motif}");
            _log.LogWarning("[remote] Session {Id} refusée : {Motif}", sessionId, motif);
            return (false, motif);
        }

        var pair = new WebRtcPeer(_log, ServeursIce(await _api.GetIceServersAsync(ct)));
        string reponse;
        try
        {
            pair.EnableVideoTrack();
            reponse = await pair.AcceptOfferAsync(offre);
            if (p.TryGetProperty("candidates", out var cands) && cands.ValueKind == JsonValueKind.Array)
                foreach (var c in cands.EnumerateArray()) pair.AddIceCandidate(c);
        }
        catch (Exception ex)
        {
            await pair.DisposeAsync();
            _log.LogWarning(ex, "[remote] Offre refusée pour la session {Id}", sessionId);
            return (false, "Offre WebRTC refusée : " + ex.Message);
        }

        var seance = new Seance(_log, sessionId, intervenant, UserSessionImpersonator.GetActiveConsoleSessionId(), pair);
        pair.IceStateChanged += etat =>
        {
            if (etat is RTCIceConnectionState.failed or RTCIceConnectionState.closed)
                _ = TerminerAsync(sessionId, "liaison perdue");
        };
        lock (_verrou) _seances[sessionId] = seance;
        RemoteLog.Write(sessionId, $"session ouverte par {intervenant} (session Windows {seance.SessionWindows?.ToString() ?? "inconnue"})");
        _log.LogInformation("[remote] Session {Id} ouverte par {Intervenant}", sessionId, intervenant);
        seance.Media.Demarrer();
        SeancesChangees?.Invoke();
        return (true, reponse);
    }

    /// <summary>
    /// Accord de l'utilisateur du poste. Null = accordé ; sinon le motif du refus. Un forçage
    /// n'est admis que si la politique ne le neutralise pas et qu'aucune garde ne court ; une
    /// approbation à distance ne vaut que si la politique ne verrouille pas le poste.
    /// </summary>
    private async Task<string?> AccordAsync(string sessionId, string intervenant, bool sansAccord, bool auteurClient,
        VerrouLocal.Politique politique, CancellationToken ct)
    {
        if (ForceSkipConsent)
        {
            RemoteLog.Write(sessionId, "assistance ponctuelle : le code vaut accord");
            return null;
        }
        var garde = GardeActive();
        if (sansAccord)
        {
            if (garde)
                return "[garde] prise en main sans accord refusée : l'utilisateur du poste a arrêté les sessions";
            if (!VerrouLocal.NeutraliseForcage(politique, false, sessionId, intervenant, _log))
            {
                RemoteLog.Write(sessionId, "session forcée sans accord");
                return null;
            }
        }

        var debut = DateTime.UtcNow;
        await _api.RemoteSessionConsentWithReplyAsync(sessionId, new { status = "pending" }, ct);
        var dialogue = Task.Run(() => ConsentDialog.Ask(intervenant, DelaiAccordSec, _log, auteurClient), CancellationToken.None);
        string? approbation = null;
        while (!dialogue.IsCompleted && approbation is null)
        {
            await Task.WhenAny(dialogue, Task.Delay(2000, ct));
            ct.ThrowIfCancellationRequested();
            if (dialogue.IsCompleted) break;
            // Décision prise sur le serveur pendant que la demande est affichée.
            var d = await _api.GetRemoteConsentDecisionAsync(sessionId, ct);
            var decision = d is { } j ? CommandExecutor.Texte(j, "decision") : null;
            if (decision == "declined") return "demande annulée côté serveur";
            if (decision != "approved") continue;
            var par = CommandExecutor.Texte(d!.Value, "by") ?? "serveur";
            if (garde || GardeActive())
                _log.LogWarning("[remote] Approbation à distance de {Par} ignorée : garde en cours", par);
            else if (!VerrouLocal.NeutraliseApprobation(politique, sessionId, par, _log))
                approbation = par;
        }
        if (approbation is not null)
        {
            RemoteLog.Write(sessionId, $"accord donné à distance par {approbation}");
            return null;
        }

        ConsentDialog.ConsentResult resultat;
        try { resultat = (await dialogue).result; }
        catch (Exception ex)
        {
            // Demande impossible à afficher : refus par défaut.
            _log.LogWarning("[remote] Demande d'accord impossible : {Msg}", ex.Message);
            resultat = ConsentDialog.ConsentResult.Error;
        }
        var statut = resultat switch
        {
            ConsentDialog.ConsentResult.Accepted => "accepted",
            ConsentDialog.ConsentResult.Declined => "declined",
            ConsentDialog.ConsentResult.Timeout => "timeout",
            ConsentDialog.ConsentResult.NoUserSession => "no_user_session",
            _ => "error",
        };
        var rendu = await _api.RemoteSessionConsentWithReplyAsync(sessionId,
            new { status = statut, elapsed_sec = (int)(DateTime.UtcNow - debut).TotalSeconds }, ct);
        if (resultat != ConsentDialog.ConsentResult.Accepted) return $"accord de l'utilisateur non obtenu ({statut})";
        if (rendu is { } r && CommandExecutor.Texte(r, "decision") == "declined") return "demande annulée côté serveur";
        RemoteLog.Write(sessionId, "accord donné par l'utilisateur du poste");
        return null;
    }

    // Garde armée par l'utilisateur du poste (arrêt des sessions) : opposée au forçage et à l'approbation à distance.
    private static bool GardeActive() => GardeAccord.Echeance() > DateTimeOffset.UtcNow;

    /// <summary>Serveurs ICE du serveur : {iceServers: [{urls, username, credential}]} ; urls seul ou en liste.</summary>
    private static List<RTCIceServer> ServeursIce(JsonElement? reponse)
    {
        var liste = new List<RTCIceServer>();
        if (reponse is not { } r) return liste;
        var serveurs = r.ValueKind == JsonValueKind.Array ? r
            : r.ValueKind == JsonValueKind.Object && r.TryGetProperty("iceServers", out var s) ? s : default;
        if (serveurs.ValueKind != JsonValueKind.Array) return liste;
        foreach (var srv in serveurs.EnumerateArray())
        {
            if (!srv.TryGetProperty("urls", out var urls)) continue;
            var adresses = urls.ValueKind == JsonValueKind.Array
                ? urls.EnumerateArray().Select(u => u.GetString()) : new[] { urls.GetString() };
            foreach (var u in adresses.Where(u => !string.IsNullOrEmpty(u)))
                liste.Add(new RTCIceServer
                {
                    urls = u!,
                    username = CommandExecutor.Texte(srv, "username"),
                    credential = CommandExecutor.Texte(srv, "credential"),
                });
        }
        return liste;
    }

    /// <summary>Termine une session ; false si elle n'existe pas (ou plus).</summary>
    public async Task<bool> TerminerAsync(string sessionId, string motif)
        => await FermerToutesAsync(s => s.Id == sessionId, motif) > 0;

    /// <summary>Arrête toutes les sessions (fin du service ou de QuickSupport).</summary>
    public Task StopAsync() => FermerToutesAsync(_ => true, "arrêt de l'agent");

    /// <summary>Arrête les sessions qui capturent cette session Windows (arrêt par l'utilisateur du poste).</summary>
    public Task StopPourSessionWindowsAsync(uint sessionWindows, string motif)
        => FermerToutesAsync(s => s.SessionWindows == sessionWindows, motif);

    private async Task<int> FermerToutesAsync(Func<Seance, bool> filtre, string motif)
    {
        List<Seance> cibles;
        lock (_verrou)
        {
            cibles = _seances.Values.Where(filtre).ToList();
            foreach (var s in cibles) _seances.Remove(s.Id);
        }
        await Task.WhenAll(cibles.Select(s => FermerAsync(s, motif)));
        return cibles.Count;
    }

    private async Task FermerAsync(Seance s, string motif)
    {
        // Plus d'image ni d'entrée avant de fermer le pair.
        await s.Media.DisposeAsync();
        try { await s.Pair.DisposeAsync(); }
        catch (Exception ex) { _log.LogDebug(ex, "[remote] Fermeture du pair {Id}", s.Id); }
        var bilan = s.Activite.Snapshot(s.InjectionsRefusees);
        await _api.RemoteSessionActivityAsync(s.Id, new
        {
            motif,
            debut = s.Debut.ToString("o"),
            fin = DateTimeOffset.UtcNow.ToString("o"),
            activite = bilan,
        }, CancellationToken.None);
        RemoteLog.Write(s.Id, $"session fermée ({motif})");
        _log.LogInformation("[remote] Session {Id} fermée : {Motif}", s.Id, motif);
        SeanceFermee?.Invoke(s.SessionWindows, motif);
        SeancesChangees?.Invoke();
    }
}
