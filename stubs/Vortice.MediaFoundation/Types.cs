// Stand-in des structures, énumérations et GUID publics de Media Foundation (mfapi.h, mftransform.h, mferror.h).
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    public int Flags;
    /// <summary>
    /// MFT_OUTPUT_STREAM_INFO also has an alignment field, absent here.
    /// </summary>
    public int Size;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample Sample;
}

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    /// <summary>
    /// MFT_MESSAGE_TYPE defines many more messages than this one.
    /// </summary>
    NotifyBeginStreaming = 0x10000000,
}

public static class ResultCode
{
    /// <summary>MF_E_TRANSFORM_NEED_MORE_INPUT.</summary>
    public static readonly Result TransformNeedMoreInput = new(0xC00D6D72);
}

public static class MediaTypeGuids
{
    /// <summary>MFMediaType_Video.</summary>
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    /// <summary>MFT_CATEGORY_VIDEO_ENCODER.</summary>
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    /// <summary>MFT_FRIENDLY_NAME_Attribute.</summary>
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    /// <summary>MF_TRANSFORM_ASYNC_UNLOCK.</summary>
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
}
