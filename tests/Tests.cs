/*
 * The jobs of Sada against the stand-in audio engine: decoding, playing to the send channel and
 * the speaker, the microphone bridge, and the board that steers them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using Sada;
using Sada.Stubs;
using Xunit;

// Endpoint.Devices is one static, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Jobs
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "sada-" + Guid.NewGuid().ToString("N"));
    private readonly float[] samples = Enumerable.Range(0, 4800).Select(n => n % 80 / 100f - 0.4f).ToArray();

    public Jobs() { Endpoint.Devices = new Engine(Path.Combine(folder, "played")); }

    // 0.3 s of 8000 Hz stereo, float, written by the test.
    private Clip Wav()
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "clip.wav");
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(8000, 2))) writer.WriteSamples(samples, 0, samples.Length);
        return new Clip(path);
    }

    private float[] Played(string device)
    {
        using (var reader = new WaveFileReader(Directory.GetFiles(Path.Combine(folder, "played"), device + " *.wav").Single()))
        {
            var all = new float[reader.SampleCount * reader.WaveFormat.Channels];
            reader.ToSampleProvider().Read(all, 0, all.Length);
            return all;
        }
    }

    private static void Wait(Func<bool> until)
    {
        var clock = Stopwatch.StartNew();
        while (!until()) { Assert.True(clock.ElapsedMilliseconds < 10000); Application.DoEvents(); Thread.Sleep(10); }
    }

    private Playback Play(Clip clip, string send, string monitor)
    {
        var playback = new Playback(clip, send, monitor, 50, 50);
        playback.Start();
        Wait(() => playback.Done);
        return playback;
    }

    private void AssertHolds(string device, float gain)
    {
        Assert.Equal(samples.Select(v => v * gain), Played(device), new Close());
    }

    private class Close : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) { return Math.Abs(a - b) < 1e-6; }
        public int GetHashCode(float v) { return 0; }
    }

    [Fact]
    public void SourcesReportFormatEndAndSeek()
    {
        float[] chunk = null;
        using (var wav = Wav().Source())
        {
            Assert.Equal(new long[] { 8000, 2, 300 }, new long[] { wav.Rate, wav.Channels, wav.Duration });
            Assert.Equal(2400, wav.Next(ref chunk));
            Assert.Equal(0, wav.Next(ref chunk));
            wav.Seek(100);
            Assert.Equal(200, wav.Next(ref chunk) * 1000 / 8000);
        }
        chunk = null;
        using (var mp3 = new Clip("tone.mp3").Source())
        {
            Assert.Equal(new long[] { 44100, 1 }, new long[] { mp3.Rate, mp3.Channels });
            Assert.Equal(250, mp3.Duration);
            long all = 0, got;
            while ((got = mp3.Next(ref chunk)) > 0) all += got;
            Assert.Equal(11025, all);
            // An MP3 seeks by whole frames of 1152 samples, landing at or before the time asked.
            mp3.Seek(200);
            for (all = 0; (got = mp3.Next(ref chunk)) > 0;) all += got;
            Assert.InRange(all, 2205, 2205 + 1152);
        }
    }

    [Fact]
    public void AbsentFileEndsWithItsError()
    {
        Assert.StartsWith("الملف غير موجود", Play(new Clip(Path.Combine(folder, "gone.wav")), "Cable Input", null).Error);
    }

    [Fact]
    public void PlaysToSendAndMonitorAtTheirLevels()
    {
        Assert.Null(Play(Wav(), "Cable Input", "Speakers").Error);
        AssertHolds("Cable Input", 0.5f);
        AssertHolds("Speakers", 0.25f);
    }

    [Fact]
    public void MonitorAlonePlaysAtBothLevels()
    {
        Assert.Null(Play(Wav(), null, "Speakers").Error);
        AssertHolds("Speakers", 0.25f);
    }

    [Fact]
    public void UnknownDeviceGivesTheStageError()
    {
        Assert.StartsWith("تعذّر تشغيل قناة الإرسال", Play(Wav(), "Nowhere", null).Error);
    }

    [Fact]
    public void PauseHoldsPositionAndSeekMovesIt()
    {
        var playback = new Playback(new Clip("tone.mp3"), "Cable Input", null, 50, 50);
        playback.Start();
        Wait(() => playback.Position > 0);
        playback.Paused = true;
        Thread.Sleep(100);
        long held = playback.Position;
        Thread.Sleep(150);
        Assert.Equal(held, playback.Position);
        playback.Seek(30);
        Wait(() => playback.Position == 30);
        playback.Cancel();
        Wait(() => playback.Done);
        Assert.Null(playback.Error);
    }

    [Fact]
    public void BridgePassesTheMicrophoneAtItsLevel()
    {
        var bridge = new Bridge("Microphone", "Cable Input", 50);
        bridge.Start();
        Wait(() => bridge.Live);
        Thread.Sleep(200);
        Assert.InRange(bridge.Peak, 0.24f, 0.26f);
        bridge.Cancelled = true;
        Wait(() => bridge.Done);
        Assert.Null(bridge.Error);
        var played = Played("Cable Input");
        Assert.NotEmpty(played);
        Assert.InRange(played.Max(), 0.24f, 0.25f);
    }

    [Fact]
    public void BoardKeepsPadsDevicesAndLevels()
    {
        var board = new Board(folder, false);
        board.Add(new[] { "a.wav", "b.mp3" });
        board.Send.SelectedItem = "Cable Input";
        board.Volume.Value = 30;
        board.Show();
        board.Close();
        board = new Board(folder, false);
        Assert.Equal(new[] { "a", "b" }, board.Pads.Controls.Cast<Control>().Select(pad => pad.Text));
        Assert.Equal("Cable Input", board.Send.SelectedItem);
        Assert.Equal(30, board.Volume.Value);
    }

    [Fact]
    public void HiddenBoardShowsOnRequest()
    {
        var board = new Board(folder, true);
        Assert.Equal(FormWindowState.Minimized, board.WindowState);
        typeof(Board).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(board, new object[] { Message.Create(IntPtr.Zero, Program.ShowMessage, IntPtr.Zero, IntPtr.Zero) });
        Assert.Equal(FormWindowState.Normal, board.WindowState);
        Assert.True(board.Visible);
    }

    [Fact]
    public void PadsPlayAndReportAnAbsentFile()
    {
        var board = new Board(folder, false);
        board.Add(new[] { Wav().Path, Path.Combine(folder, "gone.wav") });
        board.Send.SelectedItem = "Cable Input";
        board.Volume.Value = 50;
        board.Show();
        ((Button)board.Pads.Controls[0]).PerformClick();
        Wait(() => Directory.Exists(Path.Combine(folder, "played")) && Played("Cable Input").Length == samples.Length);
        AssertHolds("Cable Input", 0.5f);
        ((Button)board.Pads.Controls[1]).PerformClick();
        Wait(() => board.Status.Text.StartsWith("الملف غير موجود"));
        board.Close();
    }
}
