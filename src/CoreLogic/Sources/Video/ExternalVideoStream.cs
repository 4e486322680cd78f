using System;
using System.Drawing;
using System.Drawing.Imaging;
using CoreLogic.Objects;
using CoreLogic.Utilities;

namespace CoreLogic.Sources.Video
{
    /// <summary>
    /// Hands the frames of a capture source outside the core on to its camera.
    /// </summary>
    public class ExternalVideoStream
    {
        public readonly Camera Camera;
        public double AdjustedFrameRate;
        /// <summary>Null until the source reports PlayFinished.</summary>
        public ReasonToFinishPlaying? FinishReason;

        public ExternalVideoStream(Camera camera)
        {
            Camera = camera;
        }

        /// <summary>A top-down frame of tightly packed rows, bytesPerPixel bytes a pixel.</summary>
        public unsafe void AddFrame(Size size, byte* data, uint length, int bytesPerPixel)
        {
            using (var frame = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
            {
                var bits = frame.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var row = size.Width * bytesPerPixel;
                for (var y = 0; y < size.Height; y++)
                    Buffer.MemoryCopy(data + y * row, (byte*)bits.Scan0 + y * bits.Stride, bits.Stride, row);
                frame.UnlockBits(bits);
                Camera.NewFrame(frame);
            }
        }

        public void PlayFinished(ReasonToFinishPlaying reason)
        {
            Logger.LogSystem(Camera.CameraObject.name + " finished: " + reason, nameof(ExternalVideoStream));
            FinishReason = reason;
        }
    }
}
