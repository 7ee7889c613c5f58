using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace SyteVex.Encoders;

/// <summary>Réglages de l'encodeur natif via ICodecAPI.</summary>
internal static class CodecApiReglages
{
    private const short VT_UI4 = 19;

    /// <remarks>GUID publics du SDK Windows (codecapi.h).</remarks>
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");

    /// <summary>
    /// Récupère l'interface ICodecAPI d'un IMFTransform. Null si le MFT ne l'expose pas.
    /// </summary>
    public static ICodecAPI? Obtenir(nint mftNatif, ILogger log)
    {
        if (mftNatif == IntPtr.Zero) return null;
        try
        {
            var iid = typeof(ICodecAPI).GUID;
            int hr = Marshal.QueryInterface(mftNatif, in iid, out IntPtr p);
            if (hr != 0 || p == IntPtr.Zero)
            {
                log.LogDebug("[encoder] ICodecAPI indisponible sur ce MFT (0x{Hr:X8})", hr);
                return null;
            }
            // GetObjectForIUnknown takes its own reference for the wrapper. The reference returned
            // by QueryInterface is therefore released in every case; skipping that Release would
            // leak a reference on the MFT.
            try { return (ICodecAPI?)Marshal.GetObjectForIUnknown(p); }
            finally { Marshal.Release(p); }
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "[encoder] ICodecAPI : récupération impossible");
            return null;
        }
    }

    /// <summary>
    /// Pose une valeur entière via ICodecAPI::SetValue, passée comme un VARIANT VT_UI4.
    /// Un refus de l'encodeur remonte comme HRESULT négatif, sans exception.
    /// </summary>
    public static bool PoserEntier(ICodecAPI? codec, Guid api, uint valeur, ILogger log, string nom)
    {
        if (codec == null) return false;
        const int tailleVariant = 24; // VARIANT natif : 24 octets sous x64
        IntPtr v = Marshal.AllocCoTaskMem(tailleVariant);
        try
        {
            // Zeroing clears the reserved fields and the unused upper bytes of the union.
            for (int i = 0; i < tailleVariant; i++) Marshal.WriteByte(v, i, 0);
            Marshal.WriteInt16(v, 0, VT_UI4);   // VARIANT.vt
            // ulVal sits at offset 8, after the 2-byte vt and three 2-byte reserved fields. The
            // int cast keeps the bits, so 4294967295 is written as -1.
            Marshal.WriteInt32(v, 8, (int)valeur); // VARIANT.ulVal

            int hr = codec.SetValue(ref api, v);
            // Only negative HRESULTs are failures; positive success codes count as accepted.
            if (hr < 0)
            {
                log.LogDebug("[encoder] {Nom} refusé (0x{Hr:X8})", nom, hr);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "[encoder] {Nom} : échec", nom);
            return false;
        }
        finally { Marshal.FreeCoTaskMem(v); }
    }
}
