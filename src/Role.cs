/*
 * Eight roles, with Bg as the zero default of any unset Role.
 */
namespace Ralvaro
{
    public enum Role { Bg, Surface, BgText, BgMuted, SurfText, SurfMuted, SurfAccent, SurfWarning }
}
