/*
 * Gathers disk encryption, TPM and Secure Boot state into one SecurityPosture. Collect calls three
 * independent readers, each catching its own failures and returning null or an empty list instead
 * of throwing. It then derives the encrypted flag from the BitLocker list. A null field means the
 * state could not be read, not that the feature is absent.
 */
using System.Management;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SyteVex.Inventory;

/// <summary>
/// Posture sécurité : chiffrement disque, TPM, Secure Boot.
/// Tout via WMI / registre — pas de dépendance externe.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SecurityPostureCollector
{
    private readonly ILogger<SecurityPostureCollector> _log;

    public SecurityPostureCollector(ILogger<SecurityPostureCollector> log)
    {
        _log = log;
    }

    public SecurityPosture Collect()
    {
        // encrypted is set after construction because it reads the BitLocker list. With C: on and
        // D: off it is true by the C: rule. With only D:, and D: on, it is true by the All rule.
        // With an empty list it is false, not null.
        var posture = new SecurityPosture
        {
            tpm = ReadTpm(),
            secure_boot = ReadSecureBoot(),
            bitlocker = ReadBitLocker(),
        };
        // Le score « chiffré » = C: protégé, ou bien tous les volumes protégés.
        posture.encrypted = posture.bitlocker.Count > 0
            && (posture.bitlocker.Any(b => string.Equals(b.drive, "C:", StringComparison.OrdinalIgnoreCase) && b.protection_on)
                || posture.bitlocker.All(b => b.protection_on));
        return posture;
    }

    /// <summary>
    /// Returns three states: null when the query throws, present=false when the query succeeds with
    /// no instance, otherwise details from the first instance only.
    /// </summary>
    private TpmInfo? ReadTpm()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\.\ROOT\CIMV2\Security\MicrosoftTpm",
                "SELECT * FROM Win32_Tpm");
            foreach (var obj in searcher.Get().OfType<ManagementObject>())
            {
                // version keeps only the text before the first comma, so "2.0, 0, 1.59" becomes
                // "2.0".
                return new TpmInfo
                {
                    present = true,
                    enabled = obj["IsEnabled_InitialValue"] as bool?,
                    activated = obj["IsActivated_InitialValue"] as bool?,
                    version = obj["SpecVersion"]?.ToString()?.Split(',')[0].Trim(),
                };
            }
            return new TpmInfo { present = false };
        }
        catch
        {
            // Namespace tpm absent ou WMI bloqué — pas forcément "pas de TPM"
            return null;
        }
    }

    /// <summary>
    /// True only when the value is the integer 1, false for any other integer. Null when the key or
    /// value is missing, the value is not an int, or reading throws.
    /// </summary>
    private bool? ReadSecureBoot()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            if (key?.GetValue("UEFISecureBootEnabled") is int v)
                return v == 1;
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If the query throws partway, the volumes already added are still returned.
    /// </summary>
    private List<BitLockerVolume> ReadBitLocker()
    {
        var list = new List<BitLockerVolume>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"\\.\ROOT\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter,ProtectionStatus FROM Win32_EncryptableVolume");
            foreach (var obj in searcher.Get().OfType<ManagementObject>())
            {
                // ProtectionStatus 1 is the only value that sets protection_on. 0 maps to
                // "Désactivé", and any other value, including an unparsable or null one, maps to
                // "Inconnu".
                var protection = TryInt(obj["ProtectionStatus"]);
                list.Add(new BitLockerVolume
                {
                    drive = obj["DriveLetter"]?.ToString(),
                    protection_on = protection == 1,
                    status = protection switch
                    {
                        0 => "Désactivé",
                        1 => "Activé",
                        _ => "Inconnu",
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // WMI BitLocker indispo (Win10 Home, Server Core sans FVE...) → laissé vide.
            _log.LogWarning(ex, "BitLocker indisponible (édition Windows sans BitLocker ?)");
        }
        return list;
    }

    /// <summary>
    /// Parses the string form, so a boxed integer and a numeric string both work; null or
    /// non-numeric input yields null.
    /// </summary>
    private static int? TryInt(object? o) => int.TryParse(o?.ToString(), out var i) ? i : null;
}

public sealed class SecurityPosture
{
    /// <summary>
    /// Nullable, but Collect always sets it to true or false.
    /// </summary>
    public bool? encrypted { get; set; }
    public TpmInfo? tpm { get; set; }
    public bool? secure_boot { get; set; }
    public List<BitLockerVolume> bitlocker { get; set; } = new();
}

public sealed class TpmInfo
{
    public bool present { get; set; }
    public bool? enabled { get; set; }
    public bool? activated { get; set; }
    public string? version { get; set; }
}

public sealed class BitLockerVolume
{
    public string? drive { get; set; }
    public bool protection_on { get; set; }
    public string? status { get; set; }
}
