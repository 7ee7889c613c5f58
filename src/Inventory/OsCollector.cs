using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SyteVex.Inventory;

[SupportedOSPlatform("windows")]
public sealed class OsCollector
{
    private readonly ILogger<OsCollector> _log;

    public OsCollector(ILogger<OsCollector> log)
    {
        _log = log;
    }

    /// <summary>
    /// Stratégie "best-effort" : chaque appel WMI / registry / NetworkInterface peut
    /// échouer indépendamment (driver absent, étiquette vide, NIC modèle hyper-v…).
    /// On collecte tout ce qui répond, et on log les manquants pour debug sans
    /// faire tomber tout le summary (cf. v0.1.17 où OSVersion retournant 10.x sous
    /// Windows 11 a justifié la migration WMI Win32_OperatingSystem).
    /// </summary>
    public OsSummary Collect()
    {
        var s = new OsSummary
        {
            hostname = Environment.MachineName,
            os_name = "Windows",
            os_version = Environment.OSVersion.Version.ToString(),
            os_arch = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            uptime_sec = (int)(Environment.TickCount64 / 1000)
        };

        // 1. Win32_OperatingSystem — Caption + Version + BuildNumber + arch
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Caption,Version,BuildNumber,OSArchitecture FROM Win32_OperatingSystem");
            foreach (ManagementObject os in searcher.Get())
            {
                s.os_name = os["Caption"]?.ToString()?.Trim() ?? s.os_name;
                s.os_version = os["Version"]?.ToString()?.Trim() ?? s.os_version;
                s.os_build = os["BuildNumber"]?.ToString()?.Trim();
                var archStr = os["OSArchitecture"]?.ToString();
                if (!string.IsNullOrEmpty(archStr))
                    s.os_arch = archStr.Contains("64") ? "x64" : "x86";
                // The loop stops after the first instance, so a second instance could never
                // overwrite its values.
                break; // une seule instance Win32_OperatingSystem
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OsCollector erreur partielle WMI");
        }

        // 2a. Dates d'installation Windows (v0.18.77), lues dans la registry et
        // rendues sous la même forme ISO 8601 des deux côtés.
        try
        {
            var (instalCourante, instalOriginale) = LireDatesInstallation();
            // The "o" format gives ISO 8601 with a Z suffix, because both dates are UTC.
            s.os_install_date = instalCourante?.ToString("o");
            s.os_first_install_date = instalOriginale?.ToString("o");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "OsCollector : date d'installation de Windows illisible");
        }

