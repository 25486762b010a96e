/*
 * Draws a flat button entirely in OnPaint, with the Primary field switching between a gold palette
 * and a dark one.
 */
namespace LanvaVan {
    using System.Drawing;
    using System.Windows.Forms;

    public sealed class GoldButton: Button {
        public bool Primary;
        public GoldButton() {
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
            // UserPaint hands all drawing to OnPaint, and double buffering avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Enabled changes only the primary fill; a disabled secondary button looks unchanged.
            Color fill = Primary ? (Enabled ? Color.FromArgb(192, 151, 88) : Color.FromArgb(83, 75, 63)) : Color.FromArgb(29, 27, 25);
            using (SolidBrush b = new SolidBrush(fill)) g.FillRectangle(b, ClientRectangle);
            using (Pen p = new Pen(Primary ? Color.FromArgb(226, 195, 135) : Color.FromArgb(78, 66, 49))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (SolidBrush b = new SolidBrush(Primary ? Color.FromArgb(27, 23, 18) : Color.FromArgb(222, 209, 183)))
            using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) g.DrawString(Text, Font, b, ClientRectangle, f);
            // Offset 4 with Width - 9 leaves a 4-pixel gap between the focus ring and each edge.
            if (Focused) { using (Pen p = new Pen(Color.FromArgb(246, 229, 190))) g.DrawRectangle(p, 4, 4, Width - 9, Height - 9); }
        }
    }
}
