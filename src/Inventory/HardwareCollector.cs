using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

[SupportedOSPlatform("windows")]
public sealed class HardwareCollector
{
    private readonly ILogger<HardwareCollector> _log;

    public HardwareCollector(ILogger<HardwareCollector> log) => _log = log;

    public HardwareInfo Collect()
    {
        var info = new HardwareInfo();
        try
        {
            using var cpuSrv = new ManagementObjectSearcher(
                "SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed," +
                "L2CacheSize,L3CacheSize,Architecture,SocketDesignation FROM Win32_Processor");
            foreach (ManagementObject cpu in cpuSrv.Get().OfType<ManagementObject>())
            {
                info.cpu = new CpuInfo
                {
                    model = cpu["Name"]?.ToString()?.Trim(),
                    cores = TryInt(cpu["NumberOfCores"]),
                    threads = TryInt(cpu["NumberOfLogicalProcessors"]),
                    speed_mhz = TryInt(cpu["MaxClockSpeed"]),
                    l2_cache_kb = TryInt(cpu["L2CacheSize"]),
                    l3_cache_kb = TryInt(cpu["L3CacheSize"]),
                    architecture = MapArchitecture(cpu["Architecture"]),
                    socket = cpu["SocketDesignation"]?.ToString()?.Trim(),
                };
                // On multi-socket machines only the first Win32_Processor instance is reported.
                break; // premier processeur uniquement
            }

            // Win32_VideoController.AdapterRAM est un uint32 plafonné à 4 GB — faux
            // pour les GPU qui ont davantage de VRAM. La vraie valeur est dans la clé
            // registre *HardwareInformation.qwMemorySize* du driver.
            // À défaut on retombe sur AdapterRAM (approximation basse) — utile pour
            // des GPU intégrés de 256 MB déjà sous la borne uint32.
            var vramFromRegistry = ReadGpuVramFromRegistry();
            using var gpuSrv = new ManagementObjectSearcher(
                "SELECT Name,AdapterRAM,DriverVersion,DriverDate,PNPDeviceID FROM Win32_VideoController");
            int gpuIdx = 0;
            foreach (ManagementObject gpu in gpuSrv.Get().OfType<ManagementObject>())
            {
                var name = gpu["Name"]?.ToString()?.Trim();
                int? vram = null;
                // Registry values and WMI controllers are paired by position only. If the two
                // orders differ, or one controller has no registry value, the VRAM is attributed
                // to the wrong GPU.
                if (gpuIdx < vramFromRegistry.Count && vramFromRegistry[gpuIdx] > 0)
                    vram = (int)(vramFromRegistry[gpuIdx] / 1024 / 1024);
                else
                {
                    var adapterRam = TryInt(gpu["AdapterRAM"]);
                    // au-delà de int.MaxValue le parse échoue → on l'ignore
                    if (adapterRam is > 0) vram = adapterRam / 1024 / 1024;
                }

                info.gpus.Add(new GpuInfo
                {
                    name = name,
                    vram_mb = vram,
                    driver_version = gpu["DriverVersion"]?.ToString()?.Trim(),
                    driver_date = ParseWmiDate(gpu["DriverDate"]?.ToString()),
                });
                gpuIdx++;
            }

            // ============== DISQUES PHYSIQUES (avec SSD/HDD discriminé) ==============
            // Win32_DiskDrive.MediaType est imprécis : windows classe souvent les SSD
            // NVMe en "Unspecified". MSFT_PhysicalDisk (storage namespace) a un champ
            // MediaType fiable : 3=HDD, 4=SSD, 5=SCM. On combine les deux via le DeviceId
            // que les 2 classes partagent (= disk index).
            var ssdLookup = TryReadSsdLookup();

            using var diskSrv = new ManagementObjectSearcher(
                "SELECT Index,Model,SerialNumber,Size,InterfaceType,MediaType FROM Win32_DiskDrive");
            foreach (ManagementObject disk in diskSrv.Get().OfType<ManagementObject>())
            {
                var idx = TryInt(disk["Index"]);
                var sizeBytes = TryUlong(disk["Size"]);
                info.disks.Add(new DiskInfo
                {
                    index = idx,
                    model = disk["Model"]?.ToString()?.Trim(),
                    serial = disk["SerialNumber"]?.ToString()?.Trim(),
                    size_gb = sizeBytes > 0 ? Math.Round((decimal)sizeBytes / 1024m / 1024 / 1024, 1) : null,
                    interface_type = disk["InterfaceType"]?.ToString()?.Trim(),
                    // Préférence : MediaType de MSFT_PhysicalDisk si dispo (plus fiable),
                    // sinon fallback WMI brut, qui peut valoir "Unspecified" en NVMe.
                    media_type = (idx != null && ssdLookup.TryGetValue(idx.Value, out var mt))
                        ? mt
                        : disk["MediaType"]?.ToString()?.Trim(),
                });
            }

            // RAM
            using var ramSrv = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject cs in ramSrv.Get().OfType<ManagementObject>())
            {
                var bytes = TryUlong(cs["TotalPhysicalMemory"]);
                // Two decimals: 17179869184 bytes gives 16.00.
                if (bytes > 0) info.ram_gb = Math.Round((decimal)bytes / 1024 / 1024 / 1024, 2);
                break;
            }

            // Carte mère
            using var mbSrv = new ManagementObjectSearcher(
                "SELECT Manufacturer,Product,SerialNumber FROM Win32_BaseBoard");
            foreach (ManagementObject mb in mbSrv.Get().OfType<ManagementObject>())
            {
                info.motherboard = new MotherboardInfo
                {
                    vendor = CleanPlaceholder(mb["Manufacturer"]?.ToString()?.Trim()),
                    product = CleanPlaceholder(mb["Product"]?.ToString()?.Trim()),
                    serial = CleanPlaceholder(mb["SerialNumber"]?.ToString()?.Trim()),
                };
                break;
            }

            // BIOS
            using var biosSrv = new ManagementObjectSearcher(
                "SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate,SerialNumber FROM Win32_BIOS");
            foreach (ManagementObject bios in biosSrv.Get().OfType<ManagementObject>())
            {
                info.bios = new BiosInfo
                {
                    vendor = CleanPlaceholder(bios["Manufacturer"]?.ToString()?.Trim()),
                    version = CleanPlaceholder(bios["SMBIOSBIOSVersion"]?.ToString()?.Trim()),
                    release_date = bios["ReleaseDate"]?.ToString(),
                    serial = CleanPlaceholder(bios["SerialNumber"]?.ToString()?.Trim()),
                };
                break;
            }
        }
        catch (Exception ex)
        {
            // A single try covers every section, so one failing query drops all later sections
            // while keeping the ones already filled. The partial result is still returned.
            _log.LogWarning(ex, "HardwareCollector erreur partielle");
        }
        return info;
    }

    /// <summary>
    /// Any value that is not an integer, including null, gives null.
    /// </summary>
    private static int? TryInt(object? o) => int.TryParse(o?.ToString(), out var v) ? v : null;
    /// <summary>
    /// Returns 0 for null or unparsable values, which callers treat as unknown.
    /// </summary>
    private static ulong TryUlong(object? o) => ulong.TryParse(o?.ToString(), out var v) ? v : 0;

    private static string? MapArchitecture(object? o) => TryInt(o) switch
    {
        0 => "x86", 5 => "arm", 6 => "ia64", 9 => "x64", 12 => "arm64", _ => null,
    };

    /// <summary>Lit dans le registre toutes les valeurs <c>HardwareInformation.qwMemorySize</c>
    /// des sous-clés GPU (0000-NNNN) sous la classe Display_adaptersGuid. Renvoie la liste
    /// dans l'ordre des clés — qui correspond généralement à l'ordre de Win32_VideoController.</summary>
    private static List<long> ReadGpuVramFromRegistry()
    {
        var found = new List<long>();
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (root == null) return found;
            foreach (var sub in root.GetSubKeyNames())
            {
                // Keeps only the numeric instance subkeys. Non-numeric names such as "Properties"
                // are skipped.
                if (!sub.All(char.IsDigit)) continue;   // 0000, 0001... uniquement (pas "Properties")
                using var child = root.OpenSubKey(sub);
                // Accepts only a QWORD stored as long. Values of any other registry type are
                // ignored.
                if (child?.GetValue("HardwareInformation.qwMemorySize") is long vram && vram > 0)
                    found.Add(vram);
            }
        }
        catch { /* registre inaccessible ou format inattendu : on rend rien, fallback AdapterRAM */ }
        return found;
    }

    /// <summary>Les valeurs "default" / placeholders que les fabricants livrent
    /// en pré-production. On les ignore pour ne pas polluer la DB.</summary>
    private static string? CleanPlaceholder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var lower = value.ToLowerInvariant();
        string[] placeholders =
        {
            "default string", "to be filled by o.e.m.", "to be filled by oem",
            "system serial number", "not specified", "not available",
            "system manufacturer", "system product name", "chassis serial number",
            "base board serial number", "no enclosure", "none", "n/a", "0123456789",
            "00000000", "default", "unknown",
        };
        // The comparison is against the whole lowercased value, so "Default string" is dropped but
        // "Default string 2" is kept.
        return placeholders.Any(p => lower == p) ? null : value;
    }

    /// <summary>WMI DMTF date = "yyyymmddHHMMSS.000000±UTC". On tronque à YYYY-MM-DD.</summary>
    private static string? ParseWmiDate(string? wmiDate)
    {
        if (string.IsNullOrEmpty(wmiDate) || wmiDate.Length < 8) return null;
        // Keeps only the yyyymmdd prefix, so "20230415000000.000000-000" becomes "2023-04-15". The
        // digits are not validated.
        return $"{wmiDate.Substring(0,4)}-{wmiDate.Substring(4,2)}-{wmiDate.Substring(6,2)}";
    }

    /// <summary>Construit un dictionnaire DeviceId → "SSD"/"HDD"/"SCM" depuis
    /// MSFT_PhysicalDisk dans le namespace Storage. Silencieux si non accessible.</summary>
    private static Dictionary<int, string> TryReadSsdLookup()
    {
        var dict = new Dictionary<int, string>();
        try
        {
            using var s = new ManagementObjectSearcher(@"\\.\ROOT\Microsoft\Windows\Storage",
                "SELECT DeviceId,MediaType FROM MSFT_PhysicalDisk");
            foreach (ManagementObject d in s.Get().OfType<ManagementObject>())
            {
                if (!int.TryParse(d["DeviceId"]?.ToString(), out var id)) continue;
                var media = TryInt(d["MediaType"]) switch
                {
                    3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null,
                };
                // Media codes other than 3, 4 or 5 are left out, so those disks fall back to the
                // raw WMI value. A later entry with the same DeviceId overwrites an earlier one.
                if (media != null) dict[id] = media;
            }
        }
        catch { /* MSFT_PhysicalDisk inaccessible (vieux Windows ou pas admin) — fallback WMI brut */ }
        return dict;
    }
}

