/*
 * Builds a snapshot of the Windows logon sessions on this machine, picks a primary user from them,
 * and adds the machine's domain membership and that user's password age. CollectAsync drives the
 * work: it reads the domain through WMI, then lists sessions through EnumererSessions.
 * EnumererSessions drops user-less sessions from the raw wtsapi32 enumeration done by
 * LireSessionsWts. If a primary user is found, CollectAsync then looks up the password profile
 * through WMI. Each helper swallows its own failures and returns empty or null values, so the
 * snapshot can be partial.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// <c>agent.sessions</c> — liste des sessions Windows et utilisateur principal.
/// On interroge l’API RDS/Term Services
/// (<c>wtsapi32</c>), organisation server-agnostique : pas de
/// <c>quser</c>/<c>qwinsta</c> en clair dans le code.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SessionsCollector
{
    private readonly ILogger<SessionsCollector> _log;

    // --- WTS ----
    private enum WTS_CONNECTSTATE_CLASS
    {
        /// <summary>
        /// Members have implicit values from zero, so their order must match the native
        /// connect-state enumeration; reordering them would misread the State field.
        /// </summary>
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit,
    }

    /// <summary>
    /// Only these two info classes are queried; their explicit values are passed straight to
    /// WTSQuerySessionInformation.
    /// </summary>
    private enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSDomainName = 7,
    }

    /// <summary>
    /// Sequential layout lets PtrToStructure read each array element in native field order, with
    /// the station name marshalled as an ANSI string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        [MarshalAs(UnmanagedType.LPStr)]
        public string? pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>
    /// No CharSet is given here, so the ANSI entry point is used, which matches the LPStr station
    /// name in WTS_SESSION_INFO.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        nint hServer, uint reserved, uint version,
        ref nint ppSessionInfo, out uint pCount);

    /// <summary>
    /// Declared Unicode so the returned buffer can be read with PtrToStringUni in Interroger.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass,
        out nint ppBuffer, out int pBytesReturned);

    /// <summary>
    /// Frees the buffers allocated by both WTS calls; LireSessionsWts and Interroger each call it
    /// in a finally block.
    /// </summary>
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint pMemory);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    public SessionsCollector(ILogger<SessionsCollector> log)
    {
        _log = log;
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task. Any exception is logged at
    /// debug level, and the fields filled before the failure are kept.
    /// </summary>
    public Task<SessionsSnapshot> CollectAsync(CancellationToken ct)
    {
        var snap = new SessionsSnapshot();
        try
        {
            // Domaine de la machine — identique pour toutes les sessions.
            var machine = Environment.MachineName;
            (snap.domain_joined, snap.computer_domain) = LireDomaineMachine(machine);

            // A session becomes primary either as the first active session seen or as any later
            // active console session. For example, with active remote then active console, the
            // console one wins.
            foreach (var s in EnumererSessions(machine))
            {
                snap.sessions.Add(s);
                if (snap.primary is null && s.active)
                {
                    snap.primary = s;
                }
                else if (s.session_kind == "console" && s.active)
                {
                    snap.primary = s;
                }
            }

            // The password lookup matches by user name only, so it is skipped when the primary has
            // no name.
            if (snap.primary?.username is { Length: > 0 })
            {
                (snap.password_age_days, snap.password_expires) =
                    LireAgeMotDePasse(snap.primary.username);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[sessions] collecte partielle");
        }

        return Task.FromResult(snap);
    }

    /// <summary>Domaine de la machine via WMI — local si le nom égale la machine.</summary>
    private static (bool? joined, string? domain) LireDomaineMachine(string machine)
    {
        try
        {
            // Only the first row returned is used. When the query yields no rows or throws, both
            // values stay null.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Domain, PartOfDomain FROM Win32_ComputerSystem");
            foreach (System.Management.ManagementObject o in searcher.Get())
            {
                var partOf = o["PartOfDomain"] as bool?;
                var dom = o["Domain"]?.ToString();
                // A Domain equal to the machine name, compared case-insensitively, is treated as
                // no domain and reported as null.
                return (partOf, string.Equals(dom, machine, StringComparison.OrdinalIgnoreCase) ? null : dom);
            }
        }
        catch { }

        return (null, null);
    }

    /// <summary>
    /// Turns raw WTS sessions into report entries and drops any session without a user name.
    /// </summary>
    private static IEnumerable<SessionInfo> EnumererSessions(string machine)
    {
        var list = new List<SessionInfo>();

        foreach (var s in LireSessionsWts())
        {
            if (string.IsNullOrWhiteSpace(s.Utilisateur))
            {
                continue;
            }

            // An account counts as "local" when its domain is blank or equals the machine name,
            // and as "ad" otherwise.
            list.Add(new SessionInfo
            {
                username = s.Utilisateur,
                domain = s.Domaine,
                account_kind = string.IsNullOrWhiteSpace(s.Domaine) ||
                               string.Equals(s.Domaine, machine, StringComparison.OrdinalIgnoreCase)
                    ? "local" : "ad",
                session_kind = s.Console ? "console" : "distant",
                active = s.Active,
            });
        }

        return list;
    }

    public sealed class SessionInfo
    {
        public string? username { get; set; }
        public string? domain { get; set; }
        public string? account_kind { get; set; }
        public string? session_kind { get; set; }
        public bool active { get; set; }
    }

    /// <summary>
    /// Nullable fields stay null when their lookup failed or found nothing, which keeps "unknown"
    /// apart from false or zero.
    /// </summary>
    public sealed class SessionsSnapshot
    {
        public SessionInfo? primary { get; set; }
        public int? password_age_days { get; set; }
        public bool? password_expires { get; set; }
        public bool? domain_joined { get; set; }
        public string? computer_domain { get; set; }
        public List<SessionInfo> sessions { get; set; } = [];
    }

    /// <summary>Une session WTS collectée (champs nommés — cf. construction par position du collecteur).</summary>
    public sealed record SessionWts(
        uint Id,
        string WinStation,
        string Etat,
        bool Active,
        string? Utilisateur,
        string? Domaine,
        bool Console);

    /// <summary>Enumère les sessions WTS (service gestion des sessions Terminal Server — wtsapi32).</summary>
    public static IReadOnlyList<SessionWts> LireSessionsWts()
    {
        var sessions = new List<SessionWts>();
        // Held outside the try so the finally block can free the array even when the loop throws.
        nint pInfo = nint.Zero;

        try
        {
            // Server handle zero means the local server; reserved must be 0 and version 1.
            if (!WTSEnumerateSessions(nint.Zero, 0, 1, ref pInfo, out var count) || count == 0)
            {
                return sessions;
            }

            // Elements are read by stride: element i starts at pInfo plus i times the managed size
            // of the struct.
            var sizeOne = Marshal.SizeOf<WTS_SESSION_INFO>();

            // Read once before the loop; a session is marked as console when its id equals this
            // value.
            var activeConsoleSession = WTSGetActiveConsoleSessionId();

            for (int i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(pInfo + i * sizeOne);

                var username = Interroger(session.SessionId, WTS_INFO_CLASS.WTSUserName);
                // The domain is queried only for sessions that have a user name, which saves a
                // native call per empty session.
                var domain = string.IsNullOrWhiteSpace(username)
                    ? null
                    : Interroger(session.SessionId, WTS_INFO_CLASS.WTSDomainName);

                // State is reduced to "active", "disconnected" or "other", and Active is true only
                // for WTSActive.
                sessions.Add(new SessionWts(
                    Id: session.SessionId,
                    WinStation: session.pWinStationName ?? "",
                    Etat: session.State switch
                    {
                        WTS_CONNECTSTATE_CLASS.WTSActive => "active",
                        WTS_CONNECTSTATE_CLASS.WTSDisconnected => "disconnected",
                        _ => "other",
                    },
                    Active: session.State == WTS_CONNECTSTATE_CLASS.WTSActive,
                    Utilisateur: string.IsNullOrWhiteSpace(username) ? null : username,
                    Domaine: string.IsNullOrWhiteSpace(domain) ? null : domain,
                    Console: session.SessionId == activeConsoleSession));
            }
        }
        catch
        {
            // Sessions inaccessibles (services périphériques…) → liste partielle.
        }
        finally
        {
            // An exception in the loop lands in the empty catch, so the sessions added before it
            // are still returned after this cleanup.
            if (pInfo != nint.Zero)
            {
                WTSFreeMemory(pInfo);
            }
        }

        return sessions;
    }

    /// <summary>ID de la session console active (<c>WTSGetActiveConsoleSessionId</c>), null si aucune.</summary>
    public static uint? SessionConsole()
    {
        // uint.MaxValue is the value returned when no session is attached to the console, and it
        // is mapped to null.
        var id = WTSGetActiveConsoleSessionId();
        return id == uint.MaxValue ? null : id;
    }

    /// <summary>Âge et expiration du mot de passe via Win32_NetworkLoginProfile.</summary>
    private static (int? ageDays, bool? expires) LireAgeMotDePasse(string username)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PasswordAge, PasswordExpires FROM Win32_NetworkLoginProfile");

            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                var name = obj["Name"]?.ToString() ?? "";
                var shortName = name.Contains('\\')
                    ? name[(name.LastIndexOf('\\') + 1)..]
                    : name;

                if (!string.Equals(shortName, username, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int? age = null;
                var rawAge = obj["PasswordAge"];
                // PasswordAge is a CIM interval "ddddddddHHMMSS.mmmmmm:000" whose first 8 digits are
                // whole days. Unparsable ages are left null rather than reported.
                if (rawAge?.ToString() is { Length: >= 8 } ageCim && int.TryParse(ageCim[..8], out var jours))
                {
                    age = jours;
                }

                // PasswordExpires holds the expiry date (a CIM datetime): a date means the password
                // expires; without one nothing is claimed.
                bool? expires = obj["PasswordExpires"] is null ? null : true;
                // The first profile whose short name matches wins, even if other domains hold the
                // same user name.
                return (age, expires);
            }
        }
        catch
        {
            // Win32_NetworkLoginProfile indisponible ou droits insuffisants.
        }

        return (null, null);
    }

    private static string? Interroger(uint sessionId, WTS_INFO_CLASS classe)
    {
        nint pBuf = nint.Zero;
        try
        {
            // A byte count of 2 or less holds at most one UTF-16 character, the terminator, so the
            // value is treated as empty and returned as null.
            if (!WTSQuerySessionInformation(nint.Zero, sessionId, classe, out pBuf, out var bytes)
                || bytes <= 2)
            {
                return null;
            }

            // The string is trimmed so that whitespace-only values count as blank in the callers'
            // IsNullOrWhiteSpace checks.
            return Marshal.PtrToStringUni(pBuf)?.Trim();
        }
        catch
        {
            return null;
        }
        finally
        {
            // pBuf is freed whenever the call set it, including on the early null return.
            if (pBuf != nint.Zero)
            {
                WTSFreeMemory(pBuf);
            }
        }
    }
}
