using System.Drawing;

namespace Ralvaro
{
    // The colours the owner-drawn controls read, for one mode.
    public sealed class Palette
    {
        public Color Bg, Surface, Text, Muted, Border, ControlBorder, Hover, Pressed, Track;
        public Color Accent, AccentHover, AccentPressed, AccentText;
        public Color Danger, DangerHover, DangerText, DisabledFill, DisabledText;
    }
}
