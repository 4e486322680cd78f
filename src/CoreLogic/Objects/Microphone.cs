using System;
using System.IO;
using NAudio.Wave;

namespace CoreLogic.Objects
{
    public class Microphone
    {
        public readonly objectsMicrophone MicrophoneObject;
        private WaveFileWriter _writer;

        public Microphone(objectsMicrophone microphoneObject)
        {
            MicrophoneObject = microphoneObject;
        }

        /// <summary>
        /// Appends the audio to "name.wav" in the program's folder, flushed after each buffer so
        /// that the file is always complete.
        /// </summary>
        public void AddAudio(WaveFormat format, byte[] data)
        {
            if (_writer == null)
                _writer = new WaveFileWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MicrophoneObject.name + ".wav"), format);
            _writer.Write(data, 0, data.Length);
            _writer.Flush();
        }

        public void Close()
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
