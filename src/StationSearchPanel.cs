/*
 * Builds a self-contained search panel over a station directory: text boxes and a country list
 * form a query, results fill a list page by page, and a chosen row is handed to the supplied add
 * callback. Typing restarts a 300 ms debounce timer, and its tick runs a fresh search. A 180 ms
 * viewport timer asks for the next page when the user scrolls near the end. All searches share one
 * cancellation source and a version counter, so a reply is only shown if no newer search, criteria
 * change or stop happened after it began. StartSearch must run before anything loads, and
 * StopSearch or Dispose ends all activity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Globalization;

namespace Torsalix {
    // Station search as an opaque panel: the list underneath is never painted through.
    internal sealed class StationSearchPanel : UserControl {
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBox genreBox = new TextBox();
        private readonly TextBox languageBox = new TextBox();
        private readonly ComboBox countryBox = new ComboBox();
        private readonly MetalButton close = new MetalButton("close", "Κλείσιμο αναζήτησης") { Small = true };
        private readonly StationList results = new StationList();
        private readonly Label status = new Label();
        private readonly Label hint = new Label();
        private readonly Func<Station, bool> addStation;
        private readonly IStationDirectory directory;
        private readonly List<Label> labels = new List<Label>();
        /// <summary>
        /// Together with shownUrls, this drops duplicates across pages of one query: stations are
        /// matched by directory id, ignoring case, or by the absolute form of either stream URL.
        /// </summary>
        private readonly HashSet<string> shownIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> shownUrls = new HashSet<string>(StringComparer.Ordinal);
        private readonly System.Windows.Forms.Timer debounce = new System.Windows.Forms.Timer { Interval = 300 };
        private readonly System.Windows.Forms.Timer viewport = new System.Windows.Forms.Timer { Interval = 180 };
        private readonly Font titleFont;
        /// <summary>
        /// The cancellation source of the request in flight, or null; the viewport timer treats a
        /// non-null value as busy.
        /// </summary>
        private CancellationTokenSource pending;
        private StationQuery activeQuery;
        private int nextOffset;
        /// <summary>
        /// Bumped by every new search, criteria change and stop. A finished request whose captured
        /// value no longer matches is ignored.
        /// </summary>
        private int requestVersion;
        private bool hasMore;
        /// <summary>
        /// Set when the last request failed; the status label then acts as a retry button, and
        /// retryAppend records whether that request loaded a next page.
        /// </summary>
        private bool retry;
        private bool retryAppend;
        /// <summary>
        /// Starts true, so nothing searches until StartSearch is called.
        /// </summary>
        private bool stopped = true;
        private readonly float scale;
        public event EventHandler DismissRequested;

        /// <summary>
        /// A country list entry: ToString gives the shown name, and an empty Code means no country
        /// filter.
        /// </summary>
        private sealed class CountryChoice {
            public string Code;
            public string Name;
            public override string ToString() { return Name; }
        }

        internal StationSearchPanel(int width, int height, Func<Station, bool> add, IStationDirectory provider) {
            addStation = add;
            directory = provider;
            AccessibleName = "Αναζήτηση σταθμών Torsalix";
            Name = "StationSearch";
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // Layout is designed for a 549-pixel width and scaled to the real one; at width 1098
            // the scale is 2 and S(12) gives 24.
            scale = width / 549f;
            Size = new Size(width, height);
            Font = new Font("Tahoma", 11f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            titleFont = new Font("Tahoma", 10f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            AddLabel("Όνομα σταθμού", 12, 30, 350); Place(nameBox, 12, 48, 525, 24); nameBox.MaxLength = 150; nameBox.AccessibleName = "Όνομα σταθμού";
            AddLabel("Χώρα", 12, 81, 187); AddLabel("Είδος μουσικής", 209, 81, 159); AddLabel("Γλώσσα", 378, 81, 159);
            Place(countryBox, 12, 99, 187, 24); Place(genreBox, 209, 99, 159, 24); Place(languageBox, 378, 99, 159, 24);
            genreBox.MaxLength = languageBox.MaxLength = 80;
            genreBox.AccessibleName = "Είδος μουσικής"; languageBox.AccessibleName = "Γλώσσα"; countryBox.AccessibleName = "Χώρα";
            countryBox.DropDownStyle = ComboBoxStyle.DropDownList;
            countryBox.FlatStyle = FlatStyle.Flat;
            // Every country from .NET's own RegionInfo list, sorted by its display name.
            List<CountryChoice> all = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .Select(c => { try { return new RegionInfo(c.Name); } catch (ArgumentException) { return null; } })
                .Where(r => r != null)
                .GroupBy(r => r.TwoLetterISORegionName)
                .Select(g => g.First())
                .Select(r => new CountryChoice { Code = r.TwoLetterISORegionName, Name = r.DisplayName })
                .OrderBy(r => r.Name)
                .ToList();
            countryBox.Items.Add(new CountryChoice { Code = "", Name = "Όλες οι χώρες" });
            countryBox.Items.Add(new CountryChoice { Code = "GR", Name = "Ελλάδα" });
            countryBox.Items.Add(new CountryChoice { Code = "CY", Name = "Κύπρος" });
            countryBox.Items.AddRange(all.Where(c => c.Code != "GR" && c.Code != "CY").Cast<object>().ToArray());
            countryBox.SelectedIndex = 0;
            hint.Text = "Γράψε για φιλτράρισμα · Διπλό κλικ για προσθήκη στη λίστα σου";
            Place(hint, 12, 132, 525, 20);
            // The list fills the space between the hint and the status line, at least 40 scaled
            // pixels high; at scale 1 with height 500 it is 525 by 301.
            results.Bounds = new Rectangle(S(12), S(158), width - S(24), Math.Max(S(40), height - S(199)));
            Controls.Add(results); results.AccessibleName = "Αποτελέσματα αναζήτησης σταθμών";
            results.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            // Each design width is matched to its column by its position in the same array.
            foreach (int columnWidth in new[] { 233, 83, 102, 86 })
                results.Columns[Array.IndexOf(new[] { 233, 83, 102, 86 }, columnWidth)].Width = S(columnWidth);
            // The images are one pixel wide and 22 scaled pixels high, which sets the row height;
            // the viewport timer uses the same S(22) to count visible rows.
            results.SmallImageList = new ImageList { ImageSize = new Size(1, S(22)) };
            status.Bounds = new Rectangle(S(12), height - S(34), width - S(24), S(29));
            Controls.Add(status);
            status.AutoEllipsis = true;
            Place(close, 518, 7, 20, 13);
            close.Click += delegate { if (DismissRequested != null) DismissRequested(this, EventArgs.Empty); };
            // Double-click adds only when the left button hits an actual row, not empty space.
            results.MouseDoubleClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && results.GetItemAt(e.X, e.Y) != null) AddSelected(); };
            results.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { AddSelected(); e.Handled = true; e.SuppressKeyPress = true; } };
            foreach (Control box in new Control[] { nameBox, genreBox, languageBox }) box.TextChanged += delegate { CriteriaChanged(); };
            // Mono raises no TextChanged when a drop-down list's selection changes.
            countryBox.SelectedIndexChanged += delegate { CriteriaChanged(); };
            // Stopping first makes the debounce fire once per burst of typing.
            debounce.Tick += async delegate { debounce.Stop(); await SearchAsync(false); };
            viewport.Tick += async delegate {
                // Loads more only when the panel is active, nothing is in flight or queued, no
                // failure is waiting and more pages exist.
                if (stopped || pending != null || debounce.Enabled || retry || !hasMore) return;
                int first = results.TopItem == null ? 0 : results.TopItem.Index;
                int visible = Math.Max(1, results.ClientSize.Height / Math.Max(1, S(22)));
                // Fetches the next page once the last visible row is within four of the end; with
                // row 40 on top and 10 visible, 54 items trigger it.
                if (first + visible + 4 >= results.Items.Count) await SearchAsync(true);
            };
            // The status label only acts when a failed request is waiting; the retry repeats
            // either a next-page load or a fresh search.
            status.Click += async delegate { if (!retry) return; await SearchAsync(retryAppend); };
            ApplyTheme();
        }

        private int S(int value) { return (int)Math.Round(value * scale); }
        private void Place(Control control, int x, int y, int w, int h) { control.Bounds = new Rectangle(S(x), S(y), S(w), S(h)); Controls.Add(control); }
        private void AddLabel(string text, int x, int y, int width) { Label l = new Label { Text = text }; labels.Add(l); Place(l, x, y, width, 18); }

        public void ApplyTheme() {
            BackColor = Skin.Shade(71, 72, 66);
            ForeColor = Skin.Accent;
            foreach (Control control in new Control[] { nameBox, genreBox, languageBox, countryBox, results }) {
                control.BackColor = Skin.ListBackground(false, false);
                control.ForeColor = Skin.Accent;
            }
            foreach (Label label in labels.Concat(new[] { status, hint })) { label.BackColor = Color.Transparent; label.ForeColor = Skin.Accent; }
            // Passing true repaints the child controls too, so calling it again after a skin
            // change updates everything.
            Invalidate(true);
        }

        /// <summary>
        /// Clears the stop flag before starting the timer and running an immediate search with the
        /// current criteria.
        /// </summary>
        public async void StartSearch() {
            stopped = false;
            viewport.Start();
            nameBox.Focus();
            await SearchAsync(false);
        }

        /// <summary>
        /// Bumping the version makes any reply already on its way be ignored, and cancelling stops
        /// the request itself.
        /// </summary>
        public void StopSearch() {
            stopped = true;
            requestVersion++;
            debounce.Stop();
            viewport.Stop();
            if (pending != null) pending.Cancel();
        }

        private void ClearResults() {
            results.Items.Clear();
            shownIds.Clear();
            shownUrls.Clear();
        }

        /// <summary>
        /// Each edit cancels the running request, forgets the current query and results, and
        /// restarts the 300 ms debounce, so the search runs 300 ms after the last change.
        /// </summary>
        private void CriteriaChanged() {
            if (stopped) return;
            if (pending != null) pending.Cancel();
            requestVersion++;
            hasMore = false; activeQuery = null; retry = false;
            status.Cursor = Cursors.Default;
            ClearResults();
            status.Text = "Αναζήτηση σταθμών…";
            debounce.Stop(); debounce.Start();
        }

        /// <summary>
        /// Input beginning with the Greek words for Greek or English is mapped to the English
        /// names; anything else is passed on trimmed.
        /// </summary>
        private static string LanguageName(string text) {
            string value = text.Trim();
            if (value.StartsWith("ελλην", StringComparison.OrdinalIgnoreCase)) return "greek";
            if (value.StartsWith("αγγλ", StringComparison.OrdinalIgnoreCase)) return "english";
            return value;
        }

        /// <summary>
        /// Records the id and URLs of a station that passes, so later pages of the same query skip
        /// it.
        /// </summary>
        private bool AcceptStation(Station station) {
            string id = station.DirectoryId ?? "";
            string[] urls = new[] { station.Source, station.OriginalSource }.Where(Station.IsStreamUrl).Select(s => new Uri(s).AbsoluteUri).ToArray();
            if ((id.Length > 0 && shownIds.Contains(id)) || urls.Any(shownUrls.Contains)) return false;
            if (id.Length > 0) shownIds.Add(id);
            foreach (string url in urls) shownUrls.Add(url);
            return true;
        }

        private async Task SearchAsync(bool append) {
            // A next-page load needs a current query that has more pages; after a criteria change
            // activeQuery is null, so only a fresh search can run.
            if (stopped || (append && (activeQuery == null || !hasMore))) return;
            debounce.Stop();
            if (pending != null) pending.Cancel();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            pending = cancellation;
            int version = ++requestVersion;
            // A fresh search reads the criteria from the controls and restarts at offset 0; a
            // next-page load reuses the stored query.
            if (!append) {
                activeQuery = new StationQuery {
                    Name = nameBox.Text,
                    CountryCode = ((CountryChoice)countryBox.SelectedItem).Code,
                    Genre = genreBox.Text,
                    Language = LanguageName(languageBox.Text)
                };
                nextOffset = 0; hasMore = false;
                ClearResults();
            }
            StationQuery query = activeQuery;
            int offset = nextOffset;
            retry = false; status.Cursor = Cursors.Default;
            status.Text = "Φόρτωση σταθμών…";
            try {
                StationPage page = await directory.SearchAsync(query, offset, cancellation.Token);
                // Discards the page if the panel stopped, was disposed or a newer search started
                // during the await.
                if (stopped || IsDisposed || version != requestVersion) return;
                results.BeginUpdate();
                try {
                    foreach (Station station in page.Stations) if (AcceptStation(station)) results.Items.Add(new ListViewItem(new [] { station.Title, station.Country, station.Genre, station.Language }) { Tag = station });
                } finally { results.EndUpdate(); }
                // The offset advances by a fixed 100 per page received: 0, then 100, then 200.
                nextOffset = offset + 100;
                hasMore = page.HasMore;
                // A plus sign after the count shows that more pages remain.
                status.Text = results.Items.Count == 0 && !hasMore ? "Δεν βρέθηκαν σταθμοί. Δοκίμασε άλλο όνομα ή λιγότερα φίλτρα." : results.Items.Count + (hasMore ? "+" : "") + " σταθμοί · Radio Browser";
            } catch (OperationCanceledException) { } catch (Exception) {
                if (!stopped && !IsDisposed && version == requestVersion) {
                    retry = true;
                    retryAppend = append;
                    status.Cursor = Cursors.Hand;
                    status.Text = "Δεν έγινε σύνδεση στον κατάλογο. Κλικ εδώ για νέα δοκιμή.";
                }
            } finally {
                // A newer search may already have put its own source in pending, so it is cleared
                // only if it is still this one.
                if (ReferenceEquals(pending, cancellation)) pending = null;
                cancellation.Dispose();
            }
        }

        private void AddSelected() {
            // Only the first selected row is added.
            if (results.SelectedItems.Count == 0 || stopped) return;
            Station station = (Station)results.SelectedItems[0].Tag;
            try {
                // The callback returns true when it added the station and false when it was
                // already present; a thrown exception is reported as a failed save.
                status.Text = (addStation(station) ? "Προστέθηκε: " : "Υπάρχει ήδη στη λίστα σου: ") + station.Title;
            } catch (Exception) {
                status.Text = "Δεν αποθηκεύτηκε. Έλεγξε τον φάκελο και το Favorites.xml.";
            }
        }

        // Intercepted at the dialog-message level, so this works regardless of which child
        // control currently has keyboard focus.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Escape asks the owner to close the panel, whichever child has focus.
            if (keyData == Keys.Escape) { if (DismissRequested != null) DismissRequested(this, EventArgs.Empty); return true; }
            // Return is consumed here unless the result list or close button has focus or the
            // country list is open, so it does nothing in the text boxes.
            if (keyData == Keys.Return && !results.Focused && !close.Focused && !countryBox.DroppedDown) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Draws the metal frame first; the interior and header are painted over it, leaving a
            // three-pixel scaled rim.
            Skin.Metal(g, ClientRectangle, false);
            // Opaque interior so the station list underneath never shows through the panel.
            using (SolidBrush interior = new SolidBrush(BackColor))
                g.FillRectangle(interior, S(3), S(24), Width - S(6), Height - S(28));
            using (LinearGradientBrush header = new LinearGradientBrush(new Rectangle(0, 0, Width, S(24)), Skin.Shade(104, 104, 99), Skin.Shade(41, 42, 39), LinearGradientMode.Vertical))
                g.FillRectangle(header, S(3), S(3), Width - S(6), S(20));
            TextRenderer.DrawText(g, "ΑΝΑΖΗΤΗΣΗ ΣΤΑΘΜΩΝ", titleFont, new Rectangle(S(12), S(3), S(490), S(20)), Color.Gainsboro, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // A one-pixel border drawn just outside the result list.
            using (Pen border = new Pen(Skin.Shade(155, 155, 145))) g.DrawRectangle(border, results.Left - 1, results.Top - 1, results.Width + 1, results.Height + 1);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Stopping first halts both timers and cancels any request before they and the
                // directory are disposed; the panel owns the directory it was given.
                StopSearch();
                debounce.Dispose(); viewport.Dispose(); directory.Dispose(); titleFont.Dispose();
                if (results.SmallImageList != null) results.SmallImageList.Dispose();
                // The panel font was created in the constructor, so it is released here.
                Font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
