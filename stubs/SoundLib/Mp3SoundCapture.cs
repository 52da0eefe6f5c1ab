// Stand-in for the sound card and the MP3 encoder that TalkMail records with. Neither can be had
// here, so this device hears silence: it writes a valid MP3 file of silent frames (MPEG-1 Layer
// III, 32 kbit/s, 32 kHz mono) as long as the time spent capturing. It holds only the members
// that MainWindow uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TalkMail.SoundLib.Sound.Formats;

namespace TalkMail.SoundLib.Sound
{
    public enum Mp3BitRate
    {
        BitRate32 = 32,
    }

    public class SoundCaptureDevice
    {
        public static readonly SoundCaptureDevice Default = new SoundCaptureDevice();
    }

    public class Mp3SoundCapture
    {
        #region Constants

        /// <summary>
        /// One frame lasts 1152 samples at 32 kHz, which is 36 ms, and holds 144 bytes: this
        /// header followed by 140 zero bytes, which decode as silence.
        /// </summary>
        const int frameMilliseconds = 36;
        const int frameLength = 144;
        static readonly byte[] frameHeader = new byte[] { 0xFF, 0xFB, 0x18, 0xC0 };

        #endregion

        #region Members

        private readonly Stopwatch stopwatch = new Stopwatch();
        private long framesWritten;
        private string outputFileName;
        private bool writeFailed;

        #endregion

        public enum Outputs
        {
            File,
        }

        public class StoppedEventArgs : EventArgs
        {
            public StoppedEventArgs(bool success, string outputFileName)
            {
                this.Success = success;
                this.OutputFileName = outputFileName;
            }

            public bool Success { get; private set; }

            public string OutputFileName { get; private set; }
        }

        public event EventHandler Started;
        public event EventHandler<StoppedEventArgs> Stopped;

        #region Properties

        public SoundCaptureDevice CaptureDevice { get; set; }

        public Outputs OutputType { get; set; }

        public Mp3BitRate Mp3BitRate { get; set; }

        public SoundFormat WaveFormat { get; set; }

        public bool NormalizeVolume { get; set; }

        public bool WaitOnStop { get; set; }

        public bool Capturing { get; private set; }

        public bool Paused { get; private set; }

        #endregion

        /// <summary>
        /// Begins a new file at the given path.
        /// </summary>
        public void Start(string outputFileName)
        {
            File.Create(outputFileName).Dispose();
            this.framesWritten = 0;
            this.writeFailed = false;
            this.stopwatch.Reset();
            Resume(outputFileName);
        }

        /// <summary>
        /// Goes on appending to the given file.
        /// </summary>
        public void Resume(string outputFileName)
        {
            this.outputFileName = outputFileName;
            this.Capturing = true;
            this.Paused = false;
            this.stopwatch.Start();

            if (Started != null)
            {
                Started(this, EventArgs.Empty);
            }
        }

        public void Pause()
        {
            this.Paused = true;
            Finish();
        }

        public void Stop()
        {
            this.Paused = false;
            Finish();
        }

        /// <summary>
        /// Writes the frames that are due before it returns, then raises Stopped.
        /// </summary>
        private void Finish()
        {
            this.stopwatch.Stop();
            this.Capturing = false;

            long framesDue = this.stopwatch.ElapsedMilliseconds / frameMilliseconds;
            byte[] frame = new byte[frameLength];
            frameHeader.CopyTo(frame, 0);

            try
            {
                using (FileStream fs = new FileStream(this.outputFileName, FileMode.Append, FileAccess.Write))
                {
                    for (; this.framesWritten < framesDue; this.framesWritten++)
                    {
                        fs.Write(frame, 0, frame.Length);
                    }
                }
            }
            catch (IOException)
            {
                this.writeFailed = true;
            }
            catch (UnauthorizedAccessException)
            {
                this.writeFailed = true;
            }

            if (Stopped != null)
            {
                Stopped(this, new StoppedEventArgs(!this.writeFailed, this.outputFileName));
            }
        }
    }
}

namespace TalkMail.SoundLib.Sound.Formats
{
    /// <summary>
    /// A source format of the silent device: 32 kHz, 16-bit, mono, the only one it has.
    /// </summary>
    public class SoundFormat
    {
    }

    public static class Mp3SoundFormat
    {
        public static IEnumerable<SoundFormat> AllSourceFormats
        {
            get { return new SoundFormat[] { new SoundFormat() }; }
        }
    }
}
