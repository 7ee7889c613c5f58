// Stand-in de la PeerConnection WebRTC de SIPSorcery : négociation SDP offre → réponse seulement, sans ICE, DTLS ni média.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SIPSorcery.Net;

/// <summary>Session RTP : pistes locales annoncées dans la réponse. Aucun paquet n'est émis ni reçu.</summary>
public class RTPSession
{
    private protected readonly List<MediaStreamTrack> _pistes = new();

#pragma warning disable CS0067 // pas de média : aucun rapport RTCP n'arrive
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
#pragma warning restore CS0067

    public void addTrack(MediaStreamTrack track) => _pistes.Add(track);

    public void SendVideo(uint durationRtpUnits, byte[] sample) =>
        throw new InvalidOperationException("Aucun transport média : la vidéo ne peut pas être envoyée.");
}

/// <summary>
/// PeerConnection réduite à la signalisation : setRemoteDescription lit l'offre, createAnswer répond à chacune
/// de ses sections m=. Sans ICE ni DTLS, la connexion ne s'établit jamais : l'état reste « new » jusqu'à close().
/// </summary>
public class RTCPeerConnection : RTPSession
{
    private const string CaracteresIce = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    private readonly RtpIceChannel _canalIce = new();
    private readonly string _ufrag = RandomNumberGenerator.GetString(CaracteresIce, 8);
    private readonly string _pwd = RandomNumberGenerator.GetString(CaracteresIce, 24);
    private readonly string _empreinte = EmpreinteCertificat();
    private readonly long _idSession = Random.Shared.NextInt64();
    private OffreSdp? _offre;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

#pragma warning disable CS0067 // sans ICE ni SCTP : ni candidat, ni changement d'état, ni canal distant
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
#pragma warning restore CS0067

    public RTCPeerConnection(RTCConfiguration? configuration, int bindPort, PortRange? portRange, bool videoAsPrimary) { }

    public RtpIceChannel GetRtpChannel() => _canalIce;

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        var offre = init.type == RTCSdpType.offer ? OffreSdp.Lire(init.sdp) : null;
        if (offre == null) return SetDescriptionResultEnum.Error;
        _offre = offre;
        return SetDescriptionResultEnum.OK;
    }

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options)
    {
        var offre = _offre ?? throw new InvalidOperationException("createAnswer sans offre distante.");
        return new RTCSessionDescriptionInit
        {
            type = RTCSdpType.answer,
            sdp = offre.Repondre(_idSession, _ufrag, _pwd, _empreinte, _pistes),
        };
    }

    /// <summary>Rien à démarrer : ni collecte ICE ni poignée de main DTLS.</summary>
    public Task setLocalDescription(RTCSessionDescriptionInit init) => Task.CompletedTask;

    /// <summary>Sans ICE, le candidat distant n'est pas utilisé.</summary>
    public void addIceCandidate(RTCIceCandidateInit init) { }

    public void close() => connectionState = RTCPeerConnectionState.closed;

    /// <summary>Empreinte SHA-256 (RFC 8122) d'un certificat auto-signé ECDSA P-256, celui qu'annoncerait DTLS.</summary>
    private static string EmpreinteCertificat()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var demande = new CertificateRequest("CN=WebRTC", cle, HashAlgorithmName.SHA256);
        using var cert = demande.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return BitConverter.ToString(SHA256.HashData(cert.RawData)).Replace('-', ':');
    }
}
