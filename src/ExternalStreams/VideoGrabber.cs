using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CoreLogic.Objects;
using CoreLogic.Utilities;
using DirectShowLib;

namespace AgentService.ExternalStreams
{
    /// <summary>
    /// Expects tightly packed 24-bit frames, 3 bytes per pixel.
    /// </summary>
    class VideoGrabber : ISampleGrabberCB
    {
        private GCHandle pinnedArray;
        private readonly VideoStream _parent;
        [DllImport("ntdll.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int memcpy(byte* dst, byte* src, int count);

        public int Width { private get; set; }
        public int Height { private get; set; }

        private Size _frameSize = Size.Empty;
        public bool NeedInvert = true;
        private bool _disposed;



        public VideoGrabber(VideoStream parent, Size frameSize)
        {
            Width = frameSize.Width;
            Height = frameSize.Height;
            _parent = parent;
            _frameSize = frameSize;
            // Pinned target for flipped frames, e.g. 640x480 needs 921600 bytes.
            byte[] rgb = new byte[Width * Height * 3];
            pinnedArray = GCHandle.Alloc(rgb, GCHandleType.Pinned);
        }

        public void Free()
        {
            pinnedArray.Free();
            _disposed = true;
        }

        public unsafe int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {
            if (_parent.ShouldEmitFrame())
            {
                // Padded or resized buffers fail this check and the frame is dropped with result
                // 1.
                if (bufferLen != Width * Height * 3)
                {
                    Logger.LogError("Incoming buffer mismatch", null, false);
                    return 1;
                }


                // After Free the pinned buffer is gone, so frames are skipped.
                if (!_disposed)
                {
                    if (NeedInvert)
                    {
                        int stride = Width * 3;
                        byte* src = (byte*)buffer;
                        // Writes source row 0 into the last row, flipping the bottom-up image to
                        // top-down.
                        byte* dst = (byte*)pinnedArray.AddrOfPinnedObject() + stride * (Height - 1);

                        for (int y = 0; y < Height; ++y)
                        {
                            memcpy(dst, src, stride);
                            dst -= stride;
                            src += stride;
                        }

                        _parent.NewFrame(_frameSize, (byte*)pinnedArray.AddrOfPinnedObject(), (uint)bufferLen);
                    }
                    else
                    {
                        // The graph buffer is passed directly and is valid only during this call.
                        _parent.NewFrame(_frameSize, (byte*)buffer, (uint)bufferLen);
                    }
                }
            }
            return 0;
        }


        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            return 0;
        }
    }
}
