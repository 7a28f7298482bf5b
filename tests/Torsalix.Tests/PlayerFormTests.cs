/*
 * Runs the real player window against a fresh temp folder holding a Favorites.xml and a settings
 * file, with every station source pointing at a local server that returns the same 60-second WAV
 * for any path. Each test calls Open first, then drives the form by clicking its buttons, calling
 * non-public methods and reading private fields by reflection. Because playback and reconnects are
 * asynchronous, the checks poll with Helpers.Pump until a condition holds or the time runs out.
 * Dispose closes the form if a test left it open, then stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Torsalix.Tests
{
    /// <summary>
    /// The player window on a folder of its own, its stations WAV files served on 127.0.0.1,
    /// driven through its own controls.
    /// </summary>
    public class PlayerFormTests : IDisposable
    {
        /// <summary>
        /// Answers every path with one 60 s tone, so any station title becomes a playable source.
        /// </summary>
        private readonly FixedServer wav = new FixedServer("audio/wav", Helpers.Wav(60));
        private readonly string folder = Helpers.TempFolder();
        private PlayerForm form;

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed field shows up here as a
        /// NullReferenceException.
        /// </summary>
        private static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Source("Delta Rock") gives the server address plus "/Delta-Rock.wav", so the URL holds
        /// no spaces.
        /// </summary>
        private string Source(string title) { return wav.Address + "/" + title.Replace(' ', '-') + ".wav"; }

        /// <summary>Each station is "title|country|genre", served by the test's server.</summary>
        private void Open(Preferences settings, params string[] stations)
        {
            // Writes the favorites as XMLConfigSettings/Favorites with elements Item-1, Item-2 and
            // so on, each holding Source, Title, Country and Genre.
            new XDocument(new XElement("XMLConfigSettings", new XElement("Favorites", stations.Select((station, index) =>
            {
                // Appending "||" guarantees at least three parts: "Alpha" splits into "Alpha", ""
                // and "", and any extra parts are ignored.
                string[] parts = (station + "||").Split('|');
                return new XElement("Item-" + (index + 1), new XElement("Source", Source(parts[0])), new XElement("Title", parts[0]), new XElement("Country", parts[1]), new XElement("Genre", parts[2]));
            })))).Save(Path.Combine(folder, "Favorites.xml"));
            // Both files have to exist before the form is built from this folder.
            settings.Save(Path.Combine(folder, "Torsalix.settings.xml"));
            // Lets awaits inside the form resume on this thread, the one that Pump runs messages
            // on.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new PlayerForm(folder);
            form.Show();
            // Open returns only once the form has created its audio engine.
            Assert.True(Helpers.Pump(() => Audio != null));
        }

        /// <summary>
        /// These properties read the private field on every access, so they always show the form's
        /// current state.
        /// </summary>
        private AudioEngine Audio { get { return Get<AudioEngine>(form, "audio"); } }
        private StationList List { get { return Get<StationList>(form, "list"); } }
        private string Message { get { return Get<string>(form, "message"); } }
        private Preferences Settings { get { return Get<Preferences>(form, "settings"); } }
        private string Current { get { Station current = Get<Station>(form, "current"); return current == null ? null : current.Title; } }
        private void Click(string button) { Get<Dictionary<string, MetalButton>>(form, "buttons")[button].PerformClick(); }
        private string[] Rows { get { return List.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray(); } }
        /// <summary>
        /// The peak absolute sample of the engine's signal; 0 means nothing audible is being
        /// played.
        /// </summary>
        private float Level { get { return Audio.Signal().Max(sample => Math.Abs(sample)); } }

        private bool Live(string title)
        {
            // All three must hold together: the LIVE message, the expected title and an audible
            // signal, within Pump's default 10 s.
            return Helpers.Pump(() => Message == "LIVE" && Current == title && Level > 0);
        }

        private void Close()
        {
            form.Close();
            Assert.True(Helpers.Pump(() => form.IsDisposed));
        }

        public void Dispose()
        {
            // Close_saves_the_settings_and_the_station_that_played already disposes the form, so
            // closing is skipped in that case.
            if (form != null && !form.IsDisposed) Close();
            wav.Dispose();
        }

        [Fact]
        public void Start_applies_the_saved_settings_and_plays_the_last_station()
        {
            // Compact is set, so the list starts hidden, and the expected client size reflects
            // Scale 1.25 in that view.
            Open(new Preferences { Volume = 40, Theme = PlayerTheme.Blue, Scale = 1.25, Compact = true, LastSource = Source("Beta") }, "Alpha", "Beta");
            Assert.Equal(40, Get<VolumeControl>(form, "volume").Value);
            Assert.Equal(PlayerTheme.Blue, Skin.Theme);
            Assert.Equal(new System.Drawing.Size(686, 134), form.ClientSize);
            Assert.False(List.Visible);
            Assert.True(Live("Beta"));
            Assert.Equal(40, Audio.Volume);
        }

        [Fact]
        public void Play_goes_live_and_marks_the_row_and_a_dead_source_says_so()
        {
            Open(new Preferences(), "Alpha", "Beta");
            List.Items[1].Selected = true;
            Click("play");
            // The connecting message appears as soon as play is clicked, before the stream goes
            // live.
            Assert.Equal("Σύνδεση…", Message);
            Assert.True(Live("Beta"));
            Assert.Equal(Source("Beta"), List.PlayingSource);

            // Nothing listens on a fresh port.
            Helpers.Call(form, "StartStation", new Station { Title = "Dead", Source = "http://127.0.0.1:" + Helpers.FreePort() + "/dead.wav" });
            // A refused connection can take longer to report, hence the 30 s limit; a failed start
            // clears the playing mark.
            Assert.True(Helpers.Pump(() => Message == "Ο σταθμός δεν ανταποκρίνεται", 30000));
            Assert.Equal("", List.PlayingSource);
        }

        [Fact]
        public void Pause_resume_and_stop()
        {
            // Space plays the row that the start selected, not the row that the list has the
            // focus on.
            Open(new Preferences { LastSource = Source("Gamma") }, "Alpha", "Beta", "Gamma");
            Assert.True(Live("Gamma"));
            // Both keys go through Press, which routes them the way Mono's message loop would.
            Helpers.Press(List, Keys.S);
            Helpers.Press(List, Keys.Space);
            Assert.True(Live("Gamma"));
            // Gamma's row, index 2, is still the selected one.
            Assert.Equal(2, List.SelectedIndices[0]);

            // After a click gave a button the focus, Space only pauses and resumes.
            MetalButton next = Get<Dictionary<string, MetalButton>>(form, "buttons")["next"];
            next.Focus();
            // From Gamma, next wraps around to Alpha.
            next.PerformClick();
            Assert.True(Live("Alpha"));
            Helpers.Press(next, Keys.Space);
            // A paused player keeps its current station, so Current stays Alpha while the level
            // drops to 0.
            Assert.True(Helpers.Pump(() => Message == "Παύση" && Audio.State == 4));
            Assert.True(Helpers.Pump(() => Level == 0));
            Assert.Equal("Alpha", Current);
            // Play resumes the paused station.
            Click("play");
            Assert.True(Live("Alpha"));
            Click("stop");
            Assert.Equal("Διακοπή", Message);
            // Either engine state is accepted after a stop.
            Assert.True(Helpers.Pump(() => Audio.State == 5 || Audio.State == 0));
            Assert.True(Helpers.Pump(() => Level == 0));
        }

        [Fact]
        public void Next_and_previous_follow_the_visible_list_and_wrap()
        {
            Open(new Preferences(), "Alpha", "Beta", "Gamma");
            // With nothing playing yet, prev goes to the last row, and next from there wraps back
            // to the first.
            Click("prev");
            Assert.True(Live("Gamma"));
            Click("next");
            Assert.True(Live("Alpha"));
            Click("next");
            Assert.True(Live("Beta"));
        }

        [Fact]
        public void Volume_and_mute_set_the_level_played()
        {
            Open(new Preferences { Volume = 100 }, "Alpha");
            Click("play");
            Assert.True(Live("Alpha"));
            float full = Level;
            var volume = Get<VolumeControl>(form, "volume");
            // Sixteen Left presses bring 100 down to 20, which is 5 per press.
            for (int i = 0; i < 16; i++) Helpers.Call(volume, "OnKeyDown", new KeyEventArgs(Keys.Left));
            Assert.Equal(20, Settings.Volume);
            Assert.True(Helpers.Pump(() => Level > 0 && Level < full * 0.3f));
            Click("mute");
            Assert.True(Audio.Muted);
            // Muting silences the output but does not stop the engine.
            Assert.True(Helpers.Pump(() => Level == 0 && Audio.State == 3));
            Click("mute");
            Assert.True(Helpers.Pump(() => Level > 0));

            // A wheel notch over the spectrum, the window away from 0,0. Mono gives the position
            // in the client area, where Windows gives it on the screen.
            form.Location = new System.Drawing.Point(300, 200);
            var spectrum = new System.Drawing.Point(275, 345);
            Cursor.Position = form.PointToScreen(spectrum);
            // One wheel notch up, with 120 in the high word of WParam and the position packed
            // y-high, x-low in LParam.
            var wheel = System.Windows.Forms.Message.Create(form.Handle, 0x020A, (IntPtr)(120 << 16), (IntPtr)(spectrum.Y << 16 | spectrum.X));
            Assert.True(form.PreFilterMessage(ref wheel));
            // The notch over the spectrum moves the volume from 20 to 25.
            Assert.Equal(25, Settings.Volume);
        }

        [Fact]
        public void Filter_and_sort_show_the_matching_rows_in_order()
        {
            Open(new Preferences(), "Delta Rock|USA|classic rock", "Alpha|Greece|laiko", "Bravo 80s|USA|pop", "Charlie|Greece|Heavy Metal");
            var filter = Get<ComboBox>(form, "filter");
            filter.SelectedIndex = 1;
            // The filter indices are checked only by the rows they leave; index 0 brings every row
            // back in file order.
            Assert.Equal(new[] { "Alpha", "Charlie" }, Rows);
            filter.SelectedIndex = 2;
            Assert.Equal(new[] { "Delta Rock", "Bravo 80s" }, Rows);
            filter.SelectedIndex = 3;
            Assert.Equal(new[] { "Delta Rock", "Charlie" }, Rows);
            filter.SelectedIndex = 4;
            Assert.Equal(new[] { "Bravo 80s" }, Rows);
            filter.SelectedIndex = 0;
            Action<int> header = column => Helpers.Call(List, "OnColumnClick", new ColumnClickEventArgs(column));
            header(0);
            // A first click on a header sorts ascending and a second click on the same header
            // sorts descending.
            Assert.Equal(new[] { "Alpha", "Bravo 80s", "Charlie", "Delta Rock" }, Rows);
            header(0);
            Assert.Equal(new[] { "Delta Rock", "Charlie", "Bravo 80s", "Alpha" }, Rows);
            header(2);
            // Clicking the genre column sorts ascending again; classic rock, Heavy Metal, laiko,
            // pop puts "Heavy" after "classic", so the comparison ignores case.
            Assert.Equal(new[] { "Delta Rock", "Charlie", "Alpha", "Bravo 80s" }, Rows);
        }

        [Fact]
        public void Compact_view_hides_the_list_and_keeps_the_bottom_edge()
        {
            Open(new Preferences(), "Alpha");
            int bottom = form.Bottom;
            Click("favorites");
            Assert.False(List.Visible);
            // Switching view keeps the bottom edge where it was, so the window grows and shrinks
            // upwards.
            Assert.Equal(bottom, form.Bottom);
            Assert.True(form.Height < 150);
            Click("favorites");
            Assert.True(List.Visible);
            Assert.Equal(bottom, form.Bottom);

            // Escape collapses the full view and leaves the compact one alone.
            Func<bool> escape = () => (bool)Helpers.Call(form, "ProcessCmdKey", new Message(), Keys.Escape);
            // ProcessCmdKey returns true when Escape collapsed the full view, and false in the
            // compact view, where it changes nothing.
            Assert.True(escape());
            Assert.False(List.Visible);
            Assert.False(escape());
            Assert.False(List.Visible);
        }

        [Fact]
        public void Settings_menu_items_take_effect()
        {
            Open(new Preferences(), "Alpha");
            Click("play");
            Assert.True(Live("Alpha"));
            var menu = Get<ContextMenuStrip>(form, "settingsMenu");
            // Each lookup opens the menu with the settings button first, then finds the item by
            // its exact text.
            Func<string, ToolStripMenuItem> item = text => { Click("settings"); return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text); };
            item("Πάντα στο προσκήνιο").PerformClick();
            Assert.True(form.TopMost);
            item("Loudness").PerformClick();
            // The loudness switch finishes in the background, so the test waits until it is done
            // before reading the setting.
            Assert.True(Helpers.Pump(() => !Get<bool>(form, "loudnessChanging")));
            Assert.True(Settings.Loudness);
            item("Θέμα εμφάνισης").DropDownItems[1].PerformClick();
            Assert.Equal(PlayerTheme.Purple, Skin.Theme);
            item("Μέγεθος εμφάνισης").DropDownItems[3].PerformClick();
            // Size entry 3 gives this client size in the full view.
            Assert.Equal(new System.Drawing.Size(1098, 786), form.ClientSize);
            // Waits for more than one second of frames at 44.1 kHz to play before the buffer
            // change forces a reconnect.
            Assert.True(Helpers.Pump(() => Interlocked.Read(ref Audio.SampleFrames) > 44100));
            item("Buffer δικτύου").DropDownItems[2].PerformClick();
            // Buffer entry 2 stores 3000 and reconnects, shown by the connecting message and then
            // LIVE again.
            Assert.Equal(3000, Settings.Cache);
            Assert.Equal("Σύνδεση…", Message);
            Assert.True(Live("Alpha"));
            menu.Close();
        }

        [Fact]
        public void After_the_search_or_a_message_box_a_player_control_has_the_keys_again()
        {
            Open(new Preferences(), "Alpha");
            Environment.SetEnvironmentVariable("TORSALIX_DIRECTORY", Helpers.StartDirectory(Helpers.FreePort()));
            Func<StationList> results = () =>
            {
                Helpers.Call(form, "ProcessCmdKey", new Message(), Keys.Control | Keys.F);
                // The popup's first item hosts a panel, and its StationList holds the results,
                // which are awaited until at least one row arrives.
                var found = ((ToolStripControlHost)Get<StationSearchPopup>(form, "stationSearch").Items[0]).Control.Controls.OfType<StationList>().Single();
                Assert.True(Helpers.Pump(() => found.Items.Count > 0));
                return found;
            };
            // Under Mono a popup that keeps the keyboard once closed takes every key from the player.
            Action keysBack = () =>
            {
                Assert.True(List.Focused);
                // Reads ToolStrip's non-public KeyboardActive, which must be false once the popup
                // has closed.
                Assert.False((bool)typeof(ToolStrip).GetProperty("KeyboardActive", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Get<StationSearchPopup>(form, "stationSearch")));
            };
            // Escape with the result list focused, then the search again: the player stays open.
            StationList first = results();
            first.Focus();
            Helpers.Press(first, Keys.Escape);
            keysBack();
            // A second search from a fresh Ctrl+F, with Escape sent to its new result list.
            Helpers.Press(results(), Keys.Escape);
            keysBack();

            // In the compact view the list is hidden; the About box closes by itself.
            Click("favorites");
            // The About box blocks the click below it, so a timer closes the only other open form
            // after 300 ms.
            var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (s, e) => { closer.Stop(); Application.OpenForms.Cast<Form>().Single(f => f != form).Close(); };
            closer.Start();
            Click("settings");
            Get<ContextMenuStrip>(form, "settingsMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == "Σχετικά με το Torsalix").PerformClick();
            // With the list hidden, the keyboard focus goes back to the volume control.
            Assert.True(Get<VolumeControl>(form, "volume").Focused);
        }

        [Fact]
        public void Remove_takes_the_row_out_of_the_list_and_the_file()
        {
            Open(new Preferences(), "Alpha", "Beta", "Gamma");
            List.Items[1].Selected = true;
            // The Apps key opens the station menu for the selected row, Beta, and its first item
            // removes that row.
            Helpers.Call(List, "OnKeyDown", new KeyEventArgs(Keys.Apps));
            var menu = Get<ContextMenuStrip>(form, "stationMenu");
            menu.Items[0].PerformClick();
            menu.Close();
            Assert.Equal(new[] { "Alpha", "Gamma" }, Rows);
            // Removing the row also rewrites Favorites.xml.
            Assert.Equal(new[] { "Alpha", "Gamma" }, Station.Load(Path.Combine(folder, "Favorites.xml")).Select(s => s.Title));
            // The selection moves to the row that took Beta's place, now Gamma.
            Assert.Equal(1, List.SelectedIndices[0]);
        }

        [Fact]
        public void Minimise_hides_to_the_tray_and_the_tray_brings_it_back()
        {
            Open(new Preferences(), "Alpha");
            Click("min");
            Assert.False(form.Visible);
            // The tray menu's first item shows the window again.
            Get<ContextMenuStrip>(form, "trayMenu").Items[0].PerformClick();
            Assert.True(form.Visible);
        }

        [Fact]
        public void Close_saves_the_settings_and_the_station_that_played()
        {
            Open(new Preferences { Volume = 55 }, "Alpha", "Beta");
            List.Items[1].Selected = true;
            Click("play");
            Assert.True(Live("Beta"));
            // Switches to the compact view before closing, so the saved Compact flag must be true.
            Click("favorites");
            Click("close");
            Assert.True(Helpers.Pump(() => form.IsDisposed));
            Preferences saved = Preferences.Load(Path.Combine(folder, "Torsalix.settings.xml"));
            Assert.Equal(Source("Beta"), saved.LastSource);
            Assert.Equal(55, saved.Volume);
            Assert.True(saved.Compact);
            // The saved X position matches where the window was when it closed.
            Assert.Equal(form.Left, saved.X);
        }
    }
}