public sealed class HardwareInfo
{
    public CpuInfo? cpu { get; set; }
    public decimal? ram_gb { get; set; }
    public List<GpuInfo> gpus { get; set; } = new();
    public List<DiskInfo> disks { get; set; } = new();
    public MotherboardInfo? motherboard { get; set; }
    public BiosInfo? bios { get; set; }
}

public sealed class DiskInfo
{
    public int? index { get; set; }
    public string? model { get; set; }
    public string? serial { get; set; }
    public decimal? size_gb { get; set; }
    public string? interface_type { get; set; }
    /// <summary>"SSD", "HDD" ou "SCM" selon MSFT_PhysicalDisk, sinon la valeur
    /// brute de Win32_DiskDrive.MediaType (ou null).</summary>
    public string? media_type { get; set; }
}

public sealed class CpuInfo
{
    public string? model { get; set; }
    public int? cores { get; set; }
    public int? threads { get; set; }
    public int? speed_mhz { get; set; }
    public int? l2_cache_kb { get; set; }
    public int? l3_cache_kb { get; set; }
    public string? architecture { get; set; }
    public string? socket { get; set; }
}

public sealed class GpuInfo
{
    public string? name { get; set; }
    public int? vram_mb { get; set; }
    public string? driver_version { get; set; }
    public string? driver_date { get; set; }
}

public sealed class MotherboardInfo
{
    public string? vendor { get; set; }
    public string? product { get; set; }
    public string? serial { get; set; }
}

public sealed class BiosInfo
{
    public string? vendor { get; set; }
    public string? version { get; set; }
    public string? release_date { get; set; }
    public string? serial { get; set; }
}
