using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote;

/// <summary>Hôte de l'indicateur de session : pipe nommé « PelnetraSeance_{GUID} ».
/// L'agent y pousse état/garde/terminée/pouls ; le helper y envoie « arret » quand
/// l'utilisateur clique « Mettre fin ». Le pipe fermé = l'indicateur disparaît.
/// Sécurité : le PID client du pipe (GetNamedPipeClientProcessId) doit être celui du helper.</summary>
[SupportedOSPlatform("windows")]
public sealed class SessionIndicatorHost : IAsyncDisposable
{
    /// <summary>Version minimale du Tray qui gère le mode --indicateur. En dessous :
    /// aucun indicateur.</summary>
    public static readonly Version VersionTrayMinimale = new(0, 4, 2);

    private readonly ILogger _log;
    private readonly string _pipeName;
    private readonly SemaphoreSlim _ecriture = new(1, 1);
    private NamedPipeServerStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private int? _helperPid;
    // Tenu dès le lancement : son handle réserve le PID au helper, même après sa sortie.
    private Process? _helper;
    private bool _avisFinEnvoye;
    private bool _disposed;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    public SessionIndicatorHost(ILogger log, uint sessionWindows)
    {
        _log = log;
        SessionWindows = sessionWindows;
        // The "N" format gives 32 hex digits with no hyphens, so each host gets its own
        // hard-to-guess pipe name.
        _pipeName = "PelnetraSeance_" + Guid.NewGuid().ToString("N");
    }

    public uint SessionWindows { get; }

    /// <summary>Vrai tant que l'hôte n'est pas disposé et que le helper est connecté au pipe.</summary>
    public bool Vivant => !_disposed && (_pipe?.IsConnected ?? false);

    /// <summary>Appelé quand l'utilisateur clique « Mettre fin » dans l'indicateur.</summary>
    public Func<SessionIndicatorHost, Task>? SurArret { get; set; }

    /// <summary>Tentative de lancement de l'indicateur dans la session. FenetreAffichee = affiché ;
    /// sinon le motif de l'absence d'indicateur.</summary>
    public async Task<Issue> TrySpawnAsync(CancellationToken ct)
    {
        var trayExe = TrayLocator.ResoudreExe();
        if (trayExe is null) return Issue.TrayAbsent;
        try
        {
            var version = FileVersionInfo.GetVersionInfo(trayExe);
            // A missing FileVersion becomes "", which fails to parse and counts as too old.
            // Example: "0.4.1" is below 0.4.2, so no indicator.
            if (!Version.TryParse(version.FileVersion ?? "", out var v) || v < VersionTrayMinimale)
            {
                _log.LogInformation("[seance] Indicateur : Tray {V} sans mode indicateur (< {Min})" +
                                    " — aucun indicateur dans la session {Sid}", version.FileVersion ?? "?",
                                    VersionTrayMinimale, SessionWindows);
                return Issue.TrayTropVieux;
            }
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "[seance] Indicateur : version du Tray illisible — aucun indicateur");
            return Issue.TrayTropVieux;
        }

        var security = new PipeSecurity();
        // Everyone gets read/write and attribute rights, but not FullControl. The helper runs as
        // the logged-in user and needs only these rights to connect. Full control stays with
        // LocalSystem.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
            PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
            System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

