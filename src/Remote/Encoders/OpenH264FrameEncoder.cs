using Microsoft.Extensions.Logging;

namespace SyteVex.Remote.Encoders;

/// <summary>
/// H.264 frame encoder logiciel via OpenH264 (BSD) + H264Sharp NuGet binding.
/// DÉSACTIVÉ en v0.15.2 — placeholder. La dépendance H264Sharp conflictuait avec
/// AssemblyName custom du service (duplicates de DLLs natives).
/// </summary>
public sealed class OpenH264FrameEncoder : IFrameEncoder
{
    public string Name => "OpenH264-software-NotIncluded";
    public bool IsHardware => false;
    public int Width { get; }
    public int Height { get; }

    public OpenH264FrameEncoder(int width, int height, int targetBitrateKbps, int targetFps, ILogger log)
    {
        Width = width;
        Height = height;
        // Construction always throws, so no instance of this type can ever be obtained.
        throw new NotSupportedException(
            "OpenH264FrameEncoder : H264Sharp NuGet retiré en 0.15.2 suite à conflit GenerateBundle. " +
            "Réintégration en 0.16.0+ avec exclusion des duplicate DLL.");
    }

    public byte[] EncodeBgra(byte[] bgra, bool forceKeyframe = false) =>
        throw new NotSupportedException();

    public void RequestKeyframe() => throw new NotSupportedException();

    /// <summary>
    /// Dispose does nothing so that it stays callable from cleanup paths, unlike the other members,
    /// which throw.
    /// </summary>
    public void Dispose() { /* noop */ }
}
