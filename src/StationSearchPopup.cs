using System;
using System.Drawing;
using System.Windows.Forms;

namespace Torsalix
{
    // A small dropdown that hosts a station search panel and takes its
    // colours from the current skin.
    internal sealed class StationSearchPopup : ToolStripDropDown
    {
        private readonly StationSearchPanel panel;

        public StationSearchPopup(int width, int height, Func<Station, bool> add)
        {
            AutoSize = false;
            Padding = Padding.Empty;
            Margin = Padding.Empty;
            AutoClose = true;
            DropShadowEnabled = false;
            ShowItemToolTips = false;

            panel = new StationSearchPanel(width, height, add, new StationDirectory());
            ToolStripControlHost host = new ToolStripControlHost(panel)
            {
                AutoSize = false,
                Size = panel.Size,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            Items.Add(host);
            // AutoSize is off, so the dropdown copies the panel's size explicitly; otherwise it
            // would not fit the hosted panel.
            Size = panel.Size;

            panel.DismissRequested += delegate { Close(); };
            ApplyTheme();
        }

        public void ApplyTheme()
        {
            BackColor = Skin.Shade(71, 72, 66);
            panel.ApplyTheme();
            // Passing true repaints the hosted panel as well as the dropdown.
            Invalidate(true);
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            panel.StartSearch();
        }

        protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
        {
            // Searching runs only while the popup is open, and it stops here before the Closed
            // event reaches subscribers.
            panel.StopSearch();
            // Mono hands the player its keys again only when the popup is dismissed by a click
            // outside it or by its own Escape handling; after Close it goes on taking them all.
            ProcessDialogKey(Keys.Escape);
            base.OnClosed(e);
        }

        protected override bool ProcessCmdKey(ref Message m, Keys key)
        {
            if (key == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref m, key);
        }

        protected override bool ProcessDialogKey(Keys key)
        {
            // Mono hands the popup each key before the focused control, and the popup closes on
            // the arrows, which move between its items, and on Enter, a click on the hosted panel.
            // They are left to the panel's controls, but Enter on its close button, which Mono's
            // button doesn't click.
            if ((key >= Keys.Left && key <= Keys.Down) || (key == Keys.Return && !(panel.ActiveControl is Button))) return false;
            return base.ProcessDialogKey(key);
        }
    }
}
