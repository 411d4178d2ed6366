/*
 * A pad's audio file, and the source that decodes it in chunks of interleaved float samples: WAV
 * through NAudio, MP3 through NLayer, chosen by the file's extension.
 */
using System;
using NAudio.Wave;
using NLayer;

namespace Sada
{
    // One pad: the file's full path and the title its pad shows.
    internal class Clip
    {
        public readonly string Path, Title;

        public Clip(string path) { Path = path; Title = System.IO.Path.GetFileNameWithoutExtension(path); }

        // A new source each call, so overlapping playbacks of one pad never share a read position.
        public Decoder Source() { return new Decoder(Path); }
    }

    // Reads one file a chunk at a time.
    internal class Decoder : IDisposable
    {
        private const int Frames = 4096; // per chunk
        private readonly MpegFile mp3;
        private readonly WaveFileReader wav;
        private readonly ISampleProvider samples; // 16-bit, 24-bit and float WAV alike, as floats
        public readonly long Duration; // ms
        public readonly int Rate, Channels;

        public Decoder(string path)
        {
            // Also when its folder has gone, which the readers would report otherwise.
            if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException(null, path);
            if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                mp3 = new MpegFile(path);
                Rate = mp3.SampleRate; Channels = mp3.Channels;
                Duration = (long)mp3.Duration.TotalMilliseconds;
            }
            else
            {
                wav = new WaveFileReader(path);
                samples = wav.ToSampleProvider();
                Rate = wav.WaveFormat.SampleRate; Channels = wav.WaveFormat.Channels;
                Duration = (long)wav.TotalTime.TotalMilliseconds;
            }
        }

        // Returns the frames read into chunk, zero at the end.
        public int Next(ref float[] chunk)
        {
            if (chunk == null) chunk = new float[Frames * Channels];
            return (mp3 != null ? mp3.ReadSamples(chunk, 0, chunk.Length) : samples.Read(chunk, 0, chunk.Length)) / Channels;
        }

        public void Seek(long ms)
        {
            var at = TimeSpan.FromMilliseconds(ms);
            if (mp3 != null) mp3.Time = at; else wav.CurrentTime = at;
        }

        public void Dispose() { if (mp3 != null) mp3.Dispose(); else wav.Dispose(); }
    }
}
