using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote;

/// <summary>
/// Indicateur permanent de séance : un indicateur par session Windows, affiché par le Tray
/// de cette session, et un tube de commande par lequel le Tray demande l'arrêt.
/// </summary>
/// <remarks>
/// Le service ne peut rien afficher lui-même dans une session d'utilisateur : c'est le Tray,
/// installé et mis à jour par le MSI, qui affiche l'indicateur. La clé est la session Windows,
/// pas le compte. Une impossibilité durable espace les tentatives ; un échec passager est repris
/// peu après.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class IndicateurSeances : BackgroundService
{
    public const string NomPipeControle = "PelnetraSeanceControle";

    /// <summary>Motif transmis pour un arrêt demandé depuis le poste.</summary>
    private const string MotifUtilisateur = "utilisateur";

    /// <summary>Battement de l'indicateur.</summary>
    private const int BattementSec = 5;

    /// <summary>Reprise de l'avis de fin resté sans accusé.</summary>
    private const int ReprisesSec = 60;

    private readonly RemoteSessionManager _remote;
    private readonly ApiClient _api;
    private readonly ILogger<IndicateurSeances> _log;

    /// <summary>L'absence de Tray à jour n'est dite qu'une fois par exécution.</summary>
    private bool _trayVieuxDejaDit;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint Pipe, out uint ClientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

    /// <summary>
    /// All these dictionaries are keyed by Windows session id and read under _verrou. The only
    /// exception is _dernierMotif, which is written from events and protected by its own lock.
    /// </summary>
    private readonly Dictionary<uint, SessionIndicatorHost> _hotes = new();
    private readonly Dictionary<uint, string> _signatures = new();
    private readonly Dictionary<uint, DateTimeOffset> _prochainEssai = new();
    private readonly Dictionary<uint, string> _dernierMotif = new();
    private readonly Dictionary<uint, DateTimeOffset> _dernierArret = new();
    private readonly Dictionary<uint, List<string>> _idsParSession = new();
    private readonly HashSet<uint> _finEnCours = new();
    private readonly SemaphoreSlim _reprise = new(1, 1);
    private DateTimeOffset _prochaineReprise = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _verrou = new(1, 1);
    /// <summary>
    /// The maximum of 1 means several change events merge into a single wake-up. The 5-second wait
    /// still gives a heartbeat when there are no events.
    /// </summary>
    private readonly SemaphoreSlim _reveil = new(0, 1);

    public IndicateurSeances(RemoteSessionManager remote, ApiClient api, ILogger<IndicateurSeances> log)
    {
        _remote = remote;
        _api = api;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Hors Windows, rien à indiquer.
        if (!OperatingSystem.IsWindows()) return;

        _remote.SeancesChangees += Signaler;
        _remote.SeanceFermee    += NoterFermeture;

        // Le tube de commande est servi pendant toute la vie du service.
        var ecouteControle = Task.Run(() => BoucleControleAsync(ct));
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try { await _reveil.WaitAsync(TimeSpan.FromSeconds(BattementSec), ct); }
                catch (OperationCanceledException) { return; }

                try { await ReconcilierAsync(ct); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { _log.LogWarning(ex, "[seance] Réconciliation des indicateurs"); }

                // L'avis de fin resté sans accusé est repris périodiquement.
                if (DateTimeOffset.UtcNow >= _prochaineReprise)
                {
                    // The next retry time is set before the push, so a failing or slow push is
                    // retried only every ReprisesSec seconds.
                    _prochaineReprise = DateTimeOffset.UtcNow.AddSeconds(ReprisesSec);
                    try { await PousserFinAsync(ct); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { _log.LogWarning(ex, "[seance] Reprise de l'avis de fin au serveur"); }
                }
            }
        }
        finally
        {
            _remote.SeancesChangees -= Signaler;
            _remote.SeanceFermee    -= NoterFermeture;
            // Hosts are disposed under the lock so that a reconciliation or stop still in progress
            // does not change the dictionary during the loop.
            await _verrou.WaitAsync(CancellationToken.None);
            try
            {
                foreach (var hote in _hotes.Values)
                    try { await hote.DisposeAsync(); } catch { /* arrêt de service */ }
                _hotes.Clear();
            }
            finally { _verrou.Release(); }

            // The pipe loop is awaited last. It ends through the same token that ended this loop.
            try { await ecouteControle; } catch { /* arrêt de service */ }
        }
    }

    private void Signaler()
    {
        try { _reveil.Release(); }
        // Déjà un réveil en attente : les rafales sont regroupées sans en perdre.
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Retient le motif de fermeture donné pour une session Windows, puis réveille la boucle.
    /// </summary>
    private void NoterFermeture(uint? sessionWindows, string motif)
    {
        if (sessionWindows is { } sid)
            lock (_dernierMotif) _dernierMotif[sid] = motif;
        Signaler();
    }

    private async Task ReconcilierAsync(CancellationToken ct)
    {
        await _verrou.WaitAsync(ct);
        try
        {
            var sessions = _remote.Instantane();

            // Regroupées par SESSION WINDOWS. Rien sur une session = pas d'indicateur.
            var parSession = sessions
                .Where(s => s.SessionWindows is not null)
                .GroupBy(s => s.SessionWindows!.Value)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(s => s.Debut)
                          .Select(s => new SeanceAffichee(s.Intervenant, s.Debut))
                          .ToList());
            var idsCourants = sessions
                .Where(s => s.SessionWindows is not null)
                .GroupBy(s => s.SessionWindows!.Value)
                .ToDictionary(g => g.Key, g => g.Select(s => s.SessionId).ToList());
            var liveIds = new HashSet<string>(sessions.Select(s => s.SessionId), StringComparer.Ordinal);

            // Indicateurs devenus sans objet.
            foreach (var sid in _hotes.Keys.ToArray())
            {
                // A user stop for this session is running outside the lock. Its own finally
                // removes the host, so this pass leaves it alone and sends no second end notice.
                if (_finEnCours.Contains(sid))
                    continue;
                if (!parSession.ContainsKey(sid) || !_hotes[sid].Vivant)
                {
                    var hote = _hotes[sid];
                    // Séances de cette session encore vivantes ailleurs : la capture a changé.
                    int deplacees = _idsParSession.TryGetValue(sid, out var ids)
                        ? ids.Count(liveIds.Contains) : 0;

                    _hotes.Remove(sid);
                    _signatures.Remove(sid);
                    _idsParSession.Remove(sid);

                    // Indicateur perdu ou capture déplacée : ce n'est pas une fin d'intervention,
                    // l'indicateur est seulement refermé, sans avis de fin.
                    if (parSession.ContainsKey(sid) || deplacees > 0)
                    {
                        if (deplacees > 0 && !parSession.ContainsKey(sid))
                            _log.LogInformation("[seance] La session Windows capturée a changé : {N} séance(s) ont quitté la session {Sid} — indicateur fermé SANS avis de fin, la diffusion continue", deplacees, sid);
                        else
                            _log.LogInformation("[seance] Indicateur de la session {Sid} perdu (tube fermé) — nouvelle tentative", sid);
                        await hote.DisposeAsync();
                        continue;
                    }

                    // Motif transmis par le poste si la fermeture vient de lui, sinon "technicien".
                    string motifFinal;
                    // "technicien" is the default when NoterFermeture recorded no reason for this
                    // session.
                    lock (_dernierMotif) motifFinal = _dernierMotif.TryGetValue(sid, out var m) ? m : "technicien";

                    // L'avis de fin part tout de suite vers le poste ; la libération de l'hôte
                    // se fait à part et ne le retient pas.
                    try { await hote.EnvoyerTermineeAsync(DateTimeOffset.Now, motifFinal); }
                    catch { /* poste injoignable */ }

                    // Disposal runs in the background so that a slow host does not hold _verrou
                    // and delay the other sessions.
                    _ = Task.Run(async () =>
                    {
                        try { await hote.DisposeAsync(); }
                        catch { /* arrêt de service */ }
                    });
                }
            }

            foreach (var (sid, liste) in parSession)
            {
                if (_hotes.ContainsKey(sid)) continue;
                // Clearing the reason here means an old closing reason cannot be reused when a
                // later indicator for the same session closes. This runs even while the retry
                // delay below is still pending.
                lock (_dernierMotif) _dernierMotif.Remove(sid);      // nouvelle vie → motif à nouveau à jour
                // While the backoff set after a failed spawn is pending, no new attempt is made.
                if (_prochainEssai.TryGetValue(sid, out var essai) && DateTimeOffset.UtcNow < essai) continue;

                var hote = new SessionIndicatorHost(_log, sid);
                hote.SurArret = h => ArretUtilisateurAsync(h.SessionWindows, "indicateur", h);

                var issue = await hote.TrySpawnAsync(ct);
                if (issue != SessionIndicatorHost.Issue.FenetreAffichee)
                {
                    await hote.DisposeAsync();
                    // Backoff différencié : un tray absent ou périmé ne se répare pas en 30 s.
                    _prochainEssai[sid] = DateTimeOffset.UtcNow.Add(issue is SessionIndicatorHost.Issue.TrayTropVieux or SessionIndicatorHost.Issue.TrayAbsent
                        ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(30));
                    if (issue is SessionIndicatorHost.Issue.TrayTropVieux or SessionIndicatorHost.Issue.TrayAbsent)
                    {
                        // Dit une fois par exécution.
                        if (!_trayVieuxDejaDit)
                        {
                            _trayVieuxDejaDit = true;
                            _log.LogWarning("[seance] AUCUN INDICATEUR sur ce poste : {Issue}. Le Tray doit être en {Min} ou plus (il ne se met à jour qu'au MSI, l'agent toutes les 6 h). La promesse d'indicateur permanent du point 3 n'est pas tenue ici.",
                                issue, SessionIndicatorHost.VersionTrayMinimale);
                        }
                    }
                    else
                    {
                        _log.LogWarning("[seance] Indicateur non affiché dans la session {Sid} : {Issue}",
                            sid, issue);
                    }
                    continue;
                }

                _hotes[sid] = hote;
                _prochainEssai.Remove(sid);
                // A new host has received no state yet, so dropping the signature makes the loop
                // below send the full list.
                _signatures.Remove(sid);
                RemoteLog.Write("indicateur", $"indicateur ouvert dans la session Windows {sid} — {liste.Count} intervenant(s)");
            }

            foreach (var (sid, hote) in _hotes)
            {
                if (!parSession.TryGetValue(sid, out var liste)) continue;
                // The signature is each participant's name and start in UTC ticks, joined with
                // "|", for example "A@638…|B@638…". If it has not changed, only a heartbeat is
                // sent instead of the full state.
                var signature = string.Join("|", liste.Select(i => $"{i.Nom}@{i.Depuis.UtcTicks}"));
                if (_signatures.TryGetValue(sid, out var dejaEnvoye) && dejaEnvoye == signature)
                {
                    await hote.EnvoyerPoulsAsync();
                    continue;
                }
                await hote.EnvoyerEtatAsync(liste);
                _signatures[sid] = signature;
                _log.LogInformation("[seance] Indicateur session {Sid} : {N} intervenant(s) — {Noms}",
                    sid, liste.Count, string.Join(", ", liste.Select(i => i.Nom)));
            }

            // Only sessions with a live host keep their ids. On a later pass these ids tell a
            // moved capture apart from an ended intervention.
            foreach (var (sid, ids) in idsCourants)
                if (_hotes.ContainsKey(sid)) _idsParSession[sid] = ids;
        }
        finally { _verrou.Release(); }
    }

    /// <summary>
    /// Le poste s'arrête à la demande de son utilisateur (menu tray ou indicateur) : les séances
    /// de sa session Windows sont coupées localement, la garde est armée et le serveur avisé.
    /// Rend le nombre de séances coupées, l'heure de clôture et le délai de garde.
    /// </summary>
    private async Task<ArretRendu> ArretUtilisateurAsync(uint sessionWindows, string via, SessionIndicatorHost? hote)
    {
        await _verrou.WaitAsync();
        List<string> ciblees;
        int total;
        try
        {
            // A second request for the same session within 2 seconds of the last one is ignored.
            // This covers a tray menu stop and an indicator stop arriving together.
            if (_dernierArret.TryGetValue(sessionWindows, out var dernier) &&
                (DateTimeOffset.UtcNow - dernier).TotalSeconds < 2)
            {
                _log.LogDebug("[seance] Arrêt déjà en cours pour la session {Sid} — demande ignorée", sessionWindows);
                return new ArretRendu(0, null, null);
            }

            if (_finEnCours.Contains(sessionWindows))
            {
                _log.LogDebug("[seance] Arrêt déjà en cours pour la session {Sid} — demande ignorée", sessionWindows);
                return new ArretRendu(0, null, null);
            }

            _dernierArret[sessionWindows] = DateTimeOffset.UtcNow;
            var sessions = _remote.Instantane();
            total   = sessions.Count;
            ciblees = sessions.Where(s => s.SessionWindows == sessionWindows)
                              .Select(s => s.SessionId).ToList();
            var inconnues = sessions.Count(s => s.SessionWindows is null);
            if (inconnues > 0)
                _log.LogInformation("[seance] Arrêt session {Sid} : {N} séance(s) encore sans session Windows publiée — rien n'en est diffusé, elles ne sont pas coupées", sessionWindows, inconnues);
            // The flag is set only when something will really be cut. It is held until the finally
            // below, and it makes ReconcilierAsync skip this session.
            if (ciblees.Count > 0) _finEnCours.Add(sessionWindows);
        }
        finally { _verrou.Release(); }

        // Nothing to cut: no guard is armed and nothing is filed for the server.
        if (ciblees.Count == 0)
        {
            _log.LogInformation("[seance] Arrêt demandé pour la session Windows {Sid} : aucune séance à couper", sessionWindows);
            return new ArretRendu(0, null, null);
        }

        var heureLocale = DateTimeOffset.Now;
        try
        {
            // Borne de 5 s : au-delà, la coupure locale continue en arrière-plan.
            var coupure = _remote.StopPourSessionWindowsAsync(sessionWindows, MotifUtilisateur);
            // The cut is awaited for at most 5 seconds. The task is not cancelled, so it can
            // finish later, and the rest of the sequence still runs.
            if (await Task.WhenAny(coupure, Task.Delay(TimeSpan.FromSeconds(5))) != coupure)
                _log.LogWarning("[seance] Coupure locale non terminée en 5 s (session {Sid}) — on continue sans attendre", sessionWindows);
            else
                await coupure; // une coupure en échec lève ici : rien n'est annoncé comme coupé
            RemoteLog.Write("indicateur", $"arrêt par l'utilisateur du poste (session Windows {sessionWindows}, via {via}) — {ciblees.Count} séance(s) coupée(s) localement");

            // Garde de 15 min, annoncée aussi au poste.
            var echeance  = GardeAccord.Armer(_log, 900);
            // Seconds left until the guard deadline, rounded, with a minimum of 1. A deadline
            // 899.6 s away gives 900. If Armer returned a later deadline, the larger value is
            // reported.
            var gardeSec  = (int)Math.Max(1, Math.Round((echeance - DateTimeOffset.UtcNow).TotalSeconds));
            if (hote is not null)
            {
                try { await hote.EnvoyerTermineeAsync(heureLocale, MotifUtilisateur); }
                catch { /* poste injoignable */ }
                try { await hote.EnvoyerGardeAsync(gardeSec, echeance); }
                catch { /* poste injoignable */ }
            }

            // A null id list means every session was cut. It is used only when this Windows
            // session held all of the agent's sessions.
            RepriseFinUtilisateur.Deposer(via, ciblees.Count == total ? null : ciblees, heureLocale, _log);
            // The push to the server runs detached with no token, so the reply on the pipe never
            // waits on the network. Failed pushes stay filed and are retried by the main loop.
            _ = Task.Run(async () =>
            {
                try { await PousserFinAsync(CancellationToken.None); }
                catch (Exception ex) { _log.LogWarning(ex, "[seance] Avis de fin au serveur"); }
            }, CancellationToken.None);

            return new ArretRendu(ciblees.Count, heureLocale, gardeSec);
        }
        finally
        {
            await _verrou.WaitAsync();
            try
            {
                // The host is removed only if it is still the same instance that was passed in. A
                // newer host spawned meanwhile for this session stays in place.
                _finEnCours.Remove(sessionWindows);
                // Seul l'hôte encore en place pour cette session est retiré.
                if (hote is not null && _hotes.TryGetValue(sessionWindows, out var actuel) && ReferenceEquals(actuel, hote))
                {
                    _hotes.Remove(sessionWindows);
                    _signatures.Remove(sessionWindows);
                    _idsParSession.Remove(sessionWindows);
                    _ = Task.Run(async () =>
                    {
                        try { await hote.DisposeAsync(); }
                        catch { /* arrêt de service */ }
                    });
                }
            }
            finally { _verrou.Release(); }
            // Wakes the main loop so the indicators are reconciled right after the stop.
            Signaler();
        }
    }

    private sealed record ArretRendu(int Coupees, DateTimeOffset? Heure, int? GardeSec);

    /// <summary>
    /// Les arrêts que le serveur n'a pas encore enregistrés sont repris ici.
    /// </summary>
    private async Task PousserFinAsync(CancellationToken ct)
    {
        // La boucle principale et un arrêt peuvent pousser en même temps : un seul à la fois.
        if (!await _reprise.WaitAsync(0, ct)) return;
        try
        {
            foreach (var entree in RepriseFinUtilisateur.Lister(_log))
        {
            if (ct.IsCancellationRequested) return;
            var rendu = await _api.FinUtilisateurAsync(entree.Via, entree.Ids, true, RepriseFinUtilisateur.Instant(entree.Quand), ct);
            // A null reply counts as a failure. The entry is kept and the pass stops, so the
            // remaining entries wait for the next retry.
            if (rendu is null)
            {
                RepriseFinUtilisateur.NoterEchec(entree.Cle, _log);
                _log.LogWarning("[seance] Le serveur n'a pas pu être informé de l'arrêt (via {Via}) — la diffusion EST coupée sur le poste, l'avis sera réémis dans {Sec} s",
                    entree.Via, ReprisesSec);
                return;
            }

            RepriseFinUtilisateur.Retirer(entree.Cle, _log);
            _log.LogInformation("[seance] Arrêt utilisateur enregistré : {N} séance(s) fermée(s) côté serveur, {D} déjà close(s)",
                rendu.Fermees, rendu.DejaCloses);

            // Le délai de garde publié par le serveur prolonge la garde locale.
            if (rendu.GardeJusquA is { } fixes)
                GardeAccord.Etendre(fixes, _log);
            else
                _log.LogWarning("[seance] Le serveur n'a PAS posé le délai de garde (garde_jusqu_a null — migration 254 ?) : la garde LOCALE de l'agent court jusqu'à {Fin:u}, opposée au forçage comme à l'approbation à distance",
                    GardeAccord.Echeance());
        }
        }
        finally { _reprise.Release(); }
    }

    /// <summary>
    /// Tube de commande servi par le service tant qu'il tourne : un Tray relancé retrouve
    /// toujours quelqu'un en face.
    /// </summary>
    private async Task BoucleControleAsync(CancellationToken ct)
    {
        var ps = new PipeSecurity();

        // Tout utilisateur peut se connecter : c'est la session Windows de l'appelant
        // qui décide de ce qui est coupé. Seul le service crée des instances du tube.
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData |
            PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));
        // Le SERVICE sert ce tube.
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? serveur = null;
            try
            {
                // Up to 4 server instances may exist at once, so a client can connect while
                // another is still being served.
                serveur = NamedPipeServerStreamAcl.Create(
                    NomPipeControle, PipeDirection.InOut, 4,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    1024, 1024, ps);
                await serveur.WaitForConnectionAsync(ct);
                var accepte = serveur;
                // The accepted instance is handed to ServirControleAsync, which disconnects and
                // disposes it. Clearing the local keeps the finally block below from disposing a
                // pipe that is still being served.
                serveur = null;             // ← ne pas Dispose l'instance servie
                _ = Task.Run(() => ServirControleAsync(accepte, ct));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[seance] Tube de commande : nouvelle instance impossible");
                // If a new instance cannot be created, the loop waits 2 seconds before trying
                // again instead of looping without pause.
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                if (serveur is not null) { try { await serveur.DisposeAsync(); } catch { /* arrêt */ } }
            }
        }
    }

    /// <summary>
    /// Séquence : GetNamedPipeClientProcessId → ProcessIdToSessionId → arrêt de la session
    /// Windows de l'appelant — jamais l'identité du compte. 5 s bornent la lecture de la demande.
    /// </summary>
    private async Task ServirControleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            uint sessionAppelant;
            try
            {
                // The caller's Windows session is read from the pipe's client process. Its value
                // alone decides which session is stopped.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid) ||
                    !ProcessIdToSessionId(pid, out sessionAppelant))
                {
                    _log.LogWarning("[seance] Tube de commande : session Windows de l'appelant indéterminable — refus");
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[seance] Tube de commande : identification de l'appelant impossible — refus");
                return;
            }

            using var lecture = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Reading the request line is limited to 5 seconds. A client that connects and stays
            // silent is dropped.
            lecture.CancelAfter(TimeSpan.FromSeconds(5));
            // leaveOpen : le pipe est libéré plus bas, pas par le StreamReader.
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 1024, true);
            using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 1024, true)
            { AutoFlush = true };
            var ligne = await reader.ReadLineAsync(lecture.Token);
            // A null line means the client closed the pipe without sending anything, so there is
            // no reply.
            if (ligne is null) return;

            string? type = null;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(ligne);
                if (doc.RootElement.TryGetProperty("t", out var t)) type = t.GetString();
            }
            catch { /* json invalide — commande refusée ci-dessous */ }

            // Anything other than {"t":"arret"}, including invalid JSON, gets the unknown-command
            // reply.
            if (type != "arret")
            {
                await writer.WriteLineAsync("{\"ok\":false,\"raison\":\"commande_inconnue\"}");
                return;
            }

            // The host is passed along so that the stop can notify that session's indicator and
            // release it.
            SessionIndicatorHost? hote = await HoteAsync(sessionAppelant);
            var r = await ArretUtilisateurAsync(sessionAppelant, "menu_tray", hote);
            await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(new
            {
                ok = true,
                coupees = r.Coupees,
                heure = r.Heure?.ToString("o"),
                gardeSec = r.GardeSec,
            }));
        }
        catch (OperationCanceledException) { /* arrêt du service */ }
        catch (Exception ex) { _log.LogDebug(ex, "[seance] Tube de commande : client abandonné"); }
        finally
        {
            try { pipe.Disconnect(); } catch { /* déjà déconnecté */ }
            try { await pipe.DisposeAsync(); } catch { /* arrêt */ }
        }
    }

    private async Task<SessionIndicatorHost?> HoteAsync(uint sessionWindows)
    {
        await _verrou.WaitAsync();
        try { return _hotes.TryGetValue(sessionWindows, out var h) ? h : null; }
        finally { _verrou.Release(); }
    }
}
