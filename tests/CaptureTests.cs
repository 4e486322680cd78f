using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AgentService.Code;
using CoreLogic;
using CoreLogic.Sources;
using CoreLogic.Utilities;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentService.Tests
{
    /// <summary>
    /// Tests run one at a time because they share DeviceList, Statics.ShuttingDown, the log and the
    /// files in the program folder.
    /// </summary>
    public class CaptureTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        static CaptureTests()
        {
            // Set in the static constructor, so every device lookup in these tests reads
            // devices.txt beside them.
            Environment.SetEnvironmentVariable("DSHOW_DEVICES", Path.Combine(Folder, "devices.txt"));
        }

        /// <summary>Starts the service on an objects file of these cameras and microphones.</summary>
        private static Agent Start(string cameras, string microphones = "")
        {
            var file = Path.Combine(Folder, "test-objects.xml");
            File.WriteAllText(file, $"<objects><cameras>{cameras}</cameras><microphones>{microphones}</microphones></objects>");
            var agent = new Agent();
            agent.StartCapture(file);
            return agent;
        }

        private static string Camera(string name, string path, string settings = "", int maxFrameRate = 0)
        {
            // Deleted first so that Snapshot waits for a file from this run, not one left by an
            // earlier run.
            File.Delete(Path.Combine(Folder, name + ".jpg"));
            return $"<camera name='{name}'><settings substream='{path}' namevaluesettings='{settings}' maxframerate='{maxFrameRate}' /></camera>";
        }

        private static string Microphone(string name, string source)
        {
            // Deleted first so that RecordedFormat waits for a recording from this run.
            File.Delete(Path.Combine(Folder, name + ".wav"));
            return $"<microphone name='{name}'><settings sourcename='{source}' /></microphone>";
        }

        private static Bitmap Snapshot(string name)
        {
            var path = Path.Combine(Folder, name + ".jpg");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 10000), "no snapshot");
            // Read into memory so the bitmap does not keep the file open while capture rewrites
            // it.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
        }

        private static WaveFormat RecordedFormat(string name, out long firstLength)
        {
            var path = Path.Combine(Folder, name + ".wav");
            long length = 0;
            WaveFormat format = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                if (!File.Exists(path))
                    return false;
                try
                {
                    // ReadWrite sharing lets this open the file while the recorder still holds it
                    // open for writing.
                    using (var reader = new WaveFileReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        format = reader.WaveFormat;
                        return (length = reader.Length) > 0;
                    }
                }
                catch (Exception e) when (e is FormatException || e is EndOfStreamException)
                {
                    return false; // created, and its header not yet written by the first flush
                }
            }, 10000), "no audio recorded");
            firstLength = length;
            return format;
        }

        [Fact]
        public void LoadDevices_ListsUsableFormats_OfNamedDevices_FirstOfEachPath()
        {
            Dshow.LoadDevices();

            Assert.Equal(new[] { "cam", "mic", "padded" }, DeviceList.Devices.Keys.OrderBy(k => k));
            var camera = DeviceList.Devices["cam"];
            Assert.Equal("Test Camera", camera.Name);
            Assert.Equal(new[] { "64x48@29.97", "32x24@25.00" }, camera.VideoOptions.Select(o => $"{o.Size.Width}x{o.Size.Height}@{o.FrameRate}"));
            Assert.Equal(new[] { "8000x8x1", "16000x16x2", "11025x8x1" }, DeviceList.Devices["mic"].AudioOptions.Select(o => $"{o.SampleRate}x{o.BitsPerSample}x{o.Channels}"));
        }

        [Fact]
        public void VideoCapture_KeepsUprightSnapshotsOfTheChosenFormat_NoFasterThanMaxFrameRate_UntilStopped()
        {
            var agent = Start(Camera("upright", "cam", "propindex=1", 5));

            using (var snapshot = Snapshot("upright"))
            {
                Assert.Equal(new Size(32, 24), snapshot.Size);
                Assert.True(snapshot.GetPixel(16, 2).R > 150 && snapshot.GetPixel(16, 2).B < 100, "top is not red");
                Assert.True(snapshot.GetPixel(16, 21).B > 150 && snapshot.GetPixel(16, 21).R < 100, "bottom is not blue");
            }
            var stream = agent.VideoStreams[0].EDS;
            Assert.True(SpinWait.SpinUntil(() => stream.AdjustedFrameRate > 0, 5000));
            Thread.Sleep(1500);
            // With maxframerate 5, the measured rate must be at least 2 and at most 5, plus 0.5
            // slack.
            Assert.InRange(stream.AdjustedFrameRate, 2, 5.5);

            agent.StopCapture();
            Assert.Equal(ReasonToFinishPlaying.StoppedByUser, stream.FinishReason);

            // A Stop at once after a new Start ends that run too.
            Statics.ShuttingDown = false;
            // StopCapture left ShuttingDown set and a finish reason behind; both are cleared so
            // the wait below sees only this run's end.
            stream.FinishReason = null;
            agent.VideoStreams[0].Start();
            agent.VideoStreams[0].Stop(ReasonToFinishPlaying.StoppedByUser);
            Assert.True(SpinWait.SpinUntil(() => stream.FinishReason != null, 5000), "camera did not stop");
        }

        [Fact]
        public void IndexesPastTheEnd_TakeTheFirstVideoFormat_AndTheLastAudioFormat()
        {
            // propindex=7 and opt/9 are past the 2 video and 3 audio formats that LoadDevices
            // lists for these devices.
            var agent = Start(Camera("past-end", "cam", "propindex=7"), Microphone("past-end", "mic/opt/9"));

            using (var snapshot = Snapshot("past-end"))
                Assert.Equal(new Size(64, 48), snapshot.Size);
            Assert.Equal(11025, RecordedFormat("past-end", out _).SampleRate);
            agent.StopCapture();
        }

        [Fact]
        public void PaddedRows_AreDropped_AndTheCameraEndsByItselfWhenNoFrameComes()
        {
            // Log length before this test, so only lines written during it are searched.
            var logged = new FileInfo(Logger.FilePath).Length;
            var agent = Start(Camera("padded", "padded"));
            var stream = agent.VideoStreams[0].EDS;

            Assert.True(SpinWait.SpinUntil(() => stream.FinishReason != null, 15000), "camera did not end");
            Assert.Equal(ReasonToFinishPlaying.StoppedByUser, stream.FinishReason);
            Assert.False(File.Exists(Path.Combine(Folder, "padded.jpg")));
            // Opened with write sharing so Logger can still append while this reads.
            using (var log = new FileStream(Logger.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(logged, SeekOrigin.Begin);
                Assert.Contains("Incoming buffer mismatch", new StreamReader(log).ReadToEnd());
            }
            agent.StopCapture();
        }

        [Fact]
        public void UnknownDevices_ReportPlayFinished()
        {
            var agent = Start(Camera("unknown", "no-such-camera"), Microphone("unknown", "no-such-microphone"));

            Assert.True(SpinWait.SpinUntil(() => agent.AudioStreams[0].EDS.FinishReason != null && agent.VideoStreams[0].EDS.FinishReason != null, 5000));
            // A camera and a microphone that are not found report different reasons.
            Assert.Equal(ReasonToFinishPlaying.StoppedByUser, agent.VideoStreams[0].EDS.FinishReason);
            Assert.Equal(ReasonToFinishPlaying.DeviceLost, agent.AudioStreams[0].EDS.FinishReason);
            agent.StopCapture();
        }

        [Fact]
        public void AudioCapture_RecordsTheChosenFormat_InAbout100msBuffers_UntilStopped()
        {
            var agent = Start("", Microphone("chosen", "mic/opt/1"));
            var stream = agent.AudioStreams[0].EDS;

            var format = RecordedFormat("chosen", out var firstLength);
            Assert.Equal(new WaveFormat(16000, 16, 2), stream.InFormat);
            Assert.Equal(stream.InFormat, format);
            // 16000 Hz x 2 bytes x 2 ch is 64000 bytes a second, so 100 ms is 6400 bytes and 32000
            // bytes is half a second.
            Assert.True(firstLength % 6400 == 0 && firstLength < 32000, $"first buffers: {firstLength} bytes");

            agent.StopCapture();
            Assert.Equal(ReasonToFinishPlaying.StoppedByUser, stream.FinishReason);

            // A Stop at once after a new Start ends that run too.
            Statics.ShuttingDown = false;
            // Cleared as in the video test, so the wait below sees only the end of this run.
            stream.FinishReason = null;
            agent.AudioStreams[0].Start();
            agent.AudioStreams[0].Stop(ReasonToFinishPlaying.StoppedByUser);
            Assert.True(SpinWait.SpinUntil(() => stream.FinishReason != null, 5000), "microphone did not stop");
        }

        [Fact]
        public void Nv_ReadsOneValueOfTheList()
        {
            Assert.Equal("2", Statics.Nv("fps=10, propindex=2", "propindex"));
            // A name not in the list gives an empty string, not null.
            Assert.Equal("", Statics.Nv("fps=10", "propindex"));
        }
    }
}
