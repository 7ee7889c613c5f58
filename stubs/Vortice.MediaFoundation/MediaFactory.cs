// Stand-in de Media Foundation (mfplat.dll) : un Windows sans Media Foundation, où aucune fonction ne se charge.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Fonctions de mfplat.dll. La DLL est absente : chaque appel lève DllNotFoundException,
/// comme un P/Invoke sur un Windows N ou un Server sans la fonctionnalité Media Foundation.
/// </summary>
public static class MediaFactory
{
    public static Result MFStartup(bool fFastSpeed) => throw Absente();
    public static Result MFShutdown() => throw Absente();

    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo inputType, RegisterTypeInfo outputType,
        out nint activates, out uint count) => throw Absente();

    public static IMFMediaType MFCreateMediaType() => throw Absente();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Absente();
    public static IMFSample MFCreateSample() => throw Absente();

    internal static DllNotFoundException Absente() =>
        new("Unable to load DLL 'mfplat.dll' : Media Foundation absent de ce système.");
}
