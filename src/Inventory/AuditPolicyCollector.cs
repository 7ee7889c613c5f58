using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Audit de sécurité Windows en lecture seule : politique d'audit, politique de mot de
/// passe, rôle de domaine et journal de sécurité. <c>auditpol /get</c> est une LECTURE : aucune
/// politique n'est écrite, rien n'est actionné.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AuditPolicyCollector
{
    private readonly ILogger<AuditPolicyCollector> _log;
    public AuditPolicyCollector(ILogger<AuditPolicyCollector> log) => _log = log;

    /// <summary>Sous-catégories d'audit dont l'absence casse tout suivi sérieux.
    /// Reconnues par leur GUID : identique sur toutes les locales, contrairement au libellé
    /// affiché (« Ouverture de session » / « Logon » selon l'OS).</summary>
    private static readonly (string cle, string guid, string libelle)[] Essentielles =
    {
        ("File System", "{0CCE921D-69AE-11D9-BED3-505054503030}", "Accès aux fichiers et dossiers"),
        ("File Share", "{0CCE9224-69AE-11D9-BED3-505054503030}", "Accès aux partages réseau"),
        ("Detailed File Share", "{0CCE9244-69AE-11D9-BED3-505054503030}", "Détail des accès aux partages"),
        ("Removable Storage", "{0CCE9245-69AE-11D9-BED3-505054503030}", "Supports amovibles (clés USB)"),
        ("Logon", "{0CCE9215-69AE-11D9-BED3-505054503030}", "Ouvertures de session"),
        ("Logoff", "{0CCE9216-69AE-11D9-BED3-505054503030}", "Fermetures de session"),
        ("Account Lockout", "{0CCE9217-69AE-11D9-BED3-505054503030}", "Comptes verrouillés"),
        ("User Account Management", "{0CCE9235-69AE-11D9-BED3-505054503030}", "Création / modification de comptes"),
        ("Security Group Management", "{0CCE9237-69AE-11D9-BED3-505054503030}", "Modification des groupes"),
        ("Directory Service Changes", "{0CCE923C-69AE-11D9-BED3-505054503030}", "Modifications de l'annuaire (AD)"),
        ("Audit Policy Change", "{0CCE922F-69AE-11D9-BED3-505054503030}", "Modification de la politique d'audit"),
    };

    /// <summary>
    /// Everything runs synchronously; the Task only fits an async caller. Any exception stops the
    /// sequence, so the fields already filled are kept and the rest stay at their defaults.
    /// </summary>
    public Task<AuditSnapshot> CollectAsync(CancellationToken ct)
    {
        AuditSnapshot s = new();
        try
        {
            //(controleur_domaine, membre_domaine, nom_domaine) des trois valeurs d'un coup.
            (s.controleur_domaine, s.membre_domaine, s.domaine) = LireRole();
            s.audit = LireAuditPol();
            // An empty list means auditpol could not be read, not that nothing is audited; Manques
            // relies on this flag to avoid reporting every essential subcategory as missing.
            s.lecture_ok = s.audit.Count > 0;
            s.mdp_local = LirePolitiqueMdp(false);
            // The domain policy is only queried when membership is confirmed true; null (unknown)
            // or false skips it, so mdp_domaine stays null.
            if (s.membre_domaine == true) s.mdp_domaine = LirePolitiqueMdp(true);
            s.journal_securite = LireJournalSecurite();
            // Must run last: it reads audit, lecture_ok and controleur_domaine, all set above.
            s.manques = Manques(s);
        }
        catch (Exception e) { _log.LogDebug(e, "[audit] collecte partielle"); }
        return Task.FromResult(s);
    }

    /// <summary>Sous-catégories essentielles non auditées.
    /// N'est relevée que si l'audit a été LU : une lecture impossible n'est pas une
    /// lacune.</summary>
    private static List<string> Manques(AuditSnapshot s)
    {
        List<string> m = new();
        // An unread policy yields an empty list rather than all eleven labels.
        if (!s.lecture_ok) return m;
        foreach ((_, string guid, string libelle) in Essentielles)
        {
            CategorieAudit? cat = s.audit.FirstOrDefault(
                a => string.Equals(a.guid, guid, StringComparison.OrdinalIgnoreCase));
            // A subcategory absent from the output counts as missing, the same as one that is
            // present but inactive.
            if (cat == null || !cat.actif) m.Add(libelle);
        }
        // Unknown role (null) is treated like a non-controller, so the directory entry is dropped
        // unless the machine is proven to be a DC.
        if (s.controleur_domaine != true)
            m.Remove("Modifications de l'annuaire (AD)"); // sans AD, rien à auditer là-dessus
        return m;
    }

    // ════════ lecture ════════

    /// <summary>Rôle de la machine + domaine. <see langword="null"/> partout signifie
    /// « inconnu », pas « non concerné ».</summary>
    private static (bool? dc, bool? membre, string? domaine) LireRole()
    {
        try
        {
            using ManagementObjectSearcher mos = new(
                "SELECT DomainRole, Domain, PartOfDomain FROM Win32_ComputerSystem");
            foreach (ManagementObject o in mos.Get())
            {
                // Missing DomainRole becomes -1, which is neither 4 nor 5, so dc reads false
                // rather than null.
                int role = Convert.ToInt32(o["DomainRole"] ?? -1);
                // Only the first returned object is used; Win32_ComputerSystem has a single
                // instance.
                return (role is 4 or 5, o["PartOfDomain"] as bool?, o["Domain"]?.ToString());
            }
        }
        catch { /* pas de rôle exploitable */ }
        return (null, null, null);
    }

    /// <summary>Les sous-catégories sont renvoyées, réglées ou non — d'où l'intérêt
    /// d'une liste à plat plutôt que des groupes : on peut dire ce qui MANQUE, pas seulement ce
    /// qui existe.</summary>
    private List<CategorieAudit> LireAuditPol()
    {
        List<CategorieAudit> l = new();
        // /r asks for CSV output; columns used: 2 = subcategory name, 3 = subcategory GUID, 4 =
        // setting.
        string? sortie = Executer("auditpol.exe", "/get /category:* /r");
        if (string.IsNullOrWhiteSpace(sortie)) return l;

        string? categorie = null; // une ligne sans GUID de sous-catégorie désigne la catégorie : on retient le parent
        foreach (string ligne in sortie.Split('\n'))
        {
            List<string> c = DecouperCsv(ligne.Trim());
            // Lines with fewer than five fields (blank lines, noise) and the header row are
            // skipped.
            if (c.Count < 5 || c[2].Equals("Subcategory", StringComparison.OrdinalIgnoreCase)) continue;
            string sous = c[2].Trim();
            string reglage = c[4].Trim();
            // Category rows carry no GUID: remember their name as parent for the following rows,
            // without adding them to the list.
            if (string.IsNullOrWhiteSpace(c[3])) { categorie = sous; continue; }
            l.Add(new CategorieAudit
            {
                categorie = categorie,
                sous_categorie = sous,
                guid = c[3].Trim(),
                reglage = Normaliser(reglage),
                actif = !reglage.Contains("No Auditing", StringComparison.OrdinalIgnoreCase)
                     && !reglage.Equals("Aucun", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(reglage),
            });
        }
        return l;
    }

    /// <summary>Réduit « Succès et échec » / « Success and Failure » à un code stable :
    /// l'admin — comme l'UI serveur — n'a pas à recoller FR/EN.</summary>
    private static string Normaliser(string? r)
    {
        string v = (r ?? "").ToLowerInvariant();
        // Matching is on lowercase substrings, so both accented and unaccented spellings must be
        // listed; e.g. "Success and Failure" gives succes_echec.
        bool succes = v.Contains("success") || v.Contains("succès") || v.Contains("reussite");
        bool echec  = v.Contains("failure") || v.Contains("échec") || v.Contains("echec");
        if (succes && echec) return "succes_echec";
        if (succes) return "succes";
        if (echec) return "echec";
        return "aucun";
    }

    /// <summary>Découpe un CSV tolérant les guillemets (« Succès et échec » au milieu d'un champ).</summary>
    private static List<string> DecouperCsv(string ligne)
    {
        List<string> l = new();
        if (string.IsNullOrEmpty(ligne)) return l;
        string cur = "";
        bool q = false;
        foreach (char ch in ligne)
        {
            // A quote only toggles the in-field state and is dropped; a doubled quote therefore
            // adds nothing to the value.
            if (ch == '"') q = !q;
            else if (ch == ',' && !q) { l.Add(cur); cur = ""; }
            else cur += ch;
        }
        // The last field has no trailing comma and is added here; "a,b," gives three fields, the
        // last one empty.
        l.Add(cur);
        return l;
    }

    /// <summary>Politique de mot de passe — locale (<c>net accounts</c>) ou AD
    /// (<c>net accounts /domain</c>).</summary>
    private PolitiqueMotDePasse? LirePolitiqueMdp(bool domaine)
    {
        string? sortie = Executer("net.exe", domaine ? "accounts /domain" : "accounts");
        if (string.IsNullOrWhiteSpace(sortie)) return null;
        PolitiqueMotDePasse p = new() { portee = domaine ? "domaine" : "local" };

        // « net accounts » sort en FR ou en EN selon la locale : on reconnaît les deux sur
        // la portion de libellé (avant les « : »), qui précède des valeurs numériques ou un mot.
        int? nombre(string ligne)
        {
            // Takes the first run of digits in the line; a line whose value is a word (e.g.
            // "Never") leaves the field null.
            Match m = Regex.Match(ligne, @"(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : null;
        }

        foreach (string ligne in sortie.Split('\n'))
        {
            string l = ligne.ToLowerInvariant();
            // The branch order matters: "historique" alone is a broad match, so the more specific
            // labels must be tested before it, and the first match wins per line.
            if (l.Contains("maximum password age") || l.Contains("durée de vie maximale")) p.duree_max_jours = nombre(ligne);
            else if (l.Contains("minimum password age") || l.Contains("durée de vie minimale")) p.duree_min_jours = nombre(ligne);
            else if (l.Contains("minimum password length") || l.Contains("longueur minimale")) p.longueur_min = nombre(ligne);
            else if (l.Contains("password history") || l.Contains("conserver l'historique") || l.Contains("historique")) p.historique = nombre(ligne);
            else if (l.Contains("lockout threshold") || l.Contains("seuil de verrouillage")) p.seuil_verrouillage = nombre(ligne);
            else if (l.Contains("lockout duration") || l.Contains("durée de verrouillage")) p.duree_verrouillage_min = nombre(ligne);
        }
        return p;
    }

    /// <summary>Taille, rétention et nombre d'entrées du journal de sécurité.</summary>
    private static JournalSecurite? LireJournalSecurite()
    {
        try
        {
            using ManagementObjectSearcher mos = new(
                "SELECT MaxFileSize, OverwritePolicy, NumberOfRecords FROM Win32_NTEventlogFile WHERE LogfileName='Security'");
            foreach (ManagementObject o in mos.Get())
                return new JournalSecurite
                {
                    taille_max_octets = o["MaxFileSize"] is null ? null : Convert.ToInt64(o["MaxFileSize"]),
                    retention = o["OverwritePolicy"]?.ToString(),
                    entrees = o["NumberOfRecords"] is null ? null : Convert.ToInt64(o["NumberOfRecords"]),
                };
        }
        catch { /* journal non lisible (droits) */ }
        return null;
    }

    /// <summary>Execute sans fenêtre, sortie lue intégralement (auditpol impose une sortie
    /// console, d'où le parsing plutôt qu'un appel API direct).</summary>
    private string? Executer(string exe, string args)
    {
        try
        {
            using Process? p = Process.Start(new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (p == null) return null;
            // Stdout is read to the end before waiting so the child cannot block on a full pipe;
            // stderr is redirected but never read.
            string sortie = p.StandardOutput.ReadToEnd();
            // The 15 s wait result is ignored; the output already read is returned either way.
            p.WaitForExit(15000);
            return sortie;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "[audit] {Exe} indisponible", exe);
            return null;
        }
    }

    // ════════ DTO — contrat avec le serveur, à ne pas renommer ════════

    /// <summary>Une sous-catégorie d'audit et son réglage effectif. <c>actif</c> = quelque
    /// chose est tracé (succès et/ou échec) : c'est l'indicateur de conformité.</summary>
    public sealed class CategorieAudit
    {
        public string? categorie { get; set; }
        public string? sous_categorie { get; set; }
        /// <summary>GUID de la sous-catégorie (colonne 3 d'auditpol /r) ; interne, non remonté.</summary>
        internal string? guid { get; set; }
        /// <summary>aucun | succes | echec | succes_echec — code stable, pas le libellé de l'OS.</summary>
        public string? reglage { get; set; }
        public bool actif { get; set; }
    }

    public sealed class PolitiqueMotDePasse
    {
        public string? portee { get; set; }            // local | domaine
        public int? duree_max_jours { get; set; }
        public int? duree_min_jours { get; set; }
        public int? longueur_min { get; set; }         // 0 = mot de passe vide possible
        public int? historique { get; set; }           // mots de passe mémorisés
        public int? seuil_verrouillage { get; set; }
        public int? duree_verrouillage_min { get; set; }
    }

    public sealed class JournalSecurite
    {
        public long? taille_max_octets { get; set; }
        public string? retention { get; set; }
        public long? entrees { get; set; }
    }

    public sealed class AuditSnapshot
    {
        public bool? controleur_domaine { get; set; }
        public bool? membre_domaine { get; set; }
        public string? domaine { get; set; }
        public List<CategorieAudit> audit { get; set; } = new();
        public PolitiqueMotDePasse? mdp_local { get; set; }
        public PolitiqueMotDePasse? mdp_domaine { get; set; }
        public JournalSecurite? journal_securite { get; set; }
        public bool lecture_ok { get; set; }
        /// <summary>Libellés des sous-catégories essentielles NON auditées… SI la lecture a eu lieu.
        /// Filtré côté agent parce que les sous-catégories « contrôleur de domaine seul » ne valent
        /// rien sur un poste.</summary>
        public List<string> manques { get; set; } = new();
    }
}
