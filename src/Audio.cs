/*
 * Runs audio on background threads: Playback streams a clip from its source to one or two output
 * endpoints, and Bridge copies microphone capture into an output channel. Other threads steer each
 * worker through its volatile fields (Volume, Paused, Cancelled, Seek) and read back Position,
 * Peak, Done and Error. Each worker sets Error when a failure is caught and always sets Done on
 * exit, so a caller can poll Done and then check Error to learn whether the run ended in failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Sada
{
    // Plays one clip to WASAPI outputs by pulling samples from the source on demand. The clip is never
    // read into memory as a whole.
    //
    // With a send channel and a separate monitor speaker, the same samples go to both endpoints. Each
    // endpoint has its own level.
    //
    // Seeking stops and resets both endpoints, moves the source and starts them again.
    internal class Playback
    {
        public readonly Clip Track;
        private readonly string bus;      // channel the mics read; null = no send
        private readonly string monitor;  // your own speaker; null = silent
        /// <summary>
        /// Turned into a gain by multiplying by 0.01, so 100 plays at full scale; nothing here caps
        /// it, and Scale clips any result beyond ±1.
        /// </summary>
        public volatile int Volume;       // share, 0..100
        public volatile int MonitorVolume;
        public volatile bool Paused;
        public volatile bool Cancelled;
        public volatile bool Done;
        public long Position;             // ms heard so far
        public long Length;
        public volatile float Peak;       // what you hear, as a 0..1 level
        public string Error;              // null on success
        /// <summary>
        /// -1 means no seek is pending. Seek stores the clamped target, and the play loop swaps it
        /// back to -1, so each request is acted on once; a newer request made before the loop runs
        /// replaces the older one.
        /// </summary>
        public long Requested = -1;

        public Playback(Clip clip, string send, string listen, int level, int local)
        {
            Track = clip;
            bus = send;
            monitor = listen;
            Volume = level;
            MonitorVolume = local;
        }

        public void Start()
        {
            new Thread(Play) { IsBackground = true, Name = "Sada.Play" }.Start();
        }

        public void Seek(long ms) { Interlocked.Exchange(ref Requested, Math.Max(0, ms)); }
        public void Cancel() { Cancelled = true; }

        /// <summary>
        /// Copies size samples from data, starting at offset, into buffer from index 0, multiplying
        /// each by gain and clamping to [-1, 1]; returns the largest magnitude written. Example:
        /// 0.8 with gain 1.5 gives 1.2, stored as 1, and the peak becomes 1.
        /// </summary>
        private static float Scale(float[] data, float[] buffer, int offset, int size, float gain)
        {
            float peak = 0;
            for (int n = 0; n < size; n++)
            {
                var v = data[n + offset] * gain;
                buffer[n] = v = v > 1 ? 1 : v < -1 ? -1 : v;
                peak = Math.Max(peak, Math.Abs(v));
            }
            return peak;
        }

        private void Play()
        {
            // Reassigned as each stage begins, so the general catch reports the stage that was in
            // progress when the exception came.
            string failed = "تعذّر فتح الملف. تأكد من صيغته ومكانه.";
            try
            {
                if (Cancelled) return;
                using (var source = Track.Source())
                {
                    if (Cancelled) return;
                    Length = source.Duration;
                    int rate = source.Rate, channels = source.Channels;

                    failed = bus != null ? "تعذّر تشغيل قناة الإرسال. راجع اختيار المايك الافتراضي."
                                         : "تعذّر تشغيل السماعة. اختر مخرجًا آخر.";
                    // The first endpoint is the send channel when there is one, otherwise the
                    // monitor speaker.
                    using (var out1 = new Endpoint(bus ?? monitor, false, rate, channels))
                    {
                        failed = "تعذّر فتح السماعة. جرّب مخرجًا آخر أو أوقف الاستماع.";
                        // A second endpoint exists only when both names are set and differ; if
                        // they are equal, the single endpoint carries the send level alone.
                        using (var out2 = bus != null && monitor != null && bus != monitor
                                              ? new Endpoint(monitor, false, rate, channels) : null)
                        {
                            failed = "انقطع تشغيل الصوت. تحقق من الملف والأجهزة.";
                            // Sized to the larger capacity in frames times channels, which fits
                            // any one write, because frames never exceed room and room never
                            // exceeds out1.Capacity.
                            float[] chunk = null, buffer = new float[Math.Max(out1.Capacity, out2 == null ? 0 : out2.Capacity) * channels];
                            // left is the frame count of the current chunk and fed is how many of
                            // its frames were already written; fed == left means a new chunk is
                            // needed.
                            int left = 0, fed = 0;
                            bool go = false, end = false;

                            // start is the millisecond offset of the last seek, and decoded counts
                            // frames written since then; Position is derived from both.
                            long start = 0; long decoded = 0;
                            var stall = System.Diagnostics.Stopwatch.StartNew();
                            while (!Cancelled)
                            {
                                long seek = Interlocked.Exchange(ref Requested, -1);
                                if (seek >= 0)
                                {
                                    // Both endpoints are stopped before the reset, and go is
                                    // cleared so they start again only after fresh samples have
                                    // been queued.
                                    if (go) { out1.Client.Stop(); if (out2 != null) out2.Client.Stop(); go = false; }
                                    out1.Client.Reset(); if (out2 != null) out2.Client.Reset();
                                    source.Seek(seek);
                                    // Zeroing fed and left makes the inner loop pull a new chunk
                                    // from the moved source instead of finishing the old one.
                                    Position = start = seek; decoded = fed = left = 0;
                                    end = false;
                                    stall.Restart();
                                }
                                if (Paused)
                                {
                                    if (go) { out1.Client.Stop(); if (out2 != null) out2.Client.Stop(); go = false; }
                                    Peak = 0;
                                    Thread.Sleep(24);
                                    stall.Restart(); // nothing is owed while paused
                                    continue;
                                }
                                // Watchdog: if 3.5 seconds pass with no progress at all, a device has
                                // died (unplugged headset, lost default device) and entering the event
                                // wait below would hang this thread forever — with Cancelled still false,
                                // the Playback would never be removed and its Endpoints would leak.
                                if (stall.ElapsedMilliseconds > 3500) throw new TimeoutException();

                                // Write only as much as both endpoints have room for, so neither runs
                                // ahead of the other.
                                int pending = out1.Pending, room = out1.Capacity - pending;
                                if (out2 != null) room = Math.Min(room, out2.Space);
                                // What has truly been HEARD, to the sample: the buffer already holds
                                // `pending` frames that will play before anything fed now is heard.
                                Position = start + Math.Max(0L, decoded - pending) * 1000 / rate;
                                // Leaves only after the source is exhausted and every endpoint has
                                // drained, so the tail of the clip is heard before the endpoints
                                // are disposed.
                                if (end && (pending == 0) && (out2 == null || out2.Pending == 0)) break;

                                while (room > 0 && !Cancelled)
                                {
                                    // Once the source is exhausted, nothing more is written; the loop
                                    // above waits for the endpoints to drain.
                                    if (end) break;
                                    if (fed == left)
                                    {
                                        // A count of zero or less from Next marks the end of the
                                        // source.
                                        left = source.Next(ref chunk);
                                        fed = 0;
                                        if (left <= 0) { end = true; break; }
                                    }
                                    // Example: with 480 frames of room and 1024 − 900 = 124 left
                                    // in the chunk, 124 frames are written and the next pass
                                    // fetches a new chunk.
                                    int frames = Math.Min(room, left - fed);
                                    float gain = Volume * 0.01f;
                                    Peak = Scale(chunk, buffer, fed * channels, frames * channels,
                                                 gain * (bus == null ? MonitorVolume * 0.01f : 1));
                                    if (Cancelled) return;
                                    out1.Write(buffer, 0, frames, channels);
                                    if (out2 != null)
                                    {
                                        // Your own speaker has its own volume on top, which the
                                        // send channel never hears.
                                        Scale(chunk, buffer, fed * channels, frames * channels, gain * MonitorVolume * 0.01f);
                                        out2.Write(buffer, 0, frames, channels);
                                    }
                                    decoded += frames;
                                    fed += frames;
                                    room -= frames;
                                    stall.Restart(); // a write happened: the device is alive
                                }

                                // Endpoints start only after the first fill, and again after a
                                // pause or seek, so they begin with samples queued.
                                if (!go && !Cancelled) { out1.Client.Start(); if (out2 != null) out2.Client.Start(); go = true; }
                                // The timeout bounds each pass, so Cancelled, Paused and seek
                                // requests are checked at least every 45 ms even without a signal.
                                out1.Ready.WaitOne(45);
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException) { Error = "الملف غير موجود. أعده لمكانه أو أضفه من جديد."; }
            catch (Exception ex) { Error = failed + "  (" + ex.HResult.ToString("X8") + ")"; }
            finally { Done = true; }
        }
    }

    // Captures this microphone and passes it down an output channel.
    internal class Bridge
    {
        /// <summary>
        /// Live turns true once the output has been started with its first write.
        /// </summary>
        public volatile bool Cancelled, Done, Live;
        public volatile int Volume;
        public volatile float Peak; // level of what is being passed along
        public string Error;
        private readonly string input, bus;

        public Bridge(string mic, string dest, int vol) { input = mic; bus = dest; Volume = vol; }

        public void Start()
        {
            new Thread(Pump) { IsBackground = true, Name = "Sada.Mic" }.Start();
        }

        private void Pump()
        {
            try
            {
                // Both ends run at 48000 Hz stereo, which is why every sample count below
                // multiplies frames by 2.
                using (var output = new Endpoint(bus, false, 48000, 2))
                using (var input = new Endpoint(this.input, true, 48000, 2))
                {
                    // Holds one packet; assumes no capture packet exceeds the input capacity.
                    float[] buffer = new float[input.Capacity * 2];
                    if (Cancelled) return;
                    input.Client.Start();
                    bool started = false;
                    // If nothing has been passed along for three seconds, the microphone has been pulled out.
                    var quiet = System.Diagnostics.Stopwatch.StartNew();
                    while (!Cancelled)
                    {
                        // quiet is restarted only after a write, so this also fires when the
                        // output has had no space for three seconds.
                        if (quiet.ElapsedMilliseconds > 3000) throw new TimeoutException();
                        input.Ready.WaitOne(50);
                        int frames;
                        // Gives the frame count of the next captured packet; zero ends the inner
                        // loop until the next wait.
                        input.Capture.Next(out frames);
                        while (frames > 0 && !Cancelled)
                        {
                            IntPtr data; int got, flags;
                            input.Capture.Get(out data, out got, out flags, IntPtr.Zero, IntPtr.Zero);
                            // Releasing even on a failed Marshal.Copy matters: otherwise the mic stops
                            // responding with no way to tell why.
                            try
                            {
                                // A silent packet legitimately carries no buffer.
                                if ((flags & 2) != 0) Array.Clear(buffer, 0, got * 2);
                                else Marshal.Copy(data, buffer, 0, got * 2);
                            }
                            finally { input.Capture.Release(got); }
                            float gain = Volume * 0.01f, peak = 0;
                            // Applies the level in place and tracks the loudest scaled sample of
                            // this packet.
                            for (int n = 0; n < got * 2; n++) { float v = buffer[n] * gain; buffer[n] = v; peak = Math.Max(peak, Math.Abs(v)); }
                            // The meter rises at once but falls by a factor of 0.89 per packet: a
                            // 0.5 peak followed by silence reads 0.445, then about 0.396.
                            Peak = Math.Max(peak, Peak * 0.89f);
                            // What the output cannot take is dropped; holding it back instead would
                            // fall behind and play stale audio. A microphone cannot be replayed.
                            int room = Math.Min(got, output.Space);
                            if (room > 0 && !Cancelled)
                            {
                                output.Write(buffer, 0, room, 2);
                                // The output starts after its first write, so it begins with audio
                                // queued.
                                if (!started) { output.Client.Start(); started = Live = true; }
                                quiet.Restart();
                            }
                            input.Capture.Next(out frames);
                        }
                    }
                }
            }
            catch (Exception ex) { Error = "تعذّر تمرير المايك. راجع الجهاز وإذن الميكروفون في ويندوز.  (" + ex.HResult.ToString("X8") + ")"; }
            finally { Done = true; }
        }
    }
}
