/*
 * Runs a borderless internet radio player window. It loads preferences and favorite stations from
 * the application folder and lays out its controls over a fixed design grid scaled by the chosen
 * size. It drives an AudioEngine through async commands that hold a one-slot semaphore and check a
 * shared version counter, so a newer start, stop or close makes older pending commands drop out. A
 * 40 ms timer reads the engine state to set the status text, animates the spectrum bars and
 * repaints only the changing regions, which OnPaint draws in design coordinates under a scale
 * transform. Minimizing hides the window to a tray icon, and closing first saves settings and
 * disposes the engine, then closes for real.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Torsalix {
    /// <summary>
    /// Registered as a message filter at the end of the constructor and removed in Dispose, so
    /// PreFilterMessage sees wheel messages for the whole UI thread while the form lives.
    /// </summary>
    sealed class PlayerForm : Form, IMessageFilter {
        /// <summary>
        /// ReleaseCapture and SendMessage are called only together, in OnMouseDown, for a left
        /// press on the top strip outside the logo.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Used by PreFilterMessage to find the native window under the wheel position and decide
        /// whether it belongs to this form.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
        private readonly string folder;
        private readonly string settingsPath;
        /// <summary>
        /// Loaded once in the constructor and changed in place by every setting action; it is
        /// written to settingsPath only in ClosingPlayer.
        /// </summary>
        private readonly Preferences settings;
        /// <summary>
        /// After an add or remove, the contents are replaced with Clear and AddRange rather than
        /// swapping the list, so every lambda that reads this field sees the new contents.
        /// </summary>
        private readonly List<Station> stations;
        private readonly StationList list = new StationList();
        private readonly ComboBox filter = new ComboBox();
        private readonly ContextMenuStrip settingsMenu = new ContextMenuStrip { ShowItemToolTips = false };
        private readonly ContextMenuStrip trayMenu = new ContextMenuStrip { ShowItemToolTips = false };
        private readonly ContextMenuStrip stationMenu = new ContextMenuStrip { ShowItemToolTips = false };
        /// <summary>
        /// Set by ShowStationMenu and read by the remove item; it is null when the right-click hit
        /// no row.
        /// </summary>
        private Station stationMenuTarget;
        private readonly NotifyIcon trayIcon = new NotifyIcon();
        private readonly Dictionary<string, MetalButton> buttons = new Dictionary<string, MetalButton>();
        private readonly VolumeControl volume = new VolumeControl();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// One-slot semaphore: play, stop, pause, loudness, the timeout stop in OnTick and the
        /// final Dispose each hold it, so only one engine call runs at a time.
        /// </summary>
        private readonly SemaphoreSlim audioCommands = new SemaphoreSlim(1, 1);
        private AudioEngine audio;
        private StationSearchPopup stationSearch;
        private bool logoPressed;
        private Station current;
        /// <summary>
        /// OnPaint compares message with the literal live and stop texts, so rewording those
        /// statuses means changing the comparisons too.
        /// </summary>
        private string message = "Έτοιμο", track = "", fatalError = "";
        /// <summary>
        /// desiredPlaying is what the user asked for, switching is true while a start or stop is
        /// pending, shuttingDown is set once in ClosingPlayer and blocks most actions, and
        /// allowClose lets the second Close pass.
        /// </summary>
        private bool desiredPlaying, paused, switching, shuttingDown, allowClose;
        private bool loudnessChanging;
        /// <summary>
        /// Each start or stop increments commandVersion, and so does closing; a pending command
        /// compares the number it took with the current one to learn it was superseded. sortColumn
        /// -1 means unsorted, and wheelRemainder keeps partial wheel deltas.
        /// </summary>
        private int commandVersion, tick, sortColumn = -1, wheelRemainder;
        private bool sortDescending;
        /// <summary>
        /// The LED shows the volume instead of the track until this UTC time, set 1.8 s after each
        /// change.
        /// </summary>
        private DateTime volumeDisplayUntil;
        /// <summary>
        /// requestedAt starts the 25-second no-sound timeout in OnTick; playingAt stays MinValue
        /// until the first tick that sees the station live.
        /// </summary>
        private DateTime requestedAt, playingAt;
        private long lastFrames;
        /// <summary>
        /// 24 bands; each tick bars move toward the latest levels and peaks fall behind them, and
        /// OnPaint draws each bar as up to 12 dots.
        /// </summary>
        private readonly float[] bars = new float[24], peaks = new float[24];
        /// <summary>
        /// Client size divided by the design canvas (550 wide, 108 or 398 high), set in
        /// LayoutPlayer and used by Scaled, OnPaint's transform and the mouse hit tests.
        /// </summary>
        private float factorX = 1f, factorY = 1f;
        private Font smallFont, ledFont, brandFont;

        /// <summary>
        /// The engine is created only in the Shown handler, so until then audio is null and every
        /// playback command returns early.
        /// </summary>
        public PlayerForm(string appFolder) {
            folder = appFolder;
            settingsPath = Path.Combine(folder, "Torsalix.settings.xml");
            settings = Preferences.Load(settingsPath);
            stations = Station.Load(Path.Combine(folder, "Favorites.xml"));

            Text = "Torsalix"; Name = "Torsalix"; AccessibleName = "Torsalix radio player";
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off; all sizing comes from settings.Scale through LayoutPlayer.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true; KeyPreview = true; BackColor = Color.FromArgb(71, 72, 66);
            // With no taskbar button, the tray icon is the way back after the window hides.
            MaximizeBox = false; ShowInTaskbar = false; Icon = Program.LoadIcon();

            trayIcon.Icon = Icon; trayIcon.Text = "";
            trayMenu.Items.Add("Εμφάνιση Torsalix", null, (s, e) => RestoreFromTray());
            trayMenu.Items.Add(new ToolStripSeparator());
            // Exit goes through Close, and so through ClosingPlayer's save and shutdown sequence.
            trayMenu.Items.Add("Έξοδος", null, (s, e) => Close());
            trayIcon.ContextMenuStrip = trayMenu; trayIcon.MouseClick += (sender, e) => {
                if (e.Button == MouseButtons.Left) RestoreFromTray();
            };
            // The key strings are also used by Place and the buttons lookups, so each key must
            // match exactly.
            AddButton("min", "minimize", "Ελαχιστοποίηση στα κρυφά εικονίδια", MinimizeToTray);
            AddButton("pin", "pin", "Πάντα στο προσκήνιο", ToggleOnTop);
            AddButton("close", "close", "Κλείσιμο Torsalix", () => Close());
            AddButton("prev", "previous", "Προηγούμενος σταθμός (Alt + ←)", () => Step(-1));
            AddButton("stop", "stop", "Διακοπή (S)", StopPlayback);
            AddButton("play", "play", "Αναπαραγωγή / παύση (Space)", () => TogglePlayback());
            AddButton("next", "next", "Επόμενος σταθμός (Alt + →)", () => Step(1));
            AddButton("favorites", "heart", "Άνοιγμα / κλείσιμο λίστας σταθμών (F2)", () => ToggleMode());
            AddButton("settings", "settings", "Ρυθμίσεις", ShowSettings);
            AddButton("website", "globe", "Άνοιγμα torsalix.example", OpenWebsite);
            AddButton("mute", "volume", "Σίγαση (M)", ToggleMute);
            MetalButton min = buttons["min"], pin = buttons["pin"], close = buttons["close"];
            close.Small = min.Small = pin.Small = true;

            Controls.Add(list); Controls.Add(filter); Controls.Add(volume);
            // A press on any of these controls closes the station search popup.
            volume.MouseDown += (s, e) => DismissStationSearch();
            list.MouseDown += (s, e) => DismissStationSearch();
            filter.MouseDown += (s, e) => DismissStationSearch();
            filter.DropDownStyle = ComboBoxStyle.DropDownList; filter.AccessibleName = "Φίλτρο σταθμών";
            // RefreshList filters by index, and indexes 1 and 2 also compare each station's
            // Country with the item text, so the order and those two texts must stay as they are.
            filter.Items.AddRange(new object[] { "Όλοι οι σταθμοί", "Greece", "USA", "Rock / Metal", "70s / 80s / 90s" });
            filter.SelectedIndex = 0; filter.SelectedIndexChanged += (s, e) => RefreshList();
            // A double-click on empty space below the rows does nothing.
            list.MouseDoubleClick += (sender, e) => { if (e.Button == MouseButtons.Left && list.GetItemAt(e.X, e.Y) != null) PlaySelected(); };
            stationMenu.Items.Add("Αφαίρεση σταθμού από τη λίστα", null, (sender, e) => RemoveFavorite(stationMenuTarget));
            // A right-click on empty space passes null, which only closes the station menu.
            list.MouseUp += (sender, e) => {
                if (e.Button != MouseButtons.Right) return;
                ShowStationMenu(list.GetItemAt(e.X, e.Y), e.Location);
            };
            list.KeyDown += (sender, e) => {
                // The Apps key or Shift+F10 opens the menu below the selected row at x 16; with no
                // selection it just closes the menu.
                if (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift)) {
                    ListViewItem item = list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null;
                    ShowStationMenu(item, item == null ? Point.Empty : new Point(16, item.Bounds.Bottom));
                    e.Handled = true; e.SuppressKeyPress = true;
                }
            };
            list.KeyDown += (sender, e) => {
                if (e.KeyCode == Keys.Return) { PlaySelected(); e.Handled = true; e.SuppressKeyPress = true; }
            };
            // Clicking the same column again flips the order, and a new column starts ascending:
            // title, title, country gives ascending, descending, then ascending by country.
            list.ColumnClick += (sender, e) => {
                sortDescending = sortColumn == e.Column && !sortDescending;
                sortColumn = e.Column;
                RefreshList();
            };

            // A volume change goes to the settings and, once it exists, to the engine, and shows
            // the value on the LED for 1.8 s.
            volume.Value = settings.Volume; volume.ValueChanged += (s, e) => {
                settings.Volume = volume.Value;
                if (audio != null) audio.Volume = settings.Volume;
                volumeDisplayUntil = DateTime.UtcNow.AddMilliseconds(1800d);
                UpdateVolumeDescription();
                Invalidate();
            };
            UpdateVolumeDescription();
            // LayoutPlayer must run before the position check below, because that check uses Width
            // and Height, which LayoutPlayer sets.
            TopMost = settings.AlwaysOnTop; ApplyTheme(settings.Theme); RefreshList(); LayoutPlayer();
            // int.MinValue marks that no position was saved, and the window stays centered.
            if (settings.X != int.MinValue) {
                Rectangle desired = new Rectangle(settings.X, settings.Y, Width, Height);
                // The saved position is used only if some screen's working area shows at least
                // min(200, width) by 60 pixels of the window; a 549-wide window with only 150
                // pixels on any screen starts centered instead.
                if (Screen.AllScreens.Any(s => Rectangle.Intersect(s.WorkingArea, desired).Width >= Math.Min(200, Width) && Rectangle.Intersect(s.WorkingArea, desired).Height >= 60)) {
                    StartPosition = FormStartPosition.Manual; Location = new Point(settings.X, settings.Y);
                }
            }
            // 40 ms gives 25 ticks per second, so tick % 25 runs about once a second and tick % 10
            // every 0.4 s.
            timer.Interval = 40; timer.Tick += OnTick; timer.Start();
            Shown += (s, e) => {
                trayIcon.Visible = true;
                try {
                    // If this constructor or the calls after it throw, audio can be left null and
                    // playback commands keep returning early.
                    audio = new AudioEngine(Path.Combine(folder, "runtime"));
                    audio.Volume = settings.Volume;
                    audio.SetLoudness(settings.Loudness);
                    // The last station resumes only if it is still among the favorites; its row is
                    // selected and scrolled into view first.
                    Station station = stations.FirstOrDefault(item => item.Source == settings.LastSource);
                    if (station != null) {
                        foreach (ListViewItem item in list.Items) item.Selected = ((Station)item.Tag).Source == station.Source;
                        if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
                        StartStation(station);
                    }
                } catch (Exception ex) {
                    // fatalError keeps the engine's message and the status shows an audio error.
                    fatalError = ex.Message; message = "Σφάλμα ήχου";
                    MessageBox.Show(this, ex.Message + "\r\n\r\nΚράτησε τον φάκελο runtime δίπλα στο Torsalix.exe.", "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                list.Focus();
            };
            FormClosing += ClosingPlayer;
            Application.AddMessageFilter(this);
        }

        /// <summary>
        /// Popups and menus are closed first because hiding the form leaves them on screen. The
        /// state returns to Normal so that RestoreFromTray shows a normal window.
        /// </summary>
        private void MinimizeToTray() {
            if (shuttingDown) return;
            DismissStationSearch();
            stationMenu.Close();
            settingsMenu.Close();
            Hide();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Ignored after shutdown starts or once the form is disposed, because a tray click can
        /// still arrive then.
        /// </summary>
        private void RestoreFromTray() {
            if (shuttingDown || IsDisposed) return;
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
        }

        /// <summary>
        /// A minimize from the system becomes a hide to the tray; the shuttingDown check stops this
        /// during close.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (IsHandleCreated && WindowState == FormWindowState.Minimized && !shuttingDown) {
                MinimizeToTray();
            }
        }

        private void UpdateVolumeDescription() {
            volume.AccessibleName = "Ένταση: " + volume.Value + "% — ροδέλα πάνω / κάτω";
        }

        /// <summary>
        /// Returning true swallows the wheel message and turns it into volume steps. Returning
        /// false lets it through to the list, an open filter drop-down, or windows outside the
        /// form.
        /// </summary>
        public bool PreFilterMessage(ref Message m) {
            const int mouseWheel = 0x020A;
            if (m.Msg != mouseWheel || shuttingDown || IsDisposed || !Visible) return false;

            long packedLocation = m.LParam.ToInt64();
            // lParam holds screen coordinates as two signed 16-bit halves. The short casts keep
            // negative coordinates on monitors left of or above the primary one. Mono puts the
            // position relative to the client area there, so under Mono the pointer is read.
            Point location = Type.GetType("Mono.Runtime") != null ? Control.MousePosition : new Point(unchecked((short)packedLocation), unchecked((short)(packedLocation >> 16)));
            Control hovered = Control.FromChildHandle(WindowFromPoint(location));
            // The wheel counts only when the window under the pointer is a control of this form
            // and the point lies inside its client area.
            if (hovered == null || hovered.FindForm() != this || !RectangleToScreen(ClientRectangle).Contains(location))
                return false;
            if ((list.Visible && list.RectangleToScreen(list.ClientRectangle).Contains(location)) || filter.DroppedDown)
                return false;

            // The wheel delta is the signed high word of wParam, 120 per notch. Three messages of
            // 40 build up to 120 and give one step of +5; with -130 the step is -1 and -10 stays
            // for later.
            wheelRemainder += unchecked((short)(m.WParam.ToInt64() >> 16));
            int steps = wheelRemainder / 120;
            wheelRemainder %= 120;
            if (steps != 0) volume.Value += steps * 5;
            return true;
        }
        private void ToggleOnTop() { settings.AlwaysOnTop = !settings.AlwaysOnTop; TopMost = settings.AlwaysOnTop; UpdateOnTopButton(); }
        /// <summary>
        /// The Gray theme gets fixed list and filter colors while the other themes take them from
        /// Skin; Invalidate(true) repaints the child controls too.
        /// </summary>
        private void ApplyTheme(PlayerTheme theme) {
            settings.Theme = theme; Skin.ApplyTheme(theme);
            BackColor = Skin.Shade(71, 72, 66);
            list.BackColor = theme == PlayerTheme.Gray ? Color.FromArgb(92, 93, 89) : Skin.ListBackground(false, false); list.ForeColor = Skin.Accent;
            filter.BackColor = theme == PlayerTheme.Gray ? SystemColors.Window : Skin.ColumnBackground;
            filter.ForeColor = theme == PlayerTheme.Gray ? SystemColors.WindowText : Skin.ColumnText;
            if (stationSearch != null) stationSearch.ApplyTheme();
            Invalidate(true);
        }

        /// <summary>
        /// Acts as a toggle: a visible popup is closed, otherwise any old popup is disposed and a
        /// new one is built. It opens above the window if there is room for the minimum height or
        /// more room than below. At scale 1, with 100 px above and 500 below, it opens below at 365
        /// px; with 300 above it opens above at 300 px.
        /// </summary>
        private void ShowStationSearch() {
            if (shuttingDown) return;
            if (stationSearch != null && stationSearch.Visible) { stationSearch.Close(); return; }
            if (stationSearch != null) stationSearch.Dispose();
            settingsMenu.Close(); stationMenu.Close();
            Rectangle desktop = Screen.FromControl(this).WorkingArea;
            int panelHeight = (int)Math.Round(365 * settings.Scale);
            int minimumHeight = (int)Math.Round(240 * settings.Scale);
            int above = Math.Max(0, Top - desktop.Top);
            int below = Math.Max(0, desktop.Bottom - Bottom);
            bool openAbove = above >= minimumHeight || above >= below;
            int available = openAbove ? above : below;
            int height = Math.Min(panelHeight, Math.Max(minimumHeight, available));
            height = Math.Min(height, desktop.Height);
            int top = openAbove ? Top - height : Bottom;
            // Clamps the popup inside the working area when neither side had room for its height.
            top = Math.Max(desktop.Top, Math.Min(top, desktop.Bottom - height));
            stationSearch = new StationSearchPopup(Width, height, AddStationFromSearch);
            stationSearch.Closed += (s, e) => TakeBackFocus();
            stationSearch.Show(this, PointToClient(new Point(Left, top)));
            // SetBounds after Show puts the popup exactly at screen position (Left, top), as wide
            // as the player.
            stationSearch.SetBounds(Left, top, Width, height);
        }

        // Mono leaves its keyboard focus on a closed popup or message box, and the keys never reach
        // ProcessCmdKey, until a visible control of the player takes the focus back. Mono disables
        // the player while a message box is open.
        private void TakeBackFocus() { if (!ContainsFocus) (list.Visible ? (Control)list : volume).Focus(); }
        /// <summary>
        /// Mono disables the player while a message box is open, so the focus is taken back when it
        /// is enabled again.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            if (Enabled && !shuttingDown) TakeBackFocus();
        }

        private void DismissStationSearch() {
            if (stationSearch != null && stationSearch.Visible) stationSearch.Close();
        }

        /// <summary>
        /// Moving the window closes the search popup, which was placed against the window's old
        /// position.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e) {
            DismissStationSearch();
            base.OnLocationChanged(e);
        }

        /// <summary>
        /// Returns Station.Add's result to the popup. The filter is reset to all stations so the
        /// added one is listed, and its row is found with SameStation.
        /// </summary>
        private bool AddStationFromSearch(Station station) {
            if (shuttingDown) return false;
            List<Station> saved;
            bool added = Station.Add(Path.Combine(folder, "Favorites.xml"), station, out saved);
            stations.Clear(); stations.AddRange(saved);
            // Setting the index raises RefreshList only if it changes, so the explicit call below
            // rebuilds the list when it was already 0.
            filter.SelectedIndex = 0;
            RefreshList();
            foreach (ListViewItem item in list.Items) item.Selected = ((Station)item.Tag).SameStation(station);
            if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
            return added;
        }

        /// <summary>
        /// Selects only the row that was hit and focuses the list before showing the menu, so the
        /// remove item acts on the row the user sees selected.
        /// </summary>
        private void ShowStationMenu(ListViewItem item, Point location) {
            if (shuttingDown || item == null) { stationMenuTarget = null; stationMenu.Close(); return; }
            DismissStationSearch(); settingsMenu.Close();
            foreach (ListViewItem row in list.Items) row.Selected = row == item;
            item.Focused = true; list.Focus();
            stationMenuTarget = item.Tag as Station;
            stationMenu.Show(list, location);
        }

        /// <summary>
        /// The row at the old selected index is selected again, clamped to the new count: removing
        /// row 4 of 5 selects row 3. If Remove throws, the lists are left as they were and a
        /// message is shown.
        /// </summary>
        private void RemoveFavorite(Station station) {
            if (shuttingDown || station == null) return;
            int selectedIndex = list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : 0;
            try {
                List<Station> savedStations;
                Station.Remove(Path.Combine(folder, "Favorites.xml"), station, out savedStations);
                stations.Clear(); stations.AddRange(savedStations);
                // A removed last station is forgotten so that startup does not look for it.
                if (!stations.Any(s => s.Source == settings.LastSource)) settings.LastSource = "";
                RefreshList();
                if (list.Items.Count > 0) {
                    int next = Math.Min(selectedIndex, list.Items.Count - 1);
                    foreach (ListViewItem item in list.Items) item.Selected = item.Index == next;
                    list.Items[next].EnsureVisible();
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Δεν αφαιρέθηκε ο σταθμός.\r\n\r\n" + ex.Message, "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void UpdateOnTopButton() {
            buttons["pin"].Active = settings.AlwaysOnTop;
            buttons["pin"].AccessibleName = "Πάντα στο προσκήνιο: " + (settings.AlwaysOnTop ? "ενεργό" : "ανενεργό"); buttons["pin"].Invalidate();
        }
        /// <summary>
        /// Opening the site in the shell can fail, for example where no browser is registered; the
        /// error is shown and the player keeps running.
        /// </summary>
        private void OpenWebsite() { try { Process.Start(new ProcessStartInfo("https://torsalix.example/") { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, "Δεν ήταν δυνατό να ανοίξει το torsalix.example.\r\n\r\n" + ex.Message, "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Information); } }

        /// <summary>
        /// Each button click closes the search popup before its action runs.
        /// </summary>
        private void AddButton(string key, string symbol, string name, Action action) {
            MetalButton button = new MetalButton(symbol, name);
            button.Click += delegate { DismissStationSearch(); action(); };
            buttons[key] = button; Controls.Add(button);
        }

        /// <summary>
        /// Rounds the edges rather than the size, so touching design rectangles stay touching: at
        /// 1.25, x 9 and width 531 give left 11 and right 675, so width 664.
        /// </summary>
        private Rectangle Scaled(int x, int y, int w, int h) {
            int left = (int)Math.Round(x * factorX), top = (int)Math.Round(y * factorY);
            return new Rectangle(left, top, (int)Math.Round((x + w) * factorX) - left, (int)Math.Round((y + h) * factorY) - top);
        }
        private void Place(string key, int x, int y, int w, int h) { buttons[key].Bounds = Scaled(x, y, w, h); }

        /// <summary>
        /// With anchoredBottom the bottom edge stays put and the window grows or shrinks upward;
        /// going from compact to full at scale 1, the top moves to bottom - 393.
        /// </summary>
        private void LayoutPlayer(int? anchoredBottom = null) {
            DismissStationSearch();
            SuspendLayout();
            // The window is sized from 549 wide and 107 or 393 high, but the factors divide by 550
            // and 108 or 398, and the painted canvas is scaled to the client area by those
            // factors.
            const int designWidth = 549; int designHeight = settings.Compact ? 107 : 393;
            int designContent = settings.Compact ? 108 : 398; Size desiredSize = new Size(
                (int)Math.Round(designWidth * settings.Scale),
                (int)Math.Round(designHeight * settings.Scale));
            if (anchoredBottom.HasValue) SetBounds(Left, anchoredBottom.Value - desiredSize.Height, desiredSize.Width, desiredSize.Height);
            else ClientSize = desiredSize;
            factorX = ClientSize.Width / 550f; factorY = ClientSize.Height / (float)designContent;
            // The painted fonts stay at design pixel sizes because OnPaint scales the whole
            // drawing; they are rebuilt here and the old ones disposed.
            if (smallFont != null) { smallFont.Dispose(); ledFont.Dispose(); brandFont.Dispose(); }
            smallFont = new Font("Tahoma", 10.5f, FontStyle.Regular, GraphicsUnit.Pixel);
            ledFont = new Font("Consolas", 10.4f, FontStyle.Regular, GraphicsUnit.Pixel);
            brandFont = new Font("Tahoma", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
            int playerTop = settings.Compact ? 28 : 318;
            Place("min", 469, 7, 20, 12); Place("pin", 494, 7, 20, 12); Place("close", 519, 7, 20, 12);
            Place("prev", 8, playerTop + 8, 40, 31); Place("stop", 54, playerTop + 8, 40, 31); Place("play", 100, playerTop + 8, 40, 31); Place("next", 146, playerTop + 8, 40, 31);
            Place("favorites", 8, playerTop + 54, 51, 19); Place("settings", 72, playerTop + 54, 51, 19); Place("website", 136, playerTop + 54, 51, 19);
            Place("mute", 501, playerTop + 8, 40, 31); volume.Bounds = Scaled(375, playerTop + 8, 112, 31);
            list.Bounds = Scaled(9, 32, 531, 247);
            list.Visible = !settings.Compact;
            Font oldListFont = list.Font;
            // The list is a real control outside the paint transform, so its font is scaled by
            // factorY. The old font is disposed unless it is the shared default.
            list.Font = new Font("Tahoma", 11f * factorY, FontStyle.Regular, GraphicsUnit.Pixel);
            if (!ReferenceEquals(oldListFont, Control.DefaultFont)) oldListFont.Dispose();
            int[] columnWidths = { 266, 81, 81, 85 };
            for (int i = 0; i < columnWidths.Length; i++) list.Columns[i].Width = (int)(columnWidths[i] * factorX);
            if (list.SmallImageList != null) list.SmallImageList.Dispose();
            // A 1-pixel-wide image list serves only to set the row height, at least 16: at scale
            // 2, factorY is about 1.97, so rows are 35 px.
            list.SmallImageList = new ImageList { ImageSize = new Size(1, Math.Max(16, (int)(18 * factorY))) };
            filter.Bounds = Scaled(173, 291, 200, 22);
            filter.Visible = !settings.Compact;
            Font oldFilterFont = filter.Font;
            filter.Font = new Font("Tahoma", 10.5f * factorY, FontStyle.Regular, GraphicsUnit.Pixel);
            if (!ReferenceEquals(oldFilterFont, Control.DefaultFont)) oldFilterFont.Dispose();
            buttons["favorites"].Active = !settings.Compact;
            buttons["favorites"].AccessibleName = (settings.Compact ? "Άνοιγμα" : "Κλείσιμο") + " λίστας σταθμών (F2)";
            UpdateOnTopButton();
            ResumeLayout();
            Invalidate(true);
        }
        /// <summary>
        /// The bottom is read before the mode flips and passed on, so the window keeps its bottom
        /// edge; in full mode the selected row is scrolled back into view.
        /// </summary>
        internal void ToggleMode() {
            int bottom = Bottom;
            settings.Compact = !settings.Compact; LayoutPlayer(bottom);
            if (!settings.Compact && list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
        }

        /// <summary>
        /// After a size change the window is pushed back inside the working area; if it is wider
        /// than the area, the outer Max puts it at the left edge.
        /// </summary>
        private void ClampPosition() {
            Rectangle bounds = Screen.FromControl(this).WorkingArea;
            Left = Math.Max(bounds.Left, Math.Min(Left, bounds.Right - Width));
            Top = Math.Max(bounds.Top, Math.Min(Top, bounds.Bottom - Height));
        }
        /// <summary>
        /// Falls back from the selected row to the current station if it is a favorite, then to the
        /// last source, then to the first favorite; it is null only when there are no favorites.
        /// </summary>
        private Station Selected { get { return list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Station : (stations.FirstOrDefault(s => current != null && s.Source == current.Source) ?? stations.FirstOrDefault(s => s.Source == settings.LastSource) ?? stations.FirstOrDefault()); } }

        /// <summary>
        /// The selection is kept by Source across the rebuild, or the last source when nothing was
        /// selected; failing both, the first row is selected.
        /// </summary>
        private void RefreshList() {
            string selectedSource = list.SelectedItems.Count > 0 ? ((Station)list.SelectedItems[0].Tag).Source : settings.LastSource;
            IEnumerable<Station> rows = stations;
            if (filter.SelectedIndex == 1 || filter.SelectedIndex == 2) rows = rows.Where(s => s.Country == filter.Text);
            // Rock and metal match without regard to case in Genre plus Title; the decade filter
            // below uses a case-sensitive Contains.
            if (filter.SelectedIndex == 3) rows = rows.Where(s => (s.Genre + s.Title).IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0 || (s.Genre + s.Title).IndexOf("metal", StringComparison.OrdinalIgnoreCase) >= 0);
            if (filter.SelectedIndex == 4) rows = rows.Where(s => new[] { "70s", "80s", "90s" }.Any(word => (s.Genre + s.Title).Contains(word)));
            if (sortColumn >= 0) {
                // Sorts by the column's text with the default string comparer; any column index of
                // 3 or more sorts by Language.
                Func<Station, string> selector = s => sortColumn == 0 ? s.Title : sortColumn == 1 ? s.Country : sortColumn == 2 ? s.Genre : s.Language;
                rows = sortDescending ? rows.OrderByDescending(selector) : rows.OrderBy(selector);
            }
            list.BeginUpdate(); list.Items.Clear();
            foreach (Station station in rows) {
                ListViewItem item = new ListViewItem(new[] { station.Title, station.Country, station.Genre, station.Language });
                item.Tag = station; list.Items.Add(item);
                if (station.Source == selectedSource) item.Selected = true;
            }
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
            list.EndUpdate(); Invalidate();
        }

        private void PlaySelected() { Station station = Selected; if (station != null) StartStation(station); }
        /// <summary>
        /// Moves within the rows now shown, so filter and sort order apply, and wraps around: with
        /// 5 rows, +1 from row 4 gives (4+1+5)%5 = 0, and -1 from row 0 gives 4. A station that
        /// isn't listed starts from the first row, or the last when going back.
        /// </summary>
        private void Step(int step) {
            List<Station> visible = list.Items.Cast<ListViewItem>().Select(i => (Station)i.Tag).ToList();
            if (visible.Count == 0) return;
            int index = visible.FindIndex(s => s.Source == (current ?? Selected).Source);
            index = index < 0 ? (step > 0 ? 0 : visible.Count - 1) : (index + step + visible.Count) % visible.Count;
            foreach (ListViewItem item in list.Items) item.Selected = ((Station)item.Tag).Source == visible[index].Source;
            if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
            StartStation(visible[index]);
        }

        /// <summary>
        /// A repeat request for the station already connecting is ignored. A fade is asked for only
        /// when going from one playing station to another.
        /// </summary>
        private async void StartStation(Station station) {
            if (audio == null || shuttingDown || (switching && desiredPlaying && current != null && current.Source == station.Source)) return;
            bool fadeTransition = desiredPlaying && !paused && current != null && current.Source != station.Source;
            // Taking a new version before waiting lets any later command supersede this one; the
            // cancel delegate lets the engine see that while Play runs on a pool thread, read with
            // Volatile.Read.
            int version = ++commandVersion;
            current = station; desiredPlaying = true; paused = false; switching = true;
            // Clearing playingAt makes OnTick record the first live moment and the last source
            // again for this station.
            message = "Σύνδεση…"; track = ""; requestedAt = DateTime.UtcNow; playingAt = DateTime.MinValue;
            buttons["play"].Symbol = "pause"; buttons["play"].Active = true;
            list.PlayingSource = station.Source; list.Invalidate(); Invalidate(true);
            await audioCommands.WaitAsync();
            try {
                // A command that was superseded while it waited for the semaphore returns without
                // touching the engine.
                if (version != commandVersion) return;
                await Task.Run(() => audio.Play(station.Source, settings.Cache, fadeTransition, () => version != Volatile.Read(ref commandVersion)));
            } catch (Exception ex) {
                // Only the latest command may report an error or clear switching, so a stale
                // failure can't overwrite a newer state.
                if (version == commandVersion) { message = "Αδυναμία σύνδεσης"; track = ex.Message; desiredPlaying = false; }
            } finally {
                audioCommands.Release();
                if (version == commandVersion) switching = false;
            }
        }

        /// <summary>
        /// Updates the UI at once, then stops the engine under the semaphore; a newer command
        /// issued while it waits makes it skip the stop.
        /// </summary>
        private async void StopPlayback() {
            if (audio == null || shuttingDown) return;
            int version = ++commandVersion;
            desiredPlaying = false; paused = false; message = "Διακοπή"; track = ""; switching = true;
            buttons["play"].Symbol = "play"; buttons["play"].Active = false;
            list.PlayingSource = ""; list.Invalidate(); Invalidate(true);
            await audioCommands.WaitAsync();
            try {
                if (version != commandVersion) return;
                await Task.Run(() => audio.Stop());
            } finally {
                audioCommands.Release();
                if (version == commandVersion) switching = false;
            }
        }

        private async void TogglePlayback() {
            if (audio == null || shuttingDown) return;
            // With nothing playing, Space or the play button starts the selected station; during a
            // start or stop the toggle is ignored.
            if (!desiredPlaying) { PlaySelected(); return; }
            if (switching) return;
            bool shouldPause = !paused;
            // Pause does not take a new version. It reads the current one so that a start or stop
            // issued while it waits for the semaphore cancels it, and one issued while the engine
            // pauses keeps the state that it set.
            int version = commandVersion;
            await audioCommands.WaitAsync();
            try {
                if (version != commandVersion) return;
                await Task.Run(() => audio.Pause(shouldPause));
                // A start or stop issued while Pause ran has set its own state, so the pause
                // result is discarded.
                if (version != commandVersion) return;
                paused = shouldPause;
                buttons["play"].Symbol = paused ? "play" : "pause";
                buttons["play"].Invalidate();
            } finally {
                audioCommands.Release();
            }
        }

        /// <summary>
        /// Mute lives only in the engine; the settings don't store it.
        /// </summary>
        private void ToggleMute() {
            if (audio == null) return;
            audio.Muted = !audio.Muted;
            buttons["mute"].Symbol = audio.Muted ? "mute" : "volume";
            buttons["mute"].Active = audio.Muted; buttons["mute"].Invalidate();
        }
        /// <summary>
        /// Maps the engine state to the status while playing is wanted and no command is pending:
        /// pause for paused or state 4, live for state 3 once samples arrive, failure for state 6
        /// or 7 or 25 seconds with no samples, buffering for state 2, connecting otherwise.
        /// </summary>
        private void OnTick(object sender, EventArgs e) {
            if (shuttingDown) return;
            tick++;
            if (audio != null) {
                int state = audio.State;
                if (desiredPlaying && !switching) {
                    if (paused || state == 4) message = "Παύση";
                    else if (state == 3 && Interlocked.Read(ref audio.SampleFrames) > 0) { message = "LIVE"; if (playingAt == DateTime.MinValue) { playingAt = DateTime.UtcNow; if (stations.Any(s => s.Source == current.Source)) settings.LastSource = current.Source; } }
                    else if (state == 7 || state == 6 || ((DateTime.UtcNow - requestedAt).TotalSeconds > 25 && Interlocked.Read(ref audio.SampleFrames) == 0)) {
                        // On failure the UI flips to stopped at once, and the engine is stopped in
                        // the background.
                        message = "Ο σταθμός δεν ανταποκρίνεται"; desiredPlaying = false; buttons["play"].Symbol = "play"; buttons["play"].Active = false; buttons["play"].Invalidate(); list.PlayingSource = ""; list.Invalidate(); track = "Δοκίμασε ξανά ή επίλεξε άλλον σταθμό.";
                        // Waits for the semaphore on a pool thread and stops only if playing is
                        // still not wanted; a start made in between sets desiredPlaying again and
                        // the stop is skipped.
                        Task.Run(() => {
                            audioCommands.Wait();
                            try {
                                if (!desiredPlaying && !shuttingDown) audio.Stop();
                            } finally {
                                audioCommands.Release();
                            }
                        });
                    }
                    else message = state == 2 ? "Buffering…" : "Σύνδεση…";
                    // The track title is polled about once a second, and an empty title keeps the
                    // one shown before.
                    if (tick % 25 == 0 && desiredPlaying) { string now = audio.NowPlaying; if (!string.IsNullOrWhiteSpace(now)) track = now; }
                }
                // While not playing, the target is all zeros so the bars fall. A bar drops 0.045
                // per tick, about 0.9 s from full to empty; a peak drops 0.012, about 3.4 s, and
                // never sits below its bar.
                float[] target = desiredPlaying && !paused && !switching ? Spectrum.Bands(audio.Signal()) : new float[24];
                for (int i = 0; i < bars.Length; i++) { bars[i] = Math.Max(target[i], bars[i] - 0.045f); peaks[i] = Math.Max(bars[i], peaks[i] - 0.012f); }
                lastFrames = Interlocked.Read(ref audio.SampleFrames);
            }
            // Only the spectrum, the LED and, every tenth tick in full mode, the status strip are
            // repainted; these rectangles must match where OnPaint draws them.
            int top = settings.Compact ? 28 : 318;
            Invalidate(Scaled(208, top + 3, 135, 70));
            Invalidate(Scaled(366, top + 48, 177, 26));
            if (!settings.Compact && tick % 10 == 0) Invalidate(Scaled(7, 281, 535, 34));
        }

        /// <summary>
        /// Everything is drawn in design units on a 550-wide canvas, and the transform set first
        /// maps it to the client size.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); Graphics g = e.Graphics; g.ScaleTransform(factorX, factorY);
            const int designWidth = 550; int designContent = settings.Compact ? 108 : 398;
            using (var body = new LinearGradientBrush(new Rectangle(0, 0, designWidth, designContent), Skin.Shade(104, 104, 97), Skin.Shade(53, 54, 49), LinearGradientMode.Vertical)) g.FillRectangle(body, 0, 0, designWidth, designContent);
            // Faint horizontal lines every 3 design pixels over the body.
            for (int y = 2; y < designContent; y += 3) using (var pen = new Pen(Skin.Shade(Color.FromArgb(18, 202, 201, 188)))) g.DrawLine(pen, 3, y, 547, y);
            using (var bar = new LinearGradientBrush(new Rectangle(1, 4, 548, 17), Skin.Shade(104, 104, 99), Skin.Shade(41, 42, 39), LinearGradientMode.Vertical)) g.FillRectangle(bar, 2, 5, 546, 16);
            g.DrawLine(Pens.WhiteSmoke, 2, 2, 547, 2); g.DrawLine(Pens.DarkGray, 2, 4, 547, 4); g.DrawLine(Pens.Black, 2, 21, 547, 21); g.DrawLine(Pens.Silver, 3, 24, 547, 24);
            using (var outer = new Pen(Skin.Shade(30, 30, 28))) g.DrawRectangle(outer, 0, 0, 549, designContent - 1);
            using (var hi = new Pen(Skin.Shade(180, 179, 164))) { g.DrawLine(hi, 2, 5, 2, designContent - 4); g.DrawLine(hi, 2, designContent - 3, 547, designContent - 3); }

            // The brand is drawn twice, black offset by one pixel under the light text.
            g.DrawString("TORSALIX", brandFont, Brushes.Black, 11, 8); g.DrawString("TORSALIX", brandFont, Brushes.Gainsboro, 10, 7);
            if (!settings.Compact) {
                using (var table = new HatchBrush(HatchStyle.SmallCheckerBoard, Skin.ListBackground(false, true), Skin.ListBackground(false, false))) g.FillRectangle(table, 7, 30, 535, 252);
                g.DrawRectangle(Pens.DimGray, 7, 30, 535, 252);
                string status = message == "LIVE" ? "Σύνδεση: LIVE" : message;
                using (var statusBrush = new SolidBrush(Skin.StatusText)) {
                    DrawText(g, status, smallFont, statusBrush, new RectangleF(9, 294, 157, 19));
                    // Shows rows after filtering against all favorites.
                    DrawText(g, "Σταθμοί: " + list.Items.Count + " / " + stations.Count, smallFont, statusBrush, new RectangleF(404, 294, 136, 19));
                }
            }

            // 80 above the content bottom gives 318 in full mode and 28 in compact, the same
            // playerTop that LayoutPlayer and OnTick use.
            int panel = designContent - 80;
            g.DrawLine(Pens.WhiteSmoke, 3, panel, 547, panel); g.DrawLine(Pens.Black, 3, panel + 3, 547, panel + 3);
            Point[] grooveShape = { new Point(3, panel + 44), new Point(190, panel + 44), new Point(214, panel + 69), new Point(336, panel + 69), new Point(362, panel + 44), new Point(547, panel + 44) };
            using (var shadow = new Pen(Skin.Shade(26, 26, 23), 5f)) g.DrawLines(shadow, grooveShape);
            using (var groove = new Pen(Skin.Shade(166, 153, 122), 2f)) g.DrawLines(groove, grooveShape);
            Point[] grooveHighlight = grooveShape.Select(p => new Point(p.X, p.Y + 3)).ToArray();
            using (var highlight = new Pen(Skin.Shade(199, 195, 174))) g.DrawLines(highlight, grooveHighlight);
            g.FillRectangle(Brushes.Black, 216, panel + 9, 119, 51);
            // Each bar is up to 12 dots 3 units apart, green for dots 0 to 7, yellow for 8 and 9
            // and red for 10 and 11.
            for (int i = 0; i < bars.Length; i++) {
                int count = (int)Math.Round(bars[i] * 12); float x = 221 + i * 4.55f;
                for (int j = 0; j < count; j++) {
                    Color color = j > 9 ? Color.FromArgb(233, 55, 31) : j > 7 ? Color.FromArgb(184, 183, 25) : Color.FromArgb(34, 216, 43);
                    using (var dot = new SolidBrush(color)) g.FillRectangle(dot, x, panel + 54 - j * 3, 3.1f, 2.2f);
                }
                // The peak mark is drawn only above 0.06 and is capped at the 12th dot.
                if (peaks[i] > 0.06) {
                    using (var dot = new SolidBrush(Color.FromArgb(212, 54, 32))) g.FillRectangle(dot, x, panel + 54 - Math.Min(12, (int)(peaks[i] * 12)) * 3, 3.1f, 1.4f);
                }
                // When stopped, a dim baseline dot marks each band.
                if (!desiredPlaying) using (var dot = new SolidBrush(Color.FromArgb(24, 60, 22))) g.FillRectangle(dot, x, panel + 55, 3f, 1f);
            }
            g.FillRectangle(Brushes.Black, 371, panel + 54, 170, 18); g.DrawRectangle(Pens.DimGray, 370, panel + 53, 172, 20);
            string display;
            // The LED shows, in order of priority: the volume during its 1.8 s display, ready when
            // no station was ever chosen, stop or offline, pause, then the live or connecting
            // track, or the title when there is no track.
            if (DateTime.UtcNow < volumeDisplayUntil) display = (audio != null && audio.Muted ? "MUTE · " : "VOLUME · ") + volume.Value + "%";
            else if (current == null) display = "TORSALIX · READY";
            else if (!desiredPlaying) display = (message == "Διακοπή" ? "STOP · " : "OFFLINE · ") + current.Title;
            else if (paused) display = "PAUSE · " + current.Title;
            else display = (message == "LIVE" ? "► " : "… ") + (String.IsNullOrWhiteSpace(track) ? current.Title : track);
            using (var ledBrush = new SolidBrush(Skin.Accent)) {
                RectangleF bounds = new RectangleF(375, panel + 54, 162, 18);
                // The LED text is clipped to its box; the saved state restores the clip
                // afterwards.
                var previousClip = g.Save();
                g.SetClip(bounds, CombineMode.Intersect);
                float width = g.MeasureString(display, ledFont).Width;
                RectangleF textRect = new RectangleF(bounds.X, bounds.Y + 1.5f, bounds.Width, bounds.Height);
                using (var centered = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap }) {
                    if (width <= bounds.Width) {
                        centered.Alignment = StringAlignment.Center;
                        g.DrawString(display, ledFont, ledBrush, textRect, centered);
                    } else {
                        // Text wider than the box scrolls 0.6 units per tick over a cycle of width
                        // + 70, the first 35 units held at 0. With width 200 the text rests about
                        // 58 ticks, scrolls to 235, and a second copy follows 70 units behind.
                        float offset = Math.Max(0, ((tick * 0.6f) % (width + 70)) - 35);
                        g.DrawString(display, ledFont, ledBrush, new RectangleF(bounds.X - offset, textRect.Y, width + 1, bounds.Height), centered);
                        if (offset > 0) g.DrawString(display, ledFont, ledBrush, new RectangleF(bounds.X - offset + width + 70, textRect.Y, width + 1, bounds.Height), centered);
                    }
                }
                g.Restore(previousClip);
            }
        }

        /// <summary>
        /// Draws one line, cut off with an ellipsis when it doesn't fit.
        /// </summary>
        private static void DrawText(Graphics g, string text, Font font, Brush brush, RectangleF rect) {
            using (StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(text, font, brush, rect, format);
        }
        private Rectangle LogoBounds { get { return Scaled(6, 4, 90, 19); } }
        /// <summary>
        /// Remembers a left press on the logo for the click test on release. A left press elsewhere
        /// in the top 27 design units goes to the native window after capture is released. A right
        /// press anywhere on the form opens the settings.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            logoPressed = e.Button == MouseButtons.Left && LogoBounds.Contains(e.Location);
            if (e.Button == MouseButtons.Left && e.Y < 27 * factorY && !logoPressed) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
            if (e.Button == MouseButtons.Right) ShowSettings();
        }
        /// <summary>
        /// The logo counts as clicked only when both the press and the release fall inside it.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            bool clickedLogo = logoPressed && e.Button == MouseButtons.Left && LogoBounds.Contains(e.Location);
            logoPressed = false;
            if (clickedLogo) ShowStationSearch();
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            Cursor = LogoBounds.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            Cursor = Cursors.Default;
            base.OnMouseLeave(e);
        }
        /// <summary>
        /// A double-click on the top strip outside the logo switches between compact and full.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) { if (e.Y < 27 * factorY) { if (!LogoBounds.Contains(e.Location)) ToggleMode(); } base.OnMouseDoubleClick(e); }

        /// <summary>
        /// Runs before the focused control sees the key, so plain M and S act even while the list
        /// has focus. Space is left to a combo box, and Escape only collapses the full mode.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == (Keys.Control | Keys.F)) {
                ShowStationSearch(); return true;
            }
            if (keyData == (Keys.Control | Keys.Tab) || keyData == Keys.F2) { ToggleMode(); return true; }
            if (keyData == Keys.Space && !(ActiveControl is ComboBox)) { TogglePlayback(); return true; }
            if (keyData == (Keys.Alt | Keys.Right)) { Step(1); return true; }
            if (keyData == (Keys.Alt | Keys.Left)) { Step(-1); return true; }
            if (keyData == Keys.M) { ToggleMute(); return true; }
            if (keyData == Keys.S) { StopPlayback(); return true; }
            // Where no window manager turns Alt+F4 into a close (Mono under Xvfb), the form does.
            if (keyData == (Keys.Alt | Keys.F4)) { Close(); return true; }
            if (keyData == Keys.Escape && !settings.Compact) { ToggleMode(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Mono clicks the focused button when Space comes up, although ProcessCmdKey took it when
        // it went down; Windows clicks a button only after it saw the press.
        protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space && !(ActiveControl is ComboBox)) e.Handled = true; base.OnKeyUp(e); }

        /// <summary>
        /// The setting flips before the engine call and goes back if that call fails;
        /// loudnessChanging blocks a second toggle and disables the menu item meanwhile.
        /// </summary>
        private async void ToggleLoudness() {
            if (audio == null || shuttingDown || loudnessChanging) return;
            bool previous = settings.Loudness;
            settings.Loudness = !previous;
            bool enabled = settings.Loudness;
            loudnessChanging = true;
            await audioCommands.WaitAsync();
            try {
                if (shuttingDown) return;
                await Task.Run(() => audio.SetLoudness(enabled));
            } catch (Exception ex) {
                settings.Loudness = previous;
                if (!shuttingDown) MessageBox.Show(this, ex.Message, "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                audioCommands.Release();
                loudnessChanging = false;
            }
        }

        /// <summary>
        /// The menu is rebuilt on each opening so its checks show the current settings; the old
        /// items are disposed first.
        /// </summary>
        private void ShowSettings() {
            stationMenu.Close();
            ContextMenuStrip menu = settingsMenu;
            if (menu.Visible || shuttingDown) return;
            foreach (ToolStripItem item in menu.Items.Cast<ToolStripItem>().ToArray()) item.Dispose();
            menu.Items.Clear();
            ToolStripMenuItem pin = new ToolStripMenuItem("Πάντα στο προσκήνιο") { Checked = settings.AlwaysOnTop };
            pin.Click += (s, e) => ToggleOnTop(); menu.Items.Add(pin);
            ToolStripMenuItem loudness = new ToolStripMenuItem("Loudness") {
                Checked = settings.Loudness,
                Enabled = audio != null && !loudnessChanging
            };
            loudness.Click += (s, e) => ToggleLoudness(); menu.Items.Add(loudness);
            ToolStripMenuItem theme = new ToolStripMenuItem("Θέμα εμφάνισης");
            string[] themeNames = { "Γκρι / πράσινα γράμματα", "Μωβ / κόκκινα γράμματα", "Μπλε / λευκά γράμματα" };
            foreach (PlayerTheme value in Enum.GetValues(typeof(PlayerTheme))) {
                PlayerTheme captured = value;
                // themeNames is indexed by the enum's int value, so the enum values must stay 0 to
                // 2 in this order.
                ToolStripMenuItem item = new ToolStripMenuItem(themeNames[(int)value]) { Checked = settings.Theme == value };
                item.Click += (s, e) => ApplyTheme(captured); theme.DropDownItems.Add(item);
            } menu.Items.Add(theme);
            ToolStripMenuItem size = new ToolStripMenuItem("Μέγεθος εμφάνισης");
            foreach (double value in new[] { 1d, 1.25d, 1.5d, 2d }) {
                double captured = value;
                ToolStripMenuItem item = new ToolStripMenuItem((value * 100).ToString("0") + "%" + (value == 1 ? " — αρχικές διαστάσεις" : ""));
                item.Checked = Math.Abs(settings.Scale - value) < 0.01;
                // A new size lays the window out again, then pulls it back inside the screen.
                item.Click += (s, e) => { settings.Scale = captured; LayoutPlayer(); ClampPosition(); };
                size.DropDownItems.Add(item);
            } menu.Items.Add(size);
            ToolStripMenuItem cache = new ToolStripMenuItem("Buffer δικτύου");
            // A new buffer size restarts the current station so that it takes effect; StartStation
            // ignores it while that same station is still connecting.
            foreach (int value in new[] { 600, 1200, 3000 }) { int captured = value; ToolStripMenuItem item = new ToolStripMenuItem(value + " ms") { Checked = settings.Cache == value }; item.Click += (s, e) => { settings.Cache = captured; if (desiredPlaying && current != null) StartStation(current); }; cache.DropDownItems.Add(item); }
            menu.Items.Add(cache); menu.Items.Add(new ToolStripSeparator());
            // Like the website, a folder that can't be opened (Mono has no shell to open it with)
            // gets a message instead of ending the player.
            menu.Items.Add("Φάκελος εφαρμογής", null, (s, e) => { try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, "Δεν ήταν δυνατό να ανοίξει ο φάκελος της εφαρμογής.\r\n\r\n" + ex.Message, "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Information); } });
            menu.Items.Add("Σχετικά με το Torsalix", null, (s, e) => MessageBox.Show(this, "Torsalix 1.3 · Portable\r\n\r\n" + stations.Count + " αγαπημένοι σταθμοί · minimal / maximum\r\nC# / .NET Framework · LibVLC 3.0.24\r\nΠραγματικός αναλυτής φάσματος του ήχου.\r\n\r\nΔιπλό κλικ / Enter: αναπαραγωγή σταθμού\r\nSpace: αναπαραγωγή / παύση\r\nF2 ή Ctrl + Tab: minimal / maximum\r\nAlt + ← / →: προηγούμενος / επόμενος\r\nM: σίγαση · S: διακοπή\r\n\r\nΟι ρυθμίσεις σώζονται δίπλα στο πρόγραμμα.\r\nΚλικ στο TORSALIX / Ctrl + F: αναζήτηση σταθμών.\r\nΚατάλογος: Radio Browser (api.radio-browser.info)\r\nΟι νέοι σταθμοί αποθηκεύονται στο Favorites.xml.", "Torsalix", MessageBoxButtons.OK, MessageBoxIcon.Information));
            menu.Show(buttons["settings"], new Point(0, buttons["settings"].Height));
        }

        /// <summary>
        /// Closing takes two passes. The first cancels the close, stops the timer and the tray,
        /// disables the form, bumps the version so pending commands drop out, and saves position
        /// and last source. It then waits for the semaphore so no engine call overlaps Dispose, and
        /// closes again with allowClose set, which lets the second pass through.
        /// </summary>
        private async void ClosingPlayer(object sender, FormClosingEventArgs e) {
            if (allowClose) return;
            e.Cancel = true;
            if (shuttingDown) return;
            if (stationSearch != null) stationSearch.Close();
            shuttingDown = true;
            timer.Stop();
            trayIcon.Visible = false;
            Enabled = false;
            commandVersion++;
            settings.X = Left; settings.Y = Top;
            // The last source is saved only while the station is really receiving samples and is
            // still a favorite.
            if (audio != null && current != null && !switching && Interlocked.Read(ref audio.SampleFrames) > 0 && stations.Any(s => s.Source == current.Source)) {
                settings.LastSource = current.Source;
            }
            // A settings save failure is reported, but shutdown goes on.
            try { settings.Save(settingsPath); } catch (Exception ex) { MessageBox.Show("Δεν αποθηκεύτηκαν οι ρυθμίσεις: " + ex.Message, "Torsalix"); }
            await audioCommands.WaitAsync();
            try {
                if (audio != null) await Task.Run(() => audio.Dispose());
            } finally {
                audioCommands.Release();
                allowClose = true;
                // Mono ignores Close on a disabled form.
                Enabled = true;
                Close();
            }
        }

        /// <summary>
        /// Releases what the form creates outside its Controls collection: menus, the popup, timer,
        /// tray icon, fonts and the image list, and removes the message filter.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) stationMenu.Dispose();
            if (disposing && stationSearch != null) { stationSearch.Dispose(); stationSearch = null; }
            if (disposing) {
                Application.RemoveMessageFilter(this);
                timer.Dispose(); trayIcon.Visible = false; trayIcon.Dispose(); trayMenu.Dispose(); settingsMenu.Dispose();
                if (smallFont != null) smallFont.Dispose(); if (brandFont != null) brandFont.Dispose(); if (ledFont != null) ledFont.Dispose();
                if (list.SmallImageList != null) list.SmallImageList.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
