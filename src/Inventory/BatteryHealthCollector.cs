/*
 * Reads battery capacity data from WMI and builds a BatteryHealth record, or null when the machine
 * shows no battery. Collect gets designed capacity, full-charge capacity and cycle count through
 * ReadFirst, which keeps only the first instance's value, then takes name and chemistry from the
 * first Win32_Battery instance. A failed lookup leaves its own value null instead of aborting the
 * others, and wear is derived from the two capacities.
 */
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Collecteur de santé batterie — pertinent uniquement sur une machine portative.
/// Sur un poste fixe ou une VM, aucune capacité ni batterie n'est trouvée et il renvoie
/// <c>null</c> : l'inventaire ne porte alors aucun bloc battery.
///
/// Note : usure = (1 − Full/Designed) × 100. Le <c>Cycle Count</c> n'est pas toujours
/// exposé — l'absence est acceptée silencieusement.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BatteryHealthCollector
{
    private readonly ILogger<BatteryHealthCollector> _log;

    public BatteryHealthCollector(ILogger<BatteryHealthCollector> log) => _log = log;

    public BatteryHealth? Collect()
    {
        try
        {
            // ReadFirst swallows its own errors, so if a class is missing, only that value stays
            // null and the other readings still run.
            int? designed = ReadFirst("\\\\.\\ROOT\\WMI", "SELECT DesignedCapacity FROM BatteryStaticData", "DesignedCapacity");
            int? full     = ReadFirst("\\\\.\\ROOT\\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity");
            int? cycles   = ReadFirst("\\\\.\\ROOT\\WMI", "SELECT CycleCount FROM BatteryCycleCount", "CycleCount");

            string? name = null;
            string? chemistry = null;
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Name,Chemistry FROM Win32_Battery");
                foreach (ManagementObject o in s.Get().OfType<ManagementObject>())
                {
                    name = o["Name"]?.ToString()?.Trim();
                    chemistry = MapChemistry(TryInt(o["Chemistry"]));
                    break;
                }
            }
            catch { }

            // A cycle count alone does not count as a battery; without designed capacity, full
            // capacity and a name, no block is produced.
            if (designed is null && full is null && name is null)
                return null;

            // Example: designed 50000, full 42000 gives (1 − 0.84) × 100 = 16.0. A zero or missing
            // designed capacity skips the division and leaves wear null.
            double? wear = (designed is > 0 && full is not null)
                ? Math.Round((1.0 - (double)full.Value / designed.Value) * 100.0, 1)
                : null;
            // If full exceeds designed, wear comes out negative and is clamped to 0. A null wear
            // stays null because the comparison is false.
            if (wear < 0) wear = 0;

            // A cycle count of zero or below is reported as null, the same as an unexposed one.
            return new BatteryHealth
            {
                present = true,
                name = name,
                chemistry = chemistry,
                designed_mwh = designed,
                full_charged_mwh = full,
                wear_pct = wear,
                cycle_count = cycles is > 0 ? cycles : null,
            };
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "BatteryHealth indisponible");
            return null;
        }
    }

    private static int? ReadFirst(string ns, string query, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher(ns, query);
            foreach (ManagementObject o in s.Get().OfType<ManagementObject>())
                return TryInt(o[prop]);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Null or non-numeric WMI values become null instead of throwing.
    /// </summary>
    private static int? TryInt(object? o)
        => int.TryParse(o?.ToString(), out var v) ? v : null;

    /// <summary>
    /// Codes outside 3–8 map to null, so unknown chemistries are simply omitted.
    /// </summary>
    private static string? MapChemistry(int? c) => c switch
    {
        3 => "Plomb",
        4 => "NiCd",
        5 => "NiMH",
        6 => "Li-ion",
        7 => "Zinc-air",
        8 => "Li-polymère",
        _ => null,
    };
}

/// <summary>
/// present is true on every record Collect returns. A missing battery yields null, never present =
/// false.
/// </summary>
public sealed class BatteryHealth
{
    public bool present { get; set; }
    public string? name { get; set; }
    public string? chemistry { get; set; }
    public int? designed_mwh { get; set; }
    public int? full_charged_mwh { get; set; }
    public double? wear_pct { get; set; }
    public int? cycle_count { get; set; }
}
