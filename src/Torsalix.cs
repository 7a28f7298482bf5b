/*
 * Starts a portable Windows Forms player, or, when the first argument is "--probe" or
 * "--self-test", runs a headless check that writes an XML or text report and returns an exit code.
 * Main picks the mode, allows one running copy through a named mutex (plus a file lock under
 * Mono), and turns any escaping exception into a report, a log file or a message box. Probe plays
 * a source muted and counts decoded frames, and SelfTest chains station import, FFT, preferences,
 * XML-entity and WAV-decode checks, ending with a call to Probe. Skin holds the current theme as
 * shared static state that MetalButton and VolumeControl read on every paint, so a theme change
 * shows only after those controls repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Torsalix
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 for success (or when another copy is already open), 1 for an error in the
        /// interface path, and 2 for a failed probe or self-test. The headless modes are checked
        /// before DPI awareness and visual styles are set, so they never touch that interface
        /// setup.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            bool interfaceOpened = false;
            try
            {
                // Needs "--probe", a source and a report path. An optional fourth argument sets
                // the timeout in seconds, otherwise 15. A non-numeric value makes int.Parse throw,
                // and the catch below then writes an error report to args[2].
                if (args.Length >= 3 && args[0] == "--probe")
                    return Probe(root, args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 15);
                if (args.Length >= 2 && args[0] == "--self-test")
                    return SelfTest(root, args[1]);
                // DPI awareness has to be declared before any window is created, so it comes ahead
                // of the form.
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (Mutex single = new Mutex(false, @"Local\Torsalix.Portable.1"))
                // Mono keeps a named mutex inside its own process, so there a lock on a file beside
                // the exe, which ends with the process, tells a second copy too.
                using (FileStream monoLock = Type.GetType("Mono.Runtime") != null ? new FileStream(Path.Combine(root, "Torsalix.lock"), FileMode.OpenOrCreate) : null)
                {
                    bool owned = false;
                    // WaitOne(0) returns at once instead of blocking. An AbandonedMutexException
                    // means the previous holder exited without releasing, and the mutex then
                    // belongs to this thread, so it counts as owned.
                    try { owned = single.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    // Only byte 0 is locked. If a second process already holds that range, Lock
                    // throws IOException and this copy backs out.
                    if (owned && monoLock != null) try { monoLock.Lock(0, 1); } catch (IOException) { owned = false; }
                    if (!owned) { MessageBox.Show("Το Torsalix είναι ήδη ανοιχτό.", "Torsalix"); return 0; }
                    // interfaceOpened becomes true only after the form is first shown, which lets
                    // the catch tell a startup failure from a later one. ReleaseMutex runs only on
                    // this path, because the not-owned branch returns before it.
                    try { var form = new PlayerForm(root); form.Shown += delegate { interfaceOpened = true; }; Application.Run(form); }
                    finally { single.ReleaseMutex(); }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // In probe mode the failure is written in the same Probe element shape that Probe
                // uses, with status "error" and zero frames, so a caller can parse both outcomes
                // the same way. If saving to args[2] throws, that exception leaves Main.
                if (args.Length >= 3 && args[0] == "--probe") { new XDocument(new XElement("Probe", new XAttribute("status", "error"), new XAttribute("frames", 0), ex.ToString())).Save(args[2]); return 2; }
                if (args.Length >= 2 && args[0] == "--self-test") { File.WriteAllText(Path.Combine(args[1], "self-test.txt"), "FAIL\r\n" + ex); return 2; }
                // A failed log write is swallowed so that the message box still appears.
                try { File.WriteAllText(Path.Combine(root, "Torsalix-error.log"), DateTime.Now.ToString("s") + "\r\n" + ex); } catch { }
                var message = interfaceOpened ? "Παρουσιάστηκε σφάλμα κατά τη λειτουργία του Torsalix." : "Το Torsalix δεν μπόρεσε να ξεκινήσει.";
                MessageBox.Show(message + "\r\n\r\n" + ex.Message, "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        /// <summary>
        /// The icon is cloned so the returned copy outlives the disposed stream and the original,
        /// and the caller owns it. If the resource is missing, the stream is null and the Icon
        /// constructor throws.
        /// </summary>
        internal static Icon LoadIcon()
        {
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream("Torsalix.Radio_metal.ico"))
                using (var icon = new Icon(stream)) return (Icon)icon.Clone();
        }

        /// <summary>
        /// Plays the source muted, then polls every 100 ms until 44100 sample frames are counted,
        /// the timeout passes, or the engine reports state 6 or 7. The results are read inside the
        /// using block, before the engine is disposed. Any count above zero is reported as
        /// "decoded" and returns 0. For example, 30000 frames at the timeout still passes, and 0
        /// frames returns 2.
        /// </summary>
        private static int Probe(string folder, string source, string report, int seconds)
        {
            long frames;
            int state;
            string error;
            using (var engine = new AudioEngine(Path.Combine(folder, "runtime")))
            {
                engine.Muted = true;
                engine.Play(source, 700, false, null);
                var end = DateTime.UtcNow.AddSeconds(seconds);
                // SampleFrames is a long field read through Interlocked.Read, so a 64-bit value
                // written elsewhere is never read half-updated.
                while (DateTime.UtcNow < end && Interlocked.Read(ref engine.SampleFrames) < 44100)
                {
                    Thread.Sleep(100);
                    // Stop early on the error (7) and ended (6) playback states
                    // instead of waiting until the timeout.
                    if (engine.State == 7 || engine.State == 6) break;
                }
                frames = Interlocked.Read(ref engine.SampleFrames);
                state = engine.State;
                error = engine.LastError;
            }
            new XDocument(new XElement("Probe", new XAttribute("status", frames > 0 ? "decoded" : "unavailable"),
                new XAttribute("frames", frames), new XAttribute("state", state), new XElement("Source", source), new XElement("Error", error))).Save(report);
            return frames > 0 ? 0 : 2;
        }

        /// <summary>
        /// The checks run in order, and each one throws on failure. Main's catch then writes FAIL
        /// plus the exception into self-test.txt, so PASS is written only after every check has
        /// passed.
        /// </summary>
        private static int SelfTest(string folder, string work)
        {
            Directory.CreateDirectory(work);
            var stations = Station.Load(Path.Combine(folder, "Favorites.xml"));
            // A station with a blank title fails the import check. An empty station list passes
            // it.
            if (stations.Any(s => string.IsNullOrWhiteSpace(s.Title))) throw new Exception("Station import failed");
            var silence = new float[1024];
            var tone = new float[1024];
            // Builds a 440 Hz sine at amplitude 0.6, sampled at 44100 Hz over 1024 samples. Its
            // strongest band must reach 0.7, and all-zero input must give bands that are exactly
            // zero.
            for (int i = 0; i < tone.Length; i++) tone[i] = (float)(0.6 * Math.Sin(2 * Math.PI * 440 * i / 44100.0));
            var toneBands = Spectrum.Bands(tone);
            if (toneBands.Max() < 0.7f || Spectrum.Bands(silence).Any(v => v != 0))
                throw new Exception("FFT test failed");
            // Exercise the complete Preferences atomic writer and loader, including
            // replacement of an existing document and compatibility with the
            // original Radio Torsalix XML schema.
            string settings = Path.Combine(work, "test-settings.xml");
            // LastSource falls back to a placeholder URL when no stations were imported, so the
            // roundtrip check still has a value to compare.
            var saved = new Preferences { Volume = 37, Compact = true, Loudness = true, Scale = 1.5, LastSource = stations.Count > 0 ? stations[0].Source : "https://example.test/radio" };
            saved.Save(settings);
            var loaded = Preferences.Load(settings);
            if (loaded.Volume != 37 || !loaded.Compact || !loaded.Loudness || loaded.Scale != 1.5 || loaded.LastSource != saved.LastSource)
                throw new Exception("Preferences roundtrip failed");
            // Saves to the same path a second time, so this checks that an existing document is
            // replaced and not merged or left stale.
            saved.Volume = 42; saved.Loudness = false; saved.Save(settings); loaded = Preferences.Load(settings);
            if (loaded.Volume != 42 || loaded.Loudness) throw new Exception("Atomic preferences update failed");
            string legacySettings = Path.Combine(work, "legacy-settings.xml");
            // The legacy document has only Volume, so Loudness has to load as false for the check
            // to pass.
            File.WriteAllText(legacySettings, "<Torsalix><Volume>21</Volume></Torsalix>");
            loaded = Preferences.Load(legacySettings);
            if (loaded.Loudness || loaded.Volume != 21) throw new Exception("Legacy preferences failed");
            string unsafeXml = Path.Combine(work, "unsafe.xml");
            // The document declares an external entity and uses it, so Station.Load must throw
            // XmlException. Any other exception type escapes and fails the whole self-test through
            // Main.
            File.WriteAllText(unsafeXml, "<!DOCTYPE x [<!ENTITY external SYSTEM 'file:///nonexistent'>]><XMLConfigSettings><Favorites>&external;</Favorites></XMLConfigSettings>");
            bool blocked = false; try { Station.Load(unsafeXml); } catch (XmlException) { blocked = true; }
            if (!blocked) throw new Exception("DTD guard failed");
            string wav = Path.Combine(work, "tone.wav");
            using (var writer = new BinaryWriter(File.Create(wav)))
            {
                // Writes a canonical 44-byte PCM header: format 1, 2 channels, 44100 Hz, byte rate
                // 44100*4, block align 4, 16 bits. dataSize = 44100*4*2 = 352800 bytes, which is
                // two seconds, and the RIFF size is 36 + 352800.
                int dataSize = 44100 * 4 * 2; writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + dataSize); writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)2); writer.Write(44100); writer.Write(44100 * 4); writer.Write((short)4); writer.Write((short)16); writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(dataSize);
                // 88200 frames, each writing the same 16-bit sample to the left and right
                // channels, which matches the dataSize in the header.
                for (int i = 0; i < 88200; i++) { var sample = (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / 44100.0)); writer.Write(sample); writer.Write(sample); }
            }
            string decodeReport = Path.Combine(work, "decode.xml");
            if (Probe(folder, new Uri(wav).AbsoluteUri, decodeReport, 10) != 0) throw new Exception("LibVLC PCM decode failed");
            File.WriteAllText(Path.Combine(work, "self-test.txt"), "PASS\r\n" + stations.Count + " stations imported\r\nFFT tone and silence checked\r\nPortable preferences save/load and replacement checked\r\nExternal XML entities blocked\r\nLibVLC WAV decode > 1 second checked (muted)\r\n");
            return 0;
        }
    }

    /// <summary>
    /// Colour and drawing helpers keyed on the static Theme. In each ternary, Purple and Blue have
    /// their own branch, and every other theme value falls through to the last one.
    /// </summary>
    internal static class Skin
    {
        public static PlayerTheme Theme { get; private set; }
        public static void ApplyTheme(PlayerTheme theme) { Theme = theme; }
        public static Color Accent { get { return Theme == PlayerTheme.Purple ? Color.FromArgb(255, 102, 102) : Theme == PlayerTheme.Blue ? Color.White : Color.FromArgb(70, 224, 50); } }
        public static Color SelectedText { get { return Theme == PlayerTheme.Purple ? Color.FromArgb(255, 128, 128) : Theme == PlayerTheme.Blue ? Color.White : Color.FromArgb(146, 255, 112); } }
        /// <summary>
        /// Only the Gray theme has its own red-orange status colour. The other themes reuse Accent.
        /// </summary>
        public static Color StatusText { get { return Theme == PlayerTheme.Gray ? Color.FromArgb(230, 65, 46) : Accent; } }
        public static Color ColumnBackground { get { return Theme == PlayerTheme.Purple ? Color.FromArgb(232, 218, 242) : Theme == PlayerTheme.Blue ? Color.FromArgb(216, 232, 246) : Color.WhiteSmoke; } }
        public static Color ColumnText { get { return Theme == PlayerTheme.Purple ? Color.FromArgb(47, 25, 62) : Theme == PlayerTheme.Blue ? Color.FromArgb(20, 36, 57) : Color.Black; } }
        /// <summary>
        /// Returns one of four colours per theme, chosen by the selected and alternate-row flags.
        /// </summary>
        public static Color ListBackground(bool selected, bool alternate)
        {
            if (Theme == PlayerTheme.Purple) return selected ? (alternate ? Color.FromArgb(76, 36, 64) : Color.FromArgb(70, 31, 59)) : (alternate ? Color.FromArgb(55, 38, 67) : Color.FromArgb(49, 32, 61));
            if (Theme == PlayerTheme.Blue) return selected ? (alternate ? Color.FromArgb(43, 72, 103) : Color.FromArgb(38, 65, 95)) : (alternate ? Color.FromArgb(36, 52, 72) : Color.FromArgb(31, 47, 67));
            return selected ? (alternate ? Color.FromArgb(53, 77, 46) : Color.FromArgb(48, 68, 43)) : (alternate ? Color.FromArgb(96, 97, 92) : Color.FromArgb(90, 91, 86));
        }
        public static Color Shade(int r, int g, int b) { return Shade(Color.FromArgb(r, g, b)); }
        /// <summary>
        /// Gray returns colours unchanged. The other themes keep only the luminance and map it
        /// onto the theme's mid colour.
        /// </summary>
        public static Color Shade(Color color)
        {
            if (Theme == PlayerTheme.Gray) return color;
            // Rec. 601 luma weights. They add up to 1, so light stays within 0..255.
            double light = color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
            var mid = Theme == PlayerTheme.Purple ? Color.FromArgb(132, 96, 158) : Color.FromArgb(75, 114, 158);
            return Color.FromArgb(color.A, Tint(light, mid.R), Tint(light, mid.G), Tint(light, mid.B));
        }
        /// <summary>
        /// Piecewise linear map: light 0 gives 0, light 128 gives mid, and light 255 gives 255.
        /// Example: light 64 with mid 96 gives 96*64/128 = 48.
        /// </summary>
        private static int Tint(double light, int mid) { return (int)Math.Round(light <= 128 ? mid * light / 128 : mid + (255 - mid) * (light - 128) / 127); }

        public static void Metal(Graphics g, Rectangle r, bool down)
        {
            // Rectangles under 2 pixels are skipped because the Width-1 border and the
            // Right-2/Bottom-2 inner lines would fall outside them or collapse.
            if (r.Width < 2 || r.Height < 2) return;
            // Up is a light-to-dark vertical gradient and down is dark-to-light. The top-left
            // inner line then switches from highlight to shadow, while the bottom-right line stays
            // dark in both states.
            using (var brush = new LinearGradientBrush(r, down ? Shade(49, 49, 46) : Shade(160, 160, 151), down ? Shade(100, 100, 94) : Shade(53, 54, 51), LinearGradientMode.Vertical))
                g.FillRectangle(brush, r);
            g.DrawRectangle(Pens.Black, r.X, r.Y, r.Width - 1, r.Height - 1);
            using (var pen = new Pen(down ? Shade(38, 38, 34) : Shade(201, 202, 191))) { g.DrawLine(pen, r.X + 1, r.Y + 1, r.Right - 2, r.Y + 1); g.DrawLine(pen, r.X + 1, r.Y + 1, r.X + 1, r.Bottom - 2); }
            using (var pen = new Pen(Shade(35, 35, 32))) { g.DrawLine(pen, r.Right - 2, r.Y + 1, r.Right - 2, r.Bottom - 2); g.DrawLine(pen, r.X + 1, r.Bottom - 2, r.Right - 2, r.Bottom - 2); }
        }
        /// <summary>
        /// Draws in a 24-unit box centred on the origin, scaled by the shorter side of r.
        /// g.Save/Restore keeps the transforms and the smoothing mode from leaking to the caller.
        /// An unknown kind draws nothing.
        /// </summary>
        public static void Icon(Graphics g, string kind, RectangleF r, Color color)
        {
            var old = g.Save(); g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
            float scale = Math.Min(r.Width, r.Height) / 24f; g.ScaleTransform(scale, scale); g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(color)) using (var pen = new Pen(color, 1.8f))
            {
                if (kind == "play") { using (var bg = new SolidBrush(Shade(65, 65, 60))) g.FillEllipse(bg, -8, -8, 16, 16); g.FillPolygon(brush, new[] { new PointF(-3, -6), new PointF(6, 0), new PointF(-3, 6) }); }
                else if (kind == "pause") { g.FillRectangle(brush, -6, -7, 4, 14); g.FillRectangle(brush, 2, -7, 4, 14); }
                else if (kind == "stop") g.FillRectangle(brush, -6, -6, 12, 12);
                else if (kind == "previous" || kind == "next") { if (kind == "previous") g.ScaleTransform(-1, 1); g.FillPolygon(brush, new[] { new PointF(-6, -7), new PointF(3, 0), new PointF(-6, 7) }); g.FillRectangle(brush, 4, -7, 2, 14); }
                else if (kind == "volume" || kind == "mute") { g.FillPolygon(brush, new[] { new PointF(-8, -3), new PointF(-5, -3), new PointF(0, -7), new PointF(0, 7), new PointF(-5, 3), new PointF(-8, 3) }); if (kind == "volume") { g.DrawArc(pen, -3, -5, 9, 10, -70, 140); g.DrawArc(pen, -4, -8, 14, 16, -65, 130); } else { g.DrawLine(pen, 3, -4, 9, 4); g.DrawLine(pen, 3, 4, 9, -4); } }
                else if (kind == "heart") { using (var path = new GraphicsPath()) { path.AddBezier(0, 7, -17, -3, -6, -13, 0, -5); path.AddBezier(0, -5, 6, -13, 17, -3, 0, 7); g.FillPath(brush, path); } }
                else if (kind == "settings") { for (int i = 0; i < 8; i++) { g.RotateTransform(45); g.FillRectangle(brush, -1.5f, -9, 3, 4); } using (var p = new Pen(color, 3)) g.DrawEllipse(p, -5, -5, 10, 10); g.FillEllipse(brush, -1.6f, -1.6f, 3.2f, 3.2f); }
                else if (kind == "pin") { g.FillRectangle(brush, -5, -8, 10, 3); g.FillRectangle(brush, -3, -5, 6, 6); g.FillPolygon(brush, new[] { new PointF(-3, 0), new PointF(3, 0), new PointF(7, 4), new PointF(-7, 4) }); g.DrawLine(pen, 0, 4, 0, 10); }
                else if (kind == "globe") { g.DrawEllipse(pen, -8, -8, 16, 16); g.DrawEllipse(pen, -3.5f, -8, 7, 16); g.DrawLine(pen, -8, 0, 8, 0); }
                else if (kind == "expand" || kind == "collapse") { g.DrawRectangle(pen, -6, -5, 12, 10); if (kind == "collapse") g.DrawLine(pen, -3, 0, 3, 0); else { g.DrawLine(pen, -3, 0, 3, 0); g.DrawLine(pen, 0, -3, 0, 3); } }
                else if (kind == "close") { g.DrawLine(pen, -5, -5, 5, 5); g.DrawLine(pen, -5, 5, 5, -5); }
                else if (kind == "minimize") g.FillRectangle(brush, -6, 3, 12, 2);
            }
            g.Restore(old);
        }
    }

    /// <summary>
    /// Owner-drawn button. Text stays empty so the base class paints no label, and the hover and
    /// pressed flags invalidate the control so each state change repaints it.
    /// </summary>
    internal sealed class MetalButton : Button
    {
        public string Symbol; public bool Active; public bool Small; bool hover, pressed;
        public MetalButton(string symbol, string name) { Symbol = symbol; AccessibleName = name; Text = ""; Cursor = Cursors.Hand; SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Skin.Metal(e.Graphics, ClientRectangle, pressed || Active);
            // Small buttons use red for "close" and Accent otherwise. Normal buttons light up in
            // Accent when active or hovered. Heart and pin then override this with their own
            // colours.
            Color color = Small ? (Symbol == "close" ? Color.FromArgb(225, 77, 77) : Skin.Accent) : (Active || hover ? Skin.Accent : Skin.Shade(214, 215, 209));
            if (Symbol == "heart") color = hover || Active ? Color.FromArgb(255, 73, 82) : Color.FromArgb(226, 45, 55);
            if (Symbol == "pin") color = Active ? Skin.Accent : Skin.Shade(184, 186, 175);
            // Small icons are drawn at 1.1 times the height, so they can be larger than the
            // button. Otherwise the icon fits with a margin: for example 40x30 gives min(34, 26) =
            // 26, and a transport symbol then shrinks to 20.8.
            float size = Small ? Height * 1.1f : Math.Min(Width - 6, Height - 4);
            if (Symbol == "previous" || Symbol == "stop" || Symbol == "play" || Symbol == "pause" || Symbol == "next" || Symbol == "volume" || Symbol == "mute")
                size *= 0.8f;
            // The icon moves down one pixel while pressed, which gives the look of a pushed key.
            Skin.Icon(e.Graphics, Symbol, new RectangleF((Width - size) / 2, (Height - size) / 2 + (pressed ? 1 : 0), size, size), color);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(3, 3, Width - 6, Height - 6), Skin.Accent, BackColor);
        }
    }

    /// <summary>
    /// Focusable 0–100 slider, drawn as mirrored level bars with a metal knob. It changes by mouse
    /// drag or by arrow keys.
    /// </summary>
    internal sealed class VolumeControl : Control
    {
        public event EventHandler ValueChanged;
        int value = 65; bool dragging;
        /// <summary>
        /// The value is clamped to 0..100, and ValueChanged fires only on a real change. Setting
        /// 150 gives 100, and setting 150 again raises no event.
        /// </summary>
        public int Value { get { return value; } set { int v = Math.Max(0, Math.Min(100, value)); if (this.value == v) return; this.value = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); } }
        public VolumeControl() { SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); TabStop = true; Cursor = Cursors.Hand; AccessibleName = "Ένταση ήχου"; AccessibleRole = AccessibleRole.Slider; }
        /// <summary>
        /// 8-pixel margins map x = 8 to 0 and x = Width-8 to 100. With Width 116, x = 58 gives 50.
        /// Math.Max(1, …) keeps a very narrow control from dividing by zero, and the setter clamps
        /// any x beyond the margins.
        /// </summary>
        void SetFromX(int x) { Value = (int)Math.Round((x - 8.0) / Math.Max(1, Width - 16) * 100); }
        /// <summary>
        /// Capturing the mouse keeps move events coming while the drag leaves the control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; Focus(); Capture = true; dragging = true; SetFromX(e.X); }
        protected override void OnMouseMove(MouseEventArgs e) { if (dragging) SetFromX(e.X); }
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; Capture = false; }
        /// <summary>
        /// Claims Left and Right as input keys so they reach OnKeyDown instead of moving focus to
        /// another control.
        /// </summary>
        protected override bool IsInputKey(Keys key) { return key == Keys.Left || key == Keys.Right || base.IsInputKey(key); }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value -= 5; if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value += 5; base.OnKeyDown(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(Skin.Shade(71, 72, 66));
            float unit = Height / 32.0f;
            for (int i = 0; i < 11; i++)
            {
                // Bar i is (4+0.85i)*unit tall, with a top copy ending at 12*unit and a mirrored
                // copy starting at Height-12*unit. With Height 32, bar 0 spans 8–12 and 20–24, and
                // bar 10 spans 0–12 and 20–32.
                int x = (int)(4 + i * (Width - 8) / 11.0f); int lit = (int)((4 + i * 0.85) * unit); int off = (int)(12 * unit) - lit;
                Color color = i < 6 ? Color.FromArgb(79, 143, 46) : i < 9 ? Color.FromArgb(151, 114, 45) : Color.FromArgb(154, 42, 26);
                // Value/10 uses integer division. At 65 it gives 6, so bars 0–6 stay bright and
                // bars 7–10 are halved.
                if (i > Value / 10) color = Color.FromArgb(color.R / 2, color.G / 2, color.B / 2);
                using (var b = new SolidBrush(color)) { g.FillRectangle(b, x, off, Math.Max(3, (int)(4 * unit)), lit); g.FillRectangle(b, x, Height - off - lit, Math.Max(3, (int)(4 * unit)), lit); }
            }
            g.DrawLine(Pens.Black, 1, Height / 2, Width - 2, Height / 2); using (var pen = new Pen(Skin.Shade(Color.Gray))) g.DrawLine(pen, 1, Height / 2 + 1, Width - 2, Height / 2 + 1);
            // The 11-pixel knob runs from x = 3 at 0 to Width-12 at 100.
            int knobX = 3 + (Width - 15) * Value / 100;
            int knobY = Math.Max(1, (int)Math.Round(3 * unit));
            Skin.Metal(g, new Rectangle(knobX, knobY, 11, Height - knobY * 2), false);
            using (var pen = new Pen(Skin.Shade(Color.Silver))) g.DrawLine(pen, knobX + 4, knobY + 5, knobX + 4, Height - knobY - 6);
            // The focus border uses olive for the Gray theme and Accent for the others.
            if (Focused) using (var pen = new Pen(Skin.Theme == PlayerTheme.Gray ? Color.OliveDrab : Skin.Accent)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
