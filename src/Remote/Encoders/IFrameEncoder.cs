namespace SyteVex.Remote.Encoders;

/// <summary>
/// Encodeur H.264 d'images BGRA32 : Media Foundation (matériel ou logiciel) ou OpenH264.
/// Choisi par <see cref="FrameEncoderFactory"/>.
/// </summary>
public interface IFrameEncoder : IDisposable
{
    /// <summary>Nom de l'encodeur retenu, pour les journaux.</summary>
    string Name { get; }

    /// <summary>Vrai pour un encodeur matériel (NVENC/QSV/AMF).</summary>
    bool IsHardware { get; }

    int Width { get; }
    int Height { get; }

    /// <summary>Encode une image BGRA32 de Width x Height ; renvoie les NALU en Annex B (vide si rien ne sort).</summary>
    byte[] EncodeBgra(byte[] bgra, bool forceKeyframe = false);

    /// <summary>Demande une image-clé sur la prochaine image encodée.</summary>
    void RequestKeyframe();
}
