using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Versioning;
using Diag = System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SyteVex.Inventory;

/// <summary>
/// Déploiement des paquets d'applications (l'agent est SYSTEM : il installe, l'utilisateur ne voit rien). Source :
/// - Dépôt interne SFTP : connexion SSH/SFTP (host/port/identifiant serveur + mot de passe + empreinte d'hôte épinglée —
///   sans empreinte épinglée, l'empreinte vue est remontée ; sinon toute clé différente est refusée), fichier récupéré
///   dans {base_path}/{chemin}.
/// - Serveur distant : téléchargement public (URL https + empreinte SHA-256).
/// Dans les deux cas l'empreinte SHA-256 est toujours vérifiée avant exécution. Un paquet déjà installé au moins à la
/// version minimale est ignoré (idempotent). Une erreur sur un paquet n'empêche pas les suivants.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PackageDeployer
{
    public sealed class Paquet
    {
        public string? id { get; set; }
        public string? nom { get; set; }
        public string? url { get; set; }
        public string? sha256 { get; set; }
        public string? kind { get; set; }                 // "exe" | "msi"
        public string? args_silencieux { get; set; }      // (exe) /S /silent /verysilent /norestart — défaut si vide
        public string? detect_product_code { get; set; }  // MSI : '{GUID}' dans Uninstall
        public string? detect_display_name { get; set; }  // fallback : DisplayName contient
        public string? detect_min_version { get; set; }   // considéré à jour si installée >= cette version
        public SourceDepot? source { get; set; }          // null/absent = téléchargement public
    }
    /// <summary>Dépôt interne au site : lu via une connexion SSH/SFTP authentifiée, empreinte d'hôte épinglée.</summary>
    public sealed class SourceDepot
    {
        public string? kind { get; set; }           // "sftp"
        public string? host { get; set; }
        public int port { get; set; } = 22;
        public string? username { get; set; }
        public string? password { get; set; }
        public string? base_path { get; set; }
        public string? host_key_sha256 { get; set; }  // empreinte épinglée (vide = première connexion)
    }
    public sealed class Resultat
    {
        public string? package_id { get; set; }
        public string? statut { get; set; }            // installe | deja_present | echec
        public string? version_detectee { get; set; }
        public int? exit_code { get; set; }
        public string? message { get; set; }
        /// <summary>Remontée de protocole (jamais de diag) : empreinte de clé d'hôte vue, pour épinglage.</summary>
        public string? host_key_sha256 { get; set; }
    }

    private readonly ILogger<PackageDeployer> _log;
    public PackageDeployer(ILogger<PackageDeployer> log) { _log = log; }

    /// <summary>
    /// Packages are handled one at a time, in order. A failure in one package becomes an "echec"
    /// result, and the remaining packages still run.
    /// </summary>
    public async Task<List<Resultat>> AppliquerAsync(IEnumerable<Paquet> paquets, CancellationToken ct)
    {
        var res = new List<Resultat>();
        foreach (var p in paquets)
        {
            // Cancellation is checked only between packages. An install that is already running is
            // not interrupted here.
            ct.ThrowIfCancellationRequested();
            try { res.Add(await UnPaquetAsync(p, ct)); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[paquets] {Nom} : échec", p.nom);
                res.Add(new Resultat { package_id = p.id, statut = "echec", message = Court(ex.Message) });
            }
        }
        return res;
    }

    private async Task<Resultat> UnPaquetAsync(Paquet p, CancellationToken ct)
    {
        // The URL field also holds the SFTP path when a source is set, so both kinds of source
        // need it.
        if (string.IsNullOrWhiteSpace(p.url) || string.IsNullOrWhiteSpace(p.sha256))
            return new Resultat { package_id = p.id, statut = "echec", message = "Paquet incomplet (URL ou empreinte absente)." };

        // Déjà installé au moins en version cible → rien à faire (idempotent).
        var installee = VersionInstallee(p);
        // If a version is found but cannot be parsed, or no minimum is given, the package counts
        // as up to date and is skipped.
        if (installee != null && AssezRecente(installee, p.detect_min_version))
            return new Resultat { package_id = p.id, statut = "deja_present", version_detectee = installee };

        // Répertoire de travail côté machine : l'agent est un service SYSTEM ; sans dossier PROTÉGÉ prêt →
        // échec clair (on ne télécharge ni n'exécute dans un emplacement contournable).
        var work = DroitsLocaux.DossierProtege("packages", false, _log);
        // Without the protected working folder, nothing is downloaded or run.
        if (work == null)
            return new Resultat { package_id = p.id, statut = "echec",
                message = "Dossier protégé des paquets indisponible (C:\\ProgramData\\Pelnetra\\packages) : rien n'a été téléchargé ni exécuté." };
        // Any kind other than "exe", including null, is treated as an MSI.
        var ext = string.Equals(p.kind, "exe", StringComparison.OrdinalIgnoreCase) ? ".exe" : ".msi";
        // The name includes the first 8 characters of the hash, so a new package hash gives a new
        // file. For example, nom "Mon App!" with sha256 "ab12cd34…" gives "Mon-App--ab12cd34.msi".
        var fichier = Path.Combine(work, Sain(p.nom ?? "paquet") + "-" + p.sha256!.Substring(0, Math.Min(8, p.sha256.Length)) + ext);

        string? cleHote = null; // empreinte d'hôte VUE (protocole), remontée pour épinglage serveur
        // A file already present with the right hash is reused, and nothing is downloaded again.
        if (!File.Exists(fichier) || !EmpreinteOk(fichier, p.sha256))
        {
            if (p.source is { kind: not null } src && string.Equals(src.kind, "sftp", StringComparison.OrdinalIgnoreCase))
                cleHote = TelechargerSftp(src, p.url!, fichier);
            else
                await TelechargerHttpsAsync(p.url!, fichier, ct); // dépôt public.
        }
        // The hash is checked again after every download, whatever the source. A file that does
        // not match is deleted and never run.
        if (!EmpreinteOk(fichier, p.sha256))
        {
            var obtenue = Empreinte(fichier);
            try { File.Delete(fichier); } catch { }
            return new Resultat { package_id = p.id, statut = "echec",
                message = $"Empreinte inattendue (attendue {p.sha256[..8]}…, obtenue {obtenue[..8]}…) — rien n'a été exécuté." };
        }

        var (exe, args) = Commande(p, fichier);
        var (code, sortie) = Executer(exe, args);
        // Exit codes 0 and 3010 count as success. Any other code, including -1 and -2 from
        // Executer, is a failure.
        var ok = code == 0 || code == 3010; // 3010 = OK, redémarrage requis
        // Detection runs again after the install, so the result shows the version actually
        // registered.
        var versionApres = VersionInstallee(p);
        return new Resultat
        {
            package_id = p.id,
            statut = ok ? "installe" : "echec",
            version_detectee = versionApres,
            exit_code = code,
            host_key_sha256 = cleHote,
            message = ok ? (code == 3010 ? "Installé — un redémarrage est requis pour finaliser." : null) : Court(sortie ?? $"Code de sortie {code}"),
        };
    }

    /// <summary>Téléchargement public http/https streamé vers le fichier de travail.</summary>
    private static async Task TelechargerHttpsAsync(string url, string fichier, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        using var flux = await http.GetStreamAsync(url, ct);
        await using var sortie = File.Create(fichier);
        await flux.CopyToAsync(sortie, ct);
    }

    /// <summary>
    /// Connexion SSH/SFTP authentifiée vers un dépôt interne du site. Si une empreinte est épinglée, l'hôte doit la
    /// présenter : sinon refus, connexion coupée, rien lu. Le mot de passe ne sert qu'à s'authentifier sur le serveur —
    /// jamais loggé, jamais remonté dans un protocole ni un diag. Retourne l'empreinte VUE (si aucune n'était épinglée)
    /// pour remontée de protocole.
    /// </summary>
    private static string? TelechargerSftp(SourceDepot src, string chemin, string fichier)
    {
        if (string.IsNullOrWhiteSpace(src.host) || string.IsNullOrWhiteSpace(src.username))
            throw new InvalidOperationException("Dépôt SFTP incomplet (hôte ou identifiant absent).");

        var attendue = src.host_key_sha256?.Trim();
        string? vue = null;
        var refusee = false;

        // A port of zero or below falls back to 22. A null password is sent as an empty string.
        using var client = new SftpClient(src.host!, src.port <= 0 ? 22 : src.port, src.username!, src.password ?? "");
        client.HostKeyReceived += (_, e) =>
        {
            // If the library gives no SHA-256 fingerprint, one is computed from the raw host key
            // as Base64, the same form as the pinned value.
            vue = string.IsNullOrEmpty(e.FingerPrintSHA256)
                ? Convert.ToBase64String(SHA256.HashData(e.HostKey))
                : e.FingerPrintSHA256;
            // Trailing '=' padding is ignored on both sides, so a pinned value with or without
            // padding matches. The comparison is case-sensitive, as Base64 requires.
            if (!string.IsNullOrWhiteSpace(attendue)
                && !string.Equals(vue.TrimEnd('='), attendue.TrimEnd('='), StringComparison.Ordinal))
            {
                e.CanTrust = false;
                refusee = true; // la connexion est coupée par la bibliothèque : condition remontée au message.
            }
        };
        client.OperationTimeout = TimeSpan.FromMinutes(15);

        // Only a failure caused by a refused host key is rewritten into the pinning message. Other
        // connection errors pass through unchanged.
        try { client.Connect(); }
        catch (Exception) when (refusee)
        {
            throw new InvalidOperationException($"Clé d'hôte SFTP différente de celle épinglée (vue : SHA256:{vue?.TrimEnd('=')}) — connexion refusée, rien n'a été téléchargé.");
        }

        try
        {
            var distant = CheminSftp(src.base_path, chemin);
            // File.Create overwrites any stale file at this path. A partial file left by a failed
            // download is caught by the hash check.
            using var sortie = File.Create(fichier);
            client.DownloadFile(distant, sortie);
        }
        finally { try { client.Disconnect(); } catch { } }

        // The seen fingerprint is returned only when none was pinned, so the server can pin it.
        // When a key was pinned, null is returned.
        return string.IsNullOrWhiteSpace(attendue) && vue is not null ? vue.TrimEnd('=') : null;
    }

    /// <summary>Concatène une racine et un chemin relatif en chemin SFTP (slash). Le chemin absolu est tel quel.</summary>
    internal static string CheminSftp(string? racine, string chemin)
    {
        var c = (chemin ?? "").Replace('\\', '/').Trim();
        var r = (racine ?? "").Replace('\\', '/').Trim();
        // An absolute path, or an empty root, is used as is. For example, root "/depot/" with path
        // "\\apps\\x.msi" gives "/depot/apps/x.msi".
        if (c.StartsWith('/') || r.Length == 0) return c;
        return r.TrimEnd('/') + "/" + c.TrimStart('/');
    }

    private static (string exe, string args) Commande(Paquet p, string fichier)
    {
        var silent = p.args_silencieux?.Trim();
        if (string.Equals(p.kind, "exe", StringComparison.OrdinalIgnoreCase))
            return (fichier, string.IsNullOrWhiteSpace(silent) ? "/S /silent /verysilent /norestart" : silent);

        // MSI : /qn silencieux, /norestart par sécurité (l'opérateur déclenche un reboot s'il le faut).
        var args = string.IsNullOrWhiteSpace(silent) ? "/qn /norestart" : silent;
        // The MSI path is quoted because the working folder may contain spaces.
        return ("msiexec.exe", "/i \"" + fichier + "\" " + args);
    }

    /// <summary>Version installée détectée dans le registre Uninstall (64 et 32 bits), null si absente.</summary>
    private static string? VersionInstallee(Paquet p)
    {
        // Both the 64-bit and the 32-bit (WOW6432Node) views are searched, and the first match
        // wins.
        foreach (var racine in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var k = Registry.LocalMachine.OpenSubKey(racine);
            if (k is null) continue;
            foreach (var nom in k.GetSubKeyNames())
            {
                using var sous = k.OpenSubKey(nom);
                if (sous is null) continue;
                // When a product code is given, only the subkey name is compared, and the display
                // name is never used as a fallback.
                if (!string.IsNullOrWhiteSpace(p.detect_product_code))
                {
                    if (string.Equals(nom, p.detect_product_code, StringComparison.OrdinalIgnoreCase))
                        return sous.GetValue("DisplayVersion")?.ToString() ?? "présent";
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(p.detect_display_name)
                    && (sous.GetValue("DisplayName")?.ToString() is { } dn)
                    && dn.Contains(p.detect_display_name, StringComparison.OrdinalIgnoreCase))
                    return sous.GetValue("DisplayVersion")?.ToString() ?? "présent";
            }
        }
        return null;
    }

    private static bool AssezRecente(string installee, string? minimum)
    {
        if (string.IsNullOrWhiteSpace(minimum)) return true;
        // A version that cannot be parsed on either side is treated as recent enough, so the
        // package is skipped rather than reinstalled.
        if (!Version.TryParse(Nettoyer(installee), out var a) || !Version.TryParse(Nettoyer(minimum), out var b)) return true;
        return a >= b;
    }

    private static string Nettoyer(string v)
    {
        // "126.0.6478.127" reste tel quel ; garde les 4 premiers segments numériques.
        var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => new string(x.TakeWhile(char.IsDigit).ToArray())).Where(x => x.Length > 0).Take(4).ToArray();
        // Version.TryParse wants at least two segments, so "5" becomes "5.0". No digits at all
        // ("présent") gives "0", which does not parse: the version then counts as recent enough.
        return parts.Length == 0 ? "0" : parts.Length == 1 ? parts[0] + ".0" : string.Join('.', parts);
    }

    private static string Empreinte(string f)
    {
        using var fs = File.OpenRead(f);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
    /// <summary>
    /// The expected hash is trimmed and compared without regard to case, so an uppercase hash from
    /// the server still matches.
    /// </summary>
    private static bool EmpreinteOk(string f, string attendue) =>
        string.Equals(Empreinte(f), attendue.Trim(), StringComparison.OrdinalIgnoreCase);

    private (int code, string? sortie) Executer(string exe, string args)
    {
        try
        {
            using var p = Diag.Process.Start(new Diag.ProcessStartInfo
            {
                FileName = exe, Arguments = args,
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            });
            if (p is null) return (-1, "Processus non démarré");
            // Both streams are read before waiting, so a full output pipe cannot block the
            // installer while it waits.
            var lectureSortie = p.StandardOutput.ReadToEndAsync();
            var lectureErreur = p.StandardError.ReadToEndAsync();
            // After 20 minutes the whole process tree is killed and -2 is returned, a code the
            // caller reports as a failure.
            if (!p.WaitForExit(20 * 60 * 1000)) { try { p.Kill(entireProcessTree: true); } catch { } return (-2, "Installation interrompue après 20 minutes."); }
            var sortie = lectureSortie.Result + lectureErreur.Result;
            return (p.ExitCode, string.IsNullOrWhiteSpace(sortie) ? null : sortie);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    /// <summary>
    /// Every character that is not a letter, digit, '-' or '_' becomes '-', so the name cannot add
    /// path separators.
    /// </summary>
    private static string Sain(string s) => new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
    /// <summary>
    /// The message is cut to 500 characters before trimming.
    /// </summary>
    private static string Court(string? s) => string.IsNullOrWhiteSpace(s) ? "" : (s.Length > 500 ? s[..500] : s).Trim();
}
