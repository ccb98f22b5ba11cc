namespace CupperUpdater;

// net48 の WinForms には Application.SetHighDpiMode / HighDpiMode が無い（.NET Core 3.0 以降の API）。
// どのパッケージも提供しないため最小の代替を置く。DPI 対応は Mono/net48 では何もしない。
internal enum HighDpiMode
{
    SystemAware,
}

internal static class ApplicationHighDpiShim
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
