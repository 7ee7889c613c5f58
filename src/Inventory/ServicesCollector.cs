/*
 * Lists Windows services through one WMI query on Win32_Service and maps each result to a
 * WindowsService. It then sorts them for display. A query failure is logged, and whatever was read
 * before it, possibly nothing, is still sorted and returned.
 */
using System.Management;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Inventaire des services Windows : nom, état, type de démarrage, compte.
/// Coût modéré (~50-300 services selon la machine), un seul appel WMI.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ServicesCollector
{
    private readonly ILogger<ServicesCollector> _log;

    public ServicesCollector(ILogger<ServicesCollector> log)
    {
        _log = log;
    }

    /// <summary>
    /// Running services come first, then all services are ordered by display name, ignoring case.
    /// The status test is an exact, case-sensitive match on "Running", so a null or differently
    /// cased status lands in the second group. For example, running "Zeta" precedes stopped
    /// "Alpha".
    /// </summary>
    public List<WindowsService> Collect()
    {
        var list = new List<WindowsService>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name,DisplayName,State,StartMode,StartName,PathName,Description FROM Win32_Service");
            foreach (var obj in searcher.Get().OfType<ManagementObject>())
            {
                // name and display_name fall back to an empty string, while the other fields stay
                // null when the WMI property is null.
                list.Add(new WindowsService
                {
                    name = obj["Name"]?.ToString() ?? "",
                    display_name = obj["DisplayName"]?.ToString() ?? "",
                    status = obj["State"]?.ToString(),          // "Running", "Stopped", "Paused"...
                    start_mode = obj["StartMode"]?.ToString(),  // "Auto", "Manual", "Disabled"...
                    account = obj["StartName"]?.ToString(),     // "LocalSystem", svc account...
                    path = obj["PathName"]?.ToString(),
                    description = obj["Description"]?.ToString(),
                });
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ServicesCollector erreur");
        }
        // Tri : services en cours d'abord, puis alpha
        return list
            .OrderByDescending(s => s.status == "Running")
            .ThenBy(s => s.display_name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

public sealed class WindowsService
{
    public string name { get; set; } = "";
    public string display_name { get; set; } = "";
    public string? status { get; set; }
    public string? start_mode { get; set; }
    public string? account { get; set; }
    public string? path { get; set; }
    public string? description { get; set; }
}
