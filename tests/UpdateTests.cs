/*
 * Exercises Updater's release check and setup download against a local UpdateServer. Each test
 * instance starts its own server on a free port and points LANRONEX_UPDATE_URL at it before the
 * test runs; Dispose closes the listener afterward. The server's Release object and Setup bytes
 * are set per test to drive each case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Lanronex.Stubs;
using Xunit;

namespace Lanronex.Tests;

// The update check and download against the stand-in update server; this test build's own
// version is 1.0.0.
public class UpdateTests : IDisposable
{
    readonly UpdateServer _server = new();

    /// <summary>
    /// The server answers every path not ending in .exe with the Release JSON, so "app" gets the
    /// check's answer; the variable is process-wide.
    /// </summary>
    public UpdateTests() => Environment.SetEnvironmentVariable("LANRONEX_UPDATE_URL", _server.Url + "app");

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Keeps every reported percentage in order, so a test can check the last one.
    /// </summary>
    sealed class Recorder : IProgress<int>
    {
        public readonly List<int> Seen = new();
        public void Report(int value) => Seen.Add(value);
    }

    [Fact]
    public async Task CheckAsync_OffersANewerRelease()
    {
        _server.Release = new { version = "1.2.0", url = "https://updates.example/Lanronex-Setup-1.2.0.exe", sha256 = new string('A', 64), size = "48 MB" };

        var release = await Updater.CheckAsync();

        // The hash was sent as uppercase 'A's and is expected back lowercased.
        Assert.Equal(new Updater.Release("1.2.0", "https://updates.example/Lanronex-Setup-1.2.0.exe", new string('a', 64), "48 MB"), release);
    }

    /// <summary>
    /// Each row breaks exactly one rule the accepted release keeps: a version that is not newer
    /// than 1.0.0, plain http, another host, a file name without the version, or a 63-character
    /// hash.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "https://updates.example/Lanronex-Setup-1.0.0.exe", 64)]
    [InlineData("1.2.0", "http://updates.example/Lanronex-Setup-1.2.0.exe", 64)]
    [InlineData("1.2.0", "https://mirror.example/Lanronex-Setup-1.2.0.exe", 64)]
    [InlineData("1.2.0", "https://updates.example/setup.exe", 64)]
    [InlineData("1.2.0", "https://updates.example/Lanronex-Setup-1.2.0.exe", 63)]
    public async Task CheckAsync_RefusesAReleaseThatBreaksARule(string version, string url, int hashLength)
    {
        _server.Release = new { version, url, sha256 = new string('a', hashLength), size = "48 MB" };

        Assert.Null(await Updater.CheckAsync());
    }

    [Fact]
    public async Task DownloadAsync_SavesTheServersBytesWithProgressTo100()
    {
        // 500,000 random bytes, hashed into the same lowercase hex form the check returns.
        _server.Setup = RandomNumberGenerator.GetBytes(500_000);
        var hash = Convert.ToHexString(SHA256.HashData(_server.Setup)).ToLowerInvariant();
        var progress = new Recorder();

        // The URL ends in .exe, so the server returns the Setup bytes instead of JSON.
        var file = await Updater.DownloadAsync(new Updater.Release("1.2.0", _server.Url + "Lanronex-Setup-1.2.0.exe", hash, ""), progress);

        Assert.Equal(_server.Setup, File.ReadAllBytes(file));
        Assert.Equal(100, progress.Seen[^1]);
    }

    [Fact]
    public async Task DownloadAsync_WithAWrongHashThrowsAndLeavesNoFile()
    {
        _server.Setup = RandomNumberGenerator.GetBytes(1000);
        // A hash of all zeros cannot match these random bytes, so verification fails.
        var release = new Updater.Release("1.2.1", _server.Url + "Lanronex-Setup-1.2.1.exe", new string('0', 64), "");

        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(release, new Recorder()));
        // The expected save path is the temp folder's Lanronex-update directory plus the URL's
        // file name.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Lanronex-update", "Lanronex-Setup-1.2.1.exe")));
    }
}
