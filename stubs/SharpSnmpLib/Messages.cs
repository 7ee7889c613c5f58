// Remplaçant de Lextm.SharpSnmpLib : messages SNMP v2c (RFC 1901/3416) et v3 (RFC 3412/3414) sur UDP.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>Erreur d'échange : réponse indéchiffrable (type exact), ou l'un des sous-types.</summary>
public class OperationException : SnmpException
{
    internal OperationException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>L'agent a répondu avec un errorStatus non nul.</summary>
public sealed class ErrorException : OperationException
{
    internal ErrorException(string message) : base(message) { }
}

/// <summary>
/// Attente sans réponse. Les appels asynchrones d'ici n'ont pas de délai à eux : leur jeton
/// d'annulation fait le délai, et un silence lève OperationCanceledException.
/// </summary>
public sealed class TimeoutException : OperationException
{
    internal TimeoutException(string message) : base(message) { }
}

public enum WalkMode { WithinSubtree }

/// <summary>Un message reçu.</summary>
public interface ISnmpMessage
{
    /// <summary>Paramètres USM (v3) ; null en v2c.</summary>
    SecurityParameters? Parameters { get; }
    SnmpPdu Pdu();
}

/// <summary>Le PDU d'un message reçu.</summary>
public sealed class SnmpPdu
{
    internal SnmpPdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
    {
        TypeCode = type;
        RequestId = requestId;
        ErrorStatus = new Integer32(errorStatus);
        ErrorIndex = new Integer32(errorIndex);
        Variables = variables;
    }

    internal SnmpType TypeCode { get; }
    internal int RequestId { get; }
    public Integer32 ErrorStatus { get; }
    public Integer32 ErrorIndex { get; }
    public IList<Variable> Variables { get; }
}

/// <summary>Un rapport (Report-PDU) : découverte, ou refus USM dont la première variable nomme le compteur.</summary>
public sealed class ReportMessage : ISnmpMessage
{
    private readonly SnmpPdu _pdu;
    internal ReportMessage(SecurityParameters? parameters, SnmpPdu pdu) { Parameters = parameters; _pdu = pdu; }
    public SecurityParameters? Parameters { get; }
    public SnmpPdu Pdu() => _pdu;
}

internal sealed class ResponseMessage(SecurityParameters? parameters, SnmpPdu pdu) : ISnmpMessage
{
    public SecurityParameters? Parameters => parameters;
    public SnmpPdu Pdu() => pdu;
}

/// <summary>Découverte v3 (RFC 3414 §4) : une requête vide, non authentifiée, dont le rapport rend l'engineID, boots et time.</summary>
public sealed class Discovery
{
    private readonly int _messageId;
    private readonly byte[] _octets;

    internal Discovery(int messageId, int requestId, SnmpType type)
    {
        _messageId = messageId;
        _octets = Codec.EncoderV3(messageId, Messenger.MaxMessageSize, OctetString.Empty, OctetString.Empty,
            Codec.Pdu(type, requestId, 0, 0, []), null, null);
    }

    public async Task<ReportMessage> GetResponseAsync(IPEndPoint endpoint, CancellationToken token) =>
        await Codec.EchangerAsync(endpoint, _octets, (b, n) => Codec.Decoder(b, n, _messageId, null), token) as ReportMessage
        ?? throw new SnmpException("découverte : l'agent n'a pas répondu par un rapport");
}

/// <summary>GET v3, authentifié et chiffré avec les paramètres du rapport de découverte (ou du dernier rapport).</summary>
public sealed class GetRequestMessage
{
    private readonly int _messageId;
    private readonly IPrivacyProvider _privacy;
    private readonly byte[] _octets;

    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
    {
        if (version != VersionCode.V3) throw new ArgumentException("ce constructeur est celui de SNMPv3", nameof(version));
        _messageId = messageId;
        _privacy = privacy;
        _octets = Codec.EncoderV3(messageId, maxMessageSize, userName, contextName,
            Codec.Pdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), report.Parameters, privacy.Algo);
    }

