using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SyteVex;

/// <summary>
/// Clés HKLM Pelnetra + migration read-once depuis l'ancienne marque DalbeRen.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistryPaths
{
    // Nouvelle marque
    public const string ConfigKey   = @"SOFTWARE\Pelnetra";
    public const string StateKey    = @"SOFTWARE\Pelnetra\State";
    public const string TrayKey     = @"SOFTWARE\Pelnetra\Tray";
    public const string PolicyKey   = @"SOFTWARE\Policies\Pelnetra\PriseEnMain";

    // Ancienne marque -- lecture seule, PAS de suppression
    public const string LegacyConfigKey = @"SOFTWARE\DalbeRen";
    public const string LegacyStateKey  = @"SOFTWARE\DalbeRen\State";

    // Rapport de migration, exposé pour le diagnostic.
    private static readonly List<string> _report = new();
    private static readonly object _reportLock = new();

    public static IReadOnlyList<string> MigrationReport
    {
        // Returns a copy taken under the lock, so callers can enumerate while another thread adds
        // report lines.
        get { lock (_reportLock) { return _report.ToArray(); } }
    }

    // Valeurs reprises de l'ancienne clé.
    private static readonly string[] ConfigValueNames =
    {
        "server_url", "enroll_token", "heartbeat_sec", "inventory_sec",
        "alerts_sec", "metrics_sec", "network_sec", "ups_targets"
    };
    private static readonly string[] StateValueNames = { "device_id", "agent_token" };

    /// <summary>
    /// Migration read-once DalbeRen -> Pelnetra. Idempotent.
    ///
    /// Règles :
    ///   - Lit HKLM\SOFTWARE\DalbeRen et HKLM\SOFTWARE\DalbeRen\State.
    ///   - Copie uniquement les valeurs absentes ou vides dans la nouvelle clé.
    ///   - Ne supprime RIEN (pas de DeleteSubKey).
    ///   - Émet une ligne de rapport lisible dans le journal + MigrationReport.
    /// </summary>
    public static void MigrateLegacyIfNeeded()
    {
        // Each key is copied independently. A failure on the configuration key does not stop the
        // identity copy.
        int cfgCount = TryCopy(LegacyConfigKey, ConfigKey, ConfigValueNames, "configuration");
        int stateCount = TryCopy(LegacyStateKey, StateKey, StateValueNames, "identité");

        // Zero also results when every legacy value already exists in the new key. That case is
        // reported as nothing to migrate; a failed copy (-1) has already been reported.
        if (cfgCount <= 0 && stateCount <= 0)
        {
            if (cfgCount == 0 && stateCount == 0)
                Report("Registre : rien à reprendre de l'ancienne clé (poste déjà en Pelnetra, ou installation neuve).");
            return;
        }

        Report(
            $"Registre : bascule DalbeRen → Pelnetra effectuée ({Math.Max(0, cfgCount)} valeur(s) de configuration, " +
            $"{Math.Max(0, stateCount)} valeur(s) d'identité). L'ancienne clé est CONSERVÉE (retour arrière possible).");
    }

    // -- Copie champ par champ ---------------------

    private static int TryCopy(string sourceKey, string destKey, string[] names, string label)
    {
        try
        {
            // Any registry exception is reported and counted as -1, apart from zero copies. Values
            // written before the failure stay in place, each reported as it was written.
            return CopyMissingValues(sourceKey, destKey, names, label);
        }
        catch (Exception ex)
        {
            Report(
                $"Registre ({label}) : reprise impossible ({ex.GetType().Name} : {ex.Message}). " +
                $"L'agent continue en lisant directement l'ancienne clé.");
            return -1;
        }
    }

    private static int CopyMissingValues(string sourceKey, string destKey, string[] names, string label)
    {
        using var source = Registry.LocalMachine.OpenSubKey(sourceKey);
        if (source is null) return 0; // pas d'ancienne clé -- normal sur une installation neuve

        RegistryKey? dest = null;
        int copied = 0;
        try
        {
            foreach (var name in names)
            {
                // DoNotExpandEnvironmentNames keeps REG_EXPAND_SZ data unexpanded, so %VAR%
                // references survive the copy.
                var srcVal = source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (srcVal is null || string.IsNullOrWhiteSpace(srcVal.ToString())) continue;

                // The destination key is created only when at least one legacy value is non-blank.
                // No empty Pelnetra key is created for nothing.
                dest ??= Registry.LocalMachine.CreateSubKey(destKey); // créé à la première valeur utile
                if (dest is null) return copied;

                var dstVal = dest.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (dstVal is null || string.IsNullOrWhiteSpace(dstVal.ToString()))
                {
                    // An existing non-blank value in the new key is never overwritten, which makes
                    // repeated runs idempotent.
                    dest.SetValue(name, srcVal, source.GetValueKind(name)); // même type de donnée (dont REG_DWORD)
                    copied++;
                    Report($"Registre ({label}) : « {name} » repris de HKLM\\{sourceKey}.");
                }
            }
        }
        finally
        {
            dest?.Dispose();
        }
        return copied;
    }

    // -- Lecture avec repli ---------------------
    // Valeur dans la nouvelle clé si présente et non vide ; sinon dans l'ancienne ; sinon null.
    public static string? ReadValue(bool state, string name)
    {
        // state selects the State subkeys; otherwise the top-level configuration keys are used.
        string primary = state ? StateKey : ConfigKey;
        string fallback = state ? LegacyStateKey : LegacyConfigKey;

        var v = ReadFrom(primary, name);
        // An empty string in the new key counts as absent, and the legacy value is used instead.
        if (!string.IsNullOrEmpty(v)) return v;
        return ReadFrom(fallback, name);
    }

    private static string? ReadFrom(string key, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            // Non-string values come back via ToString, so a REG_DWORD reads as its decimal text.
            // Any exception yields null.
            return k?.GetValue(name)?.ToString();
        }
        catch { return null; }
    }

    private static void Report(string line)
    {
        lock (_reportLock) { _report.Add(line); }
        // Console failures are swallowed so that reporting can never interrupt migration.
        try { Console.Out.WriteLine("[pelnetra] " + line); } catch { }
    }
}
