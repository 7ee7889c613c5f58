// Stand-in des formats vidéo de SIPSorceryMedia.Abstractions : codec, horloge et paramètres fmtp.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum
{
    H264,
}

public class VideoFormat
{
    internal VideoCodecsEnum Codec { get; }
    internal int ClockRate { get; }
    internal string? Parameters { get; }

    /// <param name="formatID">Type de charge utile local ; la réponse reprend celui de l'offre pour ce codec.</param>
    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string? parametersAndValues)
    {
        Codec = codec;
        ClockRate = clockRate;
        Parameters = parametersAndValues;
    }
}