    /// <summary>Réponse ou rapport ; une réponse chiffrée qu'on ne sait pas déchiffrer lève OperationException.</summary>
    public Task<ISnmpMessage> GetResponseAsync(IPEndPoint endpoint, CancellationToken token) =>
        Codec.EchangerAsync(endpoint, _octets, (b, n) => Codec.Decoder(b, n, _messageId, _privacy), token);
}

/// <summary>GETBULK v2c (RFC 3416 §4.2.3).</summary>
public sealed class GetBulkRequestMessage
{
    private readonly int _requestId;
    private readonly byte[] _octets;

    public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
    {
        _requestId = requestId;
        _octets = Codec.EncoderV2(version, SnmpType.GetBulkRequestPdu, requestId, community, nonRepeaters, maxRepetitions, variables);
    }

    public Task<ISnmpMessage> GetResponseAsync(IPEndPoint endpoint, CancellationToken token) =>
        Codec.EchangerAsync(endpoint, _octets, (b, n) => Codec.Decoder(b, n, _requestId, null), token);
}

public static class Messenger
{
    private static int _messageId = Random.Shared.Next(1, 1 << 30);
    private static int _requestId = Random.Shared.Next(1, 1 << 30);

    public static int NextMessageId => Interlocked.Increment(ref _messageId);
    public static int NextRequestId => Interlocked.Increment(ref _requestId);

    /// <summary>msgMaxSize annoncé : le plus grand datagramme UDP sur IPv4.</summary>
    public const int MaxMessageSize = 65507;

    /// <summary>usmStatsNotInTimeWindows.0 : le rapport qui demande de se resynchroniser.</summary>
    public static ObjectIdentifier NotInTimeWindow { get; } = new("1.3.6.1.6.3.15.1.1.2.0");

    /// <summary>Le sens d'un compteur de rapport USM (RFC 3414 §5, usmStats).</summary>
    public static string GetErrorMessage(ObjectIdentifier id) => id.ToString() switch
    {
        "1.3.6.1.6.3.15.1.1.1.0" => "usmStatsUnsupportedSecLevels : niveau de sécurité non pris en charge",
        "1.3.6.1.6.3.15.1.1.2.0" => "usmStatsNotInTimeWindows : hors de la fenêtre de temps",
        "1.3.6.1.6.3.15.1.1.3.0" => "usmStatsUnknownUserNames : utilisateur inconnu",
        "1.3.6.1.6.3.15.1.1.4.0" => "usmStatsUnknownEngineIDs : engineID inconnu",
        "1.3.6.1.6.3.15.1.1.5.0" => "usmStatsWrongDigests : condensat faux (phrase ou algorithme d'authentification)",
        "1.3.6.1.6.3.15.1.1.6.0" => "usmStatsDecryptionErrors : déchiffrement impossible (phrase ou algorithme de confidentialité)",
        _ => "rapport " + id,
    };

    public static Discovery GetNextDiscovery(SnmpType type) => new(NextMessageId, NextRequestId, type);

    /// <summary>GET v2c ; un errorStatus non nul lève ErrorException, un silence attend l'annulation du jeton.</summary>
    public static async Task<IList<Variable>> GetAsync(VersionCode version, IPEndPoint endpoint, OctetString community,
        IList<Variable> variables, CancellationToken token)
    {
        int id = NextRequestId;
        var octets = Codec.EncoderV2(version, SnmpType.GetRequestPdu, id, community, 0, 0, variables);
        var pdu = (await Codec.EchangerAsync(endpoint, octets, (b, n) => Codec.Decoder(b, n, id, null), token)).Pdu();
        Codec.VerifierStatut(pdu);
        return pdu.Variables;
    }

    /// <summary>
    /// Parcours v2c par GETBULK successifs depuis <paramref name="table"/>, tant que les OID restent
    /// sous elle ; les variables s'ajoutent à <paramref name="list"/> au fil des réponses.
    /// </summary>
    public static async Task BulkWalkAsync(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName,
        ObjectIdentifier table, IList<Variable> list, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy,
        ISnmpMessage? report, CancellationToken token)
    {
        if (version != VersionCode.V2) throw new NotSupportedException("parcours GETBULK : v2c seulement");
        var depuis = table;
        while (true)
        {
            var pdu = (await new GetBulkRequestMessage(NextRequestId, version, community, 0, maxRepetitions, [new Variable(depuis)])
                .GetResponseAsync(endpoint, token)).Pdu();
            Codec.VerifierStatut(pdu);
            if (pdu.Variables.Count == 0) return;
            foreach (var v in pdu.Variables)
            {
                if (v.Data.TypeCode == SnmpType.EndOfMibView || !v.Id.EstSous(table)) return;
                list.Add(v);
                depuis = v.Id;
            }
        }
    }
}

