using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Collecteur santé disques. Exploite le namespace WMI Storage
/// (Windows 8+) pour sortir :
/// — HealthStatus par disque (0=Healthy, 1=Warning, 2=Unhealthy) ;
/// — Type (HDD / SSD / SCM via MediaType) ;
/// — Température récente (MSFT_StorageReliabilityCounter, si dispo) ;
/// — Usure (Wear, si dispo) pour SSD/SCM.
/// Best-effort : si le namespace n'existe pas (Server Core, OS antique),
/// on retourne la liste telle quelle (vide).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DiskHealthCollector
{
    private readonly ILogger<DiskHealthCollector> _log;

    public DiskHealthCollector(ILogger<DiskHealthCollector> log) => _log = log;

    public List<DiskHealth> Collect()
    {
        var list = new List<DiskHealth>();

        // 1. Essaye d'abord de récupérer la température & l'usure via le compteur
        //    de fiabilité. Indexé par DeviceId.
        var counters = new Dictionary<string, (int? temp, int? wear)>();
        try
        {
            using var s = new ManagementObjectSearcher(
                "\\\\.\\ROOT\\Microsoft\\Windows\\Storage",
                "SELECT DeviceId,Temperature,Wear FROM MSFT_StorageReliabilityCounter");
            foreach (ManagementObject o in s.Get().OfType<ManagementObject>())
            {
                string? dev = o["DeviceId"]?.ToString();
                if (string.IsNullOrEmpty(dev)) continue;
                int? temp = TryInt(o["Temperature"]);
                // Temperatures outside 1–119 °C are dropped as implausible readings; a later
                // duplicate DeviceId overwrites the earlier one.
                counters[dev] = (temp is > 0 and < 120 ? temp : null, TryInt(o["Wear"]));
            }
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "StorageReliabilityCounter indisponible");
        }

        // 2. Disques physiques Windows Storage
        try
        {
            using var s = new ManagementObjectSearcher(
                "\\\\.\\ROOT\\Microsoft\\Windows\\Storage",
                "SELECT DeviceId,FriendlyName,SerialNumber,HealthStatus,MediaType FROM MSFT_PhysicalDisk");
            foreach (ManagementObject o in s.Get().OfType<ManagementObject>())
            {
                int? health = TryInt(o["HealthStatus"]);
                string? deviceId = o["DeviceId"]?.ToString();
                // A null DeviceId looks up "", which is never a key since empty ids are skipped
                // above; c then defaults to (null, null).
                counters.TryGetValue(deviceId ?? "", out var c);
                list.Add(new DiskHealth
                {
                    device_id    = deviceId,
                    name         = o["FriendlyName"]?.ToString()?.Trim(),
                    serial       = o["SerialNumber"]?.ToString()?.Trim(),
                    media_type   = TryInt(o["MediaType"]) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null },
                    health       = health switch { 0 => "Sain", 1 => "Avertissement", 2 => "Critique", _ => null },
                    health_code  = health,
                    temp_c       = c.temp,
                    wear_pct     = c.wear,
                });
            }
        }
        catch (Exception e)
        {
            // A failure part way through keeps the disks already added.
            _log.LogWarning(e, "DiskHealth indisponible (namespace Storage absent ?)");
        }

        return list;
    }

    private static int? TryInt(object? o)
        => int.TryParse(o?.ToString(), out var v) ? v : null;
}

public sealed class DiskHealth
{
    public string? device_id { get; set; }
    public string? name { get; set; }
    public string? serial { get; set; }
    public string? media_type { get; set; }
    public string? health { get; set; }
    public int? health_code { get; set; }
    public int? temp_c { get; set; }
    public int? wear_pct { get; set; }
}
