/*
 * Polls each configured UPS over SNMP v2c with a single GET of a fixed list of UPS-MIB OIDs and
 * maps the answer into a UpsInfo. CollectAsync parses the target string and polls the targets one
 * after another. It keeps only devices that returned a battery status, a charge or an output
 * source. A failure on one target is logged at debug level and the loop moves on. PollAsync reads
 * the response by position, so the order of Oids and the indexes used in PollAsync must change
 * together.
 */
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>Mesure SNMP d'un onduleur via RFC 1628 (UPS-MIB). Lecture
/// seule, aucune écriture — on consulte juste la table standard.</summary>
public sealed class UpsInfo
{
    public string ip { get; set; } = "";
    public string? manufacturer { get; set; }
    public string? model { get; set; }
    public string? name { get; set; }
    public string? battery_status { get; set; }
    public int? charge_pct { get; set; }
    public int? minutes_remaining { get; set; }
    /// <summary>
    /// Defaults to 0 instead of null when the agent gives no usable value, and this value also
    /// drives on_battery.
    /// </summary>
    public int seconds_on_battery { get; set; }
    /// <summary>
    /// Set true when the output source is 5 ("battery") or when any seconds on battery were
    /// reported.
    /// </summary>
    public bool on_battery { get; set; }
    public int? load_pct { get; set; }
    public int? battery_temp_c { get; set; }
    public string? output_source { get; set; }
    public int alarms_present { get; set; }
}

public sealed class EatonUpsCollector
{
    private readonly ILogger<EatonUpsCollector> _log;
    private readonly Config _config;
    /// <summary>
    /// Applies to each target separately, and targets are polled in sequence, so three silent
    /// devices can delay the result by about 12 seconds.
    /// </summary>
    private const int TimeoutMs = 4000;

    public EatonUpsCollector(ILogger<EatonUpsCollector> log, Config config)
    {
        _log = log;
        _config = config;
    }

    /// <summary>Les OIDs qu'on lit, dans l'ordre, pour les grouper en
    /// une seule requête SNMP GET.</summary>
    private static readonly string[] Oids =
    {
        "1.3.6.1.2.1.33.1.1.1.0",    // upsIdentManufacturer
        "1.3.6.1.2.1.33.1.1.2.0",    // upsIdentModel
        "1.3.6.1.2.1.33.1.1.5.0",    // upsIdentName
        "1.3.6.1.2.1.33.1.2.1.0",    // upsBatteryStatus (1..4)
        "1.3.6.1.2.1.33.1.2.2.0",    // upsSecondsOnBattery
        "1.3.6.1.2.1.33.1.2.3.0",    // upsEstimatedMinutesRemaining
        "1.3.6.1.2.1.33.1.2.4.0",    // upsEstimatedChargeRemaining (%)
        "1.3.6.1.2.1.33.1.2.7.0",    // upsBatteryTemperature (°C, peut être noSuchObject)
        "1.3.6.1.2.1.33.1.4.1.0",    // upsOutputSource (1..7)
        "1.3.6.1.2.1.33.1.4.4.1.5.1",// upsOutputPercentLoad (phase 1)
        "1.3.6.1.2.1.33.1.6.1.0",    // upsAlarmsPresent
    };

    public async Task<List<UpsInfo>> CollectAsync(CancellationToken ct)
    {
        var results = new List<UpsInfo>();
        var targets = ParseTargets(_config.UpsTargets);
        // An empty or blank setting yields no targets, so no network request is made.
        if (targets.Count == 0) return results; // collecteur inactif sans cible

        foreach (var (ip, community) in targets)
        {
            try
            {
                var ups = await PollAsync(ip, community, ct);
                // Null means no answer within the timeout or no usable UPS data; such targets are
                // neither added nor logged at information level.
                if (ups != null)
                {
                    results.Add(ups);
                    _log.LogInformation(
                        "[ups] {Ip} : {Model} batterie {Charge}% source={Src} onbat={OnBat}",
                        ip, ups.model ?? "?", ups.charge_pct?.ToString() ?? "?",
                        ups.output_source ?? "?", ups.on_battery);
                }
            }
            catch (Exception ex)
            {
                // Reached for errors other than cancellation, which PollAsync already turns into
                // null.
                _log.LogDebug(ex, "[ups] poll {Ip} échoué", ip);
            }
        }
        return results;
    }

