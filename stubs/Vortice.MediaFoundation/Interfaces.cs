// Stand-in des interfaces COM de Media Foundation : aucun objet n'est jamais créé, Media Foundation étant absent.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Every member throws here instead of calling the native interface, unlike Vortice's wrappers,
/// which call Media Foundation.
/// </summary>
public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public void Set(Guid key, uint value) => throw MediaFactory.Absente();
    public void Set(Guid key, ulong value) => throw MediaFactory.Absente();
    public void Set(Guid key, Guid value) => throw MediaFactory.Absente();
    public string GetAllocatedString(Guid key) => throw MediaFactory.Absente();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.Absente();
}

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime { get => throw MediaFactory.Absente(); set => throw MediaFactory.Absente(); }
    public long SampleDuration { get => throw MediaFactory.Absente(); set => throw MediaFactory.Absente(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Absente();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Absente();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength { get => throw MediaFactory.Absente(); set => throw MediaFactory.Absente(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw MediaFactory.Absente();
    public void Unlock() => throw MediaFactory.Absente();
}

public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw MediaFactory.Absente();
    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) => throw MediaFactory.Absente();
    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => throw MediaFactory.Absente();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw MediaFactory.Absente();
    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.Absente();
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw MediaFactory.Absente();
    public Result ProcessOutput(int flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) =>
        throw MediaFactory.Absente();
}
