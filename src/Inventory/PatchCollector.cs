using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// État des correctifs Windows installés, via WMI Win32_QuickFixEngineering, relevé au moment de la collecte.
/// Limites : ne détecte que les KB passés par Windows Update/WSUS (les patchs posés à la main
/// n'apparaissent pas là).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PatchCollector
{
    private readonly ILogger<PatchCollector> _log;
    public PatchCollector(ILogger<PatchCollector> log) { _log = log; }

    public PatchInfo Collect()
    {
        // The timestamp is set before the query, so even a failed query returns an empty list with
        // a check time.
        var info = new PatchInfo { installed = [], last_check_at = DateTime.UtcNow.ToString("o") };
        try
        {
            // Only the three properties that are used are requested from WMI.
            using var s = new ManagementObjectSearcher("SELECT HotFixID,Description,InstalledOn FROM Win32_QuickFixEngineering");
            using var resultats = s.Get();
            foreach (var o in resultats.OfType<ManagementObject>())
            using (o)
            {
                var kb = o["HotFixID"]?.ToString()?.Trim();
                // Entries without a HotFixID are skipped, so every KbEntry has a kb value.
                if (string.IsNullOrEmpty(kb)) continue;
                // InstalledOn is passed on as the raw WMI string, without parsing, because its
                // format varies between machines.
                info.installed.Add(new KbEntry { kb = kb!, title = o["Description"]?.ToString()?.Trim(), installed_at = o["InstalledOn"]?.ToString()?.Trim() });
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "PatchCollector erreur"); }
        return info;
    }
}

public sealed class PatchInfo
{
    public List<KbEntry> installed { get; set; } = [];
    public string? last_check_at { get; set; }
}
public sealed class KbEntry
{
    public string kb { get; set; } = "";
    public string? title { get; set; }
    public string? installed_at { get; set; }
}
