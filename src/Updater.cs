/*
 * Finds, downloads and launches newer installers for the app. CheckAsync asks the update server
 * for the latest release, includes the running version and marks the very first check, and then
 * returns a Release only if it is newer and passes the host, file-name and hash checks.
 * DownloadAsync takes that Release, streams the file to a temp folder while reporting percentages,
 * and returns the path only if its SHA-256 matches. Install starts the downloaded file, so the
 * calls are meant to run in that order. One shared HttpClient serves all requests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Lanronex;

public static partial class Updater
{
    /// <summary>
    /// The Sha256 value is stored lowercased by CheckAsync, so DownloadAsync can compare it with
    /// its own lowercase hash.
    /// </summary>
    public sealed record Release(string Version, string Url, string Sha256, string Size);

    private const string Endpoint = "https://updates.example/wp-json/lanronex/v1/app";
    private static readonly HttpClient Http = CreateClient();
    private static readonly string StartedFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lanronex",
        "started.txt");

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(
        ref uint length,
        nint name);

    /// <summary>
    /// The user agent carries the running version, for example "Lanronex/2.5.0".
    /// </summary>
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Lanronex/" + CurrentVersion);
        return client;
    }

    private static string CheckUrl()
    {
        // The marker file is created once per user, and only the check that creates it sends
        // first=1.
        var first = !File.Exists(StartedFile);
        if (first)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StartedFile)!);
                File.WriteAllText(StartedFile, CurrentVersion);
            }
            catch
            {
                // If the marker can't be written, the check is not flagged as first, so a run that
                // can't record itself never reports first=1.
                first = false;
            }
        }

        // LANRONEX_UPDATE_URL points the check at another server, such as a test's on this machine.
        return (Environment.GetEnvironmentVariable("LANRONEX_UPDATE_URL") ?? Endpoint)
            + "?v=" + CurrentVersion
            + (first ? "&first=1" : "");
    }

    public static string CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version
                ?? new Version();

            return version.Major + "." + version.Minor + "."
                + Math.Max(version.Build, 0);
        }
    }

    public static bool IsStoreInstall()
    {
        try
        {
            uint length = 0;
            // The package-name call is made with an empty buffer, and any result other than 15700
            // counts as a store install. A call into kernel32 that throws counts as not a store
            // install.
            return GetCurrentPackageFullName(ref length, 0) != 15700;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<Release?> CheckAsync()
    {
        try
        {
            // Any network, HTTP or JSON error lands in the catch at the end and returns null.
            using var document = JsonDocument.Parse(
                await Http.GetStringAsync(CheckUrl()));

            // Store installs never get a release from this check, even when the server offers one.
            if (IsStoreInstall())
            {
                return null;
            }

            var root = document.RootElement;
            // A missing field, or one that is not a string, becomes "", so it fails the checks
            // below instead of throwing.
            static string field(JsonElement root, string key)
                => root.TryGetProperty(key, out var element)
                    && element.ValueKind == JsonValueKind.String
                    ? element.GetString() ?? ""
                    : "";

            var release = new Release(
                field(root, "version"),
                field(root, "url"),
                field(root, "sha256").ToLowerInvariant(),
                field(root, "size"));

            // Remote "2.5.0" against current "2.4.9" passes. An equal or older version, or one
            // that can't be parsed, returns null.
            if (!Version.TryParse(release.Version, out var remote)
                || !Version.TryParse(CurrentVersion, out var current)
                || remote <= current)
            {
                return null;
            }

            // Only HTTPS from the vendor's host with a file named like "Lanronex-Setup-2.5.0.exe"
            // and a 64-character hash is accepted; this file name is also used for the local copy.
            if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var url)
                || url.Scheme != Uri.UriSchemeHttps
                || !url.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase)
                || !SetupNameRegex().IsMatch(Path.GetFileName(url.AbsolutePath))
                || release.Sha256.Length != 64)
            {
                return null;
            }

            return release;
        }
        catch
        {
            return null;
        }
    }

    public static async Task<string> DownloadAsync(
        Release release,
        IProgress<int> progress)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Lanronex-update");
        Directory.CreateDirectory(folder);
        // The name comes from the URL path that CheckAsync matched against the setup-name pattern.
        // An existing file with that name is overwritten.
        var file = Path.Combine(
            folder,
            Path.GetFileName(new Uri(release.Url).AbsolutePath));

        using (var response = await Http.GetAsync(
            release.Url,
            HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // With no Content-Length, total is 0, every report is 0, and so 0 is reported just
            // once.
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(file);

            var buffer = new byte[81920];
            long done = 0;
            int last = -1;
            // The loop reads until ReadAsync returns 0 at the end of the stream.
            while (await input.ReadAsync(buffer) is var read and > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // With a total of 1,000,000 and 81,920 bytes done, the result is 8.
                var percent = total > 0 ? (int)(done * 100 / total) : 0;
                if (percent != last)
                {
                    progress.Report(percent);
                    last = percent;
                }
            }
        }

        string hash;
        await using (var input = File.OpenRead(file))
        {
            hash = Convert.ToHexString(
                await SHA256.HashDataAsync(input))
                .ToLowerInvariant();
        }

        // Both sides are lowercase hex, so a plain string comparison is enough.
        if (hash != release.Sha256)
        {
            // A mismatching file is deleted before the exception, which InstallUpdate turns into
            // an "updateError" message.
            File.Delete(file);
            throw new InvalidDataException(
                "Het gedownloade bestand klopt niet.");
        }

        return file;
    }

    public static void Install(string file)
    {
        // The installer starts through the shell with these switches, and the method returns
        // without waiting for it.
        Process.Start(new ProcessStartInfo(
            file,
            "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1")
        {
            UseShellExecute = true
        });
    }
}
