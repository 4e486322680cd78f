using System;
using CoreLogic.Objects;

namespace CoreLogic.Sources.Video
{
    /// <summary>
    /// Base of a camera's video sources: hands on at most the camera's maxframerate frames a
    /// second, and every frame when it is 0.
    /// </summary>
    public abstract class VideoBase
    {
        protected readonly Camera Camera;
        protected readonly string SourceName;
        private DateTime _lastFrame = DateTime.MinValue;
        private DateTime _rateStart = DateTime.UtcNow;
        private int _frames;

        protected VideoBase(Camera camera, string sourceName)
        {
            Camera = camera;
            SourceName = sourceName;
        }

        /// <summary>The rate of the frames actually handed on, measured over about a second.</summary>
        public double AdjustedFrameRate { get; private set; }

        public bool ShouldEmitFrame()
        {
            var now = DateTime.UtcNow;
            var max = Camera.CameraObject.settings.maxframerate;
            if (max > 0 && (now - _lastFrame).TotalSeconds < 1.0 / max)
                return false;
            _lastFrame = now;
            _frames++;
            var elapsed = (now - _rateStart).TotalSeconds;
            if (elapsed >= 1)
            {
                AdjustedFrameRate = _frames / elapsed;
                _frames = 0;
                _rateStart = now;
            }
            return true;
        }
    }
}
