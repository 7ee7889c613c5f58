/*
 * Reads installed programs from the Windows uninstall registry keys in three places, in this
 * order: the 64-bit machine view, the 32-bit machine view and the current user's key. Each subkey
 * with a non-blank DisplayName becomes an entry, except names starting with "Update for " and any
 * repeat of the same name and version seen earlier, in any branch. If one branch throws, the error
 * is logged and the remaining branches are still read. The combined list is sorted by name,
 * ignoring case.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SyteVex.Inventory;

[SupportedOSPlatform("windows")]
public sealed class SoftwareCollector
{
    private readonly ILogger<SoftwareCollector> _log;
    public SoftwareCollector(ILogger<SoftwareCollector> log) => _log = log;

    /// <summary>
    /// The order matters because the first branch to list a given name and version wins, so a
    /// 64-bit machine entry hides an identical one from the 32-bit view or the user key.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View, string Path)[] Branches = new[]
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, RegistryView.Registry32,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"), // WOW6432Node
        (RegistryHive.CurrentUser, RegistryView.Default,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
    };

    public List<SoftwareEntry> Collect()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<SoftwareEntry>();

        foreach (var (hive, view, path) in Branches)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(path);
                if (key is null) continue;
                foreach (var sub in key.GetSubKeyNames())
                {
                    using var app = key.OpenSubKey(sub);
                    if (app is null) continue;

                    var name = app.GetValue("DisplayName")?.ToString();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // Mises à jour Windows = bruit
                    if (name.StartsWith("Update for ", StringComparison.OrdinalIgnoreCase)) continue;

                    // Clé d'unicité : nom + version
                    var cleUnicite = name + "|" + (app.GetValue("DisplayVersion")?.ToString() ?? "");
                    // The name and version key is compared ignoring case. For example, "FOO|1.0"
                    // from the 32-bit view is dropped if the 64-bit view already added "Foo|1.0".
                    // A program with no DisplayVersion gets the key "Foo|".
                    if (!seen.Add(cleUnicite)) continue;

                    output.Add(new SoftwareEntry
                    {
                        name = name.Trim(),
                        version = app.GetValue("DisplayVersion")?.ToString()?.Trim(),
                        publisher = app.GetValue("Publisher")?.ToString()?.Trim(),
                        install_date = app.GetValue("InstallDate")?.ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                // Entries already added from this branch before the exception are kept.
                _log.LogWarning(ex, "SoftwareCollector erreur lecture {Path}", path);
            }
        }

        output.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        return output;
    }
}

public sealed class SoftwareEntry
{
    public string name { get; set; } = "";
    public string? version { get; set; }
    public string? publisher { get; set; }
    public string? install_date { get; set; }
}
