// Stand-in for DirectShowLib (DirectShow exists only on Windows): the identifiers, structures and
// interfaces that the capture code calls, and nothing else. See Graph.cs for the simulated devices.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11d0-BD43-00A0C911CE86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }

    public enum EventCode
    {
        None,
        ErrorAbort,
        NeedRestart,
        DeviceLost,
        PleaseReOpen,
        ErrorAbortEx
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short wBitsPerSample;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AllocatorProperties
    {
        public int cBuffers;
        public int cbBuffer;
        public int cbAlign;
        public int cbPrefix;
    }

    public interface IBaseFilter { }

    public interface IMediaSample { }

    public interface IPin
    {
        int EnumMediaTypes(out IEnumMediaTypes enumerator);
    }

    public interface IEnumMediaTypes
    {
        int Next(int count, AMMediaType[] mediaTypes, IntPtr fetched);
    }

    public interface IAMStreamConfig
    {
        int GetNumberOfCapabilities(out int count, out int size);
        int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr caps);
        int SetFormat(AMMediaType mediaType);
        int GetFormat(out AMMediaType mediaType);
    }

    public interface IAMBufferNegotiation
    {
        int SuggestAllocatorProperties(AllocatorProperties properties);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample sample);
        int BufferCB(double sampleTime, IntPtr buffer, int bufferLen);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType mediaType);
        int SetBufferSamples(bool bufferThem);
        int SetOneShot(bool oneShot);
        int GetConnectedMediaType(AMMediaType mediaType);
        int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
    }

    public interface IGraphBuilder { }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int AddSourceFilterForMoniker(DsDevice moniker, object bindContext, string name, out IBaseFilter filter);
        int AddFilter(IBaseFilter filter, string name);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaEventEx
    {
        int GetEvent(out EventCode code, out IntPtr param1, out IntPtr param2, int timeout);
        int FreeEventParams(EventCode code, IntPtr param1, IntPtr param2);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder graph);
        int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid interfaceId, out object found);
        int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer);
    }

    public static class DsFindPin
    {
        public static IPin ByCategory(IBaseFilter filter, Guid category, int index)
        {
            return category == PinCategory.Capture && index == 0 ? (filter as CaptureFilter)?.Pin : null;
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null || mediaType.formatPtr == IntPtr.Zero)
                return;
            Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatPtr = IntPtr.Zero;
        }
    }
}
