using System.Net;
using System.Net.NetworkInformation;

namespace SyteVex.Inventory;

/// <summary>
/// Sait reconnaître l'adaptateur qui sort vraiment sur internet, parmi
/// ceux que Windows annonce. Sur un PC de dev ou virtualisé c'est
/// rarement le premier venu (VPN, Hyper-V...).
/// </summary>
public static class ReseauLocal
{
    /// <summary>A-t-il une passerelle IPv4 routable (un vrai adaptateur) ?</summary>
    public static bool APasserelle(IPInterfaceProperties props)
    {
        foreach (var g in props.GatewayAddresses)
        {
            if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && !g.Address.Equals(System.Net.IPAddress.Any))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adaptateur pertinent = actif, ni boucle locale ni tunnel, et pour un
    /// adaptateur Hyper-V, avec une passerelle (sans passerelle c'est un
    /// réseau privé interne).
    /// </summary>
    public static bool EstCandidate(NetworkInterface ni)
    {
        if (ni.OperationalStatus != OperationalStatus.Up) return false;
        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) return false;
        if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return false;

        // Hyper-V vSwitch (NAT compris : l'interface « vEthernet (Default Switch) »
        // est une passerelle NAT interne, pas un vrai adaptateur physique).
        if (ni.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
            return APasserelle(ni.GetIPProperties());

        return true;
    }

    /// <summary>Réseaux IPv4 d'un adaptateur : (réseau, masque, nb de bits de préfixe).</summary>
    public static IEnumerable<(IPAddress Reseau, IPAddress Masque, int Prefixe)> Reseaux(NetworkInterface ni)
    {
        foreach (var ua in ni.GetIPProperties().UnicastAddresses)
        {
            if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
            if (IPAddress.IsLoopback(ua.Address)) continue;
            var octets = ua.Address.GetAddressBytes();
            // 169.254.x.x is the APIPA range Windows assigns when DHCP fails, so it is never a
            // subnet worth scanning.
            if (octets[0] == 169 && octets[1] == 254) continue; // lien-local
            if (ua.IPv4Mask is null) continue;

            var masque = ua.IPv4Mask.GetAddressBytes();
            int prefixe = 0;
            foreach (var o in masque)
                for (int i = 7; i >= 0; i--)
                    if ((o & (1 << i)) != 0) prefixe++;

            var reseau = new byte[4];
            for (int i = 0; i < 4; i++) reseau[i] = (byte)(octets[i] & masque[i]);
            yield return (new IPAddress(reseau), ua.IPv4Mask, prefixe);
        }
    }

    /// <summary>Sous-réseau principal de la machine, ou null.</summary>
    public static string? SousReseauPrincipal()
    {
        try
        {
            var ifaces = NetworkInterface.GetAllNetworkInterfaces().Where(EstCandidate).ToList();
            // Priorité : les adaptateurs avec passerelle, puis les autres
            foreach (var exigerPasserelle in new[] { true, false })
                foreach (var ni in ifaces)
                {
                    // First pass keeps only adapters with a gateway; the second pass accepts any
                    // candidate, so a gateway-less adapter is chosen only when no gateway adapter
                    // has a usable IPv4 address.
                    if (exigerPasserelle && !APasserelle(ni.GetIPProperties())) continue;
                    // Returns the first usable address found, so an adapter with several IPv4
                    // addresses contributes only its first.
                    foreach (var (reseau, _, prefixe) in Reseaux(ni))
                        return $"{reseau}/{prefixe}";
                }
        }
        catch { }
        // Null means no candidate had a usable IPv4 address, or enumeration threw.
        return null;
    }

    /// <summary>
    /// TOUS les sous-réseaux candidats (admins multi-VLAN) — utilisé pour
    /// l'auto-balayage périodique, qui élargit la vue au-delà du réseau
    /// principal du poste.
    /// </summary>
    public static List<(IPAddress Reseau, IPAddress Masque)> SousReseauxABalayer()
    {
        var resultat = new List<(IPAddress, IPAddress)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Unlike SousReseauPrincipal there is no gateway preference and every address of every
            // candidate is kept, so two addresses in the same network produce duplicate entries.
            if (!EstCandidate(ni)) continue;
            foreach (var (reseau, masque, _) in Reseaux(ni))
                resultat.Add((reseau, masque));
        }
        return resultat;
    }
}
