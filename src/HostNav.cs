using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A navigation rail item: its symbol and its left-aligned caption, highlighted when Selected.
/// </summary>
internal sealed class HostNav : Button {
    private readonly HostSymbol symbol;
    public HostNav(string text, HostSymbol symbol) {
        this.symbol = symbol; Text = text; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; TextAlign = ContentAlignment.MiddleLeft; Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }
    internal bool Selected { get; set; }
    protected override void OnPaint(PaintEventArgs e) {
        Color back = Selected ? HostStyle.Pale : Parent != null ? Parent.BackColor : HostStyle.Sidebar, fore = Selected ? HostStyle.Blue : HostStyle.Ink;
        e.Graphics.Clear(back);
        if (Selected) using (var bar = new SolidBrush(HostStyle.Blue)) e.Graphics.FillRectangle(bar, 0, 6, 3, Height - 12);
        HostGlyph.Draw(e.Graphics, symbol, new Rectangle(8, 0, 28, Height), fore, 12f);
        using (var font = new Font(Font, Selected ? FontStyle.Bold : FontStyle.Regular)) TextRenderer.DrawText(e.Graphics, Text, font, new Rectangle(42, 0, Width - 46, Height), fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(2, 2, Width - 4, Height - 4));
    }
}
