using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Interroge les appareils SNMP de la configuration (routeur, NAS, imprimante réseau,
/// switch manageable, borne d'accès) pour remonter leur identité, leur uptime,
/// leur localisation, la série et le modèle du châssis, et, pour les Zyxel, des
/// valeurs propriétaires brutes.
///
/// Collecteur AGENTLESS : il interroge à distance, en v2c (communauté) ou en v3
/// authPriv. La liste des cibles et leurs secrets viennent de la configuration
/// fournie par l'appelant ; aucun hôte ni aucune communauté n'est écrit dans le code.
/// </summary>
public sealed class SnmpDeviceCollector
{
    /// <summary>Passe A — le groupe système : description, empreinte du fabricant, uptime, nom.</summary>
    private static readonly string[] PasseA =
    [
        OidSysDescr,    // description libre
        OidSysObjectId, // empreinte du fabricant
        OidSysUpTime,   // centièmes de seconde depuis le dernier démarrage
        OidSysName,     // nom configuré dans l'appareil
    ];

    /// <summary>Passe B (complément) — secondaire : son échec n'empêche pas le statut « ok ».</summary>
    private static readonly string[] PasseB =
    [
        OidSysLocation, // lieu
        OidSysContact,  // contact
        OidIfNumber,    // nombre d'interfaces
    ];

    /// <summary>
    /// OID propriétaires Zyxel testés au premier passage — <b>relevés bruts, pas interprétés</b>.
    /// Répondre ne prouve pas le sens de la valeur.
    /// </summary>
    private static readonly string[] CandidatesZyxel =
    [
        "1.3.6.1.4.1.890.1.15.3.1.6.0",
        "1.3.6.1.4.1.890.1.15.3.1.10.0",
        "1.3.6.1.4.1.890.1.15.3.1.11.0",
        "1.3.6.1.4.1.890.1.15.3.1.12.0",
        "1.3.6.1.4.1.890.1.15.3.2.4.0",
        "1.3.6.1.4.1.890.1.15.3.2.5.0",
        "1.3.6.1.4.1.890.1.6.22.1.1.0",
        "1.3.6.1.4.1.890.1.6.22.1.2.0",
        "1.3.6.1.4.1.890.1.6.22.1.6.0",
    ];
    private const string OidSysDescr = "1.3.6.1.2.1.1.1.0";
    private const string OidSysObjectId = "1.3.6.1.2.1.1.2.0";
    private const string OidSysUpTime = "1.3.6.1.2.1.1.3.0";
    private const string OidSysContact = "1.3.6.1.2.1.1.4.0";
    private const string OidSysName = "1.3.6.1.2.1.1.5.0";
    private const string OidSysLocation = "1.3.6.1.2.1.1.6.0";
    private const string OidIfNumber = "1.3.6.1.2.1.2.1.0";
    private const string PrefixeZyxel = "1.3.6.1.4.1.890";

    private readonly ILogger<SnmpDeviceCollector> _log;

    /// <summary>ENTITY‑MIB : <c>entPhysicalClass</c> — ce qu'est l'organe. <c>chassis(3)</c> = le châssis.</summary>
    private const string ColEntPhysicalClass = "1.3.6.1.2.1.47.1.1.1.1.5";
    /// <summary>ENTITY‑MIB : <c>entPhysicalSerial</c> — le numéro de série de l'organe.</summary>
    private const string ColEntPhysicalSerial = "1.3.6.1.2.1.47.1.1.1.1.11";
    /// <summary>ENTITY‑MIB : <c>entPhysicalModelName</c> — le modèle exact, tel que le fabricant l'écrit.</summary>
    private const string ColEntPhysicalModel = "1.3.6.1.2.1.47.1.1.1.1.13";
    private const int ClasseChassis = 3; // entPhysicalClass = chassis(3)

    /// <summary>
    /// OID propriétaires qui ont répondu au premier passage, rappelés par hôte.
    /// Un tableau vide signifie qu'aucun n'a répondu : on ne les reteste plus.</summary>
    private readonly System.Collections.Generic.Dictionary<string, string[]>
        _oidsRetenus = new(StringComparer.Ordinal);

    /// <summary>
    /// La combinaison v3 (auth, priv) qu'un appareil a acceptée, rappelée par hôte :
    /// les cycles suivants l'essaient seule au lieu de reparcourir la liste.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (string Auth, string Priv)>
        _combinaisonRetenue = new(StringComparer.Ordinal);

    /// <summary>
    /// Only the logger is injected; every target, community and passphrase arrives per call in
    /// SnmpCollectorConfig, so one instance serves any configuration while keeping its per-host
    /// memories across cycles.
    /// </summary>
    public SnmpDeviceCollector(ILogger<SnmpDeviceCollector> log) => _log = log;

    /// <summary>Interroge chaque cible, dans l'ordre du serveur, dans les limites du budget ; ne lève jamais rien.</summary>
    public async Task<Resultat> CollectAsync(SnmpCollectorConfig cfg, CancellationToken ct)
    {
        var appareils = new List<SnmpAppareil>();

        if (cfg.Cibles.Count == 0)
            return new Resultat(true, null, appareils, false);

        var chrono = Stopwatch.StartNew();
        // Zero or negative values from config fall back to 45 s for the cycle and 5 s per request.
        int budget = cfg.BudgetMs > 0 ? cfg.BudgetMs : 45000;
        var timeout = cfg.TimeoutMs > 0 ? cfg.TimeoutMs : 5000;
        var partielle = false;

        for (int i = 0; i < cfg.Cibles.Count; i++)
        {
            var cible = cfg.Cibles[i];
            ct.ThrowIfCancellationRequested();

            // The budget is checked only before starting a target; a target already started can
            // run past it, since the passes inside it each take a full timeout.
            if (chrono.ElapsedMilliseconds > budget)
            {
                partielle = true;
                _log.LogWarning("[snmp] budget de {Budget} ms épuisé — {Restant} cible(s) non interrogée(s) ce cycle",
                    budget, cfg.Cibles.Count - i);

                // Chaque cible restante est quand même remontée, avec un statut explicite,
                // pour ne pas ressembler à un appareil supprimé.
                for (int c = i; c < cfg.Cibles.Count; c++)
                {
                    var restante = cfg.Cibles[c];
                    appareils.Add(SnmpAppareil.Echec(
                        restante.Ip,
                        "non_interrogee",
                        $"budget de cycle épuisé ({budget} ms) avant cette cible — aucune interrogation lancée",
                        string.Equals(restante.Version, "v3", StringComparison.OrdinalIgnoreCase) ? "v3" : "v2c"));
                }
                break;
            }

            SnmpAppareil app;
            try { app = await InterrogerAsync(cible, timeout, chrono, budget, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                app = SnmpAppareil.Echec(cible.Ip, "exception", ex.Message,
                    string.Equals(cible.Version, "v3", StringComparison.OrdinalIgnoreCase) ? "v3" : "v2c");
                _log.LogWarning(ex, "[snmp] {Ip} : exception non prévue", cible.Ip);
            }

            appareils.Add(app);
            _log.LogInformation("[snmp] {Ip} ({Ver}) : {Statut}{Detail} — {Nom} / {Descr}",
                cible.Ip, cible.Version, app.statut, app.derniere_erreur is null ? "" : " : " + app.derniere_erreur,
                app.sys_name ?? "?", Tronquer(app.sys_descr, 60) ?? "?");
        }

        // Ok stays true even when every device failed; per-device failures live in each device's
        // status, and MesurePartielle only flags the budget cut.
        return new Resultat(true, null, appareils, partielle);
    }

    // -- par hôte -------------------------------------------------------------

    /// <summary>
    /// Interroge un appareil : groupe système en deux passes, OID propriétaires pour
    /// les Zyxel, puis série et modèle du châssis par l'ENTITY-MIB.
    /// </summary>
    private async Task<SnmpAppareil> InterrogerAsync(Cible cible, int timeout, Stopwatch chrono, int budget, CancellationToken ct)
    {
        var v3 = string.Equals(cible.Version, "v3", StringComparison.OrdinalIgnoreCase);
        var version = v3 ? "v3" : "v2c";

        if (!IPAddress.TryParse(cible.Ip, out var ip))
            return SnmpAppareil.Echec(cible.Ip, "config", "adresse IP illisible", version);

        // The SNMP agent port is fixed at UDP 161; the target carries no port.
        var endpoint = new IPEndPoint(ip, 161);

        // Une configuration mal formée ne doit pas faire sauter l'appel.
        var motifRejet = ValiderConfig(cible, v3);
        if (motifRejet is not null)
            return SnmpAppareil.Echec(cible.Ip, "config", motifRejet, version);

        var app = new SnmpAppareil { ip = cible.Ip, version_snmp = version };

        // -- passe A : le groupe système --
        var (vars, erreur) = await LireAsync(cible, endpoint, PasseA, v3, timeout, ct);
        if (vars is null)
        {
            (app.statut, app.derniere_erreur) = erreur!.Value;
            return app;
        }

        app.sys_descr     = Texte(vars, OidSysDescr);
        app.sys_object_id = Texte(vars, OidSysObjectId);
        app.sys_uptime_ticks = Entier64(vars, OidSysUpTime);
        app.sys_name      = Texte(vars, OidSysName);            // nom configuré dans l'appareil

        // Un appareil qui répond sans rendre aucune des quatre variables n'est pas sondé.
        if (app.sys_descr is null && app.sys_object_id is null && app.sys_uptime_ticks is null && app.sys_name is null)
        {
            app.statut = "erreur_snmp";
            app.derniere_erreur =
                "l'appareil répond mais ne rend aucune des quatre variables du groupe système : " +
                "vue SNMP restreinte à d'autres branches, communauté sans droit de lecture, " +
                "ou contexte v3 (contextName) incorrect";
            return app;
        }

        app.statut = "ok";
        app.entreprise_oid = PrefixeEntreprise(app.sys_object_id);
        // The exact enterprise prefix is compared, so "1.3.6.1.4.1.8900" does not count as Zyxel.
        app.est_zyxel = app.entreprise_oid == PrefixeZyxel;

        // -- passe B : localisation / contact — secondaire, n'empêche pas le « ok » --
        (var vars2, _) = await LireAsync(cible, endpoint, PasseB, v3, timeout, ct);
        if (vars2 is not null)
        {
            app.sys_location = Texte(vars2, OidSysLocation);
            app.sys_contact = Texte(vars2, OidSysContact);
            app.if_number = Entier(vars2, OidIfNumber);
        }

        // -- passe C : OID propriétaires — Zyxel seulement --
        if (app.est_zyxel)
            app.oids_bruts = await LireProprietairesAsync(cible, endpoint, v3, timeout, ct);

        // -- ENTITY-MIB : série et modèle du châssis --
        // Un appareil qui ne répond pas, ou dont l'OID n'existe pas, n'empêche rien :
        // la série et le modèle restent à null.
        await LireEntityMibAsync(cible, endpoint, v3, timeout, chrono, budget, app, ct);

        return app;
    }

    /// <summary>Le préfixe <c>1.3.6.1.4.1.N</c> d'un <c>sysObjectID</c> — c'est avec lui que le serveur reconnaît le fabricant.</summary>
    private static string? PrefixeEntreprise(string? sysObjectId)
    {
        if (string.IsNullOrWhiteSpace(sysObjectId)) return null;
        const string racine = "1.3.6.1.4.1.";
        if (!sysObjectId.StartsWith(racine, StringComparison.Ordinal)) return null;

        var reste = sysObjectId[racine.Length..];
        var point = reste.IndexOf('.');
        var n = point < 0 ? reste : reste[..point];
        // The enterprise number must be all digits, e.g. "1.3.6.1.4.1.890.1.15" gives
        // "1.3.6.1.4.1.890"; a sysObjectID outside 1.3.6.1.4.1 gives null.
        if (n.Length == 0 || !n.All(char.IsDigit)) return null;

        return racine + n;
    }

    // -- passe C : identifiants propriétaires ----------------------------

    /// <summary>
    /// Les OID propriétaires, <b>bruts</b> — relevés, jamais interprétés.
    /// Au premier passage chaque candidat est lu seul ; ceux qui répondent sont retenus
    /// pour les cycles suivants.
    /// </summary>
    private async Task<Dictionary<string, string>?> LireProprietairesAsync(
        Cible cible, IPEndPoint endpoint, bool v3, int timeout, CancellationToken ct)
    {
        var brut = new Dictionary<string, string>(StringComparer.Ordinal);

        // Once a host is in the map, only the remembered OIDs are read, in a single GET; a host
        // where none answered is never probed again until the collector is rebuilt.
        if (_oidsRetenus.TryGetValue(cible.Ip, out var retenus))
        {
            if (retenus.Length == 0)
                return null; // aucun OID n'a répondu sur cet appareil : inutile de les retester

            var (varsR, _) = await LireAsync(cible, endpoint, retenus, v3, timeout, ct);
            // If the batched read fails as a whole the cycle returns no raw values, but the
            // remembered list is kept, so a transient failure does not trigger a new discovery.
            if (varsR is null) return null;
            foreach (var oid in retenus)
            {
                var vR = Texte(varsR, oid);
                if (vR is not null) brut[oid] = vR;
            }
            return brut.Count > 0 ? brut : null;
        }

        // Extra OIDs from the target are added to the built-in candidates with duplicates removed,
        // so each OID is probed only once.
        var candidates = CandidatesZyxel
            .Concat(cible.OidsSupplementaires ?? [])
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var gagnantes = new List<string>();
        var muet = false;

        // Candidates are read one at a time so that one unknown OID cannot make the whole GET
        // fail; this costs one round trip per candidate on the first cycle, each with the full
        // timeout.
        foreach (var oid in candidates)
        {
            ct.ThrowIfCancellationRequested();
            var (vars, erreur) = await LireAsync(cible, endpoint, [oid], v3, timeout, ct);
            if (erreur is ("injoignable", _)) muet = true;
            var v = vars is null ? null : Texte(vars, oid);
            if (v is null) continue;
            gagnantes.Add(oid);
            brut[oid] = v;
        }

        // The result is stored even when empty, which is what lets the empty array mean "never
        // retest"; a candidate that timed out leaves the probe to the next cycle.
        if (!muet) _oidsRetenus[cible.Ip] = gagnantes.ToArray();

        _log.LogInformation(
            "[snmp] {Ip} : {N}/{Total} OID propriétaires répondent — relevées BRUTES, sans étiquette. " +
            "Comparer avec l'écran de l'appareil AVANT d'en afficher une comme « CPU » ou « mémoire ».",
            cible.Ip, gagnantes.Count, candidates.Length);

        return brut.Count > 0 ? brut : null;
    }

    // -- ENTITY-MIB — numéro de série et modèle -------------------------------

    /// <summary>
    /// Renseigne la série et le modèle du châssis. En v3, lit l'instance 1 et ne la retient
    /// que si elle est classée <c>chassis(3)</c> ; en v2c, cherche d'abord le rang du châssis.
    /// Toute erreur laisse la série et le modèle à null.
    /// </summary>
    private async Task LireEntityMibAsync(
        Cible cible, IPEndPoint endpoint, bool v3, int timeout, Stopwatch chrono, int budget, SnmpAppareil app, CancellationToken ct)
    {
        try
        {
            // The chassis lookup is the last pass and is skipped once the budget is spent, so a
            // slow device does not extend the cycle further.
            if (chrono.ElapsedMilliseconds > budget)
                return;

            if (v3)
            {
                var oidClasse = ColEntPhysicalClass + ".1";
                var oidSerie = ColEntPhysicalSerial + ".1";
                var oidModele = ColEntPhysicalModel + ".1";

                var (varsV3, _) = await LireAsync(cible, endpoint, [oidClasse, oidSerie, oidModele], true, timeout, ct);
                if (varsV3 is null) return;
                // GetValueOrDefault turns a missing or non-numeric class into 0, which never
                // equals chassis(3), so an unclassified instance 1 leaves serial and model null
                // instead of reporting another component's label.
                if (Entier(varsV3, oidClasse).GetValueOrDefault() != ClasseChassis) return;

                app.serie = NettoyerEtiquette(Texte(varsV3, oidSerie));
                app.modele = NettoyerEtiquette(Texte(varsV3, oidModele));
                return;
            }

            // In v2c the chassis row is searched with a bulk walk because it need not be index 1;
            // the v3 branch above only reads index 1 and never walks the table.
            var rang = await TrouverPremierChassisV2cAsync(cible, endpoint, timeout, ct);
            if (rang is null) return;
            // The rank lookup costs a full round trip, so the budget is checked again before the
            // second read.
            if (chrono.ElapsedMilliseconds > budget) return;

            var oidSerie2 = ColEntPhysicalSerial + "." + rang;
            var oidModele2 = ColEntPhysicalModel + "." + rang;

            var (varsV2, _) = await LireV2cAsync(cible, endpoint, [oidSerie2, oidModele2], timeout, ct);
            if (varsV2 is null) return;

            app.serie = NettoyerEtiquette(Texte(varsV2, oidSerie2));
            app.modele = NettoyerEtiquette(Texte(varsV2, oidModele2));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[snmp] {Ip} : ENTITY-MIB illisible — serie/modele restent null", cible.Ip);
        }
    }

    /// <summary>
    /// Le rang de l'organe classé <c>chassis(3)</c> dans <c>entPhysicalClass</c>, lu en v2c.
    /// </summary>
    private async Task<string?> TrouverPremierChassisV2cAsync(
        Cible cible, IPEndPoint endpoint, int timeout, CancellationToken ct)
    {
        // GetBulk sur la colonne entPhysicalClass, plafonné à 48 répétitions.
        var demande = new GetBulkRequestMessage(
            Messenger.NextRequestId,
            VersionCode.V2,
            new OctetString(cible.Community ?? "public"), // v2c exige une communauté ; "public" est le défaut du SNMP
            0,
            48,
            new List<Variable> { new(new ObjectIdentifier(ColEntPhysicalClass)) });

        // Each request gets its own timeout linked to the caller's token, so the caller's
        // cancellation can still be told apart from a timeout by checking ct.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        var reponse = (await demande.GetResponseAsync(endpoint, cts.Token)).Pdu();
        if (reponse.ErrorStatus.ToInt32() != 0)
            return null;

        foreach (var v in reponse.Variables)
        {
            var idText = v.Id.ToString();

            // bulk peut déraper dans la table suivante : on s'arrête à la fin de la colonne
            if (!idText.StartsWith(ColEntPhysicalClass + ".", StringComparison.Ordinal))
                break;

            if (v.Data is Integer32 classe && classe.ToInt32() == ClasseChassis)
            {
                // The row index is whatever follows "column." in the OID, e.g.
                // "1.3.6.1.2.1.47.1.1.1.1.5.1001" gives "1001"; anything that is not all digits is
                // rejected so it is never spliced into a new OID.
                var rang = idText[(ColEntPhysicalClass.Length + 1)..];
                return rang.Length > 0 && rang.All(char.IsDigit) ? rang : null;
            }
        }

        return null;
    }

    private static string? NettoyerEtiquette(string? s)
    {
        // Blank or whitespace labels are treated as absent so the inventory stores null instead of
        // an empty value.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();

        // Plafond de taille défensif : une étiquette plus longue que 120 n'est pas une étiquette.
        return s.Length > 120 ? s[..120] : s;
    }

    // -- acquisition ----------------------------------------------------

    /// <returns>(variables, null) en cas de succès ; (null, (statut, détail)) sinon.</returns>
    private async Task<(Dictionary<string, Variable>?, (string, string?)?)> LireAsync(
        Cible cible, IPEndPoint endpoint, string[] oids, bool v3, int timeout, CancellationToken ct)
    {
        if (v3)
            return await LireV3Async(cible, endpoint, oids, timeout, ct);

        return await LireV2cAsync(cible, endpoint, oids, timeout, ct);
    }

    private async Task<(Dictionary<string, Variable>?, (string, string?)?)> LireV2cAsync(
        Cible cible, IPEndPoint endpoint, string[] oids, int timeout, CancellationToken ct)
    {
        var vars = oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        try
        {
            // A missing community falls back to "public", matching the bulk request above.
            var reponse = await Messenger.GetAsync(VersionCode.V2, endpoint, new OctetString(cible.Community ?? "public"), vars, cts.Token);
            return (Indexer(reponse), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // arrêt du service : on ne fabrique pas un faux statut
        }
        catch (OperationCanceledException)
        {
            return (null, ("injoignable", $"aucune réponse en {timeout} ms"));
        }
        catch (SocketException sex)
        {
            return (null, ("port_ferme", $"UDP/161 refusé ({sex.SocketErrorCode})"));
        }
        catch (ErrorException eex)
        {
            return (null, ("erreur_snmp", "l'appareil répond une erreur SNMP : " + eex.Message));
        }
        catch (SnmpException sx)
        {
            return (null, ("protocole", sx.Message));
        }
    }

    private async Task<(Dictionary<string, Variable>?, (string, string?)?)> LireV3Async(
        Cible cible, IPEndPoint endpoint, string[] oids, int timeout, CancellationToken ct)
    {
        // La combinaison qui a déjà marché passe avant la liste par défaut.
        _combinaisonRetenue.TryGetValue(cible.Ip, out var memoire);
        // An explicit protocol in the target always wins over the remembered one; only when it is
        // absent does the remembered pair, then the default list, apply.
        var candidatsAuth = cible.AuthProto is not null
            ? new[] { cible.AuthProto }
            : memoire.Auth is not null ? new[] { memoire.Auth } : new[] { "SHA1", "SHA256" };

        var candidatsPriv = cible.PrivProto is not null
            ? new[] { cible.PrivProto }
            : memoire.Priv is not null ? new[] { memoire.Priv } : new[] { "AES128" };

        // The cartesian product of both lists is tried in order: with no config and no memory that
        // is SHA1/AES128 then SHA256/AES128.
        var combinaisons = candidatsAuth
            .SelectMany(a => candidatsPriv.Select(p => (Auth: a, Priv: p)))
            .ToList();

        (string, string?)? derniere = null;

        foreach (var (nomAuth, nomPriv) in combinaisons)
        {
            var (vars, err) = await TenterV3Async(cible, endpoint, oids, nomAuth, nomPriv, timeout, ct);

            if (vars is not null)
            {
                // Only the first successful pair is stored and it is never replaced or cleared
                // here, so a device whose settings change keeps being tried with the stored pair
                // unless the target names its protocols.
                if (!_combinaisonRetenue.ContainsKey(cible.Ip))
                {
                    _combinaisonRetenue[cible.Ip] = (nomAuth, nomPriv);
                    _log.LogInformation("[snmp] {Ip} : combinaison v3 retenue {Auth}/{Priv} — plus aucun essai ensuite",
                        cible.Ip, nomAuth, nomPriv);
                }
                return (vars, null);
            }

            derniere = err;

            // Un silence, un port fermé ou une config invalide ne changent pas selon le couple.
            if (err?.Item1 is "injoignable" or "port_ferme" or "config")
                break;
        }

        return (null, derniere);
    }

    /// <summary>
    /// Une passe v3 complète : découverte (peut lever un rapport USM) puis GET authentifié et chiffré.
    /// </summary>
    private async Task<(Dictionary<string, Variable>?, (string, string?)?)> TenterV3Async(
        Cible cible, IPEndPoint endpoint, string[] oids, string nomAuth, string nomPriv,
        int timeout, CancellationToken ct)
    {
        IPrivacyProvider privacy;
        try
        {
            privacy = ConstruirePrivacy(nomAuth, cible.AuthPass, nomPriv, cible.PrivPass);
        }
        catch (NotSupportedException nex)
        {
            return (null, ("config", nex.Message));
        }

        // A null context name becomes the empty context, which is the default one for v3.
        var contexte = new OctetString(cible.ContextName ?? string.Empty);
        var vars = oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();

        try
        {
            // Discovery comes first because the authenticated GET needs the engine ID, boots and
            // time that the discovery report carries.
            var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);

            using var ctsD = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ctsD.CancelAfter(timeout);
            var report = await discovery.GetResponseAsync(endpoint, ctsD.Token);

            var reponse = await EnvoyerV3Async(endpoint, cible, contexte, vars, privacy, report, timeout, ct);

            // A Report in place of a Response means the agent refused the request at the USM
            // level; the first variable's OID names the USM counter that was incremented.
            if (reponse is ReportMessage rapport)
            {
                var variables = rapport.Pdu().Variables;
                if (variables.Count == 0)
                    return (null, ("refus_usm", "rapport USM vide (sans compteur)"));

                var id = variables[0].Id;
                var motif = Messenger.GetErrorMessage(id);

                // Hors fenêtre de temps : on resynchronise avec ce rapport et on retente une fois.
                if (id == Messenger.NotInTimeWindow)
                {
                    var relance = await EnvoyerV3Async(endpoint, cible, contexte, vars, privacy, rapport, timeout, ct);

                    if (relance is ReportMessage rapport2)
                    {
                        var v2 = rapport2.Pdu().Variables;
                        var motif2 = v2.Count > 0 ? $"{Messenger.GetErrorMessage(v2[0].Id)} ({v2[0].Id})" : "rapport USM vide";
                        return (null, ("refus_usm", "après resynchronisation : " + motif2));
                    }

                    return LireReponseV3(relance);
                }

                return (null, ("refus_usm", $"{motif} ({id})"));
            }

            return LireReponseV3(reponse);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Un silence ne dit pas si le mot de passe est faux ou si UDP/161 est fermé.
            return (null, ("injoignable", $"aucune réponse en {timeout} ms (découverte ou GET v3)"));
        }
        catch (SocketException sex)
        {
            return (null, ("port_ferme", $"UDP/161 refusé ({sex.SocketErrorCode})"));
        }
        catch (ErrorException eex)
        {
            return (null, ("erreur_snmp", "l'appareil répond une erreur SNMP : " + eex.Message));
        }
        catch (Lextm.SharpSnmpLib.Messaging.TimeoutException tex)
        {
            return (null, ("injoignable", tex.Message));
        }
        catch (OperationException oex) when (oex.GetType() == typeof(OperationException))
        {
            // Seul le type exact est attrapé ici : ses sous-types suivent la clause SnmpException.
            return (null, ("refus_usm", $"réponse indéchiffrable — phrase de chiffrement ou algorithme de confidentialité incorrect ({oex.Message})"));
        }
        catch (SnmpException sx)
        {
            return (null, ("protocole", sx.Message));
        }
    }

    /// <summary>
    /// Envoie un GET v3 construit à la main, avec l'utilisateur de la cible et le rapport
    /// de découverte, et rend le message de réponse.
    /// </summary>
    private static async Task<ISnmpMessage> EnvoyerV3Async(
        IPEndPoint endpoint, Cible cible, OctetString contexte,
        IList<Variable> vars, IPrivacyProvider privacy, ISnmpMessage rapport, int timeout, CancellationToken ct)
    {
        var requete = new GetRequestMessage(
            VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
            new OctetString(cible.User ?? string.Empty), contexte, vars, privacy, Messenger.MaxMessageSize, rapport);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        return await requete.GetResponseAsync(endpoint, cts.Token);
    }

    /// <summary>Lit une réponse v3 : condensat, errorStatus, puis les variables.</summary>
    private static (Dictionary<string, Variable>?, (string, string?)?) LireReponseV3(ISnmpMessage reponse)
    {
        // An authentication check that fails is reported before errorStatus is read, since the
        // content of an unauthenticated PDU cannot be relied on.
        if (reponse.Parameters is not null && reponse.Parameters.IsInvalid)
        {
            return (null, ("refus_usm", "réponse dont le condensat d'authentification ne se vérifie pas (phrase d'authentification ou algorithme incorrect)"));
        }

        var pdu = reponse.Pdu();
        var statut = pdu.ErrorStatus.ToInt32();

        if (statut != 0)
            return (null, ("erreur_snmp", $"errorStatus={statut}, errorIndex={pdu.ErrorIndex.ToInt32()}"));

        return (Indexer(pdu.Variables), null);
    }

    /// <summary>Construit le fournisseur de confidentialité v3 ; rejette un algorithme inconnu.</summary>
    private static IPrivacyProvider ConstruirePrivacy(string nomAuth, string? phraseAuth, string nomPriv, string? phrasePriv)
    {
        var auth = ConstruireAuth(nomAuth, phraseAuth);

        return nomPriv.ToUpperInvariant() switch
        {
            "AES" or "AES128" => new AESPrivacyProvider(new OctetString(phrasePriv), auth),
            "AES192" => new AES192PrivacyProvider(new OctetString(phrasePriv), auth),
            "AES256" => new AES256PrivacyProvider(new OctetString(phrasePriv), auth),
            "DES" => new DESPrivacyProvider(new OctetString(phrasePriv), auth),
            "3DES" or "TRIPLEDES" => new TripleDESPrivacyProvider(new OctetString(phrasePriv), auth),
            _ => throw new NotSupportedException("algorithme de confidentialité inconnu : " + nomPriv),
        };
    }

    private static IAuthenticationProvider ConstruireAuth(string nom, string? phrase) => nom.ToUpperInvariant() switch
    {
        "MD5" => new MD5AuthenticationProvider(new OctetString(phrase)),
        "SHA" or "SHA1" => new SHA1AuthenticationProvider(new OctetString(phrase)),
        "SHA256" => new SHA256AuthenticationProvider(new OctetString(phrase)),
        "SHA384" => new SHA384AuthenticationProvider(new OctetString(phrase)),
        "SHA512" => new SHA512AuthenticationProvider(new OctetString(phrase)),
        _ => throw new NotSupportedException("algorithme d'authentification inconnu : " + nom),
    };

    /// <summary>
    /// Motif de rejet de la configuration (OID illisible, v3 incomplète, algorithme inconnu), sinon <c>null</c>.
    /// </summary>
    private static string? ValiderConfig(Cible cible, bool v3)
    {
        foreach (var oid in PasseA.Concat(PasseB).Concat(cible.OidsSupplementaires ?? []))
        {
            try { _ = new ObjectIdentifier(oid); }
            catch (ArgumentException) { return "OID de configuration illisible : " + oid; }
        }

        if (!v3) return null;

        if (string.IsNullOrWhiteSpace(cible.User))
            return "v3 sans nom d'utilisateur";

        // Both passphrases are required, so only authPriv is supported; noAuth and authNoPriv
        // targets are rejected here.
        if (string.IsNullOrEmpty(cible.AuthPass) || string.IsNullOrEmpty(cible.PrivPass))
            return "v3 : authPriv exigé — il faut une phrase d'authentification ET une phrase de chiffrement";

        // A passphrase under 8 characters is rejected here, before any request is sent.
        if (cible.AuthPass.Length < 8 || cible.PrivPass.Length < 8)
            return "v3 : les phrases secrètes font 8 caractères minimum (RFC 3414) — la bibliothèque ne le " +
                   "vérifie pas, l'appareil refusera sans le dire";

        if (cible.AuthProto is not null)
        {
            try { _ = ConstruireAuth(cible.AuthProto, cible.AuthPass); }
            catch (NotSupportedException nex) { return nex.Message; }
        }
        // Privacy is checked only when both protocols are named, since building it needs the auth
        // protocol; with auth left to auto-selection an unknown privacy name only fails later, as
        // a "config" status during the v3 attempt.
        if (cible.PrivProto is not null && cible.AuthProto is not null)
        {
            try { ConstruirePrivacy(cible.AuthProto, cible.AuthPass, cible.PrivProto, cible.PrivPass); }
            catch (NotSupportedException nex) { return nex.Message; }
        }
        return null;
    }

    // -- lecture des variables ------------------------------------------

    private static Dictionary<string, Variable> Indexer(IList<Variable> variables)
    {
        var d = new Dictionary<string, Variable>(StringComparer.Ordinal);
        foreach (var v in variables)
            d[v.Id.ToString()] = v;
        return d;
    }

    /// <summary>
    /// La donnée remontée, ou <c>null</c> si elle est absente, Null, ou une pseudo-exception
    /// (noSuchObject, noSuchInstance, endOfMibView).
    /// </summary>
    private static ISnmpData? Donnee(Dictionary<string, Variable> vars, string oid)
    {
        if (!vars.TryGetValue(oid, out var v) || v.Data is null) return null;

        var t = v.Data.TypeCode;
        if (t is SnmpType.Null or SnmpType.NoSuchObject or SnmpType.NoSuchInstance or SnmpType.EndOfMibView)
            return null;

        return v.Data;
    }

    /// <summary>Valeur numérique de la donnée, ou <c>null</c> si elle n'est pas numérique.</summary>
    private static long? Nombre(ISnmpData? d) => d switch
    {
        TimeTicks tt => tt.ToUInt32(),
        Integer32 i => i.ToInt32(),
        Gauge32 g => g.ToUInt32(),
        Counter32 c => c.ToUInt32(),
        Counter64 c64 => c64.ToUInt64() <= long.MaxValue ? (long)c64.ToUInt64() : null,
        _ when long.TryParse(d?.ToString(), out var n) => n,
        _ => null,
    };

    /// <summary>Rendu texte lisible : la chaîne en clair, ou la valeur numérique si ce n'est pas une chaîne.</summary>
    private static string? Rendu(ISnmpData? d)
    {
        if (d is null) return null;

        string? s;

        // OctetString is excluded so a numeric-looking string keeps its original text instead of
        // being reformatted, e.g. "007" stays "007".
        if (Nombre(d) is { } n && d is not OctetString)
            return n.ToString(CultureInfo.InvariantCulture);

        s = d.ToString();
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();

        // Repeats the pseudo-exception check on the text form, in case one reaches here under
        // another type code.
        return s is "noSuchObject" or "noSuchInstance" or "endOfMibView" ? null : s;
    }

    /// <summary>Texte d'un OID, ou <c>null</c>.</summary>
    private static string? Texte(Dictionary<string, Variable> vars, string oid) =>
        Rendu(Donnee(vars, oid));

    /// <summary>
    /// Entier (int32 signé) pour un OID — <c>null</c> si absent, non numérique ou hors des bornes d'un int.
    /// </summary>
    private static int? Entier(Dictionary<string, Variable> vars, string oid)
    {
        // Values outside the int range, e.g. a Gauge32 of 3 000 000 000, give null instead of
        // wrapping around.
        if (Nombre(Donnee(vars, oid)) is { } n && n is >= int.MinValue and <= int.MaxValue)
            return (int)n;
        return null;
    }

    /// <summary>Variante Int64 de <see cref="Entier"/>.</summary>
    private static long? Entier64(Dictionary<string, Variable> vars, string oid) =>
        Nombre(Donnee(vars, oid));

    private static string? Tronquer(string? s, int max) =>
        s is null ? null : (s.Length <= max ? s : s[..max] + "…");

    public sealed record Cible(
        string Ip,
        string Version,
        string? Community,
        string? User,
        string? AuthProto,
        string? AuthPass,
        string? PrivProto,
        string? PrivPass,
        string? ContextName,
        string[]? OidsSupplementaires);

    public sealed record SnmpCollectorConfig(int TimeoutMs, int BudgetMs, IReadOnlyList<Cible> Cibles);

    public sealed record Resultat(bool Ok, string? Erreur, List<SnmpAppareil> Appareils, bool MesurePartielle);
}
