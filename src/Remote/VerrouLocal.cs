using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SyteVex.Remote;

/// <summary>
/// Verrou posé par l'organisation sur un poste : les deux drapeaux de stratégie de groupe du canal distant,
/// lus sous <c>HKLM\SOFTWARE\Policies\Pelnetra\PriseEnMain</c>.
/// </summary>
/// <remarks>
/// Le comportement par défaut d'une <b>lecture refusée</b> est strict : une politique qu'on refuse de nous laisser
/// lire se traite comme une politique qui nous interdit, jamais comme une politique qui accorde. Voir
/// <see cref="Lire"/>. L'inverse permettrait à une lecture qu'on neutralise de décrocher le verrou.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class VerrouLocal
{
    /// <summary>Tentative de prise en main sans accord NEUTRALISÉE par la politique du poste. Séance, initiateur, état lu.</summary>
    public const int EvtForcageNeutralise = 4100;
    /// <summary>Prise en main REFUSÉE par la politique du poste. Aucun pixel capturé, aucun octet transmis.</summary>
    public const int EvtPriseEnMainRefusee = 4101;
    /// <summary>La clé existe mais sa valeur est illisible. Le comportement par défaut (accord obligatoire) a été appliqué.</summary>
    public const int EvtPolitiqueIllisible = 4102;

    private const string NomAccordObligatoire = "accord_obligatoire";
    private const string NomPriseEnMainInterdite = "prise_en_main_interdite";

    /// <summary>
    /// La politique réellement appliquée, relue depuis le Registre <em>à chaque utilisation</em> — jamais mise en cache,
    /// jamais figée au démarrage.
    /// </summary>
    public static Politique Lire(ILogger? log = null)
    {
        RegistryKey? cle;
        try
        {
            // The key is reopened on every call with no caching, so a policy change applies to the
            // next decision.
            cle = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Pelnetra\PriseEnMain");
        }
        catch (System.Security.SecurityException)
        {
            // A key that exists but cannot be opened lands here and gets the strict default. It
            // must never be treated like Absente, which applies no lock.
            return Refusee(log, "droits insuffisants (SecurityException)");
        }
        catch (UnauthorizedAccessException)
        {
            return Refusee(log, "accès refusé (UnauthorizedAccessException)");
        }
        catch (Exception e)
        {
            // Any other failure while opening the key also gets the strict default rather than
            // propagating. A caller therefore always receives a usable Politique.
            return Refusee(log, $"{e.GetType().Name} : {e.Message}");
        }

        // OpenSubKey returns null when the key does not exist. This is the only path to Absente,
        // and it applies no constraint.
        if (cle is null)
            return new Politique(Etat.Absente, false, false);

        // The key is disposed once both flags are read. The resulting record holds only booleans,
        // so nothing outlives the handle.
        using (cle)
        {
            bool accord = LireDrapeau(cle, NomAccordObligatoire);
            bool interdite = LireDrapeau(cle, NomPriseEnMainInterdite);
            return new Politique(Etat.Lue, accord, interdite);
        }
    }

    /// <summary>Clé <b>présente</b> mais illisible : accord obligatoire par défaut, journal Windows, jamais le silence.</summary>
    private static Politique Refusee(ILogger? log, string detail)
    {
        // The warning goes to both the host logger and the Windows event log. The event log keeps
        // a record even if the logger is absent.
        log?.LogWarning(
            "[verrou] Politique du poste PRÉSENTE mais illisible ({Detail}) — accord rendu OBLIGATOIRE par défaut. " +
            "Une clé qu'on refuse de nous laisser lire est traitée comme une clé qui nous interdit : sans cette " +
            "règle, refuser la lecture suffirait à lever le verrou.", detail);

        JournalWindows(EvtPolitiqueIllisible, EventLogEntryType.Warning,
            $"Politique de prise en main illisible par l'agent Pelnetra.\r\n\r\n" +
            $"Clé   : HKLM\\SOFTWARE\\Policies\\Pelnetra\\PriseEnMain\r\n" +
            $"Cause : {detail}\r\n\r\n" +
            "L'agent applique le verrou le plus strict : l'accord de l'utilisateur du poste devient obligatoire, et tout " +
            "forçage demandé à distance, comme toute approbation donnée à distance, est neutralisé.", log);

        // A refused read yields consent required but not control forbidden, so a consent prompt
        // still appears. Verrouille is true for this state, which also blocks remote approvals.
        return new Politique(Etat.LectureRefusee, AccordObligatoire: true, PriseEnMainInterdite: false);
    }

    /// <summary>Un drapeau DWORD non nul, ou une valeur chaîne lue comme vrai (<c>1</c>, <c>true</c>, <c>oui</c>, <c>vrai</c>, <c>yes</c>).</summary>
    private static bool LireDrapeau(RegistryKey cle, string nom)
    {
        object? brut;
        // If a value cannot be read, that flag counts as unset. Only a failure to open the whole
        // key triggers the strict default.
        try { brut = cle.GetValue(nom); }
        catch { return false; }

        // Example: a DWORD of 2 counts as set, and " Oui " counts as set after trimming and
        // lowercasing. The string "0", binary data or a multi-string counts as unset.
        return brut switch
        {
            int n             => n != 0,
            long n            => n != 0,
            string s          => s.Trim().ToLowerInvariant() is "1" or "true" or "oui" or "vrai" or "yes",
            _                 => false,
        };
    }

    // ------------------------------------------------------------------------------------------
    //  Preuve d'audit — le journal Windows, hors de portée de l'utilisateur du poste et du pair.
    //  Une politique qui n'est pas écrite quelque part d'inaltérable est une préférence.
    // ------------------------------------------------------------------------------------------

    private static void JournalWindows(int id, EventLogEntryType type, string message, ILogger? log)
    {
        try
        {
            // The event ids are 4100 to 4102 under the "SyteVex" source. If the source is
            // missing, WriteEntry may throw, and the catch below handles it.
            EventLog.WriteEntry("SyteVex", message, type, id);
        }
        catch (Exception e)
        {
            // La source est enregistrée par le MSI. Si elle manque, on GARDE la trace de ce qu'il n'a pas été
            // possible d'écrire, parce qu'une preuve d'audit muette est exactement le problème évoqué plus haut.
            log?.LogWarning(
                "[verrou] Journal d'événements Windows non écrit (événement {Id}) : {Err}. La source « " +
                "SyteVex » est normalement créée par le MSI.", id, e.Message);
        }
    }

    /// <summary>
    /// Faut-il neutraliser un forçage demandé <b>sans accord</b> ? <c>true</c> : l'ordre de prise en main sans accord
    /// est ignoré, quelle qu'en soit la provenance, et l'accord est demandé à l'utilisateur du poste.
    /// </summary>
    public static bool NeutraliseForcage(Politique politique, bool assistancePonctuelle,
                                         string sessionId, string initiateur, ILogger? log)
    {
        // A one-off assistance session never counts as a forced session. Without a consent
        // requirement there is nothing to neutralise, and nothing is logged.
        if (assistancePonctuelle || !politique.AccordObligatoire)
            return false;

        log?.LogWarning(
            "[verrou] FORÇAGE NEUTRALISÉ par la politique du poste ({Libelle}) — la demande d'accord s'affiche " +
            "normalement. Séance {Session}, demandée par {Init}.",
            politique.Libelle, sessionId, initiateur);

        // The message cites the consent value as = 1 even when the state is LectureRefusee. In
        // that case the Libelle line shows the actual cause.
        JournalWindows(EvtForcageNeutralise, EventLogEntryType.Warning,
            $"Tentative de prise en main SANS ACCORD neutralisée par la politique de ce poste.\r\n\r\n" +
            $"Séance       : {sessionId}\r\n" +
            $"Demandée par : {initiateur}\r\n" +
            $"Politique    : HKLM\\SOFTWARE\\Policies\\Pelnetra\\PriseEnMain\\{NomAccordObligatoire} = 1\r\n" +
            $"État lu      : {politique.Libelle}\r\n\r\n" +
            "L'ordre de prise en main sans accord a été ignoré, quelle qu'en soit la provenance. L'accord de " +
            "l'utilisateur de ce poste a été demandé normalement : la séance n'a eu lieu que s'il l'a accepté.",
            log);

        return true;
    }

    /// <summary>
    /// Faut-il neutraliser une <b>approbation à distance</b> lorsque la politique verrouille le poste ?
    /// La demande d'accord reste affichée : l'utilisateur du poste peut encore l'accepter <em>lui-même</em>.
    /// </summary>
    public static bool NeutraliseApprobation(Politique politique, string sessionId, string approbateur, ILogger? log)
    {
        // Either flag locks the machine. With control forbidden, a remote approval is ignored even
        // though MotifRefus would refuse the session anyway.
        if (!politique.Verrouille)
            return false;

        log?.LogWarning(
            "[verrou] APPROBATION À DISTANCE NEUTRALISÉE par la politique du poste ({Libelle}) — la demande " +
            "d'accord reste affichée. Séance {Session}, approbation de {Approbateur}.",
            politique.Libelle, sessionId, approbateur);

        // This reuses event 4100, the same id as a neutralised forced session. The message text
        // tells the two cases apart.
        JournalWindows(EvtForcageNeutralise, EventLogEntryType.Warning,
            $"Tentative de prise en main SANS ACCORD, par APPROBATION À DISTANCE, neutralisée par la politique de " +
            $"ce poste.\r\n\r\n" +
            $"Séance          : {sessionId}\r\n" +
            $"Approuvée par   : {approbateur}\r\n" +
            $"Clé             : HKLM\\SOFTWARE\\Policies\\Pelnetra\\PriseEnMain\r\n" +
            $"État lu         : {politique.Libelle}\r\n\r\n" +
            "L'approbation donnée à distance a été ignorée, quelle qu'en soit la provenance. L'accord de " +
            "l'utilisateur de ce poste reste demandé : la séance n'aura lieu que s'il l'accepte.",
            log);

        return true;
    }

    /// <summary>
    /// <c>null</c> si on peut procéder ; sinon le motif à renvoyer au serveur.
    /// </summary>
    public static string? MotifRefus(Politique politique, string sessionId, string initiateur, ILogger? log)
    {
        // Only the control-forbidden flag refuses a session. Consent required alone lets the
        // session proceed once the local user accepts.
        if (!politique.PriseEnMainInterdite)
            return null;

        log?.LogWarning(
            "[verrou] PRISE EN MAIN REFUSÉE par la politique du poste. Séance {Session}, demandée par {Init}.",
            sessionId, initiateur);

        JournalWindows(EvtPriseEnMainRefusee, EventLogEntryType.Warning,
            $"Prise en main REFUSÉE par la politique de ce poste.\r\n\r\n" +
            $"Séance       : {sessionId}\r\n" +
            $"Demandée par : {initiateur}\r\n" +
            $"Politique    : HKLM\\SOFTWARE\\Policies\\Pelnetra\\PriseEnMain\\{NomPriseEnMainInterdite} = 1\r\n\r\n" +
            "Aucune image de cet écran n'a été capturée ni transmise. Le refus a été renvoyé au serveur, qui a clos la " +
            "séance avec ce motif.", log);

        // The returned text starts with "[politique]" and names the value that caused the refusal.
        // It is sent back to the server as the reason for the refusal.
        return "[politique] prise en main interdite par la politique locale de ce poste " +
               $"(HKLM\\SOFTWARE\\Policies\\Pelnetra\\PriseEnMain\\{NomPriseEnMainInterdite})";
    }

    /// <summary>Instantané de politique. <see cref="Etat"/> distingue l'absence légitime du refus de lecture.</summary>
    public readonly record struct Politique(Etat Etat, bool AccordObligatoire, bool PriseEnMainInterdite)
    {
        /// <summary>
        /// The lock is true when either flag is set, which includes the LectureRefusee snapshot.
        /// </summary>
        public bool Verrouille => AccordObligatoire || PriseEnMainInterdite;

        /// <summary>
        /// Etat is checked before the flags, so Absente and LectureRefusee get fixed labels. When
        /// both flags are set, "interdite" takes precedence over consent.
        /// </summary>
        public string Etiquette => Etat switch
        {
            Etat.Absente         => "absent",
            Etat.LectureRefusee  => "illisible",
            _ when PriseEnMainInterdite => "interdite",
            _ when AccordObligatoire    => NomAccordObligatoire,
            _ => "sans_contrainte",
        };

        /// <summary>
        /// The precedence matches Etiquette: refusal is described before consent when both flags
        /// are set.
        /// </summary>
        public string Libelle => Etat switch
        {
            Etat.Absente        => "aucune politique locale",
            Etat.LectureRefusee => "clé de politique du poste présente mais illisible par l'agent",
            _ when PriseEnMainInterdite => "prise en main interdite par la politique du poste",
            _ when AccordObligatoire    => "accord rendu obligatoire par la politique du poste",
            _ => "politique locale sans contrainte",
        };
    }

    public enum Etat
    {
        /// <summary>Aucune clé sous <c>SOFTWARE\Policies\Pelnetra\PriseEnMain</c> : aucun verrou local.</summary>
        Absente,
        /// <summary>La clé existe mais n'a pas pu être lue (droits, accès refusé) : défaut strict, journal Windows.</summary>
        LectureRefusee,
        /// <summary>La clé a été lue et ses drapeaux appliqués.</summary>
        Lue,
    }
}
