using System.Drawing;
using System.Windows.Forms;

namespace Torsalix
{
    /// <summary>
    /// The station table of the player and of the search panel: title, country, genre and
    /// language, one full-row selection that stays visible without focus, drawn in the Skin's list
    /// colours. Callers repaint it after changing PlayingSource or the theme.
    /// </summary>
    internal sealed class StationList : ListView
    {
        /// <summary>
        /// The Source of the station that plays, "" for none; its row is marked as playing.
        /// </summary>
        public string PlayingSource = "";

        public StationList()
        {
            View = View.Details;
            FullRowSelect = true;
            MultiSelect = false;
            HideSelection = false;
            OwnerDraw = true;
            DoubleBuffered = true;
            Columns.Add("Σταθμός");
            Columns.Add("Χώρα");
            Columns.Add("Είδος");
            Columns.Add("Γλώσσα");
        }

        /// <summary>
        /// Windows asks ProcessCmdKey first, and so does this. Mono's ListView acts on its
        /// navigation keys before that, so Space would select the row with the focus rectangle
        /// instead of the one that the player selected in code.
        /// </summary>
        public override bool PreProcessMessage(ref Message msg)
        {
            return (msg.Msg == 0x100 && ProcessCmdKey(ref msg, (Keys)msg.WParam.ToInt32() | ModifierKeys)) || base.PreProcessMessage(ref msg);
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            using (var background = new SolidBrush(Skin.ColumnBackground)) e.Graphics.FillRectangle(background, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, e.Bounds, Skin.ColumnText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            bool selected = e.Item.Selected;
            using (var background = new SolidBrush(Skin.ListBackground(selected, e.ItemIndex % 2 == 1))) e.Graphics.FillRectangle(background, e.Bounds);
            Station station = e.Item.Tag as Station;
            bool playing = e.ColumnIndex == 0 && station != null && PlayingSource.Length > 0 && station.Source == PlayingSource;
            TextRenderer.DrawText(e.Graphics, (playing ? "► " : "") + e.SubItem.Text, Font, e.Bounds,
                selected ? Skin.SelectedText : Skin.Accent,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}
