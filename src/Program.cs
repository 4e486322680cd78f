using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using AgentService.Code;
using AgentService.ExternalStreams;
using AgentService.Properties;
using CoreLogic;
using CoreLogic.Objects;
using CoreLogic.Sources;
using CoreLogic.Sources.Audio.streams;
using CoreLogic.Sources.Video;
using CoreLogic.Utilities;

namespace AgentService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new Agent());
        }
    }

    /// <summary>
    /// The "Agent" service: lists the capture devices, then captures from each camera and
    /// microphone of the objects file until it is stopped.
    /// </summary>
    public class Agent : ServiceBase
    {
        internal readonly List<VideoStream> VideoStreams = new List<VideoStream>();
        internal readonly List<AudioStream> AudioStreams = new List<AudioStream>();
        private Timer _tick;

        public Agent()
        {
            ServiceName = "Agent";
        }

        protected override void OnStart(string[] args)
        {
            // Resolved against the program's folder rather than the working directory.
            StartCapture(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.ObjectsFile));
        }

        protected override void OnStop()
        {
            StopCapture();
        }

        internal void StartCapture(string objectsFile)
        {
            // Cleared because StopCapture sets it, and a later start in the same process must not
            // begin shut down.
            Statics.ShuttingDown = false;
            Dshow.LoadDevices();
            foreach (var d in DeviceList.Devices.Values)
            {
                // One numbering across both lists, e.g. "0: 64x48 @ 29.97 fps, 1: 32x24 @ 25.00
                // fps".
                var options = d.VideoOptions.Concat<object>(d.AudioOptions).Select((o, i) => $"{i}: {o}");
                Logger.LogSystem($"{d.DeviceType} device {d.Name} ({d.Moniker}) options {string.Join(", ", options)}", nameof(Agent));
            }

            objects config;
            // A missing or unreadable file throws here, after the devices are listed but before
            // any stream exists.
            using (var file = File.OpenRead(objectsFile))
                config = (objects)new XmlSerializer(typeof(objects)).Deserialize(file);
            // A list absent from the file deserializes as null; the empty array keeps the loop
            // from throwing.
            foreach (var camera in config.cameras ?? new objectsCamera[0])
                VideoStreams.Add(new VideoStream(new ExternalVideoStream(new Camera(camera))));
            foreach (var microphone in config.microphones ?? new objectsMicrophone[0])
                AudioStreams.Add(new AudioStream(new ExternalAudioStream(new Microphone(microphone))));
            VideoStreams.ForEach(s => s.Start());
            AudioStreams.ForEach(s => s.Start());
            // Ticks every stream once a second, first after one second, on a thread-pool thread
            // that runs alongside capture.
            _tick = new Timer(_ =>
            {
                VideoStreams.ForEach(s => s.Tick());
                AudioStreams.ForEach(s => s.Tick());
            }, null, 1000, 1000);
        }

        /// <summary>
        /// Stops every stream and waits for their ends to be reported, so that they are logged
        /// before the process exits.
        /// </summary>
        internal void StopCapture()
        {
            // Disposed first so no new Tick starts on streams being stopped; a tick already
            // running may still finish.
            _tick?.Dispose();
            VideoStreams.ForEach(s => s.Stop(ReasonToFinishPlaying.StoppedByUser));
            AudioStreams.ForEach(s => s.Stop(ReasonToFinishPlaying.StoppedByUser));
            Statics.ShuttingDown = true;
            // Gives up after 10 seconds, so a stream that never reports its end cannot hold the
            // stop longer.
            SpinWait.SpinUntil(() => VideoStreams.All(s => s.EDS.FinishReason != null) && AudioStreams.All(s => s.EDS.FinishReason != null), 10000);
        }
    }
}
