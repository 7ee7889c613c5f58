/*
 * Encodes BGRA frames into H.264 through a Windows Media Foundation transform. The constructor
 * starts Media Foundation and enumerates video encoder transforms for NV12 input and H.264 output,
 * with a hardware pass first and then a synchronous software pass. It keeps the first transform
 * that activates and accepts the media types, asks for a two-second key-frame interval and sizes
 * the NV12 and output buffers. Each EncodeBgra call converts the pixels to NV12 on parallel row
 * pairs, submits one timestamped sample, drains output until the transform needs more input and
 * returns the concatenated bytes, logging NAL types and average timings along the way.
 * RequestKeyframe sets a flag that the next encode consumes, and Dispose releases the transform
 * and issues the MFShutdown that pairs the constructor's MFStartup, while the static IsAvailable
 * and SonderMateriel checks start and shut down Media Foundation on their own.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SyteVex.Encoders;
using Vortice.MediaFoundation;

namespace SyteVex.Remote.Encoders;

/// <summary>
/// Encoder H.264 via Media Foundation Transform (MFT) natif Windows.
///
/// Architecture :
/// 1. MFStartup
/// 2. MFTEnumEx VIDEO_ENCODER : passe matérielle d'abord, puis passe logicielle
/// 3. Premier MFT qui s'active et accepte la configuration
/// 4. ConfigureMediaTypes : output H.264 (BitRate, FrameSize, FrameRate, profil), input NV12
/// 5. EncodeBgra : conversion BGRA32→NV12 + submit MFSample + ProcessOutput loop
/// </summary>
public sealed class MediaFoundationH264Encoder : IFrameEncoder
{
    // GUIDs Media Foundation
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    private static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");

    // Drapeaux MFT_ENUM_FLAG
    private const uint MftEnumFlagSyncMft = 0x1;
    /// <summary>
    /// These flags are ORed per pass: the hardware pass and the probe use hardware plus
    /// sort-and-filter, and the software pass uses synchronous plus sort-and-filter.
    /// </summary>
    private const uint MftEnumFlagHardware = 0x4;
    private const uint MftEnumFlagSortAndFilter = 0x40;

    // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
    private const uint MftOutputStreamProvidesSamples = 0x100;

    /// <summary>Version Media Foundation.</summary>
    private const uint MF_VERSION = 0x20070;

    private readonly ILogger _log;
    private readonly IMFTransform _encoder;
    private readonly int _fps;

    /// <summary>
    /// Vrai si le sous-système Media Foundation démarre (MFStartup/MFShutdown).
    /// </summary>
    public static bool IsAvailable(ILogger? log = null)
    {
        // Startup and shutdown are paired so the check leaves Media Foundation's startup count as
        // it found it; a failed shutdown still reports Media Foundation as available.
        try
        {
            MediaFactory.MFStartup(fFastSpeed: false).CheckError();
            try { MediaFactory.MFShutdown().CheckError(); } catch { /* best effort */ }
            log?.LogDebug("[encoder] Media Foundation disponible");
            return true;
        }
        catch (DllNotFoundException)
        {
            // mfplat.dll pas présent — typique sur Windows Server sans feature Server-Media-Foundation
            log?.LogInformation("[encoder] Media Foundation indispo : DLL absente (Server-Media-Foundation feature non activée ?)");
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            log?.LogInformation("[encoder] Media Foundation indispo : entry point manquant");
            return false;
        }
        catch (Exception ex)
        {
            log?.LogInformation("[encoder] Media Foundation startup échoué : {Msg}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sonde la présence d'un encodeur H.264 matériel activable (configuration d'essai 1280x720).
    /// </summary>
    public static bool SonderMateriel(ILogger log)
    {
        // Non-Windows returns false before any native call; on Windows a failing MFStartup is not
        // caught here and propagates to the caller.
        if (!OperatingSystem.IsWindows()) return false;

        MediaFactory.MFStartup(fFastSpeed: false).CheckError();
        try
        {
            var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_NV12 };
            var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_H264 };

            // The probe uses a fixed trial configuration of 1280x720 at 2000 kbps and 20 fps, and
            // runs only the hardware pass, so a software encoder never makes it succeed.
            bool trouve = TryActivateAndConfigureInBuffer(
                MftEnumFlagHardware | MftEnumFlagSortAndFilter,
                input, output, 1280, 720, 2000, 20, log,
                isHardwarePass: true,
                out var encoder, out var nom);
            try
            {
                if (trouve)
                    log.LogInformation("[encoder] sonde : encodeur H.264 MATÉRIEL présent ({Nom})", nom);
                else
                    log.LogInformation("[encoder] sonde : aucun encodeur H.264 matériel activable");
                return trouve;
            }
            finally
            {
                // The transform found by the probe only proves that activation works and is
                // disposed before returning.
                encoder?.Dispose();
            }
        }
        finally
        {
            // Shutdown runs after the transform is disposed and matches the MFStartup above; its
            // failure is swallowed.
            try { MediaFactory.MFShutdown().CheckError(); } catch { }
        }
    }

    /// <summary>
    /// A single NV12 buffer is sized at construction and reused by every EncodeBgra call, so calls
    /// on one instance must not overlap.
    /// </summary>
    private readonly byte[] _nv12Buffer;
    private readonly int _yPlaneSize;
    private readonly int _nv12Size;
    private readonly int _outputBufferSize;
    private readonly bool _outputProvidesSamples;  // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES flag
    /// <summary>
    /// This frame counter drives the sample timestamps and advances even when the transform refuses
    /// the input.
    /// </summary>
    private long _frameIndex;
    private bool _disposed;
    /// <summary>
    /// RequestKeyframe sets this flag, and the next EncodeBgra call clears it when it takes the
    /// key-frame path.
    /// </summary>
    private bool _forceKeyframeNext;
    private SyteVex.Encoders.ICodecAPI? _codecApi;
    /// <summary>
    /// This lifetime count of refused inputs is never reset; it throttles the warning to the first
    /// refusal and every hundredth one.
    /// </summary>
    private long _refusEntree;
    /// <summary>
    /// These form the timing window: a frame count and summed milliseconds, all reset after every
    /// 50 frames.
    /// </summary>
    private int _imagesMesurees;
    private double _convMsCumul;
    private double _mftMsCumul;
    /// <summary>
    /// This counts the outputs whose NAL types were logged, capped at 3.
    /// </summary>
    private int _nalJournalises;
    /// <summary>
    /// This latches true once any scanned output contains an SPS; outputs that the scanner skips
    /// never set it.
    /// </summary>
    private bool _spsVuAuMoinsUneFois;

    public string Name { get; }
    public bool IsHardware { get; }
    public int Width { get; }
    public int Height { get; }

    public MediaFoundationH264Encoder(int width, int height, int targetBitrateKbps, int targetFps, ILogger log)
    {
        Width = width;
        Height = height;
        _log = log;

        // MFStartup — MFShutdown en fin de vie par Dispose
        MediaFactory.MFStartup(fFastSpeed: false).CheckError();

        try
        {
            // Stratégie : essayer HARDWARE d'abord (NVENC/QSV/AMF), sinon SOFTWARE.
            string encoderName;
            bool isHardware;
            // When both passes return null, the result becomes an exception, which the catch below
            // turns into cleanup.
            _encoder = TryActivateAndConfigure(width, height, targetBitrateKbps, targetFps, out encoderName, out isHardware, log)
                       ?? throw new InvalidOperationException(
                           "Aucun MFT H.264 disponible (hardware nécessite D3D11 manager pour NV12, et software MS a échoué à init).");
            Name = encoderName;
            IsHardware = isHardware;
            _fps = targetFps;

            // Message de début de streaming.
            _encoder.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);

            // Images-clés régulières : groupe de 2 secondes via ICodecAPI.
            _codecApi = CodecApiReglages.Obtenir(_encoder.NativePointer, log);
            // The interval is two seconds of frames with a floor of 2: 30 fps gives 60, and 0 fps
            // gives 2.
            uint gop = (uint)Math.Max(2, targetFps * 2);
            bool gopAccepte = CodecApiReglages.PoserEntier(_codecApi, CodecApiReglages.GopSize, gop, log, "taille de groupe");
            _log.LogInformation(
                "[encoder] Images-clés : ICodecAPI={Api}, groupe de {Gop} images {Etat}",
                _codecApi != null ? "oui" : "NON", gop,
                gopAccepte ? "accepté" : "REFUSÉ — le flux risque de n'avoir qu'une seule image-clé");

            // Buffer dynamique selon stream info du MFT.
            var outputInfo = _encoder.GetOutputStreamInfo(0);
            // A reported size of zero falls back to 1 MiB; this size is used only when this code
            // allocates the output samples itself.
            _outputBufferSize = outputInfo.Size > 0 ? outputInfo.Size : 1024 * 1024;
            // When this flag is set, the transform supplies its own output samples and EncodeBgra
            // passes none.
            _outputProvidesSamples = (outputInfo.Flags & MftOutputStreamProvidesSamples) != 0;

            // NV12 is a full-size Y plane followed by one interleaved UV plane at quarter resolution;
            // for 1280x720 the Y plane is 921600 bytes and the buffer 1382400. An odd height gets one
            // more UV row; odd widths are not rounded up here.
            _yPlaneSize = width * height;
            _nv12Size = _yPlaneSize + ((height + 1) / 2) * width;
            _nv12Buffer = new byte[_nv12Size];

            _log.LogInformation(
                "[encoder] Pipeline H.264 prêt : {Name} (hw={Hw}) {W}x{H} @ {Fps}fps {Kbps}kbps profile=Baseline low-latency=on, outBufSize={OutSize} providesSamples={Provides}",
                Name, IsHardware, width, height, targetFps, targetBitrateKbps, _outputBufferSize, _outputProvidesSamples);

            if (!IsHardware)
            {
                _log.LogInformation("[encoder] ⚠ MFT SOFTWARE actif (CPU). Pour activer NVENC/QSV/AMF il faut un IMFDXGIDeviceManager partagé avec ScreenCaptureDxgi (Phase 2 GPU pipeline).");
            }
        }
        catch
        {
            // Une étape en échec après MFStartup : transform et Media Foundation sont libérés.
            Dispose();
            // The same exception is rethrown after cleanup, so a failed constructor never hands
            // out an instance.
            throw;
        }
    }

    private static void ConfigureMediaTypes(IMFTransform encoder, int width, int height, int kbps, int fps)
    {
        // This packs two 32-bit values into one 64-bit attribute, high part first: Pack(1280, 720)
        // gives 0x00000500000002D0, and Pack(30, 1) encodes a rate of 30/1.
        static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

        // Output type : H.264 Baseline (profile 66)
        using var outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outputType.Set(MediaTypeAttributeKeys.Subtype, MFVideoFormat_H264);
        // The bitrate is in bits per second, so 2000 kbps becomes 2000000.
        outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(kbps * 1000));
        outputType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u); // Progressive Frame
        outputType.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
        outputType.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
        outputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        // MF_MT_MPEG2_PROFILE = 66 = eAVEncH264VProfile_Base
        try { outputType.Set(MF_MT_MPEG2_PROFILE, 66u); } catch { /* attribute optionnel */ }
        // The output type is set before the input type, the order Media Foundation encoders
        // require; any refusal here throws and makes the caller move on to the next candidate.
        encoder.SetOutputType(0, outputType, 0);

        // Input type : NV12
        using var inputType = MediaFactory.MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        inputType.Set(MediaTypeAttributeKeys.Subtype, MFVideoFormat_NV12);
        inputType.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
        inputType.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
        inputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        // The input's size and rate match the output's, and EncodeBgra supplies NV12 buffers of
        // exactly this geometry.
        encoder.SetInputType(0, inputType, 0);
    }

    /// <summary>
    /// The hardware pass runs first and the synchronous software pass second; the first pass that
    /// yields a configured transform wins, and isHardware tells the caller which one it was.
    /// </summary>
    private static IMFTransform? TryActivateAndConfigure(
        int width, int height, int kbps, int fps,
        out string name, out bool isHardware, ILogger log)
    {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_NV12 };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_H264 };

        // Pass 1 : hardware (NVENC/QSV/AMF).
        if (TryActivateAndConfigureInBuffer(
                MftEnumFlagHardware | MftEnumFlagSortAndFilter,
                input, output, width, height, kbps, fps, log,
                isHardwarePass: true,
                out var encoder, out var encoderName))
        {
            name = encoderName;
            isHardware = true;
            return encoder;
        }

        // Pass 2 : software (MFT synchrones).
        if (TryActivateAndConfigureInBuffer(
                MftEnumFlagSyncMft | MftEnumFlagSortAndFilter,
                input, output, width, height, kbps, fps, log,
                isHardwarePass: false,
                out encoder, out encoderName))
        {
            name = encoderName;
            isHardware = false;
            return encoder;
        }

        // "(none)" and false only fill the out parameters; the caller gets null.
        name = "(none)";
        isHardware = false;
        return null;
    }

    /// <summary>
    /// The first enumerated transform that activates and accepts the media types is returned, and
    /// the caller owns it.
    /// </summary>
    private static bool TryActivateAndConfigureInBuffer(
        uint flags,
        RegisterTypeInfo input, RegisterTypeInfo output,
        int width, int height, int kbps, int fps,
        ILogger log,
        bool isHardwarePass,
        out IMFTransform? encoder,
        out string name)
    {
        encoder = null;
        name = string.Empty;

        // MFTEnumEx hands back a CoTaskMem array of count IMFActivate pointers, which the finally
        // below releases and frees.
        MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoEncoder,
            flags,
            input,
            output,
            out nint activatesPtr,
            out uint count);

        // With no match the array may still be allocated, so it is freed before returning false.
        if (count == 0 || activatesPtr == nint.Zero)
        {
            log.LogDebug("[encoder] MFTEnumEx flags=0x{Flags:x} : aucun MFT (hardware={Hw})", flags, isHardwarePass);
            if (activatesPtr != nint.Zero) Marshal.FreeCoTaskMem(activatesPtr);
            return false;
        }

        try
        {
            for (uint i = 0; i < count; i++)
            {
                // Each slot is pointer-sized, so slot i sits at offset i * nint.Size.
                nint ptr = Marshal.ReadIntPtr(activatesPtr, (int)i * nint.Size);
                if (ptr == nint.Zero) continue;
                var activate = new IMFActivate(ptr);

                string friendly;
                // A missing or unreadable friendly name becomes "(unknown)", which only affects
                // logging and the Name property.
                try { friendly = activate.GetAllocatedString(TransformAttributeKeys.MftFriendlyNameAttribute) ?? "(unknown)"; }
                catch { friendly = "(unknown)"; }

                IMFTransform? candidate = null;
                try
                {
                    // Any failure from activation through media type configuration lands in the
                    // catch and moves on to the next candidate.
                    candidate = activate.ActivateObject<IMFTransform>();

                    // MF_TRANSFORM_ASYNC_UNLOCK : refus ignoré.
                    try { candidate.Attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u); }
                    catch { }
                    // MF_LOW_LATENCY : drop frames si buffer plein, plus de burst-then-stall.
                    try { candidate.Attributes.Set(MF_LOW_LATENCY, 1u); }
                    catch (Exception exLL) { log.LogDebug(exLL, "[encoder] MF_LOW_LATENCY refusé par {Name}", friendly); }

                    ConfigureMediaTypes(candidate, width, height, kbps, fps);

                    encoder = candidate;
                    // Clearing the local keeps the finally from disposing the transform being
                    // returned.
                    candidate = null; // pas dispose
                    name = friendly;
                    log.LogInformation("[encoder] MFT activé+configuré ({Pass}) : {Name}", isHardwarePass ? "hardware" : "software", friendly);
                    return true;
                }
                catch (Exception ex)
                {
                    log.LogDebug(ex, "[encoder] MFT '{Name}' échec activate/configure, essaie suivant", friendly);
                    continue;
                }
                finally
                {
                    // Only a candidate that failed is still held here, so each rejected transform
                    // is disposed before the next one is tried.
                    candidate?.Dispose();
                }
            }

            log.LogDebug("[encoder] {Count} MFT trouvés, aucun n'a activé (hardware={Hw})", count, isHardwarePass);
            return false;
        }
        finally
        {
            // Every activation pointer is released except one whose address equals the returned
            // transform's, and then the array itself is freed, on both the success and the
            // no-match path.
            for (uint i = 0; i < count; i++)
            {
                nint ptr = Marshal.ReadIntPtr(activatesPtr, (int)i * nint.Size);
                if (ptr != nint.Zero && (encoder == null || ptr != encoder.NativePointer))
                    Marshal.Release(ptr);
            }
            Marshal.FreeCoTaskMem(activatesPtr);
        }
    }

    /// <summary>
    /// One call converts the frame, submits one sample and drains every output ready; the result
    /// can be empty when the transform holds the frame or refuses it, or can hold several
    /// concatenated outputs.
    /// </summary>
    public unsafe byte[] EncodeBgra(byte[] bgra, bool forceKeyframe = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The caller's flag and a pending RequestKeyframe lead to the same key-frame path.
        bool cleDemandee = forceKeyframe || _forceKeyframeNext;

        long debutConversion = Stopwatch.GetTimestamp();
        // bgra must hold Width * Height * 4 bytes with no row padding.
        Bgra32ToNv12(bgra, _nv12Buffer, Width, Height, _yPlaneSize);
        long finConversion = Stopwatch.GetTimestamp();

        // Buffer en mémoire système MF
        using var contiguousBuffer = MediaFactory.MFCreateMemoryBuffer(_nv12Size);
        // Copie via lock
        contiguousBuffer.Lock(out nint bufPtr, out _, out _);
        // The full NV12 image is copied and marked as valid length before the buffer is unlocked.
        Marshal.Copy(_nv12Buffer, 0, bufPtr, _nv12Size);
        contiguousBuffer.CurrentLength = _nv12Size;
        contiguousBuffer.Unlock();

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(contiguousBuffer);
        // Times are in 100-nanosecond units: at 30 fps each frame lasts 333333, so frame 3 starts
        // at 999999, and integer division drops the remainder.
        long frameDuration = 10_000_000L / _fps;
        sample.SampleTime = _frameIndex * frameDuration;
        sample.SampleDuration = frameDuration;
        _frameIndex++;

        if (cleDemandee)
        {
            _forceKeyframeNext = false;
            // The key frame is requested in two ways, through the codec API and by marking the
            // sample as a clean point, and a refusal of either does not stop the encode.
            CodecApiReglages.PoserEntier(_codecApi, CodecApiReglages.ForceKeyFrame, 1u, _log, "image-clé forcée");
            try { sample.Set(MFSampleExtension_CleanPoint, 1u); }
            catch (Exception ex) { _log.LogDebug(ex, "[encoder] Set CleanPoint sur sample échec (encoder gérera GOP par défaut)"); }
        }

        // A refused input is counted and answered with an empty array, so the caller sees no bytes
        // for this frame rather than an exception.
        try { _encoder.ProcessInput(0, sample, 0); }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            _refusEntree++;
            if (_refusEntree == 1 || _refusEntree % 100 == 0)
            {
                _log.LogWarning(
                    "[encoder] ProcessInput refusé ({N}e, 0x{Hr:X8}) après {Images} images — le MFT n'accepte plus d'entrée",
                    _refusEntree, ex.HResult, _frameIndex);
            }
            return Array.Empty<byte>();
        }

        using var output = new MemoryStream(64 * 1024);
        // The loop ends only when the transform reports that it needs more input; any other failed
        // result throws out of EncodeBgra via CheckError.
        while (true)
        {
            // Alloue sample + buffer avec la taille annoncée par le MFT.
            IMFSample? outSample = null;
            IMFMediaBuffer? outBuffer = null;
            // When this code allocates, a fresh sample and buffer of _outputBufferSize are created
            // on every iteration.
            if (!_outputProvidesSamples)
            {
                outSample = MediaFactory.MFCreateSample();
                outBuffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
                outSample.AddBuffer(outBuffer);
            }
            // Sinon le MFT alloue ses propres samples (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES).

            var outputBuffer = new OutputDataBuffer { StreamID = 0, Sample = outSample };
            IMFSample? captured = null;
            IMFMediaBuffer? contiguous = null;
            try
            {
                var hr = _encoder.ProcessOutput(0, 1, ref outputBuffer, out _);
                if (hr.Code == ResultCode.TransformNeedMoreInput.Code) break;
                hr.CheckError();

                captured = outputBuffer.Sample;
                // Merging into one contiguous buffer lets the whole output be copied as a single
                // span of its current length.
                contiguous = captured.ConvertToContiguousBuffer();
                contiguous.Lock(out nint ptr, out _, out int curLen);
                try
                {
                    var span = new ReadOnlySpan<byte>((void*)ptr, curLen);
                    output.Write(span);
                }
                finally { contiguous.Unlock(); }
            }
            finally
            {
                // Le sample capturé n'est libéré séparément que s'il n'est pas celui qu'on a alloué.
                bool sampleIsOurs = outSample != null && captured != null && captured.NativePointer == outSample.NativePointer;
                // The temporary buffers and samples are released on every iteration, including on
                // break and on error.
                contiguous?.Dispose();
                if (!sampleIsOurs) captured?.Dispose();
                outBuffer?.Dispose();
                outSample?.Dispose();
            }
        }

        byte[] flux = output.ToArray();
        // NAL logging runs before the end timestamp is taken, so its cost counts toward codec
        // time.
        JournaliserNalSiUtile(flux, cleDemandee);

        long finCodec = Stopwatch.GetTimestamp();
        double frequence = Stopwatch.Frequency;
        // Codec time covers everything after conversion: the buffer copy, the input, the output
        // loop and the NAL logging. For example, 150 ms summed over 50 frames logs 3.0 ms.
        _convMsCumul += (finConversion - debutConversion) * 1000L / frequence;
        _mftMsCumul += (finCodec - finConversion) * 1000L / frequence;
        if (++_imagesMesurees >= 50)
        {
            _log.LogInformation(
                "[encoder] Coût par image sur {N} images : conversion BGRA→NV12 {Conv:F1} ms, codec {Mft:F1} ms",
                _imagesMesurees, _convMsCumul / _imagesMesurees, _mftMsCumul / _imagesMesurees);
            _imagesMesurees = 0;
            _convMsCumul = 0;
            _mftMsCumul = 0;
        }
        return flux;
    }

    /// <summary>
    /// Journalise les types de NAL des premiers flux produits, et signale une image-clé demandée sans SPS/PPS.
    /// </summary>
    private void JournaliserNalSiUtile(byte[] flux, bool cleDemandee)
    {
        // Empty outputs are never scanned, and after three outputs have been logged, only outputs
        // for a requested key frame are scanned.
        if (flux.Length == 0) return;
        if (_nalJournalises >= 3 && !cleDemandee) return;

        var types = new List<int>();
        // The scan records up to 12 NAL types after three- or four-byte start codes; i + 3 <
        // Length guarantees a header byte after a three-byte code, and the i + 4 check does the
        // same for a four-byte code.
        for (int i = 0; i + 3 < flux.Length && types.Count < 12; i++)
        {
            if (flux[i] != 0 || flux[i + 1] != 0) continue;

            int debut;
            if (flux[i + 2] == 1)
                debut = i + 3;
            else if (flux[i + 2] == 0 && i + 4 < flux.Length && flux[i + 3] == 1)
                debut = i + 4;
            else
                continue;

            // The low five bits of the header byte are the H.264 NAL type: 00 00 00 01 67 gives
            // 0x67 & 0x1F = 7, an SPS.
            types.Add(flux[debut] & 0x1F);
            // Jumping to the header byte, plus the loop's increment, resumes the scan just after
            // that byte.
            i = debut;
        }

        bool aSps = types.Contains(7);
        if (aSps) _spsVuAuMoinsUneFois = true;

        // Only the first three non-empty scanned outputs are logged at Information level.
        if (_nalJournalises < 3)
        {
            _nalJournalises++;
            _log.LogInformation(
                "[encoder] NAL produits : [{Types}] ({Octets} octets, clé demandée={Cle})",
                string.Join(",", types.Select(Nommer)), flux.Length, cleDemandee);
        }

        // A requested key frame whose output holds no SPS is warned about every time, whatever the
        // three-output cap.
        if (cleDemandee && !aSps)
        {
            _log.LogWarning(
                "[encoder] ⚠ IMAGE-CLÉ SANS SPS/PPS : [{Types}] — un décodeur qui rejoint maintenant ne peut RIEN afficher (SPS déjà vu dans la session : {DejaVu})",
                string.Join(",", types.Select(Nommer)), _spsVuAuMoinsUneFois);
        }
    }

    /// <summary>
    /// Types without a name here are shown by their number.
    /// </summary>
    private static string Nommer(int type) => type switch
    {
        1 => "P",
        5 => "IDR",
        6 => "SEI",
        7 => "SPS",
        8 => "PPS",
        9 => "AUD",
        _ => type.ToString(),
    };

    /// <summary>
    /// Conversion BGRA32 → NV12 (BT.601 limited range, arithmétique entière 8 bits).
    /// Parallel.For sur les paires de lignes pour exploiter les multicoeurs.
    /// </summary>
    private static void Bgra32ToNv12(byte[] bgra, byte[] nv12, int width, int height, int yPlaneSize)
    {
        // chaque paire de lignes (i*2, i*2+1) écrit dans une région disjointe → safe sans lock.
        int pairs = (height + 1) / 2;
        // A height of 720 gives 360 pairs, and 721 gives 361, the last pair holding one row;
        // chroma row p is written only by row 2p, so no two tasks write the same bytes.
        Parallel.For(0, pairs, paire => ConvertirDeuxLignes(bgra, nv12, width, height, yPlaneSize, paire * 2));
    }

    private static void ConvertirDeuxLignes(byte[] bgra, byte[] nv12, int width, int height, int yPlaneSize, int y0)
    {
        // The y < height test drops the second row of the last pair when the height is odd.
        for (int y = y0; y < y0 + 2 && y < height; y++)
        {
            int rowBgra = y * width;
            for (int x = 0; x < width; x++)
            {
                // Each 4-byte pixel is read as B, G, R at offsets 0, 1 and 2; the fourth byte is
                // ignored.
                int px = (rowBgra + x) * 4;
                int bl = bgra[px + 0], gr = bgra[px + 1], re = bgra[px + 2];
                // Luma uses fixed-point BT.601, with +128 for rounding and 16 << 8 as the offset:
                // white gives (220*255 + 128 + 4096) >> 8 = 235, and black gives 16.
                int yv = (66 * re + 129 * gr + 25 * bl + 128 + (16 << 8)) >> 8;
                nv12[rowBgra + x] = (byte)(yv < 0 ? 0 : yv > 255 ? 255 : yv);
                // Chroma comes from the top-left pixel of each 2x2 block only, not from an average
                // of the block.
                if ((y & 1) == 0 && (x & 1) == 0)
                {
                    // Chroma is offset by 128 << 8, and for white or any grey the coefficients sum
                    // to zero, so U and V come out as 128.
                    int u = (-38 * re - 74 * gr + 112 * bl + 128 + (128 << 8)) >> 8;
                    int v = (112 * re - 94 * gr - 18 * bl + 128 + (128 << 8)) >> 8;
                    // Chroma row y/2 starts at yPlaneSize + (y/2) * width, with U at even byte x
                    // and V at x + 1.
                    int uvIdx = yPlaneSize + (y / 2) * width + x;
                    nv12[uvIdx]     = (byte)(u < 0 ? 0 : u > 255 ? 255 : u);
                    nv12[uvIdx + 1] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                }
            }
        }
    }

    /// <summary>
    /// This only sets the flag, and the key frame is requested on the next EncodeBgra call.
    /// </summary>
    public void RequestKeyframe() => _forceKeyframeNext = true;

    public void Dispose()
    {
        // Repeated calls return at once; errors from disposing the transform or from MFShutdown
        // are swallowed, so both steps run, even when a failed constructor left the transform
        // null.
        if (_disposed) return;
        _disposed = true;
        try { _encoder?.Dispose(); } catch { }
        try { MediaFactory.MFShutdown().CheckError(); } catch { }
    }
}
