using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

[SupportedOSPlatform("windows")]
public sealed class ThermalCollector
{
    private readonly ILogger<ThermalCollector> _log;
    public ThermalCollector(ILogger<ThermalCollector> log) => _log = log;

    /// <summary>
    /// Lit les sondes ACPI thermal zone (root\WMI\MSAcpi_ThermalZoneTemperature) si
    /// disponible. CurrentTemperature est en dixièmes de °K (convention ACPI).
    /// En l'absence de capteur ACPI, on laisse à null.
    /// </summary>
    public Thermals Collect()
    {
        var th = new Thermals();

        // ACPI thermal zones — la valeur retournée est en dixièmes de °K
        try
        {
            using var s = new ManagementObjectSearcher(@"root\WMI",
                "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            int? meilleur = null;
            foreach (ManagementObject md in s.Get().OfType<ManagementObject>())
            {
                if (!uint.TryParse(md["CurrentTemperature"]?.ToString(), out var raw)) continue;
                // A zero reading is skipped so it is not counted as about -273 °C.
                if (raw == 0) continue;
                // dixièmes de °K → °C : (raw/10) - 273.15
                var celsius = (int)Math.Round((raw / 10.0) - 273.15);
                // Readings outside 5–120 °C are ignored, so when every zone is out of range the
                // temperature stays null.
                if (celsius < 5 || celsius > 120) continue; // hors plage plausible
                // Keeps the hottest zone that passes the checks, so with several sensors the
                // highest reading is reported.
                if (meilleur is null || celsius > meilleur) meilleur = celsius;
            }
            if (meilleur is not null)
            {
                th.cpu_c = meilleur;
                th.cpu_source = "acpi";
            }
        }
        catch (Exception ex)
        {
            // Logged only at debug level, since many machines have no ACPI sensor; the result then
            // keeps both fields null.
            _log.LogDebug(ex, "Température ACPI indisponible");
        }

        return th;
    }
}

public sealed class Thermals
{
    /// <summary>Température CPU en °C. null si pas de sonde ACPI.</summary>
    public int? cpu_c { get; set; }
    /// <summary>
    /// Set to "acpi" only together with a temperature; null whenever cpu_c is null.
    /// </summary>
    public string? cpu_source { get; set; }
}
