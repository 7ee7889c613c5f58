// Stand-in des types WebRTC de SIPSorcery (configuration, descriptions, candidats, canaux, états, RTCP).
namespace SIPSorcery.Net;

public sealed class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer>? iceServers { get; set; }
    public bool X_ICEIncludeAllInterfaceAddresses { get; set; }
}

public sealed class PortRange;

public sealed class RTCAnswerOptions;

public enum RTCSdpType
{
    offer,
    answer,
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string? sdp { get; set; }
}

public enum SetDescriptionResultEnum
{
    OK,
    /// <summary>Description illisible, sans section m=, ou qui n'est pas une offre.</summary>
    Error,
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public string? usernameFragment { get; set; }
}

public enum RTCIceCandidateType
{
    host,
    srflx,
    prflx,
    relay,
}

/// <summary>Candidat ICE. Sans ICE, aucun n'est collecté.</summary>
public sealed class RTCIceCandidate
{
    public RTCIceCandidateType type { get; }
    public string? address { get; }
}

/// <summary>Paire de la liste de vérification ICE.</summary>
public sealed class ChecklistEntry
{
    public RTCIceCandidate? LocalCandidate { get; }
    public RTCIceCandidate? RemoteCandidate { get; }
}

/// <summary>Canal ICE de la PeerConnection. Sans ICE, aucune paire n'est vérifiée ni nominée.</summary>
public sealed class RtpIceChannel
{
    /// <summary>Résolution des candidats distants en *.local (mDNS), fournie par l'appelant.</summary>
    public Func<string, Task<System.Net.IPAddress[]>>? MdnsGetAddresses { get; set; }
    public ChecklistEntry? NominatedEntry { get; }
}

public enum RTCIceConnectionState
{
    @new,
    checking,
    connected,
    completed,
    disconnected,
    failed,
    closed,
}

public enum RTCPeerConnectionState
{
    @new,
    connecting,
    connected,
    disconnected,
    failed,
    closed,
}

public enum RTCIceGatheringState
{
    @new,
    gathering,
    complete,
}

public enum RTCDataChannelState
{
    connecting,
    open,
    closing,
    closed,
}

/// <summary>Identifiants de protocole SCTP des messages d'un canal de données (RFC 8831).</summary>
public enum DataChannelPayloadProtocols
{
    WebRTC_String = 51,
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

/// <summary>Canal de données. Sans SCTP, aucun canal distant n'arrive et aucun ne s'ouvre.</summary>
public sealed class RTCDataChannel
{
    public string label { get; } = "";
    public bool ordered { get; } = true;
    public ushort? maxRetransmits { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

#pragma warning disable CS0067 // sans SCTP : ni ouverture, ni message, ni erreur
    public event Action? onopen;
    public event OnDataChannelMessageDelegate? onmessage;
    public event Action<string>? onerror;
#pragma warning restore CS0067
    public event Action? onclose;

    public void close()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }

    /// <summary>Sans SCTP, aucun message ne part (et aucun canal ne s'ouvre pour en envoyer).</summary>
    public void send(string message) =>
        throw new InvalidOperationException("Aucun transport SCTP : le message ne peut pas être envoyé.");
}

/// <summary>Paquet RTCP composé (RFC 3550 §6.1).</summary>
public sealed class RTCPCompoundPacket
{
    public RTCPReceiverReport? ReceiverReport { get; }
}

/// <summary>Rapport de réception RTCP RR (RFC 3550 §6.4.2).</summary>
public sealed class RTCPReceiverReport
{
    public List<ReceptionReportSample> ReceptionReports { get; } = new();
}

public sealed class ReceptionReportSample
{
    /// <summary>Fraction perdue depuis le rapport précédent, en 256e.</summary>
    public byte FractionLost { get; }
}
