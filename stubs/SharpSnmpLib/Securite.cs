// Remplaçant de Lextm.SharpSnmpLib : modèle de sécurité USM de SNMPv3 (RFC 3414, RFC 7860, RFC 3826, draft-reeder 3DES).
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

/// <summary>Un protocole d'authentification USM et sa phrase secrète.</summary>
public interface IAuthenticationProvider
{
    internal Authentification Algo { get; }
}

/// <summary>Un protocole de confidentialité USM, sa phrase secrète et l'authentification qui l'accompagne.</summary>
public interface IPrivacyProvider
{
    /// <summary>null : ni authentification ni chiffrement (noAuthNoPriv).</summary>
    internal Confidentialite? Algo { get; }
}

/// <summary>HMAC-MD5-96 (RFC 3414).</summary>
public sealed class MD5AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    Authentification IAuthenticationProvider.Algo { get; } = new(HashAlgorithmName.MD5, 12, phrase);
}

/// <summary>HMAC-SHA-96 (RFC 3414).</summary>
public sealed class SHA1AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    Authentification IAuthenticationProvider.Algo { get; } = new(HashAlgorithmName.SHA1, 12, phrase);
}

/// <summary>HMAC-SHA-256-192 (RFC 7860).</summary>
public sealed class SHA256AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    Authentification IAuthenticationProvider.Algo { get; } = new(HashAlgorithmName.SHA256, 24, phrase);
}

/// <summary>HMAC-SHA-384-256 (RFC 7860).</summary>
public sealed class SHA384AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    Authentification IAuthenticationProvider.Algo { get; } = new(HashAlgorithmName.SHA384, 32, phrase);
}

/// <summary>HMAC-SHA-512-384 (RFC 7860).</summary>
public sealed class SHA512AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    Authentification IAuthenticationProvider.Algo { get; } = new(HashAlgorithmName.SHA512, 48, phrase);
}

/// <summary>CBC-DES (RFC 3414 §8).</summary>
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    Confidentialite? IPrivacyProvider.Algo { get; } = new(Chiffre.Des, 8, phrase, auth.Algo);
}

/// <summary>CBC-3DES-EDE (draft-reeder-snmpv3-usm-3desede).</summary>
public sealed class TripleDESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    Confidentialite? IPrivacyProvider.Algo { get; } = new(Chiffre.TripleDes, 24, phrase, auth.Algo);
}

/// <summary>CFB128-AES-128 (RFC 3826).</summary>
public sealed class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    Confidentialite? IPrivacyProvider.Algo { get; } = new(Chiffre.Aes, 16, phrase, auth.Algo);
}

/// <summary>CFB128-AES-192, clé étendue à la manière de draft-blumenthal-aes-usm (celle de net-snmp).</summary>
public sealed class AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    Confidentialite? IPrivacyProvider.Algo { get; } = new(Chiffre.Aes, 24, phrase, auth.Algo);
}

/// <summary>CFB128-AES-256, clé étendue à la manière de draft-blumenthal-aes-usm (celle de net-snmp).</summary>
public sealed class AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    Confidentialite? IPrivacyProvider.Algo { get; } = new(Chiffre.Aes, 32, phrase, auth.Algo);
}

/// <summary>noAuthNoPriv : le couple par défaut, sans clé.</summary>
public sealed class DefaultPrivacyProvider : IPrivacyProvider
{
    private DefaultPrivacyProvider() { }
    public static IPrivacyProvider DefaultPair { get; } = new DefaultPrivacyProvider();
    Confidentialite? IPrivacyProvider.Algo => null;
}

/// <summary>Paramètres USM d'un message reçu (RFC 3414 §2.4).</summary>
public sealed class SecurityParameters
{
    internal SecurityParameters(byte[] engineId, int boots, int time, bool invalide)
    {
        EngineId = engineId;
        Boots = boots;
        Time = time;
        IsInvalid = invalide;
    }

    internal byte[] EngineId { get; }
    internal int Boots { get; }
    internal int Time { get; }

    /// <summary>Vrai si le message se dit authentifié et que son condensat ne se vérifie pas.</summary>
    public bool IsInvalid { get; }
}

/// <summary>
/// Authentification USM : clé tirée de la phrase (RFC 3414 A.2 : la phrase répétée sur 1 Mio,
/// condensée), localisée pour le moteur (H(Ku ‖ engineID ‖ Ku)), puis HMAC tronqué.
/// </summary>
internal sealed class Authentification(HashAlgorithmName hachage, int longueur, OctetString phrase)
{
    private (byte[] Moteur, byte[] Cle)? _cle;

    /// <summary>Longueur du condensat placé dans msgAuthenticationParameters.</summary>
    public int Longueur => longueur;

    public byte[] Ku(byte[] secret)
    {
        using var h = IncrementalHash.CreateHash(hachage);
        var bloc = new byte[64];
        for (int n = 0, i = 0; n < 1 << 20; n += 64)
        {
            for (int j = 0; j < 64; j++) bloc[j] = secret[i++ % secret.Length];
            h.AppendData(bloc);
        }
        return h.GetHashAndReset();
    }

    public byte[] Localiser(byte[] ku, byte[] moteur) => Hacher([.. ku, .. moteur, .. ku]);