        // 2. MAC + IP — itère les interfaces UP non-loopback. Première avec IPv4 et
        // passerelle IPv4. Skip NICs virtuelles typiques (Hyper-V, VMware, Oracle VBox…)
        // en cherchant l'OUI ; en dernier recours on prend la première qualifiée.
        try
        {
            // Pass 1: prefer NICs that pass all filters
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!IsCandidateInterface(nic)) continue;
                var props = nic.GetIPProperties();
                // Gateway required (BUG-030 corrigé) : la présence d'une passerelle IPv4 signale une
                // vraie interface réseau par opposition aux NICs link-local-only (vEthernet de Hyper-V,
                // tunnels SSTP/IKE armés, ZeroTier/Tailscale non connectés). Sans ce filtre, le choix
                // pouvait tomber sur une interface sans default route — on déclarait alors l'hôte avec
                // une IP que les équipements du site ne savent pas router, et l'agent restait injoignable.
                if (!props.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork
                        && g.Address.ToString() != "0.0.0.0")) continue;
                var macRaw = nic.GetPhysicalAddress().ToString();
                // Only pass 1 excludes virtual adapters; pass 2 accepts them when no physical
                // adapter qualified.
                if (IsVirtualOui(macRaw)) continue;
                var ip = props.UnicastAddresses
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip is null) continue;
                s.local_ip = ip.ToString();
                s.mac_address = FormatMac(macRaw);
                break;
            }

            // Pass 2: fallback — accept virtual NICs if nothing found yet
            if (string.IsNullOrEmpty(s.local_ip))
            {
                // This pass does not require a gateway, so a host that is only on a local network
                // still reports an address.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!IsCandidateInterface(nic)) continue;
                    var props = nic.GetIPProperties();
                    var ip = props.UnicastAddresses
                        .Select(a => a.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ip is null) continue;
                    s.local_ip = ip.ToString();
                    s.mac_address = FormatMac(nic.GetPhysicalAddress().ToString());
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OsCollector erreur réseau");
        }

        return s;
    }

    /// <summary>
    /// Dates d'installation de Windows (v0.18.77). La courante est la « vraie » date
    /// d'installation du poste — remplacée à chaque mise à niveau de version. La
    /// première est celle du système livré à l'origine (la plus ancienne « Source OS »
    /// que Setup ait gardée) : même valeur après une mise à niveau, ce qui donne de
    /// quoi repérer un poste qui a changé de version. Lecture de la registry seulement.
    /// </summary>
    internal static (DateTime? Courante, DateTime? Originale) LireDatesInstallation()
    {
        // Registry64 is forced so that a 32-bit process reads the real 64-bit hive and not the
        // WOW6432Node redirection.
        using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        DateTime? courante;
        using (var cle = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            courante = cle == null ? null : DateDeCle(cle);

        // The original date starts from the current date, so it can never be later than it and
        // stays equal to it when no Source OS key exists.
        DateTime? originale = courante;
        using var setup = hk.OpenSubKey(@"SYSTEM\Setup");
        if (setup != null)
            foreach (var nom in setup.GetSubKeyNames())
            {
                // Setup garde « Source OS (Built on <date>) » à chaque mise à niveau :
                // le nom est la seule façon d'atteindre ces dates-là.
                if (!nom.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using var source = setup.OpenSubKey(nom);
                    var date = source == null ? null : DateDeCle(source);
                    // The oldest valid date among the Source OS subkeys wins, whatever order the
                    // subkeys are listed in.
                    if (date is { } d && (originale is null || d < originale.Value))
                        originale = d;
                }
                catch { /* sous-clé sans valeur exploitable : on passe */ }
            }

        return (courante, originale);
    }

    private static DateTime? DateDeCle(RegistryKey cle)
    {
        var mini = new DateTime(1995, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The limits are 1995 to tomorrow; the extra day allows for a clock slightly behind the
        // value written by Setup.
        var maxi = DateTime.UtcNow.AddDays(1);

        // InstallTime est un FILETIME ; InstallDate un epoch Unix (secondes) — les
        // deux sont tentées, chacune vérifiée plausible avant d'être retenue.
        switch (cle.GetValue("InstallTime"))
        {
            // InstallTime (FILETIME) is tried first; InstallDate is read only if InstallTime is
            // absent or implausible.
            case long filetime when filetime > 0:
                try
                {
                    var d = DateTime.FromFileTimeUtc(filetime);
                    if (d >= mini && d <= maxi) return d;
                }
                catch (ArgumentOutOfRangeException) { /* FILETIME hors plage : on passe */ }
                break;
        }
        switch (cle.GetValue("InstallDate"))
        {
            // The registry returns the DWORD as a signed int; the uint cast makes values above
            // 2^31 positive again instead of negative.
            case int epoch when (uint)epoch > 0:
                var dt = DateTimeOffset.FromUnixTimeSeconds((uint)epoch).UtcDateTime;
                if (dt >= mini && dt <= maxi) return dt;
                break;
        }
        return null;
    }

    private static bool IsCandidateInterface(NetworkInterface nic)
    {
        if (nic.OperationalStatus != OperationalStatus.Up) return false;
        var t = nic.NetworkInterfaceType;
        if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) return false;
        return true;
    }

    /// <summary>
    /// OUI 24-bit prefixes for known virtual NIC vendors (uppercase, no separator).
    /// VMware 00:05:69 / 00:0C:29 / 00:50:56 ; VirtualBox 08:00:27 / 0A:00:27 ;
    /// Hyper-V 00:15:5D ; Parallels 00:1C:42 ; Virtual PC 00:03:FF ; PowerVM 00:09:0F ;
    /// Teredo 00:FF:FE.
    /// </summary>
    private static bool IsVirtualOui(string rawMac)
    {
        if (string.IsNullOrEmpty(rawMac) || rawMac.Length < 6) return false;
        // The first six hexadecimal characters are the vendor prefix; this assumes that
        // PhysicalAddress.ToString() gives the address without separators.
        var oui = rawMac.Substring(0, 6).ToUpperInvariant();
        return oui switch
        {
            "00155D" => true, // Hyper-V
            "005056" or "000C29" or "000569" => true, // VMware
            "080027" or "0A0027" => true, // VirtualBox
            "001C42" => true, // Parallels
            "0003FF" => true, // Microsoft Virtual PC (Windows 7 hyperviseur ancien)
            "00090F" => true, // IBM PowerVM
            "00FFFE" => true, // Teredo tunnel (non-routable, skip)
            _ => false
        };
    }

    /// <summary>
    /// MAC sans séparateurs "001122334455" → format canonique colon
    /// "00:11:22:33:44:55" attendu côté Relay (assetResolver normalise mais le
    /// snapshot.identity récupéré peut s'afficher plus lisiblement en colon).
    /// </summary>
    private static string FormatMac(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // An odd-length string loses its last character: "0011223" gives "00:11:22".
        return string.Join(":", Enumerable.Range(0, raw.Length / 2)
            .Select(i => raw.Substring(i * 2, 2)));
    }
}
