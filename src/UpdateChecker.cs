using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace SyteVex;

/// <summary>
/// The class depends on Windows-only pieces: the service, PowerShell and the Event Log in the swap
/// script.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UpdateChecker
{
    private readonly Config _config;
    private readonly State _state;
    private readonly ILogger<UpdateChecker> _log;
    private readonly HttpClient _http;
    /// <summary>
    /// This is the three-part form computed in the constructor. It is sent to the server and
    /// compared with every served version.
    /// </summary>
    private readonly string _currentVersion;

    /// <summary>
    /// <c>true</c> lorsque la dernière vérification a échoué : le serveur n'a pas
    /// répondu avec succès, ou une erreur est survenue pendant la mise à jour.
    /// </summary>
    public bool DerniereVerificationEnEchec { get; private set; }

    public UpdateChecker(Config config, State state, ILogger<UpdateChecker> log)
    {
        _config = config;
        _state  = state;
        _log    = log;
        // A single client with a five-minute timeout is shared by the version check and the binary
        // download.
        _http   = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Reprend, au démarrage du service, un échange de mise à jour resté inachevé :
    /// un fichier `.new` laissé à côté de l'exécutable courant.
    ///
    /// Ne relance l'échange qu'à coup sûr : fichier `.new` de taille non nulle,
    /// intégrité SHA-256 vérifiée contre la release que sert le serveur, et version
    /// servie différente de la version installée. Un fichier vide, non conforme ou
    /// identique à l'installée est supprimé ; sans empreinte de référence, il est
    /// laissé en place pour le cycle de mise à jour normal.
    /// </summary>
    /// <returns>`true` si l'échange a bien été relancé.</returns>
    public async Task<bool> ResumePendingUpdateIfAnyAsync(CancellationToken ct)
    {
        try
        {
            var currentExe = Process.GetCurrentProcess().MainModule?.FileName;
            if (currentExe is null) return false;
            var newExe = currentExe + ".new";
            if (!File.Exists(newExe)) return false;

            // An empty .new is deleted without contacting the server, so even an unreachable
            // server cannot keep a truncated download around.
            if (new FileInfo(newExe).Length == 0)
            {
                _log.LogInformation("Mise à jour en attente : fichier .new vide — supprimé");
                TryDelete(newExe);
                return false;
            }

            // With no reference checksum the file is kept rather than deleted. The next
            // CheckAndUpdateAsync overwrites it anyway through File.Create.
            var release = await FetchReleaseAsync(ct);
            if (release is null || string.IsNullOrEmpty(release.Sha256))
            {
                _log.LogWarning(
                    "Mise à jour en attente non reprise : empreinte de référence indisponible "
                    + "(serveur injoignable ou release sans checksum). Le fichier .new est conservé, "
                    + "le cycle de mise à jour normal reprendra la main.");
                return false;
            }

            var actual = await ComputeSha256Async(newExe, ct);
            // ComputeSha256Async always returns lowercase hex, so the reference is lowercased too.
            // An uppercase checksum from the server still matches.
            if (!string.Equals(actual, release.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
            {
                _log.LogError(
                    "Mise à jour en attente REFUSÉE : l'empreinte du fichier .new ne correspond pas à la release servie {Version} (attendu {Want}, obtenu {Got}). Fichier supprimé.",
                    release.Version, release.Sha256, actual);
                TryDelete(newExe);
                return false;
            }

            // Compared numerically, as IsNewer does: a served "1.2" with an installed "1.2.0" is the
            // same version and is not swapped in again.
            if (!IsNewer(release.Version, _currentVersion) && !IsNewer(_currentVersion, release.Version))
            {
                _log.LogInformation("Fichier .new identique à la version installée ({Version}) — nettoyé", _currentVersion);
                TryDelete(newExe);
                return false;
            }

            _log.LogInformation("Mise à jour en attente vérifiée (release {Version}, empreinte conforme) — reprise de l'échange", release.Version);
            // The tag only changes the script file name. "resume" and "swap" run the same script.
            LaunchSwapScript(currentExe, newExe, "resume");
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reprise de mise à jour en échec");
            return false;
        }
    }

    public async Task<bool> CheckAndUpdateAsync(CancellationToken ct)
    {
        // réinitialisé d'emblée pour que la valeur lue par l'appelant reflète bien CE cycle
        DerniereVerificationEnEchec = false;
        try
        {
            var release = await FetchReleaseAsync(ct);
            if (release is null) return false;

            // Only a strictly higher numeric version counts as newer. Served "1.10.0" against
            // installed "1.9.0" is newer because 10 > 9, which a plain string comparison would get
            // wrong.
            var serveurEstPlusRecent = IsNewer(release.Version, _currentVersion);
            // Retour arrière : version servie différente, strictement plus ancienne
            // que l'installée, ET le serveur l'a explicitement autorisée. Refusé par
            // défaut — un serveur compromis ne doit pas pouvoir redescendre un parc
            // jusqu'à une version connue pour ses failles.
            var retourArriere = release.AllowDowngrade
                && IsNewer(_currentVersion, release.Version)
                && !serveurEstPlusRecent;

            if (!serveurEstPlusRecent && !retourArriere)
            {
                _log.LogDebug("Déjà sur la version cible ({Current}, servie {Remote}, retour arrière autorisé={D})", _currentVersion, release.Version, release.AllowDowngrade);
                return false;
            }
            // Sans empreinte, n'importe quel contenu servi par le serveur deviendrait
            // l'exécutable du service — au lieu de sauter un cycle sans rien, on
            // refuse explicitement.
            if (string.IsNullOrEmpty(release.Sha256))
            {
                _log.LogError("Release {Version} servie SANS checksum_sha256 — mise à jour refusée. Republier la release avec son empreinte pour débloquer le parc.", release.Version);
                return false;
            }

            var sens = retourArriere ? "Retour arrière (version antérieure)" : "Nouvelle version";
            _log.LogInformation("{Kind} disponible : {Remote} (courante {Current}, obligatoire={M})", sens, release.Version, _currentVersion, release.Mandatory);

            // PowerShell doit être utilisable avant de télécharger : sans lui, le
            // script d'échange ne pourrait pas être lancé.
            var refus = await PowerShellWindows.SonderAsync(_log, ct);
            // The probe runs before the download so that a host without usable PowerShell does not
            // fetch a binary it could never swap in.
            if (refus is not null)
            {
                _log.LogError("Mise à jour vers {Remote} impossible, téléchargement évité : {Raison}. Réparer PowerShell ou le PATH système du poste, ou réinstaller l'agent par le MSI.", release.Version, refus);
                return false;
            }

            // Throwing here lands in the catch below, which sets DerniereVerificationEnEchec.
            var currentExe = Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("MainModule.FileName introuvable");
            var newExe = currentExe + ".new";

            _log.LogInformation("Téléchargement {Url} -> {Path}", release.DownloadUrl, newExe);
            // File.Create truncates any leftover .new from an earlier cycle before writing the new
            // download.
            await using (var http = await _http.GetStreamAsync(release.DownloadUrl, ct))
            await using (var fs = File.Create(newExe))
            {
                await http.CopyToAsync(fs, ct);
            }
            var size = new FileInfo(newExe).Length;
            _log.LogInformation("Téléchargement terminé : {Size} octets", size);

            // Integrity check
            var actual = await ComputeSha256Async(newExe, ct);
            // On a mismatch the file is deleted, so ResumePendingUpdateIfAnyAsync never finds an
            // unverified binary from this path.
            if (!string.Equals(actual, release.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
            {
                _log.LogError("Empreinte SHA-256 non conforme (attendu {Want}, obtenu {Got}). Mise à jour annulée.", release.Sha256, actual);
                TryDelete(newExe);
                return false;
            }
            _log.LogInformation("Empreinte conforme");

            // Returning true tells the caller the service is about to be stopped by the script, so
            // the agent should exit and release its executable.
            LaunchSwapScript(currentExe, newExe, "swap");
            _log.LogInformation("Script de mise à jour lancé en détaché. L'agent va se terminer pour permettre l'échange.");
            return true;
        }
        catch (Exception ex)
        {
            DerniereVerificationEnEchec = true;
            _log.LogError(ex, "UpdateChecker exception");
            return false;
        }
    }

    private async Task<ReleaseInfo?> FetchReleaseAsync(CancellationToken ct)
    {
        // device_id : l'identité durable servie à l'enrôlement, transmise pour que le
        // serveur distingue les machines. Optionnel : absent au tout-premier démarrage
        // avant enrôlement.
        var url = $"{_config.ServerUrl}/api/agent/version?current={Uri.EscapeDataString(_currentVersion)}&produit=pelnetra"
                + (string.IsNullOrEmpty(_state.DeviceId) ? "" : $"&device={Uri.EscapeDataString(_state.DeviceId)}");
        using var resp = await _http.GetAsync(url, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            _log.LogDebug("Aucune release publiée");
            return null;
        }
        if (!resp.IsSuccessStatusCode)
        {
            // Only a non-404 failure sets the flag. A 404 means nothing is published and is not
            // reported as a failed check.
            DerniereVerificationEnEchec = true;
            _log.LogWarning("Contrôle de version en échec {Code}", (int)resp.StatusCode);
            return null;
        }

        using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        var version = root.TryGetProperty("version", out var v) ? v.GetString() : null;
        var downloadUrl = root.TryGetProperty("download_url", out var u) ? u.GetString() : null;
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(downloadUrl))
        {
            _log.LogWarning("Réponse de version invalide");
            return null;
        }
        var sha   = root.TryGetProperty("checksum_sha256", out var s) ? s.GetString() : null;
        // GetBoolean throws if the JSON value is not a boolean. Callers catch this and treat it as
        // a failed check. An absent property means false.
        var must  = root.TryGetProperty("mandatory", out var mst) && mst.GetBoolean();
        var allow = root.TryGetProperty("allow_downgrade", out var ad) && ad.GetBoolean();
        // version and downloadUrl were checked non-empty just above. sha stays nullable and each caller
        // rejects it separately.
        return new ReleaseInfo(version!, downloadUrl!, sha, must, allow);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { _log.LogWarning("Suppression de {Path} impossible : {Msg}", path, ex.Message); }
    }

    private void LaunchSwapScript(string currentExe, string newExe, string tag)
    {
        var script = SelfUpdateScript(currentExe, newExe);
        // Script posé dans le dossier protégé « tmp » sous ProgramData, à défaut dans
        // le répertoire de l'exécutable courant.
        var tmp = Path.Combine(
            DroitsLocaux.DossierProtege("tmp", copierSiBesoin: true, _log)
                ?? Path.GetDirectoryName(currentExe)
                ?? throw new InvalidOperationException("Aucun dossier protégé pour le script de mise à jour"),
            $"pelnetra_update_{tag}_{Guid.NewGuid():N}.ps1");
        // The BOM makes Windows PowerShell read the script as UTF-8. Without it, non-ASCII
        // characters in the embedded paths would be read in the ANSI code page.
        File.WriteAllText(tmp, script, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var psi = new ProcessStartInfo
        {
            Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{tmp}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = System.Environment.SystemDirectory,
        };
        PowerShellWindows.Preparer(psi, _log);

        try
        {
            // Disposing only releases the process handle. The script keeps running after the agent
            // exits.
            using var _ = Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // The script is deleted when the launch fails, because nothing else would run it. The
            // rethrow reaches the caller's catch.
            TryDelete(tmp);
            throw new InvalidOperationException(
                "Échange de mise à jour impossible — " + PowerShellWindows.ExpliquerEchec(ex), ex);
        }
    }

    /// <summary>
    /// Purge les scripts de mise à jour éphémères (pelnetra_update_*.ps1) que des
    /// échanges passés auraient laissés derrière eux — sous ProgramData (tmp) et
    /// dans le répertoire du binaire.
    /// Balayage défensif : les points d'analyse (jonctions/liens symboliques)
    /// sont écartés — un script en cours d'utilisation garde simplement son
    /// fichier (Delete refusé, ignoré).
    /// </summary>
    public void NettoyerScriptsEchange()
    {
        var dossiers = new List<string>
        {
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Pelnetra", "tmp"),
        };
        try
        {
            // An unknown main module yields an empty path, and that empty result is not added, so
            // only the ProgramData folder is swept.
            var dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
            if (!string.IsNullOrEmpty(dir)) dossiers.Add(dir);
        }
        catch { }

        var supprimes = 0;
        foreach (var dossier in dossiers)
        {
            try
            {
                var info = new DirectoryInfo(dossier);
                // Reparse points are skipped so that the sweep never follows a junction or
                // symbolic link into another folder.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                foreach (var f in info.EnumerateFiles("pelnetra_update_*.ps1"))
                {
                    try
                    {
                        // Individual file errors, such as a script still in use, are ignored so
                        // that one locked file does not stop the rest of the sweep.
                        if ((f.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        f.Delete();
                        supprimes++;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug("Nettoyage des scripts de mise à jour dans {Dossier} : {Msg}", dossier, ex.Message);
            }
        }
        if (supprimes > 0)
            _log.LogInformation("Mise à jour : {N} ancien(s) script(s) d'échange supprimé(s)", supprimes);
    }

    /// <summary>Compare deux versions numériques pointées sans dépendre de System.Version.</summary>
    private static bool IsNewer(string remote, string local)
    {
        // Missing components count as 0, so "1.2" and "1.2.0" compare equal and neither is newer.
        // Equal versions return false.
        var r = ParseVersion(remote);
        var l = ParseVersion(local);
        for (int i = 0; i < Math.Max(r.Length, l.Length); i++)
        {
            int a = i < r.Length ? r[i] : 0;
            int b = i < l.Length ? l[i] : 0;
            if (a > b) return true;
            if (a < b) return false;
        }
        return false;
    }

    private static int[] ParseVersion(string v)
    {
        // Strip suffixes like -dev / +sha
        return v.Split('-', '+')[0]
            .Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0)
            .ToArray();
    }

    /// <summary>
    /// PowerShell script that:
    /// 1. Stops the tray first (if running) so it doesn't block the binary file
    /// 2. Stops the Windows Service
    /// 3. Retries file swap for up to 60 s in case the file is still locked
    /// 4. Falls back to Copy-Item if Move-Item keeps failing
    /// 5. Restarts the service and exits with detailed state
    ///
    /// Critical paths (failed swap) are logged in the Windows Event Log so the
    /// admin can debug a silent update failure.
    /// </summary>
    private static string SelfUpdateScript(string currentExe, string newExe) => $@"
# Mise a jour de l'agent Pelnetra - version durcie.
# Strategie defensive : arret explicite du Tray puis du service, nouvelle
# tentative pendant 60 s sur l'echange, repli Copy+Delete si Move-Item echoue
# (cas ou le binaire reste verrouille).
# Tous les evenements critiques sont journalises dans le journal Windows.
$ErrorActionPreference = 'Continue'
$svc      = 'SyteVex'
$current  = '{currentExe.Replace("'", "''")}'
$new      = '{newExe.Replace("'", "''")}'
$backup   = '{currentExe.Replace("'", "''")}.old'

function Log($lvl, $msg) {{
  try {{
    if ([System.Diagnostics.EventLog]::SourceExists('SyteVex')) {{
      [System.Diagnostics.EventLog]::WriteEntry('SyteVex', ""[update] $msg"", $lvl)
    }}
  }} catch {{}}
}}

Log 'Information' 'Self-update started'
Start-Sleep -Seconds 3   # laisse l'agent se terminer proprement

# 1. Arrete le Tray AVANT le service (il peut verrouiller le binaire principal)
try {{ Get-Process -Name 'PelnetraTray' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue }} catch {{}}

# 2. Arrete le service
try {{ Stop-Service -Name $svc -Force -ErrorAction Stop }} catch {{ Log 'Warning' ""Stop-Service: $_"" }}

# 3. Tue le processus si le gestionnaire de services n'a pas suffi
Start-Sleep -Seconds 2
try {{ Get-Process -Name 'SyteVex' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue }} catch {{}}

# 4. Nouvelle tentative pendant 60 s (renomme courant -> sauvegarde)
$swapped = $false
for ($i = 0; $i -lt 60; $i++) {{
  if (-not (Test-Path $current)) {{ $swapped = $true; break }}
  try {{
    Move-Item -Path $current -Destination $backup -Force -ErrorAction Stop
    $swapped = $true
    break
  }} catch {{ Start-Sleep -Seconds 1 }}
}}

# 5. Repli : Copy-Item au lieu de Move-Item si le fichier reste verrouille
if (-not $swapped) {{
  Log 'Warning' 'Move-Item current->backup echoue apres 60s, tentative Copy-Item'
  try {{
    Copy-Item -Path $new -Destination $current -Force -ErrorAction Stop
    Remove-Item -Path $new -Force -ErrorAction SilentlyContinue
    $swapped = $true
    Log 'Information' 'Copy-Item fallback OK'
  }} catch {{
    Log 'Error' ""Copy-Item fallback aussi echoue : $_""
  }}
}} else {{
  # Chemin normal : Move .new -> courant
  try {{
    Move-Item -Path $new -Destination $current -Force -ErrorAction Stop
  }} catch {{
    Log 'Error' ""Move .new->current echoue : $_""
    # Restaure depuis la sauvegarde pour ne pas laisser le service sans binaire
    if (Test-Path $backup) {{ Move-Item -Path $backup -Destination $current -Force -ErrorAction SilentlyContinue }}
    Start-Service -Name $svc -ErrorAction SilentlyContinue
    exit 4
  }}
  Remove-Item -Path $backup -Force -ErrorAction SilentlyContinue
}}

if (-not $swapped) {{
  Log 'Error' 'Update abandonne - redemarrage du service avec l ancien binaire'
  Start-Service -Name $svc -ErrorAction SilentlyContinue
  exit 2
}}

# 6. Demarre le service
try {{
  Start-Service -Name $svc -ErrorAction Stop
  Log 'Information' 'Self-update termine avec succes, service redemarre'
  exit 0
}} catch {{
  Log 'Error' ""Start-Service post-swap echoue : $_""
  exit 3
}}
";

    /// <summary>
    /// Sha256 is nullable because the server may omit checksum_sha256. Both update paths refuse to
    /// swap without it.
    /// </summary>
    private sealed record ReleaseInfo(string Version, string DownloadUrl, string? Sha256, bool Mandatory, bool AllowDowngrade);
}