    private async Task<UpsInfo?> PollAsync(IPAddress ip, string community, CancellationToken ct)
    {
        var variables = Oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();
        var endpoint = new IPEndPoint(ip, 161);
        // The linked source ends the GET either on caller cancellation or after TimeoutMs; both
        // cases are caught below and reported as "no UPS here".
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TimeoutMs);
        IList<Variable> res;
        try
        {
            res = await Messenger.GetAsync(VersionCode.V2, endpoint,
                new OctetString(community), variables, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return null; // pas de réponse → pas d'UPS là
        }
        if (res == null || res.Count == 0) return null;

        // Indexes follow Oids: 3 is battery status, 8 is output source, 4 is seconds on battery
        // and 6 is charge.
        var batStatus = AsInt(3);
        var outSource = AsInt(8);
        var onBat = AsInt(4) ?? 0;
        // A device that answers only the identity strings (indexes 0 to 2) is not accepted as a
        // UPS.
        var hasData = batStatus != null || AsInt(6) != null || outSource != null;
        if (!hasData) return null;

        // index selon l'ordre de demande des OIDs
        return new UpsInfo
        {
            ip = ip.ToString(),
            manufacturer = AsText(0),
            model = AsText(1),
            name = AsText(2),
            battery_status = MapBatStatus(batStatus),
            charge_pct = AsInt(6),
            minutes_remaining = AsInt(5),
            seconds_on_battery = onBat,
            on_battery = outSource == 5 || onBat > 0,
            load_pct = AsInt(9),
            battery_temp_c = AsInt(7),
            output_source = MapOutSource(outSource),
            alarms_present = AsInt(10) ?? 0,
        };

        // helpers internes pour garder l'indexation IList<Variable> lisible
        string? AsText(int i)
        {
            // Guards against a response shorter than the request.
            if (i >= res.Count) return null;
            var data = res[i].Data;
            if (data is Null) return null;
            var s = data?.ToString();
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // SNMP exception markers that arrive as text are treated the same as a missing value.
            return s is "noSuchObject" or "noSuchInstance" or "endOfMibView" ? null : s;
        }
        // Numeric only: text that does not parse as an int, such as a name, gives null.
        int? AsInt(int i) { var s = AsText(i); return s != null && int.TryParse(s, out var v) ? v : null; }
    }

    /// <summary>
    /// Only values 1 to 4 are named; anything else, including a missing value, gives null.
    /// </summary>
    private static string? MapBatStatus(int? s) => s switch
    {
        1 => "unknown", 2 => "normal", 3 => "low", 4 => "depleted", _ => null,
    };

    private static string? MapOutSource(int? s) => s switch
    {
        1 => "other", 2 => "none", 3 => "normal", 4 => "bypass",
        5 => "battery", 6 => "booster", 7 => "reducer", _ => null,
    };

    /// <summary>Liste « IP|community, IP|community » → [(ip, community)].</summary>
    private static List<(IPAddress, string)> ParseTargets(string raw)
    {
        var list = new List<(IPAddress, string)>();
        if (string.IsNullOrWhiteSpace(raw)) return list;
        // Empty segments and surrounding spaces are dropped, so trailing or doubled commas are
        // tolerated.
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits at the first '|' only, so any later '|' stays inside the community.
            var kv = part.Split('|', 2);
            // An entry whose address part does not parse is skipped without logging.
            if (!IPAddress.TryParse(kv[0].Trim(), out var ip)) continue;
            // A missing or blank community falls back to "public", so "A" and "A|" both become (A,
            // "public").
            var community = kv.Length > 1 && !string.IsNullOrWhiteSpace(kv[1]) ? kv[1].Trim() : "public";
            list.Add((ip, community));
        }
        return list;
    }
}
