/*
 * Fetches, verifies and records game releases described by a small JSON manifest, and cleans up
 * the per-user store it writes. Parse checks every manifest: a 10 to 14 digit version, and exactly
 * two files, the game exe and pck, each with a size, a SHA-256 hash and a path tied to that
 * version. Installed compares the bundled copy with the store release named in current.txt and
 * returns the newer valid one. Prepare fills releases\<version> file by file, verifies each
 * against its hash, then writes release.json and swaps current.txt. CleanCache deletes only names
 * that fit this layout and leaves reparse points alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace HollowArena;

public sealed class ReleaseFile
{
    public string name { get; set; }
    public string path { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
}

public sealed class Release
{
    public string version { get; set; }
    public int protocol { get; set; }
    public List<ReleaseFile> files { get; set; }
}

public sealed class Updater
{
    /// <summary>
    /// HOLLOWARENA_ORIGIN overrides the base; Request appends relative paths to this string without
    /// adding a separator.
    /// </summary>
    public static readonly string Origin = Environment.GetEnvironmentVariable("HOLLOWARENA_ORIGIN") ?? "https://updates.example/downloads/";
    /// <summary>
    /// The launcher passes the per-user data folder as Store and the game folder beside the
    /// executable as Bundle.
    /// </summary>
    public readonly string Store;
    public readonly string Bundle;
    public readonly Action<string> Progress;

    public Updater(string store, string bundle, Action<string> progress)
    {
        Store = store;
        Bundle = bundle;
        Progress = progress;
    }

    public static Release Parse(string json)
    {
        // The limit is 16384 characters; Latest reads at most one character more, so an oversized
        // response fails here instead of being cut short.
        if (json.Length > 16 * 1024) throw new InvalidDataException("Manifest too large");
        // JavaScriptSerializer maps the JSON keys onto these lower-case property names.
        Release release = new JavaScriptSerializer().Deserialize<Release>(json);
        if (release == null || release.version == null || !Regex.IsMatch(release.version, "^[0-9]{10,14}$") ||
            release.protocol < 1 || release.files == null || release.files.Count != 2)
            throw new InvalidDataException("Invalid release manifest");
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ReleaseFile file in release.files)
        {
            // The ignore-case set rejects a name listed twice, sizes run from 1 to 2147483648
            // bytes, and for version 1000000005 the pck path must be exactly
            // "releases/1000000005/HollowArenaGame.pck".
            if (file == null || (file.name != "HollowArenaGame.exe" && file.name != "HollowArenaGame.pck") ||
                !names.Add(file.name) || file.size < 1 || file.size > 2147483648L || file.sha256 == null ||
                !Regex.IsMatch(file.sha256, "^[a-fA-F0-9]{64}$") || file.path != "releases/" + release.version + "/" + file.name)
                throw new InvalidDataException("Invalid release file");
        }
        return release;
    }

    public static bool Matches(string path, ReleaseFile expected)
    {
        // The cheap length test runs first, so files of the wrong size are never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != expected.size) return false;
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter yields dash-separated pairs, so the dashes are removed; the comparison
            // ignores case because Parse accepts either case.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            return actual.Equals(expected.sha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static Release ReadRelease(string directory)
    {
        return Parse(File.ReadAllText(Path.Combine(directory, "release.json")));
    }

    /// <summary>
    /// Any exception, such as a missing or invalid release.json or an IO error, makes the folder
    /// count as not installed.
    /// </summary>
    public static bool ValidInstall(string directory)
    {
        try
        {
            Release release = ReadRelease(directory);
            foreach (ReleaseFile file in release.files) if (!Matches(Path.Combine(directory, file.name), file)) return false;
            return true;
        }
        catch { return false; }
    }

    public string Installed()
    {
        // The store copy must be strictly newer to replace the bundle, so a tie keeps the bundle.
        string best = ValidInstall(Bundle) ? Bundle : null;
        string pointer = Path.Combine(Store, "current.txt");
        if (File.Exists(pointer))
        {
            string version = File.ReadAllText(pointer).Trim();
            // Only a digit string read from the pointer file ever becomes a folder name.
            if (Regex.IsMatch(version, "^[0-9]{10,14}$"))
            {
                string directory = Path.Combine(Store, "releases", version);
                if (ValidInstall(directory) && (best == null || long.Parse(ReadRelease(directory).version) > long.Parse(ReadRelease(best).version))) best = directory;
            }
        }
        return best;
    }

    public string Prepare(Release release, string installed, Action<ReleaseFile, string> download)
    {
        // Serializing and reparsing reruns Parse's checks on the caller's object, so a bad Release
        // throws before any file is written.
        Parse(new JavaScriptSerializer().Serialize(release));
        string directory = Path.Combine(Store, "releases", release.version);
        Directory.CreateDirectory(directory);
        // download.json marks an unfinished folder; release.json, which ValidInstall reads, is
        // written only after every file verifies, and CleanCache falls back to download.json when
        // release.json is absent.
        File.WriteAllText(Path.Combine(directory, "download.json"), new JavaScriptSerializer().Serialize(release));
        foreach (ReleaseFile file in release.files)
        {
            string destination = Path.Combine(directory, file.name);
            // Files that already match are skipped, so a rerun after an interruption picks up
            // where it stopped.
            if (Matches(destination, file)) continue;
            string temporary = destination + ".partial";
            Progress("Updating " + file.name + "…");
            // An identical file in the installed copy is copied instead of downloaded.
            if (installed != null && Matches(Path.Combine(installed, file.name), file))
                File.Copy(Path.Combine(installed, file.name), temporary, true);
            else
                download(file, temporary);
            // The temporary file is checked before it can touch the destination.
            if (!Matches(temporary, file))
                throw new InvalidDataException("Download verification failed: " + file.name);
            // File.Replace keeps the old file as .previous.
            if (File.Exists(destination))
                File.Replace(temporary, destination, destination + ".previous");
            else
                File.Move(temporary, destination);
        }
        File.WriteAllText(Path.Combine(directory, "release.json"), new JavaScriptSerializer().Serialize(release));
        File.Delete(Path.Combine(directory, "download.json"));
        string next = Path.Combine(Store, "current.next");
        string current = Path.Combine(Store, "current.txt");
        // current.next is written first and then swapped in with Replace or Move, so current.txt
        // changes in one step, and Replace keeps the old pointer as previous.txt.
        File.WriteAllText(next, release.version);
        if (File.Exists(current)) File.Replace(next, current, Path.Combine(Store, "previous.txt"));
        else File.Move(next, current);
        return directory;
    }

    private static bool Plain(string path)
    {
        // Reparse points include symbolic links and junctions.
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
    }

    private static void DeleteKnown(string path)
    {
        if (File.Exists(path) && Plain(path)) File.Delete(path);
    }

    private static void RemoveEmpty(string path)
    {
        // The non-recursive delete runs only on a folder with no entries left.
        if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path, false);
    }

    // Removes only names this updater creates inside %LOCALAPPDATA%\HollowArena.
    public static void CleanCache(string store)
    {
        // A missing store, or one that is itself a reparse point, is left untouched.
        if (!Directory.Exists(store) || !Plain(store)) return;
        string releases = Path.Combine(store, "releases");
        if (Directory.Exists(releases) && Plain(releases))
        {
            foreach (string directory in Directory.GetDirectories(releases))
            {
                string version = Path.GetFileName(directory);
                if (!Regex.IsMatch(version, "^[0-9]{10,14}$") || !Plain(directory)) continue;
                try
                {
                    // release.json is preferred; download.json covers a folder that Prepare never
                    // finished.
                    string metadata = Path.Combine(directory, File.Exists(Path.Combine(directory, "release.json")) ? "release.json" : "download.json");
                    if (!File.Exists(metadata) || !Plain(metadata) || new FileInfo(metadata).Length > 16 * 1024) continue;
                    Release release = Parse(File.ReadAllText(metadata));
                    // The manifest must name this folder's own version, so its file list describes
                    // this folder.
                    if (release.version != version) continue;
                    // Deletes each listed file plus its .partial and .previous siblings, the names
                    // Prepare creates.
                    foreach (ReleaseFile file in release.files)
                        foreach (string suffix in new[] { "", ".partial", ".previous" })
                            DeleteKnown(Path.Combine(directory, file.name + suffix));
                    DeleteKnown(Path.Combine(directory, "release.json"));
                    DeleteKnown(Path.Combine(directory, "download.json"));
                    // A folder still holding other entries stays; any of the caught exceptions
                    // below skips just this folder.
                    RemoveEmpty(directory);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidDataException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (FormatException) { }
            }
            RemoveEmpty(releases);
        }
        foreach (string name in new[] { "current.txt", "previous.txt", "current.next" })
        {
            string pointer = Path.Combine(store, name);
            // A pointer file is deleted only if it is under 32 bytes and holds nothing but a
            // version.
            if (!File.Exists(pointer) || !Plain(pointer) || new FileInfo(pointer).Length >= 32) continue;
            if (Regex.IsMatch(File.ReadAllText(pointer).Trim(), "^[0-9]{10,14}$")) DeleteKnown(pointer);
        }
        // The store itself goes only if the steps above left it empty.
        RemoveEmpty(store);
    }

    private static HttpWebRequest Request(string relative)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Origin + relative);
        // Redirects are not followed; connection and response wait 15 s, each read or write 60 s.
        request.AllowAutoRedirect = false;
        request.Timeout = 15000; request.ReadWriteTimeout = 60000;
        request.UserAgent = "HollowArenaLauncher/1";
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        return request;
    }

    public Release Latest()
    {
        // The tick count makes every request URL different, so a cached manifest is not reused.
        using (WebResponse response = Request("latest.json?t=" + DateTime.UtcNow.Ticks).GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (StreamReader reader = new StreamReader(stream))
        {
            // 16385 is one past Parse's limit, so a longer body arrives with 16385 characters and
            // Parse rejects it.
            char[] buffer = new char[16385]; int count = 0, read;
            while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0) count += read;
            return Parse(new string(buffer, 0, count));
        }
    }

    public void Download(ReleaseFile file, string destination)
    {
        using (WebResponse response = Request(file.path).GetResponse())
        using (Stream input = response.GetResponseStream())
        using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[131072]; long total = 0; int read;
            Stopwatch timer = Stopwatch.StartNew();
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // Only overlong bodies stop here; a short body is caught when Prepare runs Matches
                // on the result.
                if (total > file.size) throw new InvalidDataException("Download exceeds declared size");
                output.Write(buffer, 0, read);
                // Progress runs about every 150 ms with an integer percent, e.g. 52428800 of
                // 104857600 bytes gives 50.
                if (timer.ElapsedMilliseconds > 150) { Progress("Updating game · " + total * 100 / file.size + "%"); timer.Restart(); }
            }
        }
    }
}
