/*
 * A plain stand-in for the Windows audio engine and its devices, behind the COM interfaces that
 * Endpoint declares. Outputs: "Speakers" (default) and "Cable Input"; inputs: "Microphone"
 * (default) and "Headset Microphone". An output plays in real time from a 100 ms buffer and
 * appends what it plays to a float WAV named after its device; an input gives a 440 Hz sine at
 * 0.5 in 10 ms packets as time passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;

namespace Sada.Stubs
{
    internal class Engine : IMMDeviceEnumerator
    {
        public readonly string Folder; // where the played WAVs go
        private readonly Device[][] flows;
        private int opened;

        public Engine(string folder)
        {
            Folder = folder;
            flows = new[] {
                new[] { new Device(this, "Speakers", false), new Device(this, "Cable Input", false) },
                new[] { new Device(this, "Microphone", true), new Device(this, "Headset Microphone", true) } };
        }

        public void EnumAudioEndpoints(int flow, int state, out IMMDeviceCollection devices) { devices = new Set(flows[flow]); }
        public void GetDefaultAudioEndpoint(int flow, int role, out IMMDevice device) { device = flows[flow][0]; }

        public string File(string device)
        {
            Directory.CreateDirectory(Folder);
            return Path.Combine(Folder, device + " " + Interlocked.Increment(ref opened) + ".wav");
        }
    }

    internal class Set : IMMDeviceCollection
    {
        private readonly Device[] devices;
        public Set(Device[] all) { devices = all; }
        public void GetCount(out int count) { count = devices.Length; }
        public void Item(int index, out IMMDevice device) { device = devices[index]; }
    }

    internal class Device : IMMDevice, IPropertyStore
    {
        public readonly Engine Engine;
        public readonly string Name;
        public readonly bool Capture;

        public Device(Engine engine, string name, bool capture) { Engine = engine; Name = name; Capture = capture; }

        public void Activate(ref Guid iid, int context, IntPtr parameters, out object client) { client = new Client(this); }
        public void OpenPropertyStore(int access, out IPropertyStore store) { store = this; }
        public void GetCount() { }
        public void GetAt() { }
        public void GetValue(ref PropertyKey key, out Variant value) { value = new Variant { Type = 31, Data = Marshal.StringToCoTaskMemUni(Name) }; }
    }

    // One opened endpoint: a clock that runs while started, and what it holds or has captured.
    internal class Client : IAudioClient, IAudioRenderClient, IAudioCaptureClient
    {
        private readonly Device device;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly List<float> queued = new List<float>();
        private int rate, channels, capacity;
        private long taken; // frames the clock has played or captured
        private WaveFileWriter played;
        private EventWaitHandle ready;
        private Timer period;
        private IntPtr data;

        public Client(Device owner) { device = owner; }

        public void Initialize(int mode, int flags, long duration, long periodicity, ref Format format, IntPtr session)
        {
            rate = format.Rate; channels = format.Channels;
            capacity = (int)(duration * rate / 10000000);
            if (!device.Capture) played = new WaveFileWriter(device.Engine.File(device.Name), WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        }

        public void GetBufferSize(out int frames) { frames = capacity; }
        public void GetStreamLatency() { }
        public void GetCurrentPadding(out int frames) { Drain(); frames = queued.Count / channels; }
        public void IsFormatSupported() { }
        public void GetMixFormat() { }
        public void GetDevicePeriod() { }

        public void Start()
        {
            clock.Start();
            // Signals each 10 ms period until the endpoint has closed its event.
            period = new Timer(_ => { try { ready.Set(); } catch (IOException) { period.Dispose(); } }, null, 10, 10);
        }

        public void Stop()
        {
            Drain();
            clock.Stop();
            if (period != null) period.Dispose();
        }

        public void Reset() { Drain(); queued.Clear(); }

        public void SetEventHandle(IntPtr handle) { ready = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(handle, false) }; }
        public void GetService(ref Guid iid, out object service) { service = this; }

        private long Due() { return clock.ElapsedTicks * rate / Stopwatch.Frequency; }

        // Plays what the time since the last call allows; an empty buffer plays silence, unrecorded.
        private void Drain()
        {
            long due = Due();
            int frames = (int)Math.Min(due - taken, queued.Count / channels);
            taken = due;
            if (frames <= 0) return;
            played.WriteSamples(queued.Take(frames * channels).ToArray(), 0, frames * channels);
            played.Flush();
            queued.RemoveRange(0, frames * channels);
        }

        public void GetBuffer(int frames, out IntPtr buffer) { buffer = data = Marshal.AllocHGlobal(frames * channels * 4); }

        public void ReleaseBuffer(int frames, int flags)
        {
            var samples = new float[frames * channels];
            Marshal.Copy(data, samples, 0, samples.Length);
            Marshal.FreeHGlobal(data);
            queued.AddRange(samples);
        }

        public void Next(out int frames) { frames = Due() - taken >= rate / 100 ? rate / 100 : 0; }

        public void Get(out IntPtr buffer, out int frames, out int flags, IntPtr position, IntPtr counter)
        {
            frames = rate / 100; flags = 0;
            var samples = new float[frames * channels];
            for (int n = 0; n < samples.Length; n++) samples[n] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (taken + n / channels) / rate);
            taken += frames;
            buffer = data = Marshal.AllocHGlobal(samples.Length * 4);
            Marshal.Copy(samples, 0, data, samples.Length);
        }

        public void Release(int frames) { Marshal.FreeHGlobal(data); }
    }
}
