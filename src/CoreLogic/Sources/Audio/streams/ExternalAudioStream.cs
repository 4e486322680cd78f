using CoreLogic.Objects;
using CoreLogic.Utilities;
using NAudio.Wave;

namespace CoreLogic.Sources.Audio.streams
{
    /// <summary>
    /// Hands the audio of a capture source outside the core on to its microphone.
    /// </summary>
    public class ExternalAudioStream
    {
        public readonly Microphone Microphone;
        /// <summary>The format of the buffers given to AddFrame, set by the source.</summary>
        public WaveFormat InFormat;
        /// <summary>Null until the source reports PlayFinished.</summary>
        public ReasonToFinishPlaying? FinishReason;

        public ExternalAudioStream(Microphone microphone)
        {
            Microphone = microphone;
        }

        public void AddFrame(byte[] data) => Microphone.AddAudio(InFormat, data);

        public void PlayFinished(ReasonToFinishPlaying reason)
        {
            Microphone.Close();
            Logger.LogSystem(Microphone.MicrophoneObject.name + " finished: " + reason, nameof(ExternalAudioStream));
            FinishReason = reason;
        }
    }
}
