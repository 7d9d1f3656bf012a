using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A flat button: filled blue with white text when Primary, else white with a border.
/// </summary>
internal sealed class HostCommand : Button {
    private bool primary;
    public HostCommand() { FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand; AutoEllipsis = true; Primary = false; }
    internal bool Primary {
        get { return primary; }
        set {
            primary = value;
            BackColor = value ? HostStyle.Blue : Color.White; ForeColor = value ? Color.White : HostStyle.Ink;
            FlatAppearance.BorderSize = value ? 0 : 1; FlatAppearance.BorderColor = Color.Gainsboro;
        }
    }
}
