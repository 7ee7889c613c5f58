using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Suivi des volumes amovibles (clés USB, disques USB) : branchement, débranchement,
/// et écritures massives.
/// Détection par polling DriveInfo.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UsbActivityMonitor
{
    private readonly ILogger<UsbActivityMonitor> _log;
    private readonly Dictionary<string, long> _usedBytes = new();
    private readonly Dictionary<string, long> _writtenSinceConnect = new();

    // Seuil de rafale : 300 Mo écrits d'un coup = signal.
    private const long BurstBytes = 300L * 1024 * 1024;

    public UsbActivityMonitor(ILogger<UsbActivityMonitor> log) => _log = log;

    public List<UsbEvent> Poll()
    {
        var events = new List<UsbEvent>();
        var seen  = new HashSet<string>();

        try
        {
            var usbFixes = VolumesUsbFixes();
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready stay out of seen, so they are reported as removed
                // below. A USB hard disk or SSD reports itself as fixed and is kept too.
                if ((drive.DriveType != DriveType.Removable && !usbFixes.Contains(drive.Name)) || !drive.IsReady) continue;
                var name = drive.Name;
                seen.Add(name);

                long total, free;
                // If the sizes cannot be read, the drive is still marked seen and keeps its old
                // baseline.
                try { total = drive.TotalSize; free = drive.TotalFreeSpace; }
                catch { continue; }

                var used = total - free;

                // A drive not yet in the baseline counts as newly connected, so every removable
                // drive already present is reported as connected on the first poll.
                if (!_usedBytes.ContainsKey(name))
                {
                    events.Add(new UsbEvent
                    {
                        kind = "usb_connected", drive = name,
                        label = Trim(drive.VolumeLabel), fs = drive.DriveFormat,
                        total_gb = (int)Math.Round(total / 1024.0 / 1024 / 1024),
                    });
                    _writtenSinceConnect[name] = 0;
                    _log.LogInformation("[usb] Support branché : {Drive} ({Label})", name, drive.VolumeLabel);
                }
                else
                {
                    // Delta is measured against the previous poll only. Growth at or below
                    // BurstBytes still moves the baseline but is never accumulated, so steady
                    // small writes never raise an event.
                    var delta = used - _usedBytes[name];
                    // delta > 0 = nouvelles écritures. NB : suppression simultanée à l'écriture
                    // peut masquer un burst — heuristique volontairement simple.
                    if (delta > BurstBytes)
                    {
                        // The running total counts burst deltas only. For example, bursts of 350
                        // MiB and then 400 MiB give total_written_mb 750.
                        var cumulative = _writtenSinceConnect.GetValueOrDefault(name) + delta;
                        _writtenSinceConnect[name] = cumulative;
                        events.Add(new UsbEvent
                        {
                            kind = "usb_write_burst", drive = name,
                            label = Trim(drive.VolumeLabel),
                            written_mb = (int)(delta / 1024 / 1024),
                            total_written_mb = (int)(cumulative / 1024 / 1024),
                        });
                        _log.LogInformation("[usb] Rafale d'écriture : {Mb} Mo sur {Drive} (cumul {Cumul} Mo)",
                            delta / 1024 / 1024, name, cumulative / 1024 / 1024);
                    }
                }
                _usedBytes[name] = used;
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "[usb] énumération échouée"); }

        // A drive that was known but is missing from this poll is reported removed, and its state
        // is dropped. If it returns, it is reported as connected again with its total reset.
        foreach (var gone in _usedBytes.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            events.Add(new UsbEvent { kind = "usb_removed", drive = gone });
            _usedBytes.Remove(gone); _writtenSinceConnect.Remove(gone);
        }

        return events;
    }

    /// <summary>
    /// Volumes (« E:\ ») posés sur un disque relié en USB (MSFT_Disk.BusType 7) : un disque dur ou
    /// SSD USB se déclare fixe, pas amovible. Vide si le stockage WMI ne répond pas.
    /// </summary>
    private static HashSet<string> VolumesUsbFixes()
    {
        var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            const string Stockage = @"root\Microsoft\Windows\Storage";
            using var disques = new ManagementObjectSearcher(Stockage, "SELECT Number FROM MSFT_Disk WHERE BusType = 7");
            var numeros = disques.Get().OfType<ManagementObject>().Select(d => Convert.ToUInt32(d["Number"])).ToHashSet();
            using var partitions = new ManagementObjectSearcher(Stockage, "SELECT DiskNumber, DriveLetter FROM MSFT_Partition");
            foreach (var p in partitions.Get().OfType<ManagementObject>())
                if (numeros.Contains(Convert.ToUInt32(p["DiskNumber"])) && Convert.ToChar(p["DriveLetter"] ?? '\0') is var lettre and not '\0')
                    volumes.Add($"{lettre}:\\");
        }
        catch { /* stockage WMI indisponible : seuls les volumes amovibles sont suivis */ }
        return volumes;
    }

    /// <summary>
    /// A blank or whitespace-only label becomes null.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

public sealed class UsbEvent
{
    public string kind { get; set; } = "";
    public string? drive { get; set; }
    public string? label { get; set; }
    public string? fs { get; set; }
    public int? total_gb { get; set; }
    public int? written_mb { get; set; }
    public int? total_written_mb { get; set; }
}