/// <summary>Codage, décodage et échange UDP des messages.</summary>
internal static class Codec
{
    public static byte[] Pdu(SnmpType type, int requestId, int a, int b, IList<Variable> variables) =>
        Ber.Tlv((int)type, Ber.Entier(requestId), Ber.Entier(a), Ber.Entier(b),
            Ber.Tlv(Ber.Sequence, variables.Select(v => Ber.Tlv(Ber.Sequence, Ber.Tlv((int)SnmpType.ObjectIdentifier, v.Id.Encoder()), [5, 0])).ToArray()));

    public static byte[] EncoderV2(VersionCode version, SnmpType type, int requestId, OctetString community, int a, int b, IList<Variable> variables)
    {
        if (version != VersionCode.V2) throw new NotSupportedException("message à communauté : v2c seulement");
        return Ber.Tlv(Ber.Sequence, Ber.Entier((int)version), Ber.Octets(community.GetRaw()), Pdu(type, requestId, a, b, variables));
    }

    /// <summary>
    /// Message v3 (RFC 3412 §6) avec le modèle USM : sans clé, noAuthNoPriv ; sinon authPriv,
    /// le scopedPDU chiffré puis le message entier signé, condensat mis à zéro pendant le calcul.
    /// </summary>
    public static byte[] EncoderV3(int messageId, int maxSize, OctetString user, OctetString contexte, byte[] pdu,
        SecurityParameters? rapport, Confidentialite? conf)
    {
        var moteur = rapport?.EngineId ?? [];
        int boots = rapport?.Boots ?? 0, temps = rapport?.Time ?? 0;
        var donnees = Ber.Tlv(Ber.Sequence, Ber.Octets(moteur), Ber.Octets(contexte.GetRaw()), pdu);
        byte[] sel = [], marque = [];
        if (conf is not null)
        {
            donnees = Ber.Octets(conf.Chiffrer(donnees, moteur, boots, temps, out sel));
            // Place du condensat : des octets au hasard, retrouvés dans le message puis remplacés.
            marque = RandomNumberGenerator.GetBytes(conf.Auth.Longueur);
        }
        var usm = Ber.Tlv(Ber.Sequence, Ber.Octets(moteur), Ber.Entier(boots), Ber.Entier(temps),
            Ber.Octets(user.GetRaw()), Ber.Octets(marque), Ber.Octets(sel));
        byte drapeaux = (byte)(conf is null ? 0x04 : 0x07); // reportable, + auth + priv
        var message = Ber.Tlv(Ber.Sequence, Ber.Entier(3),
            Ber.Tlv(Ber.Sequence, Ber.Entier(messageId), Ber.Entier(maxSize), Ber.Octets([drapeaux]), Ber.Entier(3)),
            Ber.Octets(usm), donnees);
        if (conf is not null)
        {
            int pos = message.AsSpan().IndexOf(marque);
            Array.Clear(message, pos, marque.Length);
            conf.Auth.Condensat(message, moteur).CopyTo(message, pos);
        }
        return message;
    }

