using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CoreLogic.Utilities
{
    /// <summary>
    /// The capture devices found on this machine, keyed by device path (moniker).
    /// </summary>
    public static class DeviceList
    {
        /// <summary>
        /// Keyed by Moniker, so a second device with the same path does not add a second entry.
        /// </summary>
        public static readonly ConcurrentDictionary<string, DeviceConfig> Devices = new ConcurrentDictionary<string, DeviceConfig>();

        /// <summary>
        /// Evaluated on each enumeration, so it reflects the dictionary's contents at that moment.
        /// </summary>
        public static IEnumerable<DeviceConfig> VideoDevices => Devices.Values.Where(d => d.DeviceType == DeviceType.Video);

        public static IEnumerable<DeviceConfig> AudioDevices => Devices.Values.Where(d => d.DeviceType == DeviceType.Audio);

        public enum DeviceType
        {
            Video,
            Audio
        }

        public class DeviceConfig
        {
            public string Name;
            public string Provider;
            public DeviceType DeviceType;
            public string Moniker;
            /// <summary>
            /// Agent numbers these options from 0, video options first and then the audio ones.
            /// </summary>
            public List<VideoOption> VideoOptions = new List<VideoOption>();
            public List<AudioOption> AudioOptions = new List<AudioOption>();

            public DeviceConfig(string name, string provider, DeviceType deviceType, string moniker)
            {
                Name = name;
                Provider = provider;
                DeviceType = deviceType;
                Moniker = moniker;
            }
        }

        public class VideoOption
        {
            public Size Size;
            /// <summary>
            /// Kept as text, such as "29.97" or "25.00".
            /// </summary>
            public string FrameRate;
            public int BitsPerPixel;

            public VideoOption(Size size, string frameRate, int bitsPerPixel)
            {
                Size = size;
                FrameRate = frameRate;
                BitsPerPixel = bitsPerPixel;
            }

            /// <summary>
            /// For example "64x48 @ 29.97 fps".
            /// </summary>
            public override string ToString() => $"{Size.Width}x{Size.Height} @ {FrameRate} fps";
        }

        public class AudioOption
        {
            public int SampleRate;
            public int BitsPerSample;
            public int Channels;

            public AudioOption(int sampleRate, int bitsPerSample, int channels)
            {
                SampleRate = sampleRate;
                BitsPerSample = bitsPerSample;
                Channels = channels;
            }

            /// <summary>
            /// For example "16000 Hz 16 bit 2 ch".
            /// </summary>
            public override string ToString() => $"{SampleRate} Hz {BitsPerSample} bit {Channels} ch";
        }
    }
}
