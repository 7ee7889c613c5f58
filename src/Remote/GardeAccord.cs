using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SyteVex.Remote;

/// <summary>
/// Garde posée après un arrêt demandé par l'utilisateur du poste : tant qu'elle court, ni une
/// séance forcée ni une approbation à distance ne sont acceptées. Son échéance est tenue dans le
/// dossier protégé « etat » (ProgramData\Pelnetra\etat\garde-accord.txt, instant ISO 8601 en UTC)
/// pour que l'agent la retrouve après un redémarrage, et en mémoire si ce dossier manque.
/// </summary>
public static class GardeAccord
{
    private const string Fichier = "garde-accord.txt";
    private static readonly object Verrou = new();
    private static DateTimeOffset? _memoire;

    /// <summary>Arme la garde pour <paramref name="secondes"/> ; une échéance plus lointaine déjà en cours est gardée. Rend l'échéance.</summary>
    public static DateTimeOffset Armer(ILogger log, int secondes)
    {
        var fin = DateTimeOffset.UtcNow.AddSeconds(secondes);
        lock (Verrou)
        {
            if (Lire(log) is { } courante && courante > fin) fin = courante;
            Poser(fin, log);
        }
        log.LogInformation("[seance] Garde d'accord armée jusqu'à {Fin:u}", fin);
        return fin;
    }

    /// <summary>Prolonge la garde jusqu'à l'échéance fixée par le serveur ; ne la raccourcit jamais.</summary>
    public static void Etendre(DateTimeOffset fin, ILogger log)
    {
        fin = fin.ToUniversalTime();
        lock (Verrou)
        {
            if (Lire(log) is { } courante && courante >= fin) return;
            Poser(fin, log);
        }
        log.LogInformation("[seance] Garde d'accord prolongée jusqu'à {Fin:u} (délai du serveur)", fin);
    }

    /// <summary>Échéance de la garde en cours, relue à chaque appel ; null si aucune ne court.</summary>
    public static DateTimeOffset? Echeance()
    {
        lock (Verrou)
            return Lire(NullLogger.Instance) is { } fin && fin > DateTimeOffset.UtcNow ? fin : null;
    }

    // La plus lointaine des deux copies : le fichier (redémarrage) et la mémoire (dossier indisponible).
    private static DateTimeOffset? Lire(ILogger log)
    {
        DateTimeOffset? fichier = null;
        try
        {
            var chemin = Chemin(log);
            if (chemin is not null && File.Exists(chemin))
            {
                var texte = File.ReadAllText(chemin).Trim();
                if (DateTimeOffset.TryParseExact(texte, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lu))
                    fichier = lu.ToUniversalTime();
                else
                    log.LogWarning("[seance] Fichier de garde illisible ({Chemin}) — ignoré", chemin);
            }
        }
        catch (Exception ex) { log.LogWarning("[seance] Garde d'accord non relue : {Msg}", ex.Message); }
        return fichier is null || _memoire > fichier ? _memoire : fichier;
    }

    private static void Poser(DateTimeOffset fin, ILogger log)
    {
        _memoire = fin;
        try
        {
            var chemin = Chemin(log);
            if (chemin is null)
            {
                log.LogWarning("[seance] Garde d'accord tenue en mémoire seulement : dossier protégé indisponible");
                return;
            }
            File.WriteAllText(chemin + ".tmp", fin.ToString("o", CultureInfo.InvariantCulture));
            File.Move(chemin + ".tmp", chemin, overwrite: true);
        }
        catch (Exception ex) { log.LogWarning("[seance] Garde d'accord non persistée (tenue en mémoire) : {Msg}", ex.Message); }
    }

    private static string? Chemin(ILogger log)
    {
        var dossier = DroitsLocaux.DossierProtege("etat", copierSiBesoin: true, log);
        return dossier is null ? null : Path.Combine(dossier, Fichier);
    }
}
