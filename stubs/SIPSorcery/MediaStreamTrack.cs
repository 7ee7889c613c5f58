// Stand-in des pistes média de SIPSorcery : une piste vidéo locale, annoncée dans la réponse SDP.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>Sens d'une piste, comme les attributs SDP sendrecv/sendonly/recvonly/inactive.</summary>
public enum MediaStreamStatusEnum
{
    SendRecv,
    SendOnly,
    RecvOnly,
    Inactive,
}

public enum SDPMediaTypesEnum
{
    audio,
    video,
    application,
}

public class MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus)
{
    internal VideoFormat Format { get; } = format;
    internal MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
}
