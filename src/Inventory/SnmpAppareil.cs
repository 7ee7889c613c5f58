using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Représentation d'un appareil découvert en SNMP.
/// </summary>
public sealed class SnmpAppareil
{
    public string ip { get; set; } = "";
    public string version_snmp { get; set; } = "v2c";
    /// <summary>
    /// Starts as unreachable, so an object that no code updates still reads as a failure rather
    /// than a success.
    /// </summary>
    public string statut { get; set; } = "injoignable"; // ok, partiel, echec_auth, injoignable

    // OIDs system standard (RFC 3418)
    public string? sys_descr { get; set; }
    public string? sys_object_id { get; set; }
    public string? sys_name { get; set; }
    public string? entreprise_oid { get; set; }
    public string? sys_location { get; set; }
    public string? sys_contact { get; set; }
    public long? sys_uptime_ticks { get; set; }

    // Interface & bridge
    public int? if_number { get; set; }
    public bool est_zyxel { get; set; }

    // OIDs bruts non décodés
    public Dictionary<string, string>? oids_bruts { get; set; }

    public string? serie { get; set; }
    public string? modele { get; set; }

    // Trace de l'erreur pour les remontées
    public string? derniere_erreur { get; set; }

    /// <summary>
    /// Builds a result that carries only the address, SNMP version, status and error detail; every
    /// system field stays null, so callers can report failed devices alongside successful ones.
    /// </summary>
    public static SnmpAppareil Echec(string ip, string statut, string detail, string version = "v2c")
        => new()
        {
            ip = ip,
            version_snmp = version,
            statut = statut,
            derniere_erreur = detail,
        };
}
