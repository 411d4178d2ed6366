/*
 * The main window: one pad per clip, played on click to the send channel and your own speaker;
 * pause, seek and time for the newest playback and a stop for all; device pickers, levels, the
 * microphone bridge and two meters; and a status line for errors. Pads, devices and levels are
 * kept in board.txt in the board's folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Sada
{
    internal class Board : Form
    {
        private const string None = "بدون"; // first entry of the output pickers: no device
        private readonly string file;
        private readonly List<Playback> playing = new List<Playback>(); // oldest first; the last is current
        private readonly Timer timer = new Timer { Interval = 50, Enabled = true };
        private Bridge bridge;
        internal readonly FlowLayoutPanel Pads = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        internal readonly ComboBox Send = Picker(false), Monitor = Picker(false), Mic = Picker(true);
        internal readonly TrackBar Volume = Level(), MonitorVolume = Level(), MicVolume = Level();
        internal readonly TrackBar Seek = new TrackBar { TickStyle = TickStyle.None, Width = 280 };
        internal readonly CheckBox Bridged = new CheckBox { Text = "المايك", AutoSize = true };
        internal readonly ProgressBar Peak = new ProgressBar(), MicPeak = new ProgressBar();
        internal readonly Label Time = new Label { AutoSize = true }, Status = new Label { Dock = DockStyle.Bottom, Height = 24 };

        public Board(string folder, bool hidden)
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "board.txt");
            Text = "صدى";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Size = new Size(780, 480);
            if (hidden) WindowState = FormWindowState.Minimized;

            var add = new Button { Text = "إضافة" };
            add.Click += delegate
            {
                using (var pick = new OpenFileDialog { Multiselect = true, Filter = "صوت|*.wav;*.mp3" })
                    if (pick.ShowDialog(this) == DialogResult.OK) Add(pick.FileNames);
            };
            var pause = new Button { Text = "إيقاف مؤقت", AutoSize = true };
            pause.Click += delegate { var current = playing.LastOrDefault(); if (current != null) current.Paused = !current.Paused; };
            var stop = new Button { Text = "إيقاف الكل", AutoSize = true };
            stop.Click += delegate { foreach (var playback in playing) playback.Cancel(); };
            Seek.Scroll += delegate { var current = playing.LastOrDefault(); if (current != null) current.Seek(Seek.Value); };
            // Levels reach the running playbacks and the bridge at once.
            EventHandler levels = delegate
            {
                foreach (var playback in playing) { playback.Volume = Volume.Value; playback.MonitorVolume = MonitorVolume.Value; }
                if (bridge != null) bridge.Volume = MicVolume.Value;
            };
            Volume.ValueChanged += levels; MonitorVolume.ValueChanged += levels; MicVolume.ValueChanged += levels;
            Bridged.CheckedChanged += delegate
            {
                if (Bridged.Checked) { bridge = new Bridge(Mic.SelectedItem as string, Chosen(Send), MicVolume.Value); bridge.Start(); }
                else if (bridge != null) { bridge.Cancelled = true; bridge = null; }
            };
            timer.Tick += Tick;

            // Docked from the last added: the rows stack at the top, and the pads fill what is left.
            Controls.AddRange(new Control[] {
                Pads, Status, Row(Bridged, Mic, MicVolume, MicPeak),
                Row(Caption("الإرسال"), Send, Volume, Caption("الاستماع"), Monitor, MonitorVolume),
                Row(add, pause, stop, Seek, Time, Peak) });

            var lines = File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8) : new[] { "", "", "", "100", "100", "100" };
            Choose(Send, lines[0]); Choose(Monitor, lines[1]); Choose(Mic, lines[2]);
            Volume.Value = int.Parse(lines[3]); MonitorVolume.Value = int.Parse(lines[4]); MicVolume.Value = int.Parse(lines[5]);
            foreach (var path in lines.Skip(6)) Pad(path);
        }

        // The dialog's handler adds through here.
        internal void Add(IEnumerable<string> paths)
        {
            foreach (var path in paths) Pad(path);
            Save();
        }

        private void Pad(string path)
        {
            var clip = new Clip(path);
            var pad = new Button { Text = clip.Title, Tag = clip, Size = new Size(140, 70), ContextMenuStrip = new ContextMenuStrip() };
            pad.Click += delegate
            {
                var playback = new Playback(clip, Chosen(Send), Chosen(Monitor), Volume.Value, MonitorVolume.Value);
                playback.Start();
                playing.Add(playback);
            };
            pad.ContextMenuStrip.Items.Add("إزالة", null, delegate { Pads.Controls.Remove(pad); Save(); });
            Pads.Controls.Add(pad);
        }

        private void Save()
        {
            File.WriteAllLines(file, new[] { Send.Text, Monitor.Text, Mic.Text, Volume.Value.ToString(), MonitorVolume.Value.ToString(), MicVolume.Value.ToString() }
                .Concat(Pads.Controls.Cast<Control>().Select(pad => ((Clip)pad.Tag).Path)), Encoding.UTF8);
        }

        private void Tick(object sender, EventArgs e)
        {
            foreach (var done in playing.Where(playback => playback.Done).ToList())
            {
                playing.Remove(done);
                if (done.Error != null) Status.Text = done.Error;
            }
            Peak.Value = (int)Math.Min(100, playing.Select(playback => playback.Peak).DefaultIfEmpty().Max() * 100);
            var current = playing.LastOrDefault();
            if (current != null)
            {
                Seek.Maximum = (int)current.Length;
                if (!Seek.Capture) Seek.Value = (int)Math.Min(current.Position, Seek.Maximum); // not while it is dragged
            }
            Time.Text = current == null ? "" : Clock(current.Position) + " / " + Clock(current.Length);
            if (bridge != null && bridge.Done)
            {
                if (bridge.Error != null) Status.Text = bridge.Error;
                bridge = null;
                Bridged.Checked = false;
            }
            Bridged.Text = bridge != null && bridge.Live ? "المايك: مباشر" : "المايك";
            MicPeak.Value = bridge == null ? 0 : (int)Math.Min(100, bridge.Peak * 100);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            timer.Dispose();
            foreach (var playback in playing) playback.Cancel();
            if (bridge != null) bridge.Cancelled = true;
            Save();
            base.OnFormClosing(e);
        }

        protected override void WndProc(ref Message m)
        {
            // A second launch asks for this window.
            if (m.Msg != Program.ShowMessage) { base.WndProc(ref m); return; }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }

        private static string Clock(long ms) { return ms / 60000 + ":" + (ms / 1000 % 60).ToString("00"); }

        private static string Chosen(ComboBox box) { var name = box.SelectedItem as string; return name == None ? null : name; }

        // An unknown or empty choice falls back to the first entry.
        private static void Choose(ComboBox box, string name) { box.SelectedIndex = Math.Min(box.Items.Count - 1, Math.Max(0, box.Items.IndexOf(name))); }

        private static ComboBox Picker(bool capture)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            if (!capture) box.Items.Add(None);
            box.Items.AddRange(Endpoint.Names(capture));
            return box;
        }

        private static TrackBar Level() { return new TrackBar { Maximum = 100, TickFrequency = 10, Width = 110 }; }
        private static Label Caption(string text) { return new Label { Text = text, AutoSize = true }; }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            row.Controls.AddRange(controls);
            return row;
        }
    }
}