    /// <summary>
    /// Décode un message reçu ; null s'il répond à une autre requête (requestId en v2c, msgID en v3).
    /// En v3 le condensat est vérifié (IsInvalid) et le scopedPDU déchiffré : un déchiffrement qui
    /// échoue lève OperationException.
    /// </summary>
    public static ISnmpMessage? Decoder(byte[] tampon, int n, int id, IPrivacyProvider? privacy)
    {
        var message = new LecteurBer(tampon, 0, n).Entrer(Ber.Sequence);
        if (message.Entier() != 3)
        {
            message.Octets(); // communauté
            var pduV2 = LirePdu(message);
            return pduV2.RequestId == id ? Creer(null, pduV2) : null;
        }

        var globales = message.Entrer(Ber.Sequence);
        int msgId = globales.Entier();
        globales.Entier();
        var drapeaux = globales.Octets();
        if (msgId != id) return null;
        if (drapeaux.Length != 1) throw new SnmpException("msgFlags invalide");

        var usm = message.Entrer((int)SnmpType.OctetString).Entrer(Ber.Sequence);
        var moteur = usm.Octets();
        int boots = usm.Entier(), temps = usm.Entier();
        usm.Octets(); // utilisateur
        var (_, posAuth, lgAuth) = usm.Suivant();
        var sel = usm.Octets();

        var conf = privacy?.Algo;
        bool invalide = false;
        if ((drapeaux[0] & 1) != 0)
        {
            var copie = tampon[..n];
            Array.Clear(copie, posAuth, lgAuth);
            invalide = conf is null
                || !CryptographicOperations.FixedTimeEquals(conf.Auth.Condensat(copie, moteur), tampon.AsSpan(posAuth, lgAuth));
        }

        SnmpPdu pdu;
        if ((drapeaux[0] & 2) == 0) pdu = LireScoped(message);
        else
        {
            if (conf is null) throw new OperationException("réponse chiffrée sans clé pour la déchiffrer");
            try
            {
                var clair = conf.Dechiffrer(message.Octets(), moteur, boots, temps, sel);
                pdu = LireScoped(new LecteurBer(clair, 0, clair.Length));
            }
            catch (Exception ex) when (ex is CryptographicException or SnmpException or OverflowException)
            {
                throw new OperationException("scopedPDU indéchiffrable : " + ex.Message, ex);
            }
        }
        return Creer(new SecurityParameters(moteur, boots, temps, invalide), pdu);

        static SnmpPdu LireScoped(LecteurBer r)
        {
            var scoped = r.Entrer(Ber.Sequence);
            scoped.Octets(); // contextEngineID
            scoped.Octets(); // contextName
            return LirePdu(scoped);
        }
    }

    private static SnmpPdu LirePdu(LecteurBer r)
    {
        var pdu = r.Entrer(out int type);
        int id = pdu.Entier(), statut = pdu.Entier(), index = pdu.Entier();
        var liste = pdu.Entrer(Ber.Sequence);
        var variables = new List<Variable>();
        while (!liste.Fini)
        {
            var vb = liste.Entrer(Ber.Sequence);
            variables.Add(new Variable(vb.Oid(), vb.Donnee()));
        }
        return new SnmpPdu((SnmpType)type, id, statut, index, variables);
    }

    private static ISnmpMessage Creer(SecurityParameters? p, SnmpPdu pdu) =>
        pdu.TypeCode == SnmpType.ReportPdu ? new ReportMessage(p, pdu) : new ResponseMessage(p, pdu);

    public static void VerifierStatut(SnmpPdu pdu)
    {
        if (pdu.ErrorStatus.ToInt32() != 0)
            throw new ErrorException($"errorStatus={pdu.ErrorStatus.ToInt32()}, errorIndex={pdu.ErrorIndex.ToInt32()}");
    }

    /// <summary>
    /// Envoie la requête sur une socket UDP connectée (un port fermé remonte en SocketException)
    /// et attend la réponse qui lui correspond, jusqu'à l'annulation du jeton.
    /// </summary>
    public static async Task<ISnmpMessage> EchangerAsync(IPEndPoint endpoint, byte[] requete,
        Func<byte[], int, ISnmpMessage?> lire, CancellationToken token)
    {
        using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        await socket.ConnectAsync(endpoint, token);
        await socket.SendAsync(requete, SocketFlags.None, token);
        var tampon = new byte[65536];
        while (true)
        {
            int n = await socket.ReceiveAsync(tampon, SocketFlags.None, token);
            ISnmpMessage? m;
            try { m = lire(tampon, n); }
            catch (Exception ex) when (ex is not SnmpException)
            {
                throw new SnmpException("réponse SNMP illisible : " + ex.Message, ex);
            }
            if (m is not null) return m;
        }
    }
}
