namespace SyteVex.Inventory;

public sealed class OsSummary
{
    public string hostname { get; set; } = "";
    public string? os_name { get; set; }
    public string? os_version { get; set; }
    public string? os_build { get; set; }
    public string? os_arch { get; set; }
    public string? local_ip { get; set; }
    public string? mac_address { get; set; }
    public int uptime_sec { get; set; }

    /// <summary>
    /// Dates d'installation de Windows (v0.18.77), en ISO 8601 UTC ; null quand la
    /// registry ne les donne pas. <b>Courante</b> = dernière installation du système ;
    /// <b>originale</b> = le système livré d'origine, la plus ancienne « Source OS »
    /// que Setup ait conservée — identique à la courante sur un poste jamais mis à
    /// niveau de version.
    /// </summary>
    public string? os_install_date { get; set; }
    /// <summary>
    /// This is the same format as os_install_date; it is equal to it when no older Source OS date
    /// exists.
    /// </summary>
    public string? os_first_install_date { get; set; }
}
