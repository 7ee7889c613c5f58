/*
 * Runs one WMI query on Win32_PhysicalMemory and turns each returned row into a MemoryModule, with
 * trimmed text fields, a size in GB and readable form-factor and memory-type names. Any exception
 * during the query or the loop is logged as a warning, and the modules gathered so far are
 * returned, so a caller gets a partial or empty list instead of an exception.
 */
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>Inventaire des barrettes de RAM physiques.
/// Distinct du total RAM global de <see cref="HardwareCollector"/> : ici on a
/// le détail par barrette (slot, taille, vitesse, fabricant).</summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryModulesCollector
{
    private readonly ILogger<MemoryModulesCollector> _log;

    public MemoryModulesCollector(ILogger<MemoryModulesCollector> log) => _log = log;

    /// <summary>
    /// Modules come back in WMI enumeration order, one entry per row, with no sorting or
    /// de-duplication.
    /// </summary>
    public List<MemoryModule> Collect()
    {
        var list = new List<MemoryModule>();
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT DeviceLocator,BankLabel,Capacity,Speed,ConfiguredClockSpeed," +
                "Manufacturer,PartNumber,SerialNumber,FormFactor,SMBIOSMemoryType FROM Win32_PhysicalMemory");
            foreach (ManagementObject r in s.Get().OfType<ManagementObject>())
            {
                var cap = TryUlong(r["Capacity"]);
                // The size comes from bytes divided by 1024 three times and rounded to one
                // decimal, so 8589934592 bytes gives 8.0; a missing or unparsable capacity gives 0
                // and leaves size_gb null.
                list.Add(new MemoryModule
                {
                    slot = r["DeviceLocator"]?.ToString()?.Trim(),
                    bank = r["BankLabel"]?.ToString()?.Trim(),
                    size_gb = cap > 0 ? Math.Round((decimal)cap / 1024m / 1024 / 1024, 1) : null,
                    // ConfiguredClockSpeed = vitesse réelle. Speed = capabilité max.
                    speed_mhz = TryInt(r["ConfiguredClockSpeed"]) ?? TryInt(r["Speed"]),
                    manufacturer = r["Manufacturer"]?.ToString()?.Trim(),
                    part_number = r["PartNumber"]?.ToString()?.Trim(),
                    serial = r["SerialNumber"]?.ToString()?.Trim(),
                    form_factor = MapFormFactor(r["FormFactor"]),
                    memory_type = MapMemoryType(r["SMBIOSMemoryType"]),
                });
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "MemoryModulesCollector erreur");
        }
        return list;
    }

    /// <summary>
    /// Returns null for a missing or non-numeric value, so the ?? fallback from
    /// ConfiguredClockSpeed to Speed applies only when the first value is unusable.
    /// </summary>
    private static int? TryInt(object? o) => int.TryParse(o?.ToString(), out var v) ? v : null;
    /// <summary>
    /// Returns 0 instead of null for a missing or unparsable value, so callers treat 0 as "no
    /// value".
    /// </summary>
    private static ulong TryUlong(object? o) => ulong.TryParse(o?.ToString(), out var v) ? v : 0;

    /// <summary>
    /// Codes outside this table give null; both 8 and 17 produce "DIMM".
    /// </summary>
    private static string? MapFormFactor(object? o) => TryInt(o) switch
    {
        8 => "DIMM", 12 => "SODIMM", 13 => "SRIMM", 15 => "FB-DIMM",
        17 => "DIMM", _ => null,
    };

    /// <summary>
    /// Only these six SMBIOS codes are named; any other code, or a missing one, leaves memory_type
    /// null.
    /// </summary>
    private static string? MapMemoryType(object? o) => TryInt(o) switch
    {
        18 => "DDR",         19 => "DDR2",        20 => "DDR2 FB-DIMM",
        24 => "DDR3",        26 => "DDR4",        34 => "DDR5",
        _ => null,
    };
}

public sealed class MemoryModule
{
    public string? slot { get; set; }
    public string? bank { get; set; }
    public decimal? size_gb { get; set; }
    public int? speed_mhz { get; set; }
    public string? manufacturer { get; set; }
    public string? part_number { get; set; }
    public string? serial { get; set; }
    public string? form_factor { get; set; }
    public string? memory_type { get; set; }
}