        // With one server instance, a second client cannot attach once the helper has connected.
        _pipe = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 8192, security);

        _helperPid = UserSessionImpersonator.CreateProcessInUserSession(
            SessionWindows, trayExe, "--indicateur " + _pipeName, _log);
        if (_helperPid is null)
        {
            _log.LogInformation("[seance] Indicateur : spawn impossible dans la session {Sid}" +
                                " — aucun indicateur", SessionWindows);
            // No helper exists, so only the pipe needs closing.
            await FermerPipeAsync();
            return Issue.PasDUtilisateur;
        }
        try { _helper = Process.GetProcessById(_helperPid.Value); _ = _helper.SafeHandle; }
        catch { /* déjà sorti */ }

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10 s limit is linked to ct. A timeout and a caller cancel both land in the catch
            // below as PasDUtilisateur.
            connectCts.CancelAfter(TimeSpan.FromSeconds(10));
            await _pipe.WaitForConnectionAsync(connectCts.Token);
        }
        catch (OperationCanceledException)
        {
            _log.LogWarning("[seance] Indicateur : helper jamais connecté (session {Sid}) — aucun indicateur",
                            SessionWindows);
            // The helper was started but never connected, so it is killed rather than left running
            // in the user's session.
            TuerHelper();
            await FermerPipeAsync();
            return Issue.PasDUtilisateur;
        }

        // Vérification OBLIGATOIRE : GetNamedPipeClientProcessId doit = PID helper.
        uint clientPid = 0;
        var isIdValid = false;
        try { isIdValid = GetNamedPipeClientProcessId(_pipe.SafePipeHandle.DangerousGetHandle(), out clientPid); }
        catch (Exception e) { _log.LogWarning(e, "[seance] Indicateur : GetNamedPipeClientProcessId a échoué"); }
        // The pipe ACL lets any local user open the pipe, so this PID match is what ties the link
        // to the helper just spawned. A failed lookup counts as a mismatch. Either case kills the
        // helper and closes the pipe.
        if (!isIdValid || (int)clientPid != _helperPid.Value)
        {
            _log.LogWarning("[seance] Indicateur : client pipe INATTENDU PID={Pid} (attendu {Attendu})" +
                            " — refus de sécurité, pas de fenêtre", clientPid, _helperPid);
            TuerHelper();
            await FermerPipeAsync();
            return Issue.RefusSecurite;
        }

        // leaveOpen keeps the pipe alive when the reader or writer is disposed. The pipe is closed
        // separately in FermerPipeAsync.
        _reader = new StreamReader(_pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        // No BOM, so the first line the helper reads is plain JSON. AutoFlush sends each message
        // as soon as it is written.
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        _ = Task.Run(() => BoucleLectureAsync(ct));

        _log.LogInformation("[seance] Indicateur affiché dans la session Windows {Sid} (PID {Pid})",
                            SessionWindows, _helperPid);
        return Issue.FenetreAffichee;
    }

    /// <summary>Pousse la liste des interventions (état affiché par l'indicateur).
    /// Ne lève pas (pipe cassé = helper mort).</summary>
    public Task EnvoyerEtatAsync(IReadOnlyList<SeanceAffichee> intervenants)
        => EcrireAsync(JsonSerializer.Serialize(new
        {
            t = "etat",
            interventions = intervenants.Select(i => new { nom = i.Nom, depuis = i.Depuis.UtcDateTime.ToString("o") }).ToArray(),
            spawnSessionId = SessionWindows,
        }));

    /// <summary>Avis de fin : le helper quitte seul après l'avoir affiché.</summary>
    public async Task EnvoyerTermineeAsync(DateTimeOffset heure, string motif)
    {
        // The flag is set before the write, so DisposeAsync waits for the helper even if this
        // write fails.
        _avisFinEnvoye = true; // le dispose attend le helper dans la session
        await EcrireAsync(JsonSerializer.Serialize(new
        {
            t = "terminee",
            heure = heure.ToLocalTime().ToString("o"), // helper côté utilisateur : heure locale
            motif,
        }));
    }

    public Task EnvoyerGardeAsync(int sec, DateTimeOffset jusquA)
        => EcrireAsync(JsonSerializer.Serialize(new
        {
            t = "garde",
            sec,
            jusquA = jusquA.ToLocalTime().ToString("o"), // helper : heure locale
        }));

    public Task EnvoyerPoulsAsync() => EcrireAsync("{\"t\":\"pouls\"}");

    private async Task EcrireAsync(string ligne)
    {
        if (_writer is null || _disposed) return; // scellé pendant le dispose asynchrone
        await _ecriture.WaitAsync();
        try
        {
            await _writer.WriteLineAsync(ligne);
        }
        catch
        {
            // helper mort / pipe cassé : rien de critique côté serveur
        }
        finally
        {
            // Dispose can free the semaphore while a write is still pending, so Release may throw
            // ObjectDisposedException.
            try { _ecriture.Release(); }
            catch (ObjectDisposedException) { /* scellé pendant un dispose */ }
        }
    }

    private async Task BoucleLectureAsync(CancellationToken ct)
    {
        try
        {
            // A null line means the helper closed its end, and the loop ends.
            while (_reader is not null && await _reader.ReadLineAsync(ct) is { } ligne)
            {
                string? type = null;
                try
                {
                    using var doc = JsonDocument.Parse(ligne);
                    if (doc.RootElement.TryGetProperty("t", out var t)) type = t.GetString();
                }
                catch { continue; }

                if (type == "arret")
                {
                    _log.LogInformation("[seance] « Mettre fin » cliqué dans la session Windows {Sid}", SessionWindows);
                    // The handler is copied once, so a later change to SurArret does not affect
                    // this stop.
                    var surArret = SurArret;
                    if (surArret is not null)
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await surArret(this);
                            }
                            catch (Exception e)
                            {
                                _log.LogError(e, "[seance] Traitement de l'arrêt utilisateur");
                            }
                        });
                }
            }
        }
        catch (OperationCanceledException) { /* arrêt normal */ }
        catch { /* pipe cassé : l'indicateur meurt avec la session */ }
    }

    private void TuerHelper()
    {
        try
        {
            // A helper that has exited is left alone; its PID may already belong to another process.
            if (_helper is { HasExited: false }) _helper.Kill();
        }
        catch { /* déjà mort */ }
    }

    private async Task FermerPipeAsync()
    {
        // Reader and writer are released before the pipe they wrap. Each step swallows errors, so
        // a broken pipe still gets cleaned up.
        try { _reader?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        _reader = null;
        _writer = null;
        if (_pipe is null) return;
        try { await _pipe.DisposeAsync(); } catch { }
        _pipe = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set first, so a repeated dispose does nothing and EcrireAsync stops taking new lines.
        _disposed = true;
        // L'avis de fin est déjà posté : on laisse au helper jusqu'à 25 s pour quitter seul.
        if (_avisFinEnvoye && _helper is { } ph)
        {
            try
            {
                // The helper gets up to 25 s to show the end notice and exit by itself. After
                // that, TuerHelper below kills it anyway.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                try { await ph.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException) { }
            }
            catch { /* helper déjà parti */ }
        }
        TuerHelper();
        _helper?.Dispose();
        await FermerPipeAsync();
        _ecriture.Dispose();
    }

    public enum Issue
    {
        FenetreAffichee,
        /// <summary>Pas de Tray : aucun indicateur.</summary>
        TrayAbsent,
        /// <summary>Tray trop ancien pour le mode indicateur, ou version illisible : aucun indicateur.</summary>
        TrayTropVieux,
        /// <summary>Spawn impossible dans la session, ou helper jamais connecté : personne à qui
        /// montrer l'indicateur.</summary>
        PasDUtilisateur,
        /// <summary>Refus de sécurité : client pipe d'un PID inattendu.</summary>
        RefusSecurite,
    }
}

/// <summary>État d'UNE intervention de session (nom, depuis quand).</summary>
public sealed record SeanceAffichee(string Nom, DateTimeOffset Depuis);
