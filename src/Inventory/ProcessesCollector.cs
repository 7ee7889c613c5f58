using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Capture des processus actifs pour l' historique + état actuel.
/// Coût minimal : un appel à Process.GetProcesses(). Pas de WMI ici
/// pour rester rapide.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProcessesCollector
{
    private readonly ILogger<ProcessesCollector> _log;

    public ProcessesCollector(ILogger<ProcessesCollector> log)
    {
        _log = log;
    }

    /// <summary>
    /// Renvoie les N processus avec la plus forte consommation RAM
    /// (top par défaut : 20). Le reste des processus est ignoré
    /// pour limiter le payload (un PC peut avoir 200+ processus).
    /// </summary>
    public List<ProcessSnapshot> Collect(int topN = 20)
    {
        var list = new List<ProcessSnapshot>();
        // If GetProcesses itself throws, the warning is logged and an empty list is returned
        // rather than propagating.
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // PrivateMemorySize64 is in bytes; integer division truncates to whole MiB, so
                    // a 1,572,864-byte process reports 1 and anything under 1 MiB reports 0.
                    var ramMb = (int)(p.PrivateMemorySize64 / (1024 * 1024));
                    list.Add(new ProcessSnapshot
                    {
                        pid = p.Id,
                        name = p.ProcessName,
                        ram_mb = ramMb,
                        threads = p.Threads.Count
                    });
                }
                catch
                {
                    // L'accès à Threads peut lever pour les processus systèmes
                    // protégés (Idle, System) — on tolère.
                }
                finally
                {
                    // Each Process holds a native handle; disposing in finally releases it even
                    // when a protected process throws partway.
                    p.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ProcessesCollector erreur");
        }

        // Sorting happens after every process is read, so topN applies to the whole machine; ties
        // on ram_mb keep no guaranteed order, and topN of zero or less yields an empty list.
        return list
            .OrderByDescending(p => p.ram_mb)
            .Take(topN)
            .ToList();
    }
}

/// <summary>
/// Property names are lower snake case, presumably matching the serialized payload, so renaming
/// them changes the wire format.
/// </summary>
public sealed class ProcessSnapshot
{
    public int pid { get; set; }
    public string name { get; set; } = "";
    public int ram_mb { get; set; }
    public int threads { get; set; }
    /// <summary>CPU % non calculé en V1 (nécessiterait un sampling).</summary>
    public float? cpu_pct { get; set; }
}
