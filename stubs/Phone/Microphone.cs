// Stand-in for the Windows Phone platform: the phone's microphone (16 kHz, 16-bit mono). While
// started it raises BufferReady on the UI thread every BufferDuration; GetData hands out the next
// BufferDuration of the PCM data of the WAV file named by the variable IXBETOR_MICROPHONE (silence
// where it is unset or has run out).
using System;
using System.IO;
using System.Windows.Threading;

namespace Microsoft.Xna.Framework.Audio
{
    public sealed class Microphone
    {
        private const int SampleRate = 16000;

        private static readonly Microphone defaultMicrophone = new Microphone();

        private readonly object gate = new object();
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private byte[] sound = new byte[0];
        private int position;

        private Microphone()
        {
            BufferDuration = TimeSpan.FromMilliseconds(1000);
            timer.Tick += delegate
            {
                EventHandler<EventArgs> handler = BufferReady;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            };
        }

        public static Microphone Default
        {
            get { return defaultMicrophone; }
        }

        public TimeSpan BufferDuration { get; set; }

        public event EventHandler<EventArgs> BufferReady;

        public int GetSampleSizeInBytes(TimeSpan duration)
        {
            return (int)(duration.TotalMilliseconds * SampleRate / 1000) * 2;
        }

        public void Start()
        {
            lock (gate)
            {
                sound = ReadPcm(Environment.GetEnvironmentVariable("IXBETOR_MICROPHONE"));
                position = 0;
            }
            timer.Interval = BufferDuration;
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        public int GetData(byte[] buffer)
        {
            lock (gate)
            {
                int count = Math.Min(buffer.Length, GetSampleSizeInBytes(BufferDuration));
                Array.Clear(buffer, 0, count);
                if (position < sound.Length)
                {
                    Buffer.BlockCopy(sound, position, buffer, 0, Math.Min(count, sound.Length - position));
                }
                position += count;
                return count;
            }
        }

        /// <summary>
        /// The data chunk of a WAV file, read as 16 kHz 16-bit mono; no file gives silence.
        /// </summary>
        private static byte[] ReadPcm(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new byte[0];
            }
            byte[] file = File.ReadAllBytes(path);
            int offset = 12;
            while (offset + 8 <= file.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(file, offset, 4);
                int chunkSize = BitConverter.ToInt32(file, offset + 4);
                if (chunkId == "data")
                {
                    byte[] data = new byte[Math.Min(chunkSize, file.Length - offset - 8)];
                    Buffer.BlockCopy(file, offset + 8, data, 0, data.Length);
                    return data;
                }
                offset += 8 + chunkSize + (chunkSize & 1);
            }
            return new byte[0];
        }
    }
}
