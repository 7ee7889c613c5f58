// Remplaçant de Lextm.SharpSnmpLib : types de données SNMP (SMIv2, RFC 2578 / RFC 3416) et leur codage BER.
using System.Globalization;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

/// <summary>Versions du protocole, par leur valeur dans le champ version du message.</summary>
public enum VersionCode { V2 = 1, V3 = 3 }

/// <summary>Types SNMP, par leur étiquette BER.</summary>
public enum SnmpType
{
    Integer32 = 0x02,
    OctetString = 0x04,
    Null = 0x05,
    ObjectIdentifier = 0x06,
    IPAddress = 0x40,
    Counter32 = 0x41,
    Gauge32 = 0x42,
    TimeTicks = 0x43,
    Counter64 = 0x46,
    NoSuchObject = 0x80,
    NoSuchInstance = 0x81,
    EndOfMibView = 0x82,
    GetRequestPdu = 0xA0,
    GetBulkRequestPdu = 0xA5,
    ReportPdu = 0xA8,
}

/// <summary>Une valeur SNMP ; <c>ToString()</c> donne son texte (chiffres, chaîne, OID pointé, nom d'exception).</summary>
public interface ISnmpData
{
    SnmpType TypeCode { get; }
}

public class SnmpException : Exception
{
    internal SnmpException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Un couple OID / valeur ; une variable de requête porte la valeur Null.</summary>
public sealed class Variable
{
    public Variable(ObjectIdentifier id) : this(id, Null.Instance) { }
    internal Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }

    public ObjectIdentifier Id { get; }
    public ISnmpData Data { get; }
}

public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>
{
    private readonly uint[] _arcs;

    /// <summary>OID en notation pointée, « 1.3.6.1.2.1.1.1.0 » ; ArgumentException s'il est illisible.</summary>
    public ObjectIdentifier(string text)
    {
        try { _arcs = Array.ConvertAll(text.Split('.'), a => uint.Parse(a, NumberStyles.None, CultureInfo.InvariantCulture)); }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            throw new ArgumentException("OID illisible : " + text, nameof(text), ex);
        }
        // X.690 : deux arcs au moins, le premier 0, 1 ou 2, le second < 40 sous 0 et 1.
        if (_arcs.Length < 2 || _arcs[0] > 2 || (_arcs[0] < 2 && _arcs[1] > 39))
            throw new ArgumentException("OID illisible : " + text, nameof(text));
    }

    private ObjectIdentifier(uint[] arcs) => _arcs = arcs;

    public SnmpType TypeCode => SnmpType.ObjectIdentifier;

    /// <summary>Vrai si cet OID est strictement sous <paramref name="racine"/>.</summary>
    internal bool EstSous(ObjectIdentifier racine) =>
        _arcs.Length > racine._arcs.Length && _arcs.AsSpan().StartsWith(racine._arcs);

    /// <summary>Contenu BER : 40 × arc1 + arc2, puis un sous-identifiant par arc, en base 128.</summary>
    internal byte[] Encoder()
    {
        var o = new List<byte>();
        Base128(o, _arcs[0] * 40UL + _arcs[1]);
        for (int i = 2; i < _arcs.Length; i++) Base128(o, _arcs[i]);
        return o.ToArray();

        static void Base128(List<byte> o, ulong v)
        {
            int debut = o.Count;
            do { o.Insert(debut, (byte)((v & 0x7F) | (o.Count > debut ? 0x80u : 0u))); v >>= 7; } while (v != 0);
        }
    }

    internal static ObjectIdentifier Decoder(ReadOnlySpan<byte> octets)
    {
        var arcs = new List<uint>();
        ulong v = 0;
        foreach (var b in octets)
        {
            v = (v << 7) | (b & 0x7Fu);
            if ((b & 0x80) != 0) continue;
            if (arcs.Count == 0)
            {
                arcs.Add(v < 80 ? (uint)(v / 40) : 2);
                arcs.Add((uint)(v < 80 ? v % 40 : v - 80));
            }
            else arcs.Add((uint)v);
            v = 0;
        }
        if (arcs.Count < 2) throw new SnmpException("OID BER vide ou tronqué");
        return new ObjectIdentifier(arcs.ToArray());
    }

    public bool Equals(ObjectIdentifier? other) => other is not null && _arcs.AsSpan().SequenceEqual(other._arcs);
    public override bool Equals(object? obj) => Equals(obj as ObjectIdentifier);
    public override int GetHashCode() => ToString().GetHashCode();
    public override string ToString() => string.Join('.', _arcs);

    public static bool operator ==(ObjectIdentifier? a, ObjectIdentifier? b) => a?.Equals(b) ?? b is null;
    public static bool operator !=(ObjectIdentifier? a, ObjectIdentifier? b) => !(a == b);
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _octets;

    /// <summary>La chaîne en UTF-8 ; null donne la chaîne vide.</summary>
    public OctetString(string? text) => _octets = Encoding.UTF8.GetBytes(text ?? "");
    internal OctetString(byte[] octets) => _octets = octets;

    public static OctetString Empty { get; } = new("");
    public SnmpType TypeCode => SnmpType.OctetString;
    public byte[] GetRaw() => _octets;
    public override string ToString() => Encoding.UTF8.GetString(_octets);
}

