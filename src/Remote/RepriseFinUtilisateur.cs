using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote;

/// <summary>
/// Arrêts demandés par l'utilisateur du poste que le serveur n'a pas encore enregistrés. Chacun est
/// un fichier JSON « fin-&lt;clé&gt;.json » du dossier protégé « etat » (ProgramData\Pelnetra\etat),
/// relu à chaque passage : il survit à un redémarrage et n'est retiré qu'une fois accusé par le
/// serveur. Faute de dossier, l'arrêt est tenu en mémoire pour la durée du service.
/// </summary>
public static class RepriseFinUtilisateur
{
    /// <summary>Un arrêt à transmettre. Ids null : toutes les séances ; Quand : heure locale de l'arrêt, ISO 8601.</summary>
    public sealed record Entree(string Cle, string Via, IReadOnlyList<string>? Ids, string Quand, int Echecs);

    private static readonly object Verrou = new();
    private static readonly Dictionary<string, Entree> EnMemoire = new(StringComparer.Ordinal);

    public static void Deposer(string via, IReadOnlyList<string>? ids, DateTimeOffset heureLocale, ILogger log)
    {
        var entree = new Entree(Guid.NewGuid().ToString("N"), via, ids?.ToArray(),
            heureLocale.ToString("o", CultureInfo.InvariantCulture), 0);
        lock (Verrou) Ecrire(entree, log);
    }

    /// <summary>Les arrêts en attente, du plus ancien au plus récent. Un fichier illisible est écarté.</summary>
    public static IReadOnlyList<Entree> Lister(ILogger log)
    {
        var liste = new List<Entree>();
        lock (Verrou)
        {
            liste.AddRange(EnMemoire.Values);
            var dossier = Dossier(log);
            if (dossier is not null)
            {
                foreach (var f in Directory.EnumerateFiles(dossier, "fin-*.json"))
                {
                    Entree? e;
                    try { e = JsonSerializer.Deserialize<Entree>(File.ReadAllText(f)); }
                    catch (JsonException) { e = null; }
                    catch (Exception ex)
                    {
                        log.LogWarning("[seance] Arrêt en attente non relu ({Fichier}) : {Msg}", f, ex.Message);
                        continue;
                    }
                    if (e is not null && !string.IsNullOrEmpty(e.Via) && Chemin(dossier, e.Cle) == f
                        && DateTimeOffset.TryParseExact(e.Quand, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    {
                        liste.Add(e);
                        continue;
                    }
                    log.LogWarning("[seance] Arrêt en attente illisible ({Fichier}) — écarté", f);
                    try { File.Delete(f); } catch { }
                }
            }
        }
        return liste.OrderBy(e => Instant(e.Quand)).ThenBy(e => e.Cle, StringComparer.Ordinal).ToList();
    }

    /// <summary>L'instant d'un arrêt, tel que déposé.</summary>
    public static DateTimeOffset Instant(string quand)
        => DateTimeOffset.ParseExact(quand, "o", CultureInfo.InvariantCulture);

    /// <summary>Compte un envoi échoué ; l'arrêt reste en attente.</summary>
    public static void NoterEchec(string cle, ILogger log)
    {
        lock (Verrou)
        {
            var e = Lister(log).FirstOrDefault(e => e.Cle == cle);
            if (e is null) return;
            Ecrire(e with { Echecs = e.Echecs + 1 }, log);
            log.LogDebug("[seance] Arrêt {Cle} : {N} envoi(s) échoué(s)", cle, e.Echecs + 1);
        }
    }

    /// <summary>Le serveur a enregistré l'arrêt : il quitte la file.</summary>
    public static void Retirer(string cle, ILogger log)
    {
        lock (Verrou)
        {
            EnMemoire.Remove(cle);
            var dossier = Dossier(log);
            if (dossier is null) return;
            try { File.Delete(Chemin(dossier, cle)); }
            catch (Exception ex) { log.LogWarning("[seance] Arrêt {Cle} accusé mais non retiré : {Msg}", cle, ex.Message); }
        }
    }

    private static void Ecrire(Entree e, ILogger log)
    {
        var dossier = Dossier(log);
        if (dossier is not null)
        {
            try
            {
                var chemin = Chemin(dossier, e.Cle);
                File.WriteAllText(chemin + ".tmp", JsonSerializer.Serialize(e));
                File.Move(chemin + ".tmp", chemin, overwrite: true);
                EnMemoire.Remove(e.Cle);
                return;
            }
            catch (Exception ex) { log.LogWarning("[seance] Arrêt en attente non persisté (tenu en mémoire) : {Msg}", ex.Message); }
        }
        else log.LogWarning("[seance] Arrêt en attente tenu en mémoire seulement : dossier protégé indisponible");
        EnMemoire[e.Cle] = e;
    }

    private static string? Dossier(ILogger log) => DroitsLocaux.DossierProtege("etat", copierSiBesoin: true, log);

    private static string Chemin(string dossier, string cle) => Path.Combine(dossier, "fin-" + cle + ".json");
}
