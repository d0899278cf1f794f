using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Outrun.Setup {

    // A safe writer and checker for the files of the install. The rules live here, in one
    // place, so the check the repair runs and the copy the patcher runs can never disagree.
    // The directories that are answerable for themselves - the assets, the user data, the
    // cache, the logs - cannot be touched.
    internal static class Updates {

        static readonly string[] ProtectedFolders = new string[] {
            "assets", "userdata", "cache", "logs", ".update"
        };
        static readonly string[] ProtectedFiles = new string[] {
            "outrun.toml", "pc-settings.toml", "multiplayer-settings.toml",
            "import-manifest.json", "userdata-location.txt", ".import-journal.json", ".import.lock",
            ".update-journal.txt"
        };

        internal const string NewSuffix = ".update-new";
        internal const string OldSuffix = ".update-old";
        internal const string LauncherName = "OutRun Online Arcade.exe";
        internal const string ReleaseFolder = "OutRun Online Arcade";

        const uint MoveFileReplaceExisting = 1;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string a, string b, uint flags);

        // Notes in the install's own log, so a failure can be traced afterwards. A log that
        // cannot be written stops nothing.
        internal static void Log(string root, string text)
        {
            try
            {
                string folder = Path.Combine(root, "resources", "logs");
                Directory.CreateDirectory(folder);
                // This is UTF-8 without a byte-order mark, so repeated appends never insert one
                // mid-file.
                File.AppendAllText(Path.Combine(folder, "update.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        internal static int CompareVersions(string a, string b)
        {
            Func<string, Tuple<List<int>, string, string>> parts = delegate(string v) {
                v = v ?? "";
                // A leading "v" is ignored, so "v1.3" and "1.3" compare equal.
                if (v.StartsWith("v") || v.StartsWith("V")) v = v.Substring(1);
                string suffix = "";
                int dash = v.IndexOf('-');
                if (dash >= 0) { suffix = v.Substring(dash + 1); v = v.Substring(0, dash); }
                var numbers = new List<int>();
                string release = "";
                int i = 0;
                while (i < v.Length) {
                    int n = 0; bool any = false;
                    while (i < v.Length && v[i] >= '0' && v[i] <= '9') { n = n * 10 + (v[i] - '0'); i++; any = true; }
                    if (any) numbers.Add(n);
                    // Text after the numbers that is not a dot ends the numeric part, so "1.2rc"
                    // gives [1, 2] and "rc".
                    if (i < v.Length && v[i] == '.') i++;
                    else if (i < v.Length) { release = v.Substring(i); break; }
                }
                return Tuple.Create(numbers, release, suffix);
            };
            Tuple<List<int>, string, string> x = parts(a), y = parts(b);
            for (int i = 0; i < Math.Max(x.Item1.Count, y.Item1.Count); i++) {
                // Numbers compare as integers, and a missing part counts as 0. So "1.10" is newer
                // than "1.9", and "1.2" equals "1.2.0".
                int p = i < x.Item1.Count ? x.Item1[i] : 0, q = i < y.Item1.Count ? y.Item1[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            int c;
            if ((c = string.CompareOrdinal(x.Item2, y.Item2)) != 0) return c < 0 ? -1 : 1;
            // A version without a suffix ranks above the same one with a suffix. So "1.2" is newer
            // than "1.2-beta".
            if (x.Item3.Length == 0 != (y.Item3.Length == 0)) return x.Item3.Length == 0 ? 1 : -1;
            return (c = string.CompareOrdinal(x.Item3, y.Item3)) != 0 ? (c < 0 ? -1 : 1) : 0;
        }

        // The version the install's own engine says it is, the one a repair checks against.
        internal static string InstalledVersion(string resources)
        {
            string exe = Path.Combine(resources, "outrun.exe");
            if (!File.Exists(exe)) return null;
            // An empty or whitespace version is reported as null, the same as a missing file.
            string raw = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }

        // --- download ---

        static void CheckAddress(Uri uri)
        {
            if (uri.Scheme == Uri.UriSchemeHttps) return;
            if (uri.Scheme == Uri.UriSchemeHttp && (uri.Host == "127.0.0.1" || uri.Host == "localhost")) return;
            throw new UpdateException("only HTTPS addresses are allowed");
        }

        static HttpWebResponse Get(string url, string agent)
        {
            Uri startUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out startUri)) throw new UpdateException("bad address");
            CheckAddress(startUri);
            // If the runtime refuses this setting, the fallback is TLS 1.2 alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(startUri);
            req.UserAgent = agent;
            req.Accept = "application/vnd.github+json, application/octet-stream";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 30000;
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 5;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e)
            {
                HttpWebResponse probe = e.Response as HttpWebResponse;
                // No response at all means the request never reached a server.
                if (probe == null) throw new UpdateException("could not reach GitHub (no internet connection?)");
                int status = (int)probe.StatusCode;
                probe.Close();
                throw new UpdateException(status == 404 ? "no release was found"
                    : status == 403 || status == 429 ? "GitHub is busy (too many checks); try again in an hour"
                    : "the server answered " + status);
            }
            // Redirects are followed automatically, so the final address is checked again. A hop
            // to plain HTTP is refused, and the response is closed before the error leaves.
            try { CheckAddress(resp.ResponseUri); }
            catch { resp.Close(); throw; }
            return resp;
        }

        // A short answer read whole; a cap so a dead address cannot feed unlimited memory.
        internal static string GetText(string url, string agent)
        {
            using (HttpWebResponse resp = Get(url, agent))
            using (Stream stream = resp.GetResponseStream())
            using (MemoryStream mem = new MemoryStream())
            {
                byte[] buf = new byte[65536];
                int ready;
                while ((ready = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    mem.Write(buf, 0, ready);
                    // The cap is checked after each write, so the buffer may pass 8 MiB by up to
                    // one read before the error.
                    if (mem.Length > 8L * 1024 * 1024) throw new UpdateException("the answer was too large");
                }
                return Encoding.UTF8.GetString(mem.ToArray());
            }
        }

        internal static void Download(string url, string agent, string file, Action<long, long> progress,
                                      CancellationToken cancel)
        {
            using (HttpWebResponse resp = Get(url, agent))
            using (Stream netStream = resp.GetResponseStream())
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // An unknown length (-1) becomes 0. Progress then reports no total, and the
                // completeness check below is skipped.
                long total = resp.ContentLength > 0 ? resp.ContentLength : 0;
                long done = 0;
                byte[] buf = new byte[64 * 1024];
                try
                {
                    int ready;
                    while ((ready = netStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        // A cancel is noticed between reads, before the chunk just read is
                        // written.
                        cancel.ThrowIfCancellationRequested();
                        fs.Write(buf, 0, ready);
                        done += ready;
                        if (progress != null) progress(done, total);
                    }
                }
                catch (IOException e)
                {
                    // An IOException wrapping a network error comes from the response stream. Any
                    // other one comes from writing the file.
                    if (e.InnerException is WebException || e.InnerException is System.Net.Sockets.SocketException)
                        throw new UpdateException("the download was interrupted");
                    throw new UpdateException("could not write the download (disk full?)");
                }
                catch (WebException) { throw new UpdateException("the download was interrupted"); }
                if (total > 0 && done != total) throw new UpdateException("the download was incomplete");
            }
        }

        static bool IsSha256(string s)
        {
            // Only lowercase hex passes, which is why both digest sources are lowercased before
            // this check.
            return s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object value;
            if (d == null || !d.TryGetValue(key, out value)) return null;
            return value as string;
        }

        internal static UpdateRelease LatestRelease(string agent)
        {
            string api = UpdateSource.ApiUrl();
            if (api == null) throw new UpdateException("this copy has no update address");

            Dictionary<string, object> info;
            try
            {
                info = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }
                    .DeserializeObject(GetText(api, agent)) as Dictionary<string, object>;
            }
            catch (ArgumentException) { info = null; }
            catch (InvalidOperationException) { info = null; }
            // A valid answer that is not a JSON object, such as an array, also ends up here as
            // null.
            if (info == null) throw new UpdateException("GitHub's answer could not be read");

            UpdateRelease release = new UpdateRelease();
            release.Version = Str(info, "tag_name") ?? "";
            // A tag "v1.4.0" becomes "1.4.0", and the asset sought is then "...-v1.4.0.zip".
            if (release.Version.StartsWith("v") || release.Version.StartsWith("V")) release.Version = release.Version.Substring(1);
            if (release.Version.Length == 0) throw new UpdateException("the latest release has no version");

            // The name is built from the version, so the ZIP asset must carry the same "v" tag.
            string wantZip = UpdateSource.ZipPrefix + release.Version + ".zip";
            string shaUrl = null;
            object assets;
            if (info.TryGetValue("assets", out assets) && assets is System.Collections.IEnumerable)
                foreach (object item in (System.Collections.IEnumerable)assets)
                {
                    Dictionary<string, object> asset = item as Dictionary<string, object>;
                    // Matched by exact name: the repo may grow releases whose names start the same way.
                    string name = Str(asset, "name");
                    if (name == wantZip) { release.ZipName = name; release.ZipUrl = Str(asset, "browser_download_url");
                        object size;
                        // The size is optional. A value that does not convert leaves ZipSize at
                        // its default.
                        if (asset.TryGetValue("size", out size) && size != null)
                        try { release.ZipSize = Convert.ToInt64(size); }
                        catch (FormatException) { } catch (InvalidCastException) { }
                        // The ZIP's own SHA-256 on the release asset; prefer it over a separate file.
                        string digest = (Str(asset, "digest") ?? "").ToLowerInvariant();
                        if (digest.StartsWith("sha256:")) release.Sha256 = digest.Substring(7); }
                    else if (name == wantZip + ".sha256") shaUrl = Str(asset, "browser_download_url");
                }
            if (string.IsNullOrEmpty(release.ZipUrl)) throw new UpdateException("the latest release (v" + release.Version + ") has no " + wantZip);

            // Without the checksum there is nothing to compare the download against. The separate
            // file is used only when the asset's own digest is missing; its first 64 characters are
            // taken as the hash. Any other checksum file on the release is ignored.
            if (!IsSha256(release.Sha256) && shaUrl != null)
            {
                string text = GetText(shaUrl, agent).Trim();
                // Only the leading 64 characters count, so a line with the hash followed by a file
                // name also works.
                if (text.Length >= 64) release.Sha256 = text.Substring(0, 64).ToLowerInvariant();
            }
            if (!IsSha256(release.Sha256)) throw new UpdateException("the release's checksum is missing, so the download could not be checked");
            return release;
        }

        // --- zip ---

        // SHA-256 of the downloaded file, straight off the disk so a large ZIP is never read whole into memory.
        internal static string FileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Extract(string zip, string dest, CancellationToken cancel)
        {
            Directory.CreateDirectory(dest);
            long total = 0;
            ZipArchive archive;
            try { archive = ZipFile.OpenRead(zip); }
            catch (InvalidDataException) { throw new UpdateException("the download is not a ZIP"); }
            using (archive)
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Every guard below works on one spelling of the entry name, with '/' as separator.
                    string name = entry.FullName.Replace('\\', '/');
                    // A leading slash would be absolute, and a colon would name a drive or an NTFS
                    // stream.
                    if (name.Length == 0 || name.StartsWith("/") || name.Contains(":"))
                        throw new UpdateException("the ZIP holds an unsafe name");
                    // What the destination would be called; a name that escapes it is refused before a byte is written.
                    string[] parts = name.TrimEnd('/').Split('/');
                    try { foreach (string part in parts) Paths.CheckName(part); }
                    catch (InvalidDataException) { throw new UpdateException("the ZIP holds an unsafe name"); }
                    string target;
                    try { target = Paths.Child(dest, string.Join("\\", parts)); }
                    catch (InvalidDataException) { throw new UpdateException("the ZIP holds an unsafe name"); }
                    if (name.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    // This is the running total of the declared uncompressed sizes, checked before
                    // each file is written. Folder entries do not count.
                    total += entry.Length;
                    if (total > 4L * 1024 * 1024 * 1024) throw new UpdateException("the ZIP is too large");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // With overwrite off, a second entry of the same name fails instead of
                    // replacing the first.
                    try { entry.ExtractToFile(target, false); }
                    catch (InvalidDataException) { throw new UpdateException("the ZIP is damaged"); }
                }
        }

        // --- what goes in and out ---

        static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // Kept whatever the release holds: the personal files, the assets, the cache and the
        // logs, the settings back-ups and the update's own leftovers.
        internal static bool IsProtected(string relative)
        {
            string[] parts = relative.Replace('/', '\\').Split('\\');
            // Only paths under resources can be protected. A file named "outrun.toml" at the root
            // is program, while "resources\outrun.toml" is kept.
            if (parts.Length < 2 || !Is(parts[0], "resources")) return false;
            if (parts.Length > 2)
                return ProtectedFolders.Any(f => Is(parts[1], f)) || parts[1].StartsWith(".import", StringComparison.OrdinalIgnoreCase);
            string file = parts[1];
            if (ProtectedFiles.Any(f => Is(file, f)) || file.StartsWith(".import", StringComparison.OrdinalIgnoreCase)
                || (file.StartsWith("outrun.toml.", StringComparison.OrdinalIgnoreCase)
                    && file.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                || file.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        internal static List<string> ProgramFiles(string release, List<string> skipped)
        {
            var program = new List<string>();
            // The files in the package root, the licences and the unprotected resources are the program.
            foreach (string full in Directory.GetFiles(release, "*", SearchOption.AllDirectories)
                         .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // The +1 skips the separator. This assumes the release path is passed without a
                // trailing backslash.
                string rel = full.Substring(release.Length + 1);
                string[] parts = rel.Replace('/', '\\').Split('\\');
                // A single part means a file in the package root.
                bool isProgram = parts.Length == 1 || Is(parts[0], "licenses") || (Is(parts[0], "resources") && !IsProtected(rel));
                // Update leftovers do not travel, whatever folder they sit in.
                if (isProgram && (rel.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)
                    || rel.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase))) isProgram = false;
                if (isProgram) program.Add(rel); else skipped.Add(rel);
            }
            return program;
        }

        // --- swap and undo ---

        static string JournalPath(string root) { return Path.Combine(root, "resources", ".update-journal.txt"); }

        // MOVEFILE_REPLACE_EXISTING: an existing target is replaced in one operation and is never
        // absent in between.
        static void Swap(string from, string to)
        {
            // The last Win32 error is kept as the HRESULT of the IOException, which the callers
            // catch.
            if (!MoveFileEx(from, to, MoveFileReplaceExisting)) throw new IOException("move failed", unchecked((int)0x80070000 | Marshal.GetLastWin32Error()));
        }

        // Each file is written whole under a new name first; only then are they swapped in. The
        // journal is written ahead of any swap, so a stop at any point can be rolled back from disk.
        internal static void Install(string root, string release, List<string> files, Action<string> log)
        {
            // An empty list is refused before anything is written or journalled.
            if (files.Count == 0) throw new UpdateException("the release is empty");

            var staged = new List<string>();
            Action cleanupStaged = delegate {
                foreach (string f in staged)
                    try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
            foreach (string rel in files)
            {
                string target = Paths.Child(root, rel);
                string newFile = target + NewSuffix;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(release, rel), newFile, true);
                }
                catch (Exception e)
                {
                    if (!(e is IOException || e is UnauthorizedAccessException)) throw;
                    cleanupStaged();
                    throw new UpdateException("could not write " + rel + " (is the folder read-only or the disk full?). Nothing was changed");
                }
                staged.Add(newFile);
            }
            // This is taken after staging but before any swap, so it records what the install held
            // before this run. It decides whether an old copy is moved aside, and whether a
            // rollback deletes the file instead of restoring it.
            Dictionary<string, bool> had = files.ToDictionary(rel => rel, rel => File.Exists(Paths.Child(root, rel)), StringComparer.OrdinalIgnoreCase);
            // Each line is "1<tab>path" or "0<tab>path", where 1 means the file existed. The
            // recovery reads it back by that second-character tab, so this format and the parser
            // must change together.
            File.WriteAllLines(JournalPath(root), files.Select(rel => (had[rel] ? "1\t" : "0\t") + rel), new UTF8Encoding(false));

            var swapped = new List<string>();
            int testStop = -1;
            Int32.TryParse(Environment.GetEnvironmentVariable("OUTRUN_UPDATE_TEST_FAIL_AFTER") ?? "-1", out testStop);
            foreach (string rel in files)
            {
                string target = Paths.Child(root, rel);
                try
                {
                    // The test stop is checked before the next file is touched, so a value of N
                    // replaces exactly N files and then fails as a real swap would. With the
                    // variable unset, "-1" parses to -1 and nothing stops.
                    if (testStop >= 0 && swapped.Count == testStop) throw new IOException("test failure (OUTRUN_UPDATE_TEST_FAIL_AFTER)");
                    // The existing file is moved aside before the new one comes in. If that second
                    // move fails, the old copy goes straight back, so the target is never left
                    // missing even for a single file.
                    if (had[rel]) Swap(target, target + OldSuffix);
                    try { Swap(target + NewSuffix, target); }
                    catch
                    {
                        if (had[rel]) Swap(target + OldSuffix, target);
                        throw;
                    }
                    swapped.Add(rel);
                }
                catch (Exception e)
                {
                    if (!(e is IOException || e is UnauthorizedAccessException)) throw;
                    log("Update: could not replace " + rel + " (" + e.Message + "); putting back the " + swapped.Count + " files already replaced");
                    bool restored = Rollback(root, swapped, had);
                    // Staged files are removed after the rollback. Files already swapped in no
                    // longer carry the suffix, so this only clears the drafts left behind.
                    cleanupStaged();
                    // A journal whose rollback could not finish stays for the next start-up.
                    if (restored) try { File.Delete(JournalPath(root)); } catch (IOException) { }
                    throw new UpdateException("could not replace " + rel + " (is a file in use?). " + (restored ? "Every file was put back; nothing was changed" : "The rest is put back at the next start"));
                }
            }
            // Everything is in place, so the run is sealed, and only then are the sidelined
            // old copies taken away.
            File.AppendAllText(JournalPath(root), "committed" + Environment.NewLine);
            foreach (string rel in swapped)
                if (had[rel])
                    try { File.Delete(Paths.Child(root, rel) + OldSuffix); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // If the run stops between the "committed" line and this delete, the next start-up
            // sees "committed" and only clears the old copies. It never undoes a finished update.
            try { File.Delete(JournalPath(root)); } catch (IOException) { }
        }

        // In the reverse order of the swap; a failure within is left for the next start-up, which
        // can see the journal and the sidelined files again.
        static bool Rollback(string root, IEnumerable<string> swapped, Dictionary<string, bool> had)
        {
            bool restored = true;
            // Reverse order undoes the most recent swap first.
            foreach (string rel in swapped.Reverse())
            {
                string target = Paths.Child(root, rel);
                string oldFile = target + OldSuffix;
                try
                {
                    if (File.Exists(oldFile)) Swap(oldFile, target);
                    else if (!had[rel] && File.Exists(target)) File.Delete(target);
                }
                catch (IOException) { restored = false; } catch (UnauthorizedAccessException) { restored = false; }
            }
            return restored;
        }

        // The start-up half: an update that left a journal or leftovers behind is finished back
        // to a whole install. Both sides take one lock, so the check cannot race a running update.
        internal static void RecoverInterrupted(string root)
        {
            using (Mutex gate = new Mutex(false, MutexName(root)))
            {
                bool held;
                // WaitOne(0) never waits. If a running update holds the lock, this start-up
                // returns at once.
                try { held = gate.WaitOne(0); }
                catch (AbandonedMutexException) { held = true; }   // An update that died still counts.
                if (!held) return;   // One in progress holds it; the next start-up reads what it left.
                try { RecoverLocked(root); } finally { gate.ReleaseMutex(); }
            }
        }

        static void RecoverLocked(string root)
        {
            string journal = JournalPath(root);
            string scratch = Path.Combine(root, "resources", ".update");
            if (File.Exists(journal))
            {
                string[] lines = File.ReadAllLines(journal);
                // The line counts wherever it stands. Because of its missing tab at position 1,
                // the entry filter below never takes it for a file.
                bool committed = lines.Any(l => l.Trim() == "committed");
                var entries = lines.Where(l => l.Length > 2 && l[1] == '\t')
                    .Select(l => Tuple.Create(l[0] == '1', l.Substring(2))).ToList();
                foreach (var e in entries)
                {
                    string target;
                    try { target = Paths.Child(root, e.Item2); } catch (InvalidDataException) { continue; }
                    // The same verdict as the check and the patcher: a protected path is never put back or deleted.
                    if (IsProtected(e.Item2)) continue;
                    string oldFile = target + OldSuffix;
                    try
                    {
                        // Committed means the new files are the install, so only sidelined copies
                        // go. Uncommitted means the old copy is swapped back, or a file that did
                        // not exist before is removed.
                        if (committed) { if (File.Exists(oldFile)) File.Delete(oldFile); }
                        else if (File.Exists(oldFile)) { Swap(oldFile, target); Log(root, "Update: put back " + e.Item2 + " (an update was cut off)."); }
                        else if (!e.Item1 && File.Exists(target)) { File.Delete(target); Log(root, "Update: removed " + e.Item2 + " (an update was cut off)."); }
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                try { File.Delete(journal); } catch (IOException) { }
            }
            // Anything still flagged: drafts that never reached the install, old copies whose
            // restore could not be completed earlier.
            var searches = new List<Tuple<string, SearchOption>> {
                Tuple.Create(root, SearchOption.TopDirectoryOnly),
                Tuple.Create(Path.Combine(root, "licenses"), SearchOption.AllDirectories),
                Tuple.Create(Path.Combine(root, "resources"), SearchOption.TopDirectoryOnly)
            };
            string resources = Path.Combine(root, "resources");
            // The folders under resources as well, except the protected ones and the import's own.
            if (Directory.Exists(resources))
                foreach (string dir in Directory.GetDirectories(resources))
                {
                    string name = Path.GetFileName(dir);
                    // This is the same exclusion IsProtected applies under resources, so recovery
                    // never deletes or restores anything in the player's folders.
                    if (ProtectedFolders.Any(f => Is(name, f)) || name.StartsWith(".import", StringComparison.OrdinalIgnoreCase)) continue;
                    searches.Add(Tuple.Create(dir, SearchOption.AllDirectories));
                }
            foreach (var search in searches)
            {
                if (!Directory.Exists(search.Item1)) continue;
                // The pattern catches both suffixes, and the EndsWith checks below act only on the
                // exact ones. Any other match is left alone.
                foreach (string file in Directory.GetFiles(search.Item1, "*.update-*", search.Item2))
                    try
                    {
                        if (file.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
                        else if (file.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            // This runs after the journal is handled, so any old copy left here
                            // has no record. It is put back only when its target is gone.
                            // Otherwise the target is kept and the old copy is deleted.
                            string target = file.Substring(0, file.Length - OldSuffix.Length);
                            if (!File.Exists(target)) { Swap(file, target); Log(root, "Update: put back " + Path.GetFileName(target) + " (an update was cut off)."); }
                            else File.Delete(file);
                        }
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // The scratch folder goes last, once no journal entry or leftover can still need it.
            if (Directory.Exists(scratch))
                try { Directory.Delete(scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // --- what guards the swap ---

        // One update at a time for a copy of the install; a second copy elsewhere on the disk
        // gets its own name and does not lock this one.
        internal static string MutexName(string root)
        {
            // The full path is upper-cased with the trailing backslash trimmed, so "C:\Games\X\"
            // and "c:\games\x" share a lock. The first 8 hash bytes give 16 hex characters.
            // "Local\" keeps the name within the user's session.
            using (SHA256 sha = SHA256.Create())
                return "Local\\OutRunOnlineArcadeUpdate-"
                    + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                        Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant())), 0, 8).Replace("-", "");
        }

        internal static bool GameRunning(string resources)
        {
            // Only a process started from this install's resources folder counts. An "outrun"
            // elsewhere is ignored.
            foreach (Process p in Process.GetProcessesByName("outrun"))
                using (p)
                    try { if (Is(Path.GetDirectoryName(p.MainModule.FileName), resources)) return true; }
                    // without the rights to look, the game is taken for present
                    catch (System.ComponentModel.Win32Exception) { return true; }
                    catch (InvalidOperationException) { }
            return false;
        }
    }
}
