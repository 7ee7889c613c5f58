using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Détecte les outils de prise à distance installés sur le poste.
/// V1 : AnyDesk (conf texte simple).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RemoteAccessCollector
{
    private readonly ILogger<RemoteAccessCollector> _log;

    public RemoteAccessCollector(ILogger<RemoteAccessCollector> log)
    {
        _log = log;
    }

    /// <summary>
    /// Never throws: on any detection failure anydesk stays null, the same value as "not
    /// installed".
    /// </summary>
    public RemoteAccessInfo Collect()
    {
        var info = new RemoteAccessInfo();
        try
        {
            info.anydesk = TryReadAnyDesk();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AnyDesk detection failed");
        }
        return info;
    }

    /// <summary>
    /// Les fichiers de conf sont écrits par AnyDesk lui-même (texte clé=valeur),
    /// vérifié sur machine : %PROGRAMDATA%\AnyDesk\service.conf contient
    /// ad.anynet.id et ad.anynet.alias (peuvent être hashés sur certaines
    /// configurations — on renvoie alors quand même, l'UI affichera).
    /// </summary>
    private static AnyDeskInfo? TryReadAnyDesk()
    {
        // Order is priority: the first file that exists and holds a non-empty id wins, so
        // service.conf beats system.conf, which beats the per-user user.conf.
        string[] candidates =
        {
            Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\AnyDesk\service.conf"),
            Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\AnyDesk\system.conf"),
            Environment.ExpandEnvironmentVariables(@"%APPDATA%\AnyDesk\user.conf"),
        };
        foreach (var path in candidates)
        {
            // A missing file is skipped; a file that exists but cannot be read throws out of this
            // method and is caught by Collect.
            if (!System.IO.File.Exists(path)) continue;
            string? id = null, alias = null;
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                var t = line.Trim();
                // Ordinal, case-sensitive prefix match; if a key appears twice, the last
                // occurrence overwrites the earlier one.
                if (t.StartsWith("ad.anynet.id=", StringComparison.Ordinal))
                    id = t["ad.anynet.id=".Length..].Trim();
                else if (t.StartsWith("ad.anynet.alias=", StringComparison.Ordinal))
                    alias = t["ad.anynet.alias=".Length..].Trim();
            }
            // A file with an alias but no id is ignored and the search moves on to the next
            // candidate.
            if (!string.IsNullOrEmpty(id))
            {
                // An empty alias is normalized to null so consumers only have to test one absent
                // value.
                return new AnyDeskInfo { id = id, alias = string.IsNullOrEmpty(alias) ? null : alias, source_path = path };
            }
        }
        return null;
    }
}

public sealed class RemoteAccessInfo
{
    public AnyDeskInfo? anydesk { get; set; }
}

public sealed class AnyDeskInfo
{
    public string id { get; set; } = "";
    public string? alias { get; set; }
    public string? source_path { get; set; }
}
