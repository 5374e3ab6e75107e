/// <summary>
/// Pins the Prism release the installer downloads: its version and, for each architecture, the
/// setup URL and the SHA-256 digest the download must match.
/// </summary>
static class PrismFassung
{
    public const string Version = "11.1.1";

    public const string UrlX64 = "https://github.com/PrismLauncher/PrismLauncher/releases/download/11.1.1/PrismLauncher-Windows-MinGW-w64-Setup-11.1.1.exe";
    public const string Sha256X64 = "4f2c6fc9831c2cf5cfe7874e2f1ba338326f7c0bd1e420980312aa3220e83ee6";

    public const string UrlArm64 = "https://github.com/PrismLauncher/PrismLauncher/releases/download/11.1.1/PrismLauncher-Windows-MinGW-arm64-Setup-11.1.1.exe";
    public const string Sha256Arm64 = "8aacaba2054f3ae003d298dcc7b38b6b47e8a44dfb1e86f0355dbdb3b4cda9ad";
}