public sealed class Null : ISnmpData
{
    internal static readonly Null Instance = new();
    private Null() { }
    public SnmpType TypeCode => SnmpType.Null;
    public override string ToString() => "Null";
}

public sealed class Integer32 : ISnmpData
{
    private readonly int _valeur;
    internal Integer32(int valeur) => _valeur = valeur;
    public SnmpType TypeCode => SnmpType.Integer32;
    public int ToInt32() => _valeur;
    public override string ToString() => _valeur.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Entier non signé sur 32 bits (Counter32, Gauge32, TimeTicks) ; le texte est le nombre brut.</summary>
public abstract class EntierNonSigne32 : ISnmpData
{
    private readonly uint _valeur;
    private protected EntierNonSigne32(uint valeur) => _valeur = valeur;
    public abstract SnmpType TypeCode { get; }
    public uint ToUInt32() => _valeur;
    public override string ToString() => _valeur.ToString(CultureInfo.InvariantCulture);
}

public sealed class Counter32 : EntierNonSigne32
{
    internal Counter32(uint valeur) : base(valeur) { }
    public override SnmpType TypeCode => SnmpType.Counter32;
}

public sealed class Gauge32 : EntierNonSigne32
{
    internal Gauge32(uint valeur) : base(valeur) { }
    public override SnmpType TypeCode => SnmpType.Gauge32;
}

/// <summary>Centièmes de seconde.</summary>
public sealed class TimeTicks : EntierNonSigne32
{
    internal TimeTicks(uint valeur) : base(valeur) { }
    public override SnmpType TypeCode => SnmpType.TimeTicks;
}

public sealed class Counter64 : ISnmpData
{
    private readonly ulong _valeur;
    internal Counter64(ulong valeur) => _valeur = valeur;
    public SnmpType TypeCode => SnmpType.Counter64;
    public ulong ToUInt64() => _valeur;
    public override string ToString() => _valeur.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Les autres valeurs reçues : IpAddress, Opaque, et les exceptions SNMPv2 (noSuchObject,
/// noSuchInstance, endOfMibView), dont le texte est le nom.
/// </summary>
internal sealed class AutreDonnee(SnmpType type, byte[] octets) : ISnmpData
{
    public SnmpType TypeCode => type;

    public override string ToString() => type switch
    {
        SnmpType.NoSuchObject => "noSuchObject",
        SnmpType.NoSuchInstance => "noSuchInstance",
        SnmpType.EndOfMibView => "endOfMibView",
        SnmpType.IPAddress when octets.Length == 4 => new IPAddress(octets).ToString(),
        _ => Convert.ToHexString(octets),
    };
}

/// <summary>Codage BER (X.690, forme définie) : ce qu'il faut pour les messages SNMP.</summary>
internal static class Ber
{
    public const int Sequence = 0x30;

    public static byte[] Tlv(int tag, params byte[][] parties)
    {
        int n = parties.Sum(p => p.Length);
        var o = new List<byte>(n + 6) { (byte)tag };
        if (n < 0x80) o.Add((byte)n);
        else
        {
            int k = n > 0xFFFF ? 3 : n > 0xFF ? 2 : 1; // forme longue, grand-boutiste
            o.Add((byte)(0x80 | k));
            for (int i = k - 1; i >= 0; i--) o.Add((byte)(n >> (8 * i)));
        }
        foreach (var p in parties) o.AddRange(p);
        return o.ToArray();
    }

    public static byte[] Octets(byte[] contenu) => Tlv((int)SnmpType.OctetString, contenu);

    /// <summary>INTEGER en complément à deux, sur le moins d'octets possible.</summary>
    public static byte[] Entier(long v)
    {
        var o = new List<byte>();
        do { o.Insert(0, (byte)v); v >>= 8; }
        while (!((v == 0 && (o[0] & 0x80) == 0) || (v == -1 && (o[0] & 0x80) != 0)));
        return Tlv((int)SnmpType.Integer32, o.ToArray());
    }
}

/// <summary>Lecture BER sur une tranche d'un tampon ; toute incohérence lève SnmpException.</summary>
internal sealed class LecteurBer(byte[] tampon, int debut, int fin)
{
    private int _pos = debut;

    public bool Fini => _pos >= fin;

    /// <summary>Lit un élément : son étiquette et la position / longueur de son contenu.</summary>
    public (int Tag, int Debut, int Longueur) Suivant()
    {
        if (_pos + 2 > fin) throw new SnmpException("message BER tronqué");
        int tag = tampon[_pos++];
        int lg = tampon[_pos++];
        if (lg > 0x7F)
        {
            int n = lg & 0x7F;
            if (n is 0 or > 3 || _pos + n > fin) throw new SnmpException("longueur BER invalide");
            for (lg = 0; n > 0; n--) lg = (lg << 8) | tampon[_pos++];
        }
        if (_pos + lg > fin) throw new SnmpException("message BER tronqué");
        var d = _pos;
        _pos += lg;
        return (tag, d, lg);
    }

    public LecteurBer Entrer(int tagAttendu) => Entrer(out _, tagAttendu);

    /// <summary>Entre dans l'élément suivant (tagAttendu &lt; 0 : n'importe lequel).</summary>
    public LecteurBer Entrer(out int tag, int tagAttendu = -1)
    {
        var (t, d, l) = Suivant();
        if (tagAttendu >= 0 && t != tagAttendu) throw new SnmpException($"étiquette BER 0x{t:X2} au lieu de 0x{tagAttendu:X2}");
        tag = t;
        return new LecteurBer(tampon, d, d + l);
    }

    public byte[] Octets()
    {
        var (t, d, l) = Suivant();
        if (t != (int)SnmpType.OctetString) throw new SnmpException($"OCTET STRING attendu, étiquette 0x{t:X2}");
        return tampon[d..(d + l)];
    }

    public int Entier()
    {
        var (t, d, l) = Suivant();
        if (t != (int)SnmpType.Integer32) throw new SnmpException($"INTEGER attendu, étiquette 0x{t:X2}");
        return checked((int)Signe(d, l));
    }

    public ObjectIdentifier Oid()
    {
        var (t, d, l) = Suivant();
        if (t != (int)SnmpType.ObjectIdentifier) throw new SnmpException($"OID attendu, étiquette 0x{t:X2}");
        return ObjectIdentifier.Decoder(tampon.AsSpan(d, l));
    }

    /// <summary>Une valeur de variable, selon son étiquette.</summary>
    public ISnmpData Donnee()
    {
        var (t, d, l) = Suivant();
        return (SnmpType)t switch
        {
            SnmpType.Integer32 => new Integer32(checked((int)Signe(d, l))),
            SnmpType.OctetString => new OctetString(tampon[d..(d + l)]),
            SnmpType.Null => Null.Instance,
            SnmpType.ObjectIdentifier => ObjectIdentifier.Decoder(tampon.AsSpan(d, l)),
            SnmpType.Counter32 => new Counter32(checked((uint)NonSigne(d, l))),
            SnmpType.Gauge32 => new Gauge32(checked((uint)NonSigne(d, l))),
            SnmpType.TimeTicks => new TimeTicks(checked((uint)NonSigne(d, l))),
            SnmpType.Counter64 => new Counter64(NonSigne(d, l)),
            _ => new AutreDonnee((SnmpType)t, tampon[d..(d + l)]),
        };
    }

    private long Signe(int d, int l)
    {
        if (l is 0 or > 8) throw new SnmpException("INTEGER BER de longueur invalide");
        long v = (sbyte)tampon[d];
        for (int i = 1; i < l; i++) v = (v << 8) | tampon[d + i];
        return v;
    }

    private ulong NonSigne(int d, int l)
    {
        if (l is 0 or > 9 || (l == 9 && tampon[d] != 0)) throw new SnmpException("entier non signé BER de longueur invalide");
        ulong v = 0;
        for (int i = 0; i < l; i++) v = (v << 8) | tampon[d + i];
        return v;
    }
}
