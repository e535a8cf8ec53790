/*
 * Tests the updater against a fake release server built from plain functions: Content gives each
 * file's bytes by version, Manifest lists both game files with their hashes and sizes, and
 * Download writes Content for the version named in a file's path. Each test gets its own temporary
 * root holding a store and a game folder, and Dispose deletes it. Install writes a finished
 * release by hand, so Installed and CleanCache can be tested apart from Prepare. The Prepare tests
 * check which files the downloader was asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace HollowArena.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Both versions are ten characters long and New sorts after Old, while the nine-character
    /// version in the Parse test is one of the rejected manifests.
    /// </summary>
    private const string Old = "2026121401", New = "2026121402";
    /// <summary>
    /// A fresh GUID per instance keeps tests from sharing files, since xUnit builds one instance
    /// per test and disposes it afterwards.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "hollowarena-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> downloaded = new List<string>();
    private readonly Updater updater;

    public UpdaterTests()
    {
        // The last argument is a callback that ignores whatever it is handed.
        updater = new Updater(Path.Combine(root, "store"), Path.Combine(root, "game"), _ => { });
    }

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    // The exe is the same in every version and the pck names its version, as the stand-in server lays them out.
    private static byte[] Content(string version, string name)
    {
        // The exe bytes name no version, so its hash is the same in every release, while the pck
        // hash differs.
        return Encoding.UTF8.GetBytes(name == "HollowArenaGame.exe" ? "game exe" : "game data " + version);
    }

    private static string Hash(byte[] bytes)
    {
        // BitConverter gives uppercase pairs split by dashes, and removing the dashes leaves the
        // 64-character hex form the manifests carry.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static Release Manifest(string version)
    {
        return new Release
        {
            version = version,
            protocol = 1,
            files = new[] { "HollowArenaGame.exe", "HollowArenaGame.pck" }.Select(name => new ReleaseFile
            {
                name = name, path = "releases/" + version + "/" + name, sha256 = Hash(Content(version, name)), size = Content(version, name).Length
            }).ToList()
        };
    }

    private static string Json(Release release)
    {
        return new JavaScriptSerializer().Serialize(release);
    }

    // Lays out a verified install of a version, as Prepare leaves one.
    private static string Install(string directory, string version)
    {
        Directory.CreateDirectory(directory);
        foreach (ReleaseFile file in Manifest(version).files) File.WriteAllBytes(Path.Combine(directory, file.name), Content(version, file.name));
        File.WriteAllText(Path.Combine(directory, "release.json"), Json(Manifest(version)));
        return directory;
    }

    private string Cached(string version)
    {
        return Path.Combine(updater.Store, "releases", version);
    }

    private void Download(ReleaseFile file, string destination)
    {
        downloaded.Add(file.name);
        // The version is the path's second segment, so releases/2026121402/HollowArenaGame.pck
        // gives 2026121402, and the bytes written are exactly what that manifest expects.
        File.WriteAllBytes(destination, Content(file.path.Split('/')[1], file.name));
    }

    [Fact]
    public void ParseAcceptsAGoodManifest()
    {
        Release release = Updater.Parse(Json(Manifest(New)));
        Assert.Equal(New, release.version);
        Assert.Equal(new[] { "HollowArenaGame.exe", "HollowArenaGame.pck" }, release.files.Select(f => f.name));
    }

    [Fact]
    public void ParseRejectsManifestsOutsideItsRules()
    {
        string good = Json(Manifest(New));
        // Each string breaks one rule: a version of the wrong length, an unknown file name, a path
        // into another version's folder, the same name twice, a hash with non-hex characters, and
        // input grown by 16 KiB of trailing spaces.
        foreach (string json in new[]
        {
            Json(Manifest("123456789")),
            good.Replace("HollowArenaGame.pck", "HollowArenaGame.dll"),
            good.Replace("releases/" + New + "/HollowArenaGame.pck", "releases/" + Old + "/HollowArenaGame.pck"),
            good.Replace("HollowArenaGame.pck", "HollowArenaGame.exe"),
            good.Replace(Hash(Content(New, "HollowArenaGame.pck")), new string('g', 64)),
            good + new string(' ', 16 * 1024),
        })
            Assert.Throws<InvalidDataException>(() => Updater.Parse(json));
    }

    [Fact]
    public void InstalledPrefersAVerifiedHigherCachedRelease()
    {
        Install(updater.Bundle, Old);
        Install(Cached(New), New);
        File.WriteAllText(Path.Combine(updater.Store, "current.txt"), New);
        // current.txt names the cached release, and its version is higher than the bundle's, so
        // the cache is chosen.
        Assert.Equal(Cached(New), updater.Installed());
    }

    [Fact]
    public void InstalledFallsBackToTheBundleOrNothing()
    {
        Install(Cached(New), New);
        File.WriteAllText(Path.Combine(updater.Store, "current.txt"), New);
        // Same size, other bytes: only the hash tells them apart.
        File.WriteAllBytes(Path.Combine(Cached(New), "HollowArenaGame.pck"), Content("2026121403", "HollowArenaGame.pck"));
        // With no bundle, and the only cached release failing its hash check, nothing counts as
        // installed.
        Assert.Null(updater.Installed());
        Install(updater.Bundle, Old);
        Assert.Equal(updater.Bundle, updater.Installed());
        Install(Cached(Old), Old);
        File.WriteAllText(Path.Combine(updater.Store, "current.txt"), Old);
        // The cached release now has the same version as the bundle, and the tie goes to the
        // bundle.
        Assert.Equal(updater.Bundle, updater.Installed());
    }

    [Fact]
    public void PrepareCopiesUnchangedFilesAndSwitchesThePointers()
    {
        Assert.Equal(Cached(Old), updater.Prepare(Manifest(Old), null, Download));
        // With the old release as base, the unchanged exe is not downloaded again, so the list
        // gains only a second pck.
        Assert.Equal(Cached(New), updater.Prepare(Manifest(New), Cached(Old), Download));
        Assert.Equal(new[] { "HollowArenaGame.exe", "HollowArenaGame.pck", "HollowArenaGame.pck" }, downloaded);
        Assert.True(Updater.ValidInstall(Cached(New)));
        Assert.Equal(New, File.ReadAllText(Path.Combine(updater.Store, "current.txt")));
        Assert.Equal(Old, File.ReadAllText(Path.Combine(updater.Store, "previous.txt")));
    }

    [Fact]
    public void PrepareRejectsABadDownloadAndKeepsTheCurrentRelease()
    {
        updater.Prepare(Manifest(Old), null, Download);
        // This downloader serves Old's bytes under New's manifest, so the exe still matches but
        // the pck fails its hash, and Prepare throws without writing release.json or moving
        // current.txt.
        Assert.Throws<InvalidDataException>(() => updater.Prepare(Manifest(New), null, (file, destination) => File.WriteAllBytes(destination, Content(Old, file.name))));
        Assert.False(File.Exists(Path.Combine(Cached(New), "release.json")));
        Assert.Equal(Old, File.ReadAllText(Path.Combine(updater.Store, "current.txt")));
    }

    [Fact]
    public void CleanCacheRemovesEverythingTheUpdaterWrote()
    {
        updater.Prepare(Manifest(Old), null, Download);
        updater.Prepare(Manifest(New), Cached(Old), Download);
        File.WriteAllText(Path.Combine(Cached(New), "HollowArenaGame.pck.partial"), "");
        File.WriteAllText(Path.Combine(Cached(New), "HollowArenaGame.exe.previous"), "");
        // An interrupted download: only download.json names its files.
        Directory.CreateDirectory(Cached("2026121403"));
        File.WriteAllText(Path.Combine(Cached("2026121403"), "download.json"), Json(Manifest("2026121403")));
        File.WriteAllText(Path.Combine(Cached("2026121403"), "HollowArenaGame.exe.partial"), "");
        // Leftovers the updater makes are planted here: partial and previous files beside a
        // release, a half-done download known only through download.json, and a pending
        // current.next, so the whole store must vanish.
        File.WriteAllText(Path.Combine(updater.Store, "current.next"), New);
        Updater.CleanCache(updater.Store);
        Assert.False(Directory.Exists(updater.Store));
    }

    [Fact]
    public void CleanCacheKeepsWhatItDidNotWrite()
    {
        updater.Prepare(Manifest(Old), null, Download);
        // These are things CleanCache must leave alone: a user file in a release folder, a folder
        // with a non-version name, a release whose release.json comes from Old so its pck no
        // longer matches, and a previous.txt that holds no version.
        File.WriteAllText(Path.Combine(Cached(Old), "notes.txt"), "mine");
        Directory.CreateDirectory(Path.Combine(updater.Store, "releases", "mods"));
        Install(Cached(New), New);
        File.Copy(Path.Combine(Cached(Old), "release.json"), Path.Combine(Cached(New), "release.json"), true);
        File.WriteAllText(Path.Combine(updater.Store, "previous.txt"), "not a version");
        Updater.CleanCache(updater.Store);
        // The old release's own files are still removed, although notes.txt keeps its folder in
        // place.
        Assert.False(File.Exists(Path.Combine(Cached(Old), "HollowArenaGame.exe")));
        Assert.False(File.Exists(Path.Combine(updater.Store, "current.txt")));
        Assert.True(File.Exists(Path.Combine(Cached(Old), "notes.txt")));
        Assert.True(Directory.Exists(Path.Combine(updater.Store, "releases", "mods")));
        Assert.True(File.Exists(Path.Combine(Cached(New), "HollowArenaGame.pck")));
        Assert.True(File.Exists(Path.Combine(updater.Store, "previous.txt")));
    }
}
