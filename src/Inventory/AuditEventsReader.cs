using System.Management;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Lecture des événements d'audit du journal Sécurité de Windows (Win32_NTLogEvent),
/// les plus récents d'abord. Lecture seule.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AuditEventsReader
{
    private readonly ILogger<AuditEventsReader> _log;

    public AuditEventsReader(ILogger<AuditEventsReader> log) => _log = log;

    public sealed class AuditEvent
    {
        public long record { get; set; }
        public int event_id { get; set; }
        public string? time { get; set; }
        public string? source { get; set; }
        public string? type { get; set; }
        public string? user { get; set; }
        public string? message { get; set; }
    }

    /// <summary>Au plus <paramref name="max"/> événements, éventuellement d'un seul identifiant.</summary>
    public List<AuditEvent> Lire(int max, int? eventId)
    {
        var liste = new List<AuditEvent>();
        try
        {
            var requete = "SELECT RecordNumber,EventCode,TimeGenerated,SourceName,Type,User,Message FROM Win32_NTLogEvent WHERE Logfile='Security'";
            using var mos = new ManagementObjectSearcher(requete);
            foreach (ManagementObject o in mos.Get())
            {
                var code = Convert.ToInt32(o["EventCode"] ?? 0);
                if (eventId is not null && code != eventId) continue;
                liste.Add(new AuditEvent
                {
                    record = Convert.ToInt64(o["RecordNumber"] ?? 0),
                    event_id = code,
                    time = HeureCim(o["TimeGenerated"]?.ToString()),
                    source = o["SourceName"]?.ToString(),
                    type = o["Type"]?.ToString(),
                    user = o["User"]?.ToString(),
                    message = o["Message"]?.ToString(),
                });
            }
        }
        catch (Exception ex)
        {
            // Journal illisible (droits, service) : ce qui a été lu est rendu.
            _log.LogWarning(ex, "[audit] Lecture du journal Sécurité impossible");
        }
        return liste.OrderByDescending(e => e.record).Take(max).ToList();
    }

    // Date CIM « yyyyMMddHHmmss.ffffff±UUU » (décalage en minutes) → ISO 8601 UTC.
    private static string? HeureCim(string? cim)
    {
        if (cim is null || cim.Length < 25
            || !DateTime.TryParseExact(cim[..14], "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out var local)
            || !int.TryParse(cim[21..], out var minutes))
            return cim;
        return new DateTimeOffset(local, TimeSpan.FromMinutes(minutes)).UtcDateTime.ToString("o");
    }
}