    public byte[] Hacher(byte[] donnees) => CryptographicOperations.HashData(hachage, donnees);

    public byte[] Condensat(byte[] message, byte[] moteur)
    {
        if (_cle is not { } c || !c.Moteur.AsSpan().SequenceEqual(moteur))
            _cle = c = (moteur, Localiser(Ku(phrase.GetRaw()), moteur));
        return CryptographicOperations.HmacData(hachage, c.Cle, message)[..longueur];
    }
}

internal enum Chiffre { Des, TripleDes, Aes }

/// <summary>
/// Confidentialité USM. La clé vient de la phrase de chiffrement, passée par le condensat de
/// l'authentification et localisée de même, puis étendue si elle est trop courte : pour 3DES en
/// rechaînant la dérivation sur le morceau précédent (draft-reeder), pour AES-192/256 en lui
/// ajoutant son propre condensat (draft-blumenthal, comme net-snmp).
/// </summary>
internal sealed class Confidentialite(Chiffre chiffre, int tailleCle, OctetString phrase, Authentification auth)
{
    // Sel local : un compteur parti d'une valeur au hasard (RFC 3414 §8.1.1.1, RFC 3826 §3.1.2.1).
    private static long _sel = Random.Shared.NextInt64();
    private (byte[] Moteur, byte[] Cle)? _cle;

    public Authentification Auth => auth;

    private byte[] Cle(byte[] moteur)
    {
        if (_cle is { } c && c.Moteur.AsSpan().SequenceEqual(moteur)) return c.Cle;

        // DES : clé 8 + pré-IV 8 ; 3DES : clé 24 + pré-IV 8 ; AES : la clé seule.
        int besoin = chiffre == Chiffre.Aes ? tailleCle : tailleCle + 8;
        var morceau = auth.Localiser(auth.Ku(phrase.GetRaw()), moteur);
        var cle = morceau;
        while (cle.Length < besoin)
        {
            morceau = chiffre == Chiffre.TripleDes ? auth.Localiser(auth.Ku(morceau), moteur) : auth.Hacher(cle);
            cle = [.. cle, .. morceau];
        }
        _cle = (moteur, cle);
        return cle;
    }

    /// <summary>Chiffre un scopedPDU ; <paramref name="sel"/> va dans msgPrivacyParameters.</summary>
    public byte[] Chiffrer(byte[] clair, byte[] moteur, int boots, int temps, out byte[] sel)
    {
        var cle = Cle(moteur);
        long n = Interlocked.Increment(ref _sel);
        sel = new byte[8];
        if (chiffre == Chiffre.Aes)
        {
            BinaryPrimitives.WriteInt64BigEndian(sel, n);
            using var aes = Algorithme(cle);
            return aes.EncryptCfb(Completer(clair, 16), IvAes(boots, temps, sel), PaddingMode.None, 128)[..clair.Length];
        }
        BinaryPrimitives.WriteInt32BigEndian(sel, boots);
        BinaryPrimitives.WriteInt32BigEndian(sel.AsSpan(4), (int)n);
        using var des = Algorithme(cle);
        return des.EncryptCbc(Completer(clair, 8), IvDes(cle, sel), PaddingMode.None);
    }

    /// <summary>Déchiffre un scopedPDU ; un chiffré mal formé lève CryptographicException.</summary>
    public byte[] Dechiffrer(byte[] donnees, byte[] moteur, int boots, int temps, byte[] sel)
    {
        var cle = Cle(moteur);
        if (sel.Length != 8) throw new CryptographicException("msgPrivacyParameters de longueur " + sel.Length);
        using var algo = Algorithme(cle);
        return chiffre == Chiffre.Aes
            ? algo.DecryptCfb(Completer(donnees, 16), IvAes(boots, temps, sel), PaddingMode.None, 128)[..donnees.Length]
            : algo.DecryptCbc(donnees, IvDes(cle, sel), PaddingMode.None);
    }

    private SymmetricAlgorithm Algorithme(byte[] cle)
    {
        SymmetricAlgorithm a = chiffre switch { Chiffre.Des => DES.Create(), Chiffre.TripleDes => TripleDES.Create(), _ => Aes.Create() };
        a.Key = cle[..tailleCle];
        return a;
    }

    // AES : IV = engineBoots ‖ engineTime ‖ sel (RFC 3826 §3.1.2.1).
    private static byte[] IvAes(int boots, int temps, byte[] sel)
    {
        var iv = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(iv, boots);
        BinaryPrimitives.WriteInt32BigEndian(iv.AsSpan(4), temps);
        sel.CopyTo(iv, 8);
        return iv;
    }

    // DES / 3DES : IV = pré-IV (les 8 octets qui suivent la clé) XOR sel (RFC 3414 §8.1.1.1).
    private byte[] IvDes(byte[] cle, byte[] sel)
    {
        var iv = cle[tailleCle..(tailleCle + 8)];
        for (int i = 0; i < 8; i++) iv[i] ^= sel[i];
        return iv;
    }

    // CFB et le bourrage DES : compléter de zéros jusqu'au bloc entier.
    private static byte[] Completer(byte[] d, int bloc) => d.Length % bloc == 0 ? d : [.. d, .. new byte[bloc - d.Length % bloc]];
}
