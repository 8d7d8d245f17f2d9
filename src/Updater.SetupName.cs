using System.Text.RegularExpressions;

namespace Lanronex
{
    public static partial class Updater
    {
        // Installer file names: Lanronex-Setup-<major>.<minor>.<patch>.exe
        [GeneratedRegex(@"^Lanronex-Setup-\d+\.\d+\.\d+\.exe$", RegexOptions.IgnoreCase)]
        private static partial Regex SetupNameRegex();
    }
}
