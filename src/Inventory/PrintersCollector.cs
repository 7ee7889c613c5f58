using System.Net;
using System.Runtime.Versioning;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Scan SNMP v2c des imprimantes sur le sous-réseau local.
/// Cible les imprimantes réseau (Xerox VersaLink/AltaLink, HP LaserJet/OfficeJet, Canon imageRUNNER/i-SENSYS,
/// Brother MFC/HL, Epson WorkForce Pro, Konica bizhub...) qui n'ont pas d'agent installé.
///
/// Si sysDescr et le compteur de pages Printer-MIB répondent, récupère sysName, numéro de série,
/// compteurs, consommables, bacs papier, erreurs et localisation. Sinon, l'adresse est ignorée.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PrintersCollector
{
    /// <summary>
    /// Every request below sends this string as the v2c community, so a printer configured with
    /// another read community never answers and is skipped.
    /// </summary>
    private const string Community = "public";  // SNMP v2c read community.
    /// <summary>
    /// Each single GET waits at most this long; a walk gets four times as much (3200 ms) before its
    /// partial result is kept.
    /// </summary>
    private const int TimeoutMs = 800;
    /// <summary>
    /// This caps concurrent probes per subnet; with 254 hosts and no replies, each wave of 32 costs
    /// about one sysDescr timeout.
    /// </summary>
    private const int MaxParallelism = 32;

    // Standard MIB-II + Printer-MIB OIDs
    private const string OID_SYS_DESCR     = "1.3.6.1.2.1.1.1.0";      // System description
    private const string OID_SYS_NAME      = "1.3.6.1.2.1.1.5.0";      // System name
    private const string OID_HR_DEVICE_TYPE = "1.3.6.1.2.1.25.3.2.1.2.1"; // hrDeviceType = printer (1.3.6.1.2.1.25.3.1.5)
    /// <summary>
    /// The trailing ".1.1" reads only the first marker of the first device; TryProbePrinterAsync
    /// rejects any address where this does not parse as a number.
    /// </summary>
    private const string OID_PRT_PAGES_TOTAL = "1.3.6.1.2.1.43.10.2.1.4.1.1"; // prtMarkerLifeCount
    private const string OID_PRT_SERIAL    = "1.3.6.1.2.1.43.5.1.1.17.1"; // prtSerialNumber

    // Consommables + bacs + erreurs (Printer-MIB)
    private const string OID_SUPPLY_DESCR_BASE  = "1.3.6.1.2.1.43.11.1.1.6.1";  // prtMarkerSuppliesDescription.{idx}
    private const string OID_SUPPLY_MAX_BASE    = "1.3.6.1.2.1.43.11.1.1.8.1";  // prtMarkerSuppliesMaxCapacity.{idx}
    private const string OID_SUPPLY_LEVEL_BASE  = "1.3.6.1.2.1.43.11.1.1.9.1";  // prtMarkerSuppliesLevel.{idx}
    private const string OID_SUPPLY_COLOR_BASE  = "1.3.6.1.2.1.43.11.1.1.3.1";  // prtMarkerSuppliesColorantIndex.{idx}
    private const string OID_HR_ERROR_STATE     = "1.3.6.1.2.1.25.3.5.1.2.1";  // hrPrinterDetectedErrorState (BITS)
    private const string OID_TRAY_DESCR_BASE    = "1.3.6.1.2.1.43.8.2.1.13.1"; // prtInputDescription.{idx}
    private const string OID_TRAY_MAX_BASE      = "1.3.6.1.2.1.43.8.2.1.9.1";  // prtInputMaxCapacity.{idx}
    private const string OID_TRAY_LEVEL_BASE    = "1.3.6.1.2.1.43.8.2.1.10.1"; // prtInputCurrentLevel.{idx}

    // Compteurs pages par marqueur (prtMarkerLifeCount) + nombre de colorants (prtMarkerProcessColorants).
    // Somme des marqueurs monochromes -> PagesMono, somme des couleurs -> PagesColor.
    private const string OID_MARKER_LIFECOUNT  = "1.3.6.1.2.1.43.10.2.1.4";    // prtMarkerLifeCount.{idx}
    private const string OID_MARKER_COLORANTS  = "1.3.6.1.2.1.43.10.2.1.6";    // prtMarkerProcessColorants.{idx}

    // Compteurs OID tiers (Ricoh) : chaque compteur = un triplet (ndx) d'OIDs paralleles donnant son nom
    // (string) et sa valeur (integer). Le nom est le seul signal fiable pour separer mono/couleur.
    private const string OID_RICOH_COUNTER_NAME  = "1.3.6.1.4.1.367.3.2.1.2.19.5.1.2"; // .{ndx}
    private const string OID_RICOH_COUNTER_VALUE = "1.3.6.1.4.1.367.3.2.1.2.19.5.1.9"; // .{ndx}

    // Description brute des eléments (table hrDeviceDescr) — contient souvent le vrai modèle
    // là où sysDescr reste générique sur les Brother MFC.
    private const string OID_HR_DEVICE_DESCR = "1.3.6.1.2.1.25.3.2.1.3.1"; // .hrDeviceDescr.1

    // Brother : blobs binaires opaques (MAINTENANCEINFO, COUNTERSINFO, NEXTCAREINFO), exposés
    // en hexadécimal dans VendorRaw pour décodage côté serveur.
    private const string OID_BROTHER_MAINTENANCE = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8.0";  // MAINTENANCEINFO
    private const string OID_BROTHER_COUNTERS    = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.10.0"; // COUNTERSINFO
    private const string OID_BROTHER_NEXTCARE    = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.11.0"; // NEXTCAREINFO

    // Xerox VersaLink / AltaLink : compteurs d'impressions cumulés (total, couleur, mono).
    private const string OID_XEROX_PAGES_TOTAL   = "1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.1";   // impressions cumulees, tous papiers
    private const string OID_XEROX_PAGES_COLOR   = "1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.33";  // impressions couleur 4-couleurs
    private const string OID_XEROX_PAGES_MONO    = "1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.34";  // impressions monocouleur

    private readonly ILogger<PrintersCollector> _log;

    // Tables Printer-MIB parcourues par walk + localisation MIB-II
    private const string OID_SUPPLIES_TABLE = "1.3.6.1.2.1.43.11.1.1";   // prtMarkerSuppliesTable
    private const string OID_TRAYS_TABLE    = "1.3.6.1.2.1.43.8.2.1";    // prtInputTable
    private const string OID_COLORANTS_NAME = "1.3.6.1.2.1.43.12.1.1.4"; // prtMarkerColorantValue
    private const string OID_SYS_LOCATION   = "1.3.6.1.2.1.1.6.0";       // sysLocation

    public PrintersCollector(ILogger<PrintersCollector> log)
    {
        _log = log;
    }

    /// <summary>
    /// Subnets are scanned one after another, and the hosts inside a subnet are scanned in
    /// parallel.
    /// </summary>
    public async Task<List<PrinterInfo>> CollectAsync(CancellationToken ct)
    {
        var printers = new List<PrinterInfo>();
        var subnets = GetLocalSubnets();
        _log.LogInformation("[printers] Scan SNMP : {Count} subnet(s) à explorer", subnets.Count);

        foreach ((IPAddress net, IPAddress mask) in subnets)
        {
            // Cancellation is checked only between subnets; inside one, the semaphore wait and
            // each SNMP call observe the token.
            ct.ThrowIfCancellationRequested();
            var ips = EnumerateSubnet(net, mask).ToList();
            if (ips.Count == 0) continue;
            // EnumerateSubnet already stops below /24, so this bound only applies to masks it
            // would accept. A /22 gives 1022 hosts and is scanned; a /21 would give 2046.
            if (ips.Count > 1024) { _log.LogWarning("[printers] Subnet {Net}/{Mask} > 1024 IPs ({N}), skip", net, mask, ips.Count); continue; }
            _log.LogInformation("[printers] Scan {Net} ({N} IPs)", net, ips.Count);

            // A fresh semaphore is used per subnet, and it is disposed only after every probe task
            // for that subnet has finished.
            using var sem = new SemaphoreSlim(MaxParallelism);
            await Task.WhenAll(ips.Select(async ip =>
            {
                // If this wait throws on cancellation, control never enters the try, so Release is
                // not called for a slot that was never taken.
                await sem.WaitAsync(ct);
                try
                {
                    var info = await TryProbePrinterAsync(ip, ct);
                    if (info != null)
                    {
                        // Probes complete on thread-pool threads concurrently, and List<T> is not
                        // thread-safe, so every add takes the lock.
                        lock (printers) printers.Add(info);
                    }
                }
                catch (Exception ex) { _log.LogDebug(ex, "[printers] {Ip} probe error", ip); }
                finally { sem.Release(); }
            }));
        }

        _log.LogInformation("[printers] Scan terminé : {N} imprimante(s) trouvée(s)", printers.Count);
        return printers;
    }

    /// <summary>
    /// This returns null for any device that is not a printer. Order matters: the two cheap GETs
    /// filter out non-printers before the many walks and GETs below run.
    /// </summary>
    private async Task<PrinterInfo?> TryProbePrinterAsync(IPAddress ip, CancellationToken ct)
    {
        // Test SNMP officiel : si le device répond à sysDescr.0 c'est qu'il parle SNMP
        var descr = await SnmpGetAsync(ip, OID_SYS_DESCR, ct);
        if (descr is null) return null;

        // Si on a la valeur pages, c'est confirmé imprimante : on continue d'enrichir.
        var pages = await SnmpGetAsync(ip, OID_PRT_PAGES_TOTAL, ct);
        // A missing, null or non-numeric answer (for example a NoSuch text value) fails the parse,
        // and the address is dropped.
        long? pagesTotal = long.TryParse(pages, out var pt) ? pt : null;
        if (pagesTotal is null) return null;

        // sysName
        var name = await SnmpGetAsync(ip, OID_SYS_NAME, ct);

        var serial = await SnmpGetAsync(ip, OID_PRT_SERIAL, ct);

        // Xerox VersaLink / AltaLink : compteurs couleur et mono dédiés.
        var xeroxPagesColorRaw = await SnmpGetAsync(ip, OID_XEROX_PAGES_COLOR, ct);
        var xeroxPagesMonoRaw = await SnmpGetAsync(ip, OID_XEROX_PAGES_MONO, ct);
        long? pagesColor = null;
        long? pagesMono = null;
        if (long.TryParse(xeroxPagesColorRaw, out var xpc)) pagesColor = xpc;
        if (long.TryParse(xeroxPagesMonoRaw, out var xpm)) pagesMono = xpm;

        // Sinon : compteurs par marqueur du Printer-MIB.
        if (!pagesColor.HasValue && !pagesMono.HasValue)
        {
            var marqueurs = await LireCompteursMarqueursAsync(ip, ct);
            pagesColor = marqueurs.color;
            pagesMono = marqueurs.mono;
        }

        if (!pagesColor.HasValue && !pagesMono.HasValue)
        {
            // Ricoh / OEM : compteurs en OID tierce nommes.
            var ricoh = await LireCompteursRicohAsync(ip, ct);
            pagesColor = ricoh.color;
            pagesMono = ricoh.mono;
        }

        // Erreurs : hrPrinterDetectedErrorState (OctetString de N bytes, chacun a 8 bits MSB-first
        // pour 15 erreurs possibles). On decode les bits vers les noms Printer-MIB.
        var errorStateBytes = await SnmpGetBytesAsync(ip, OID_HR_ERROR_STATE, ct);
        // An absent or empty reply gives an empty list, not null, so ErrorState is never null.
        var errorState = ParseErrorBytes(errorStateBytes);

        // Consommables (encre, toner, staples, fil, tambour, bac de recuperation) + bacs papier.
        var supplies = await CollectSuppliesAsync(ip, ct);
        var suppliesAndTrays = await CollectSuppliesAndTraysAsync(ip, ct);

        var location = await SnmpGetAsync(ip, OID_SYS_LOCATION, ct);

        // Les pourcentages de la table des consommables (toner, cartouche, encre) priment sur la première lecture.
        var toners = new Dictionary<string, int>(suppliesAndTrays.toners);
        foreach (var supply in supplies)
        {
            // Waste receptacles and rows with no usable percentage are left out, so they never
            // replace a level that was already read.
            if (supply.IsReceptacle || supply.Percent is null) continue;
            if (supply.Type is not ("toner" or "cartouche_toner" or "encre")) continue;
            // The colorant table value wins; the description keyword is only a fallback when no
            // colorant index resolved.
            var couleur = supply.Color ?? DevinerCouleur(supply.Name);
            if (couleur is not null) toners[couleur] = supply.Percent.Value;
        }

        // Découpe marque / modèle depuis sysDescr (format Xerox/HP/Canon : "{Vendor} {Model} {FW?}").
        var (manufacturer, modelFromDescr) = ParseModelFromDescr(descr);

        // MAC address via ARP cache (le device est sur le même subnet que l'agent → mac dispo dans la table).
        var mac = TryGetMacFromArp(ip);

        // "NoSuch" is checked as text because a missing object may come back as a noSuchObject or
        // noSuchInstance value whose string form is not null.
        var hrDescr = await SnmpGetAsync(ip, OID_HR_DEVICE_DESCR, ct);
        var modelExact = hrDescr?.Trim();
        if (string.IsNullOrEmpty(modelExact) || modelExact.Contains("NoSuch", StringComparison.OrdinalIgnoreCase))
        {
            modelExact = null;
        }

        Dictionary<string, string?>? vendorRaw = null;
        // The vendor blobs are only requested when either the sysDescr prefix or the hrDeviceDescr
        // text identifies the device as Brother.
        if (string.Equals(manufacturer, "Brother", StringComparison.OrdinalIgnoreCase)
            || modelExact?.StartsWith("Brother", StringComparison.OrdinalIgnoreCase) == true)
        {
            vendorRaw = new Dictionary<string, string?>();
            foreach ((string key, string oidStr) in new[] {
                ("brother_maintenance", OID_BROTHER_MAINTENANCE),
                ("brother_counters", OID_BROTHER_COUNTERS),
                ("brother_nextcare", OID_BROTHER_NEXTCARE),
            })
            {
                var bytes = await SnmpGetBytesAsync(ip, oidStr, ct);
                // Only non-empty replies up to 2000 bytes are kept, so each hex string stays at
                // most 4000 characters.
                if (bytes is not null && bytes.Length > 0 && bytes.Length <= 2000)
                {
                    vendorRaw[key] = Convert.ToHexString(bytes);
                }
            }
            // The null and empty cases stay distinct: null means no blob was read, so an empty
            // dictionary is never sent.
            if (vendorRaw.Count == 0) vendorRaw = null;
        }

        return new PrinterInfo
        {
            Ip = ip.ToString(),
            MacAddress = mac,
            Hostname = name,
            Model = modelFromDescr ?? descr,
            Manufacturer = manufacturer,
            Serial = serial?.Trim(),
            TonerBlack = toners.TryGetValue("black", out var tonerNoir) ? tonerNoir : null,
            TonerCyan = toners.TryGetValue("cyan", out var tonerCyan) ? tonerCyan : null,
            TonerMagenta = toners.TryGetValue("magenta", out var tonerMagenta) ? tonerMagenta : null,
            TonerYellow = toners.TryGetValue("yellow", out var tonerJaune) ? tonerJaune : null,
            PagesTotal = pagesTotal,
            PagesColor = pagesColor,
            PagesMono = pagesMono,
            ErrorState = errorState,
            PaperTrays = suppliesAndTrays.trays,
            Supplies = supplies,
            Location = string.IsNullOrWhiteSpace(location) ? null : location.Trim(),
            ModelExact = modelExact,
            VendorRaw = vendorRaw,
        };
    }

    /// <summary>
    /// Lit les consommables Printer-MIB (index 1..8) par GET individuels pour en tirer les niveaux
    /// de toner par couleur, puis les bacs papier via le walk du prtInputTable.
    /// </summary>
    private async Task<(Dictionary<string, int> toners, List<TrayInfo> trays)> CollectSuppliesAndTraysAsync(IPAddress ip, CancellationToken ct)
    {
        // Indexes 1 to 8 are read in order and stop at the first index whose description does not
        // answer; a gap at index 1 means no toner is read here at all.
        var toners = new Dictionary<string, int>();
        for (int idx = 1; idx <= 8; idx++)
        {
            var name = await SnmpGetAsync(ip, $"{OID_SUPPLY_DESCR_BASE}.{idx}", ct);
            if (name is null) break; // bail out : pas de consommables supplémentaires
            var level = await SnmpGetAsync(ip, $"{OID_SUPPLY_LEVEL_BASE}.{idx}", ct);
            var max = await SnmpGetAsync(ip, $"{OID_SUPPLY_MAX_BASE}.{idx}", ct);
            // Negative levels are skipped, as are a zero or negative capacity, so the division
            // below never sees a zero divisor.
            if (!int.TryParse(level, out var l) || !int.TryParse(max, out var m) || l < 0 || m <= 0)
                continue;

            // Extrait couleur depuis le descr (souvent "Cyan Toner", "Black Ink Cartridge", ...)
            int percent = (int)Math.Round(l * 100.0 / m);
            string nameLower = name.ToLowerInvariant();
            // The else-if order decides which colour wins: a description holding both "cyan" and
            // "black" counts as cyan.
            if (nameLower.Contains("cyan")) toners["cyan"] = percent;
            else if (nameLower.Contains("magenta")) toners["magenta"] = percent;
            else if (nameLower.Contains("yellow") || nameLower.Contains("jaun")) toners["yellow"] = percent;
            else if (nameLower.Contains("black") || nameLower.Contains("noir") || nameLower.Contains("k toner")) toners["black"] = percent;
        }

        var trays = await CollectTraysAsync(ip, ct);
        return (toners, trays);
    }

    /// <summary>
    /// Walk du Printer-MIB prtMarkerSuppliesTable (1.3.6.1.2.1.43.11.1.1). Un seul BulkWalk ramène toutes
    /// les « colonnes » de la table pour tous les index, regroupées par ligne ; la couleur vient de la table
    /// colorants (1.3.6.1.2.1.43.12.1.1.4.X). Les receptacles sont gardés et signalés par IsReceptacle.
    /// </summary>
    private async Task<List<SupplyInfo>> CollectSuppliesAsync(IPAddress ip, CancellationToken ct)
    {
        // A failed or timed-out walk returns an empty dictionary, which yields an empty supply
        // list rather than an error.
        var rows = await SnmpWalkAsync(ip, OID_SUPPLIES_TABLE, ct);
        if (rows.Count == 0) return new List<SupplyInfo>();

        // OID = 1.3.6.1.2.1.43.11.1.1.<colonne>.<index>[.<index2>]. On regroupe par index (ligne).
        var lignes = new SortedDictionary<string, Dictionary<int, Variable>>(StringComparer.Ordinal);
        foreach ((string cle, Variable val) in rows)
        {
            // cle est relative au prefixe (p.ex. "6.1.1", "9.1.2") : colonne puis index
            var premierPoint = cle.IndexOf('.');
            if (premierPoint <= 0) continue;
            if (!int.TryParse(cle[..premierPoint], out var colonne)) continue;
            string index = cle[(premierPoint + 1)..];
            if (!lignes.TryGetValue(index, out var colonnes))
            {
                colonnes = new Dictionary<int, Variable>();
                lignes[index] = colonnes;
            }
            colonnes[colonne] = val;
        }

        // Couleurs : table 1.3.6.1.2.1.43.12.1.1.4, indexée par le colorantIndex de la ligne.
        var couleursRows = await SnmpWalkAsync(ip, OID_COLORANTS_NAME, ct);

        var consommables = new List<SupplyInfo>();
        foreach ((string index, var colonnes) in lignes)
        {
            // Colonnes : 3=ColorantIndex, 4=Class, 5=Type, 6=Description, 7=SupplyUnit, 8=MaxCapacity, 9=Level
            string? cleNom = colonnes.TryGetValue(6, out var nom) && nom.Data is not Null ? nom.Data.ToString() : null;
            int?    classe = EntierOuNull(colonnes.GetValueOrDefault(4));
            int?    typeCode = EntierOuNull(colonnes.GetValueOrDefault(5));
            int?    unite = EntierOuNull(colonnes.GetValueOrDefault(7));
            int?    capacite = EntierOuNull(colonnes.GetValueOrDefault(8));
            int?    niveau = EntierOuNull(colonnes.GetValueOrDefault(9));

            // On retient les lignes qui ont au moins un nom, un type ou un niveau.
            if (cleNom is null && typeCode is null && niveau is null) continue;

            // Couleur : valeur de la table colorants via colorantIndex.
            string? color = null;
            int? couleurIdx = EntierOuNull(colonnes.GetValueOrDefault(3));
            // Colorant index 0 or a missing index leaves the colour null, and the caller may then
            // guess it from the name.
            if (couleurIdx is > 0)
            {
                foreach ((string cleCouleur, var valCouleur) in couleursRows)
                {
                    // The first colorant key ending in ".{index}" wins, and the match is made on
                    // the key's suffix only.
                    if (cleCouleur.EndsWith($".{couleurIdx.Value}", StringComparison.Ordinal) && valCouleur.Data is not Null)
                    {
                        color = valCouleur.Data.ToString()?.Trim().ToLowerInvariant();
                        break;
                    }
                }
            }

            // Receptacle = bac de recuperation (classe 4) — on ne le traite pas comme une cartouche.
            bool isReceptacle = classe == 4;

            // Pourcentage : unité 19 = niveau déjà exprimé en pourcentage, sinon calcul sur la capacité connue.
            int? percent = null;
            // Negative levels never produce a percentage, so a row can carry a Level with a null
            // Percent.
            if (niveau is >= 0)
            {
                if (unite == 19)
                {
                    // Unit 19 values above 100 are clamped to 100. Other units are not clamped, so
                    // 150 of 100 gives 150.
                    percent = Math.Min(100, niveau.Value);
                }
                else if (capacite is > 0)
                {
                    // For example, level 45 of capacity 180 gives 25.
                    percent = (int)Math.Round(niveau.Value * 100.0 / capacite.Value);
                }
            }

            consommables.Add(new SupplyInfo
            {
                Name = cleNom,
                Type = typeCode is null ? null : TypeConsommable(typeCode.Value),
                Color = color,
                IsReceptacle = isReceptacle,
                Level = niveau,
                Max = capacite,
                Percent = percent,
            });
        }

        return consommables;
    }

    /// <summary>
    /// Walk du prtInputTable (1.3.6.1.2.1.43.8.2.1) pour lire les bacs papier — même regroupement.
    /// </summary>
    private async Task<List<TrayInfo>> CollectTraysAsync(IPAddress ip, CancellationToken ct)
    {
        var rows = await SnmpWalkAsync(ip, OID_TRAYS_TABLE, ct);

        var lignes = new SortedDictionary<string, Dictionary<int, Variable>>(StringComparer.Ordinal);
        // This parses keys the same way as CollectSuppliesAsync: the column comes before the first
        // dot and the row index after it.
        foreach ((string cle, Variable val) in rows)
        {
            var premierPoint = cle.IndexOf('.');
            if (premierPoint <= 0) continue;
            if (!int.TryParse(cle[..premierPoint], out var colonne)) continue;
            string index = cle[(premierPoint + 1)..];
            if (!lignes.TryGetValue(index, out var colonnes))
            {
                colonnes = new Dictionary<int, Variable>();
                lignes[index] = colonnes;
            }
            colonnes[colonne] = val;
        }

        // Colonnes prtInputTable : 9=MaxCapacity, 10=CurrentLevel, 13=Description
        var trays = new List<TrayInfo>();
        foreach ((_, var colonnes) in lignes)
        {
            string? desc = colonnes.TryGetValue(13, out var d) && d.Data is not Null ? d.Data.ToString() : null;
            int? max = EntierOuNull(colonnes.GetValueOrDefault(9));
            int? niveau = EntierOuNull(colonnes.GetValueOrDefault(10));

            // A row with none of the three columns is dropped. Level and capacity are kept raw,
            // including any negative values the device reports.
            if (desc is null && niveau is null && max is null) continue;

            trays.Add(new TrayInfo(desc, niveau, max));
        }
        return trays;
    }

    public sealed record PrinterInfo
    {
        public string Ip { get; init; } = "";
        public string? MacAddress { get; init; }
        public string? Hostname { get; init; }
        public string? Model { get; init; }
        public string? Manufacturer { get; init; }
        public string? Serial { get; init; }
        public int? TonerBlack { get; init; }    // pourcentage, null si inconnu
        public int? TonerCyan { get; init; }
        public int? TonerMagenta { get; init; }
        public int? TonerYellow { get; init; }
        public long? PagesTotal { get; init; }
        public long? PagesColor { get; init; }
        public long? PagesMono { get; init; }
        // Alertes / etat
        public List<string> ErrorState { get; init; } = new();
        // Bacs papier : niveau courant et capacité bruts
        public List<TrayInfo> PaperTrays { get; init; } = new();
        // Cartouches / consommables génériques (OKI/Ricoh/Sharp exposent souvent plus que N/K/J/B)
        public List<SupplyInfo> Supplies { get; init; } = new();
        // Localisation SNMP (1.3.6.1.2.1.1.6.0) : "Etage 2 - Compta", "Bureau Direction", ...
        public string? Location { get; init; }
        // Modèle exact lu hors sysDescr (hrDeviceDescr .25.3.2.1.3.1) : souvent mieux que le sysDescr
        // generique sur les Brother MFC. Peut rester null sur les devices qui ne l'exposent pas.
        public string? ModelExact { get; init; }
        // VendorRaw : blobs binaires opaques lus sur des OIDs propriétaires, décodables côté serveur.
        // Clé = nom logique de l'OID, valeur = contenu brut en hexadécimal.
        public Dictionary<string, string?>? VendorRaw { get; init; }
    }

    public sealed record TrayInfo(string? Name, int? Level, int? Capacity);

    public sealed record SupplyInfo
    {
        public string? Name { get; init; }
        public string? Type { get; init; }
        public string? Color { get; init; }
        public bool IsReceptacle { get; init; }
        public int? Level { get; init; }
        public int? Max { get; init; }
        public int? Percent { get; init; }
    }

    /// <summary>
    /// Lecture du compteur d'impressions via le Printer-MIB prtMarkerLifeCount (table .43.10.2.1.4) :
    /// chaque marqueur expose un compteur absolu, associé à son nombre de colorants (table .43.10.2.1.6) de
    /// même index. Les nombres &lt;= 1 sont comptés en mono, &gt;= 3 en couleur. Renvoie (mono, couleur).
    /// </summary>
    private async Task<(long? mono, long? color)> LireCompteursMarqueursAsync(IPAddress ip, CancellationToken ct)
    {
        try
        {
            var counters = await SnmpWalkAsync(ip, OID_MARKER_LIFECOUNT, ct);
            if (counters.Count < 2) return (null, null);
            var colors = await SnmpWalkAsync(ip, OID_MARKER_COLORANTS, ct);
            if (colors.Count == 0) return (null, null);

            long? mono = null;
            long? couleur = null;
            foreach ((string cle, Variable val) in counters)
            {
                // Cle typique "1.1", "1.3" → index du marqueur.
                string index = cle;
                int dot = index.LastIndexOf(OID_MARKER_LIFECOUNT, StringComparison.Ordinal);
                if (dot >= 0) index = index[(dot + OID_MARKER_LIFECOUNT.Length)..];

                // Cherche la couleur correspondante (indexée pareil : .43.10.2.1.6.1.1, .43.10.2.1.6.1.2, ...)
                Variable? couleurVar = null;
                foreach ((string cleCouleur, var valCouleur) in colors)
                {
                    if (cleCouleur.EndsWith(index, StringComparison.Ordinal)) { couleurVar = valCouleur; break; }
                }
                if (couleurVar is null) continue;
                // Zero or unparsable counters are skipped, so they contribute to neither sum.
                if (!long.TryParse(val.Data.ToString(), out long c) || c <= 0) continue;
                if (!int.TryParse(couleurVar.Data.ToString(), out var colorCode)) continue;

                // Two colorants match neither branch and are ignored. For example, markers (5000,
                // 1 colorant) and (1200, 4 colorants) give mono 5000 and colour 1200.
                if (colorCode >= 3) couleur = (couleur ?? 0) + c;
                else if (colorCode <= 1) mono = (mono ?? 0) + c;
            }
            // Both values must be present, otherwise both are discarded, because the caller only
            // tries the next source when both are null.
            if (couleur is null || mono is null) return (null, null);
            return (mono, couleur);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Vendeurs qui exposent les compteurs de feuilles en OID tierce nommee
    /// (Ricoh counterName/counterValue : 1.3.6.1.4.1.367.3.2.1.2.19.5.1 .2 / .9). On retrouve les
    /// paires name/value via le suffixe d'OID commun (counterIndex) ; on recherche les libelles
    /// "Total*" qui portent la valeur cumulée d'impressions mono / couleur. Renvoie (mono, couleur).
    /// </summary>
    private async Task<(long? mono, long? color)> LireCompteursRicohAsync(IPAddress ip, CancellationToken ct)
    {
        try
        {
            var noms = await SnmpWalkAsync(ip, OID_RICOH_COUNTER_NAME, ct);
            if (noms.Count == 0) return (null, null);
            var valeurs = await SnmpWalkAsync(ip, OID_RICOH_COUNTER_VALUE, ct);
            if (valeurs.Count == 0) return (null, null);

            long? mono = null;
            long? couleur = null;
            foreach ((string cle, Variable val) in noms)
            {
                // Cle type counterName.1 — on cherche l'OID de valeur au meme ndx (counterValue.1).
                string ndx = cle;
                int dot = ndx.LastIndexOf(OID_RICOH_COUNTER_NAME, StringComparison.Ordinal);
                if (dot >= 0) ndx = ndx[(dot + OID_RICOH_COUNTER_NAME.Length)..];

                Variable? valeurVar = null;
                foreach ((string cleValeur, var v) in valeurs)
                {
                    if (cleValeur.EndsWith(ndx, StringComparison.Ordinal)) { valeurVar = v; break; }
                }
                if (valeurVar is null) continue;
                // A counter value that is zero or unparsable drops its name entry before the label
                // is examined.
                if (!long.TryParse(valeurVar.Data.ToString(), out long n) || n <= 0) continue;

                string libelle = (val.Data.ToString() ?? string.Empty).ToLowerInvariant();
                // Only labels containing "total" count. Colour keywords are tested before mono,
                // and a later matching label overwrites an earlier one.
                if (libelle.Contains("total"))
                {
                    if (libelle.Contains("full color") || libelle.Contains("color") || libelle.Contains("couleur"))
                        couleur = n;
                    else if (libelle.Contains("black") || libelle.Contains("mono") || libelle.Contains("noir"))
                        mono = n;
                }
            }
            // A device exposing only a mono total returns nothing, the same as the marker path.
            if (mono is null || couleur is null) return (null, null);
            return (mono, couleur);
        }
        catch { return (null, null); }
    }

    private async Task<Dictionary<string, Variable>> SnmpWalkAsync(IPAddress ip, string racine, CancellationToken ct)
    {
        // Walk SNMP v2c depuis une racine OID : renvoie un dictionnaire cle(suffixe relatif) -> valeur.
        var res = new Dictionary<string, Variable>();
        try
        {
            var endpoint = new IPEndPoint(ip, 161);
            var startOid = new ObjectIdentifier(racine);
            var liste = new List<Variable>();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeoutMs * 4);
            // The walk uses max-repetitions of 10 and stays within the root's subtree; the linked
            // token bounds the whole walk, not each request.
            await Messenger.BulkWalkAsync(VersionCode.V2, endpoint, new OctetString(Community), OctetString.Empty,
                startOid, liste, 10, WalkMode.WithinSubtree, DefaultPrivacyProvider.DefaultPair, null, cts.Token);
            foreach (var v in liste)
            {
                string full = v.Id.ToString();
                // A key such as "…43.11.1.1.9.1.2" under that root becomes "9.1.2". The prefix
                // check is textual, so the leading dot is trimmed afterwards.
                if (!full.StartsWith(racine, StringComparison.Ordinal)) continue;
                res[full[racine.Length..].TrimStart('.')] = v;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        return res;
    }

    private static int? EntierOuNull(Variable? v)
    {
        // This returns null for a missing column, for Null data, and for any value whose text is
        // not an int.
        if (v is null || v.Data is Null) return null;
        return int.TryParse(v.Data.ToString(), out var i) ? i : null;
    }

    /// <summary>
    /// Bit 0 is the most significant bit of byte 0. For example, a first byte of 0x84 gives
    /// lowPaper and jammed.
    /// </summary>
    private static List<string> ParseErrorBytes(byte[]? bytes)
    {
        var list = new List<string>();
        if (bytes is null || bytes.Length == 0) return list;
        // Printer-MIB 15 erreurs
        string[] noms = { "lowPaper","noPaper","lowToner","noToner","doorOpen","jammed","offline","serviceRequested",
                          "inputTrayMissing","outputTrayMissing","markerSupplyMissing","outputNearFull","outputFull",
                          "inputTrayEmpty","overduePreventiveMaint" };
        // Ordre : octet 0 = bits 7..0 (MSB first sur la premiere octet), octet 1 = bits 15..8
        for (int i = 0; i < bytes.Length; i++)
        {
            for (int bit = 0; bit < 8; bit++)
            {
                int index = i * 8 + bit;
                // Bits past the fifteenth name are never reported; the method stops there even if
                // more bytes follow.
                if (index >= noms.Length) return list;
                if ((bytes[i] & (1 << (7 - bit))) != 0) list.Add(noms[index]);
            }
        }
        return list;
    }

    private async Task<byte[]?> SnmpGetBytesAsync(IPAddress ip, string oidStr, CancellationToken ct)
    {
        try
        {
            var endpoint = new IPEndPoint(ip, 161);
            var oidList = new List<Variable> { new(new ObjectIdentifier(oidStr)) };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeoutMs);
            var result = await Messenger.GetAsync(VersionCode.V2, endpoint, new OctetString(Community), oidList, cts.Token);
            if (result.Count == 0) return null;
            // Only an OctetString reply yields bytes; any other type returns null, the same as no
            // answer.
            if (result[0].Data is OctetString os) return os.GetRaw();
            return null;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception) { return null; }
    }

    private async Task<string?> SnmpGetAsync(IPAddress ip, string oidStr, CancellationToken ct)
    {
        try
        {
            var endpoint = new IPEndPoint(ip, 161);
            var oid = new ObjectIdentifier(oidStr);
            var oidList = new List<Variable> { new(oid) };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeoutMs);
            var result = await Messenger.GetAsync(VersionCode.V2, endpoint, new OctetString(Community), oidList, cts.Token);
            if (result.Count == 0) return null;
            var data = result[0].Data;
            // The Null data type maps to a C# null. Other exception values such as noSuchObject
            // still come back as their text.
            if (data is Null) return null;
            return data.ToString();
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception) { return null; }
    }

    private static (string? manufacturer, string? model) ParseModelFromDescr(string descr)
    {
        // Pattern Xerox : "Xerox VersaLink C405", "Xerox AltaLink B8030"
        // Pattern HP    : "HP LaserJet Pro M402dn", "HP Color LaserJet Managed E85555dh MFP"
        // Pattern Canon : "Canon imageRUNNER ADVANCE DX 6760PRO"
        // Pattern Brother : "Brother MFC-L9630CDN series"
        if (string.IsNullOrEmpty(descr)) return (null, null);
        // The vendor list order matters because matching is by prefix: the first vendor whose name
        // starts the text wins.
        var s = descr.Trim();
        string[] vendors = { "Xerox", "HP", "Hewlett-Packard", "Canon", "Brother", "Epson", "Konica", "Lexmark", "Ricoh", "Kyocera", "Samsung", "OKI" };
        foreach (var v in vendors)
        {
            if (s.StartsWith(v, StringComparison.OrdinalIgnoreCase))
            {
                var rest = s[v.Length..].Trim().TrimStart(';', ',', ':').Trim();
                // "Hewlett-Packard" is folded to "HP", so both prefixes report the same
                // manufacturer.
                return (v == "Hewlett-Packard" ? "HP" : v, rest.Length > 0 ? rest : null);
            }
        }
        return (null, s);
    }

    /// <summary>
    /// Devine la couleur d'un consommable depuis sa description ("Black Toner", "Cyan Ink Cartridge", ...) :
    /// cyan, magenta, yellow ou black, sinon null.
    /// </summary>
    private static string? DevinerCouleur(string? nom)
    {
        // Unlike the GET-based parser, "k toner" is not recognised here as black.
        var l = (nom ?? "").ToLowerInvariant();
        if (l.Contains("cyan")) return "cyan";
        if (l.Contains("magenta")) return "magenta";
        if (l.Contains("yellow") || l.Contains("jaun")) return "yellow";
        if (l.Contains("black") || l.Contains("noir")) return "black";
        return null;
    }

    /// <summary>
    /// Mapping codes prtMarkerSuppliesType → libelle FR. On mutualise les comptes :
    /// plusieurs codes tombent sous un même libelle ; les codes non listés donnent "autre".
    /// </summary>
    private static string TypeConsommable(int t) => t switch
    {
        3  => "toner",            // Laser toner/imaging unit
        4  => "bac_toner_usage",  // Receptacle: waste toner
        5  => "encre",            // Ink
        6  => "encre",            // Ink cartridge
        7  => "ruban_encre",      // Ink ribbon
        8  => "bac_encre_usagee", // Receptacle: waste ink
        9  => "tambour",          // Opticals
        10 => "developpeur",     // Developer
        11 => "huile_four",       // Fuser oil
        14 => "autre", // Waste wax
        15 => "four",             // Fuser assembly
        16 => "fil_corona",       // ChargerWire
        18 => "unite_nettoyage",  // CleanerUnit
        19 => "tampon_nettoyage_four", // FuserCleaning
        20 => "courroie_transfert",    // TransferUnit
        21 => "cartouche_toner",  // TonerCartridge
        22 => "huile_four",       // FuserOiling
        26 => "bac_papier_usage", // Waste paper
        29 => "fil_agrafage",    // Stitching wire
        32 => "agrafes",          // Cartridge/staples
        33 => "inserts",          // Inserts
        34 => "couvertures",      // Cover sheets
        _  => "autre",
    };

    private static List<(IPAddress, IPAddress)> GetLocalSubnets()
    {
        // Two interfaces on the same network give the same subnet twice: it is scanned once.
        return ReseauLocal.SousReseauxABalayer().Distinct().ToList();
    }

    private static IEnumerable<IPAddress> EnumerateSubnet(IPAddress network, IPAddress mask)
    {
        byte[] netBytes = network.GetAddressBytes();
        byte[] maskBytes = mask.GetAddressBytes();
        int prefix = 0;
        foreach (var b in maskBytes)
            for (int i = 7; i >= 0; i--) if ((b & (1 << i)) != 0) prefix++;
        // Masks wider than /24 are refused, so a /23 or a /16 yields no addresses.
        if (prefix < 24) yield break; // sécurité : scan minimum /24
        // For example, /24 gives 254 hosts and /30 gives 2; /31 and /32 give 0 or less and are
        // skipped.
        int hosts = (int)Math.Pow(2, 32 - prefix) - 2;
        if (hosts <= 0) yield break;

        // The network address is used as given, so if it has host bits set the range shifts by
        // that amount.
        uint netInt = ((uint)netBytes[0] << 24) | ((uint)netBytes[1] << 16) | ((uint)netBytes[2] << 8) | netBytes[3];
        for (uint i = 1; i <= (uint)hosts; i++)
        {
            uint ip = netInt + i;
            yield return new IPAddress(new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip });
        }
    }

    private static string? TryGetMacFromArp(IPAddress ip)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("arp", $"-a {ip}") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return null;
            string outp = p.StandardOutput.ReadToEnd();
            // The output is read to the end before waiting, so a full pipe cannot block the child;
            // the wait is capped at 2 seconds.
            p.WaitForExit(2000);
            var match = System.Text.RegularExpressions.Regex.Match(outp, @"([0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2}[-:][0-9a-fA-F]{2})");
            // The first MAC-shaped text in the output is taken and normalised to upper case with
            // colons, for example "00-1a-2b-3c-4d-5e" becomes "00:1A:2B:3C:4D:5E".
            return match.Success ? match.Groups[1].Value.Replace("-", ":").ToUpperInvariant() : null;
        }
        catch { return null; }
    }
}
