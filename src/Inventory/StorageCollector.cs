/*
 * Lists fixed local volumes (DriveType 3) from WMI with their total and free space in gigabytes,
 * file system and a disk health flag. The health flag is read once from the physical drives before
 * the volume query. The same value is then given to every volume that has a device id, so it is
 * not specific to each volume. Any WMI failure is logged, and the volumes gathered so far are
 * still returned.
 */
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

[SupportedOSPlatform("windows")]
public sealed class StorageCollector
{
    private readonly ILogger<StorageCollector> _log;
    public StorageCollector(ILogger<StorageCollector> log) => _log = log;

    public List<StorageVolume> Collect()
    {
        var out_ = new List<StorageVolume>();
        try
        {
            // Statut des disques physiques (best-effort via Win32_DiskDrive)
            var smartOk = ReadSmartOk();

            using var sw = new ManagementObjectSearcher(
                "SELECT DeviceID,Size,FreeSpace,FileSystem,DriveType FROM Win32_LogicalDisk WHERE DriveType=3");
            foreach (ManagementObject md in sw.Get().OfType<ManagementObject>())
            {
                var size = TryUlong(md["Size"]);
                var free = TryUlong(md["FreeSpace"]);
                // A Size that is missing or cannot be parsed comes back as 0 from TryUlong, so
                // that volume is left out.
                if (size == 0) continue;
                var device = md["DeviceID"]?.ToString();
                // Bytes are divided by 1024 three times and rounded to one decimal. For example,
                // 512110190592 bytes gives 476.9.
                out_.Add(new StorageVolume
                {
                    drive = device ?? "",
                    total_gb = Math.Round((decimal)size / 1024 / 1024 / 1024, 1),
                    free_gb = Math.Round((decimal)free / 1024 / 1024 / 1024, 1),
                    fs = md["FileSystem"]?.ToString(),
                    smart_ok = string.IsNullOrEmpty(device) ? null : smartOk,
                });
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "StorageCollector erreur");
        }
        return out_;
    }

    /// <summary>
    /// Se base sur Win32_DiskDrive.Status du premier disque ayant un statut.
    /// Renvoie null si non déterminable.
    /// </summary>
    private bool? ReadSmartOk()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Status FROM Win32_DiskDrive");
            // The method returns on the first drive that has a non-empty status: "OK" gives true
            // and any other text gives false. Drives with an empty status are skipped. It returns
            // null when there are no drives, none has a status, or the query throws.
            foreach (ManagementObject md in s.Get().OfType<ManagementObject>())
            {
                var status = md["Status"]?.ToString();
                if (status == "OK") return true;
                if (!string.IsNullOrEmpty(status)) return false;
            }
        }
        catch { /* statut indisponible : pas grave */ }
        return null;
    }

    private static ulong TryUlong(object? o)
    {
        // Null or unparsable input gives 0, so a missing FreeSpace shows up as 0 free rather than
        // failing.
        return ulong.TryParse(o?.ToString(), out var v) ? v : 0UL;
    }
}

public sealed class StorageVolume
{
    public string drive { get; set; } = "";            // C:
    public decimal total_gb { get; set; }
    public decimal free_gb { get; set; }
    public string? fs { get; set; }                    // NTFS, exFAT...
    public bool? smart_ok { get; set; }                // null = non déterminable
}
