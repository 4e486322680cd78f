// Stand-in for DirectShow's capture devices and graphs (DirectShow exists only on Windows).
// Devices are simulated from the text file named by DSHOW_DEVICES, one a line:
//   video|name|device path|WxH@fps,none,...|scene image
//   audio|name|device path|rate x bits x channels,...|tone in Hz
// A running graph hands the grabber's callback frames of the scene image, or a sine tone, in real time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib
{
    public sealed class DsDevice
    {
        public string Name { get; private set; }
        public string DevicePath { get; private set; }
        /// <summary>The device's moniker: here the device entry itself.</summary>
        public DsDevice Mon => this;

        internal bool IsVideo;
        internal string[] Formats;
        internal string Source;

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var file = Environment.GetEnvironmentVariable("DSHOW_DEVICES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new DsDevice[0];
            var video = category == FilterCategory.VideoInputDevice;
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            return File.ReadAllLines(file).Select(l => l.Split('|'))
                .Where(f => f.Length == 5 && f[0] == (video ? "video" : "audio"))
                .Select(f => new DsDevice
                {
                    Name = f[1] == "" ? null : f[1],
                    DevicePath = f[2],
                    IsVideo = video,
                    Formats = f[3].Split(',').Select(s => s.Trim()).ToArray(),
                    Source = video ? Path.Combine(folder, f[4]) : f[4]
                }).ToArray();
        }

        /// <summary>The format block of the Nth format: a VideoInfoHeader or a WaveFormatEx.</summary>
        internal object FormatBlock(int index)
        {
            var f = Formats[index];
            if (!IsVideo)
            {
                var a = f.Split('x').Select(int.Parse).ToArray();
                return new WaveFormatEx { nSamplesPerSec = a[0], wBitsPerSample = (short)a[1], nChannels = (short)a[2], nAvgBytesPerSec = a[0] * a[1] / 8 * a[2] };
            }
            var v = new VideoInfoHeader();
            if (f != "none")
            {
                var p = f.Split('x', '@');
                var fps = double.Parse(p[2], CultureInfo.InvariantCulture);
                v.AvgTimePerFrame = fps > 0 ? (long)(10000000 / fps) : 0;
                v.BmiHeader = new BitmapInfoHeader { Size = 40, Width = int.Parse(p[0]), Height = int.Parse(p[1]), BitCount = 24 };
            }
            return v;
        }

        internal AMMediaType ToMediaType(object formatBlock)
        {
            var ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(formatBlock));
            Marshal.StructureToPtr(formatBlock, ptr, false);
            return new AMMediaType
            {
                majorType = IsVideo ? MediaType.Video : MediaType.Audio,
                subType = IsVideo ? MediaSubType.RGB24 : Guid.Empty,
                formatType = IsVideo ? FormatType.VideoInfo : FormatType.WaveEx,
                formatPtr = ptr
            };
        }
    }

    internal sealed class CaptureFilter : IBaseFilter
    {
        internal readonly CapturePin Pin;
        internal CaptureFilter(DsDevice device) => Pin = new CapturePin(device);
    }

    /// <summary>The capture pin, which is also its own stream config and buffer negotiation.</summary>
    internal sealed class CapturePin : IPin, IAMStreamConfig, IAMBufferNegotiation
    {
        internal readonly DsDevice Device;
        internal object Format;
        internal int BufferSize;

        internal CapturePin(DsDevice device)
        {
            Device = device;
            Format = device.FormatBlock(Math.Max(0, Array.FindIndex(device.Formats, f => f != "none")));
        }

        public int EnumMediaTypes(out IEnumMediaTypes enumerator)
        {
            enumerator = new MediaTypeEnum(Device);
            return 0;
        }

        public int GetNumberOfCapabilities(out int count, out int size)
        {
            count = Device.Formats.Length;
            size = 128;
            return 0;
        }

        public int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr caps)
        {
            // caps is never written here, unlike DirectShow, which fills the stream config caps
            // structure there.
            mediaType = index >= 0 && index < Device.Formats.Length ? Device.ToMediaType(Device.FormatBlock(index)) : null;
            return mediaType == null ? Hr.InvalidArg : 0;
        }

        public int SetFormat(AMMediaType mediaType)
        {
            if (mediaType == null)
                return Hr.Pointer;
            Format = Marshal.PtrToStructure(mediaType.formatPtr, Format.GetType());
            return 0;
        }

        public int GetFormat(out AMMediaType mediaType)
        {
            mediaType = Device.ToMediaType(Format);
            return 0;
        }

        public int SuggestAllocatorProperties(AllocatorProperties properties)
        {
            BufferSize = properties.cbBuffer;
            return 0;
        }
    }

    internal sealed class MediaTypeEnum : IEnumMediaTypes
    {
        private readonly DsDevice _device;
        private int _next;

        internal MediaTypeEnum(DsDevice device) => _device = device;

        public int Next(int count, AMMediaType[] mediaTypes, IntPtr fetched)
        {
            for (var i = 0; i < count; i++)
                mediaTypes[i] = _next < _device.Formats.Length ? _device.ToMediaType(_device.FormatBlock(_next++)) : null;
            return mediaTypes[count - 1] == null ? 1 : 0;
        }
    }

    public class SampleGrabber : ISampleGrabber, IBaseFilter
    {
        internal AMMediaType Wanted;
        internal CapturePin Pin;
        internal ISampleGrabberCB Callback;
        internal int CallbackMethod;

        public int SetMediaType(AMMediaType mediaType)
        {
            Wanted = mediaType;
            return 0;
        }

        /// <summary>
        /// Buffering is ignored here; the real grabber keeps a copy of each sample when this is
        /// true.
        /// </summary>
        public int SetBufferSamples(bool bufferThem) => 0;

        /// <summary>
        /// One-shot has no effect here, unlike the real grabber, which halts the graph after the
        /// first sample.
        /// </summary>
        public int SetOneShot(bool oneShot) => 0;

        public int GetConnectedMediaType(AMMediaType mediaType)
        {
            if (Pin == null)
                return Hr.NotConnected;
            var connected = Pin.Device.ToMediaType(Pin.Format);
            mediaType.majorType = connected.majorType;
            mediaType.subType = connected.subType;
            mediaType.formatType = connected.formatType;
            mediaType.formatPtr = connected.formatPtr;
            return 0;
        }

        public int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback)
        {
            Callback = callback;
            CallbackMethod = whichMethodToCallback;
            return 0;
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private FilterGraph _graph;

        public int SetFiltergraph(IGraphBuilder graph)
        {
            _graph = graph as FilterGraph;
            return 0;
        }

        public int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid interfaceId, out object found)
        {
            found = (filter as CaptureFilter)?.Pin;
            // Returns the pin for any interface asked, unlike DirectShow, which returns only the
            // requested interface.
            return found == null ? Hr.NoInterface : 0;
        }

        public int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            var pin = (source as CaptureFilter)?.Pin;
            var grabber = renderer as SampleGrabber;
            if (pin == null || grabber?.Wanted?.majorType != (pin.Device.IsVideo ? MediaType.Video : MediaType.Audio))
                return Hr.CannotConnect;
            grabber.Pin = pin;
            _graph.Grabber = grabber;
            return 0;
        }
    }

    public class FilterGraph : IFilterGraph2, IMediaControl, IMediaEventEx
    {
        internal SampleGrabber Grabber;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _thread;

        public int AddSourceFilterForMoniker(DsDevice moniker, object bindContext, string name, out IBaseFilter filter)
        {
            filter = moniker == null ? null : new CaptureFilter(moniker);
            return filter == null ? Hr.Fail : 0;
        }

        /// <summary>
        /// Adds nothing here, unlike DirectShow, which puts the filter in the graph.
        /// </summary>
        public int AddFilter(IBaseFilter filter, string name) => 0;

        public int Run()
        {
            if (Grabber == null || _thread != null)
                return 0;
            _stop.Reset();
            _thread = new Thread(Grabber.Pin.Device.IsVideo ? (ThreadStart)DeliverVideo : DeliverAudio) { IsBackground = true };
            _thread.Start();
            return 0;
        }

        public int Stop()
        {
            _stop.Set();
            _thread?.Join();
            _thread = null;
            return 0;
        }

        /// <summary>The simulated devices raise no events: this waits out the timeout.</summary>
        public int GetEvent(out EventCode code, out IntPtr param1, out IntPtr param2, int timeout)
        {
            code = EventCode.None;
            param1 = param2 = IntPtr.Zero;
            _stop.WaitOne(timeout);
            return Hr.Abort;
        }

        public int FreeEventParams(EventCode code, IntPtr param1, IntPtr param2) => 0;

        /// <summary>Bottom-up RGB24 frames of the scene image, each row padded to 4 bytes.</summary>
        private void DeliverVideo()
        {
            var v = (VideoInfoHeader)Grabber.Pin.Format;
            int width = v.BmiHeader.Width, height = v.BmiHeader.Height, stride = (width * 3 + 3) & ~3;
            var frame = new byte[stride * height];
            using (var scene = Image.FromFile(Grabber.Pin.Device.Source))
            using (var scaled = new Bitmap(scene, width, height))
            {
                var data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (var y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + data.Stride * (height - 1 - y), frame, stride * y, width * 3);
                scaled.UnlockBits(data);
            }
            Deliver(frame, v.AvgTimePerFrame / 10000000.0, null);
        }

        /// <summary>A sine tone at the device's frequency in the PCM format that was set.</summary>
        private void DeliverAudio()
        {
            var f = (WaveFormatEx)Grabber.Pin.Format;
            double hz = double.Parse(Grabber.Pin.Device.Source, CultureInfo.InvariantCulture), sample = 0;
            int bytes = f.wBitsPerSample / 8, block = bytes * f.nChannels;
            var size = Math.Max(block, (Grabber.Pin.BufferSize > 0 ? Grabber.Pin.BufferSize : f.nAvgBytesPerSec / 2) / block * block);
            Deliver(new byte[size], (double)size / f.nAvgBytesPerSec, buffer =>
            {
                for (var i = 0; i < buffer.Length; i += block, sample++)
                {
                    var s = 0.5 * Math.Sin(2 * Math.PI * hz * sample / f.nSamplesPerSec);
                    var value = bytes == 1 ? (long)(128 + 127 * s) : (long)(s * ((1L << (8 * bytes - 1)) - 1));
                    for (var b = 0; b < block; b++)
                        buffer[i + b] = (byte)(value >> (8 * (b % bytes)));
                }
            });
        }

        /// <summary>Hands the buffer to the grabber's BufferCB every period seconds until Stop.</summary>
        private void Deliver(byte[] buffer, double period, Action<byte[]> fill)
        {
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var clock = Stopwatch.StartNew();
            try
            {
                for (long n = 1; period > 0 && !_stop.WaitOne(Math.Max(0, (int)(n * period * 1000 - clock.ElapsedMilliseconds))); n++)
                {
                    fill?.Invoke(buffer);
                    var callback = Grabber.Callback;
                    // Only BufferCB is served; a callback set for SampleCB (0) gets nothing here,
                    // while the real grabber calls SampleCB.
                    if (callback != null && Grabber.CallbackMethod == 1)
                        callback.BufferCB(clock.Elapsed.TotalSeconds, handle.AddrOfPinnedObject(), buffer.Length);
                }
            }
            finally
            {
                handle.Free();
            }
        }
    }

    internal static class Hr
    {
        internal const int Fail = unchecked((int)0x80004005), Abort = unchecked((int)0x80004004), Pointer = unchecked((int)0x80004003),
            NoInterface = unchecked((int)0x80004002), InvalidArg = unchecked((int)0x80070057),
            NotConnected = unchecked((int)0x80040209), CannotConnect = unchecked((int)0x80040217);
    }
}
