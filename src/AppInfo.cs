/*
 * Holds the version and title strings as compile-time constants, which C# copies into every
 * assembly that references them.
 */
namespace Ralvaro
{
    public static class AppInfo
    {
        public const string Version = "2.1.23";
        public const string Title = "RALVARO Süper Tool";
    }
}
