using System.Drawing;

/// <summary>
/// The launcher's colours. Cards are white.
/// </summary>
internal static class HostStyle {
    internal static readonly Color Canvas = Color.FromArgb(244, 246, 250);
    internal static readonly Color Ink = Color.FromArgb(31, 41, 55);
    internal static readonly Color Sidebar = Color.FromArgb(236, 240, 246);
    internal static readonly Color Muted = Color.FromArgb(95, 107, 122);
    internal static readonly Color Field = Color.FromArgb(247, 248, 250);
    internal static readonly Color Pale = Color.FromArgb(228, 237, 252);
    internal static readonly Color Blue = Color.FromArgb(37, 99, 235);
}
