/*
 * Picks an H.264 encoder for the given size, bitrate and frame rate. Media Foundation is tried
 * first, and OpenH264 is used if it is unavailable or its constructor throws. The caller gets an
 * exception only when both fail.
 */
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote.Encoders;

/// <summary>
/// Factory pour l'encodeur H.264. Decide automatiquement MF (HW) vs OpenH264 (SW).
/// Logique : essayer MF d'abord (HW), fallback OpenH264 SW. Log le pick.
/// </summary>
public static class FrameEncoderFactory
{
    public static IFrameEncoder Create(int width, int height, int targetBitrateKbps, int targetFps, ILogger log)
    {
        // The check runs before construction, so a missing Media Foundation is logged at
        // information level rather than as a warning.
        if (MediaFoundationH264Encoder.IsAvailable(log))
        {
            try
            {
                var mf = new MediaFoundationH264Encoder(width, height, targetBitrateKbps, targetFps, log);
                log.LogInformation("[encoder] Selected: {Name} (hardware={Hw})", mf.Name, mf.IsHardware);
                return mf;
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "[encoder] Media Foundation init failed, fallback OpenH264");
            }
        }
        else
        {
            log.LogInformation(
                "[encoder] Media Foundation indispo (Server 2019/2022 sans Server-Media-Foundation feature ?), fallback OpenH264");
        }

        try
        {
            var openh = new OpenH264FrameEncoder(width, height, targetBitrateKbps, targetFps, log);
            log.LogInformation("[encoder] Selected: {Name}", openh.Name);
            return openh;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "[encoder] OpenH264 init failed — H.264 totalement indispo");
            // The OpenH264 exception is kept as the inner exception, so the caller sees why the
            // last option failed.
            throw new InvalidOperationException(
                "Aucun encoder H.264 disponible (MF KO + OpenH264 KO)", ex);
        }
    }
}
