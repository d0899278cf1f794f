/*
 * Runs the update steps against a small HTTP server on a free loopback port, which a background
 * thread serves from the files dictionary. Each test fills files with release JSON, zips or
 * checksum text before calling Updates. The happy path then goes LatestRelease, Download,
 * FileSha256, Extract, ProgramFiles and finally Install. The constructor also seeds an OutRun
 * install with an old launcher, a player config and a save, and points OUTRUN_UPDATE_API at the
 * server. Dispose undoes this in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Outrun.Setup;
using Xunit;

namespace Outrun.Tests {
    // The --update job's steps, joined as UpdateForm.Work joins them, against a server on 127.0.0.1.
    public class UpdateTests : TempFolder {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Maps a request path such as "/latest" to its response body; a path with no entry gets a
        /// 404 with an empty body.
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly string server;
        readonly string root;

        public UpdateTests() {
            // Port 0 makes the OS choose a free port; the probe is stopped so the HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            listener.Prefixes.Add(server); listener.Start();
            // A background thread, so a GetContext blocked on the closed listener cannot keep the
            // test process alive.
            new Thread(() => {
                try {
                    while (true) {
                        var context = listener.GetContext(); byte[] body;
                        // TryGetValue leaves body null on a miss, which the next line relies on to
                        // send no content.
                        context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                        if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                } catch (HttpListenerException) { } catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            // LatestRelease reads this server's /latest path; removing files["/latest"] is how the
            // last checksum test gets "no release was found".
            Environment.SetEnvironmentVariable("OUTRUN_UPDATE_API", server + "latest");
            root = Path.Combine(Dir, "OutRun");
            // The toml and save.dat files are the player's; the tests check they keep these
            // contents through an update and a rollback.
            Write("OutRun/OutRun Online Arcade.exe", Encoding.ASCII.GetBytes("old exe"));
            Write("OutRun/resources/outrun.toml", Encoding.ASCII.GetBytes("player"));
            Write("OutRun/resources/userdata/save.dat", Encoding.ASCII.GetBytes("save"));
        }

        /// <summary>
        /// The listener is closed first so the serving thread ends before the folder it was writing
        /// from is deleted.
        /// </summary>
        public override void Dispose() { listener.Close(); Environment.SetEnvironmentVariable("OUTRUN_UPDATE_API", null); base.Dispose(); }

        /// <summary>
        /// Builds an in-memory zip whose entries each hold "new " plus the entry's file name, e.g.
        /// "x/resources/outrun.exe" holds "new outrun.exe".
        /// </summary>
        byte[] Zip(params string[] entries) {
            using (var memory = new MemoryStream()) {
                // leaveOpen keeps memory usable after the archive is disposed, which is when the
                // zip's central directory is written, so ToArray must follow disposal.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    foreach (string name in entries)
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("new " + Path.GetFileName(name));
                return memory.ToArray();
            }
        }

        string Release(string asset) { return "{\"tag_name\":\"v1.2.0\",\"assets\":[" + asset + "]}"; }
        /// <summary>
        /// The asset JSON always claims size 3. The digest field, as "sha256:&lt;hex&gt;", is left
        /// out when digest is null so the checksum has to come from elsewhere.
        /// </summary>
        string Asset(string name, string digest) { return "{\"name\":\"" + name + "\",\"browser_download_url\":\"" + server + name + "\",\"size\":3" + (digest == null ? "" : ",\"digest\":\"sha256:" + digest + "\"") + "}"; }
        /// <summary>
        /// LatestRelease looks for this exact asset name; an asset with any other name fails with
        /// "has no ...".
        /// </summary>
        const string ZipName = "Outrun-Online-Arcade-XBLA-PC-Recomp-v1.2.0.zip";

        [Fact]
        public void AnUpdateReplacesTheProgramFilesAndKeepsThePlayersFiles() {
            string top = Updates.ReleaseFolder + "/";
            // Five entries: the launcher, the licence and outrun.exe count as program files, while
            // outrun.toml and save.dat are skipped as player files.
            byte[] zip = Zip(top + Updates.LauncherName, top + "licenses/LICENSE.txt", top + "resources/outrun.exe", top + "resources/outrun.toml", top + "resources/userdata/save.dat");
            files["/" + ZipName] = zip;
            string digest = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
            // The digest is served in upper case, but release.Sha256 must equal the lower-case
            // computed hash, so LatestRelease is expected to normalise case.
            files["/latest"] = Encoding.UTF8.GetBytes(Release(Asset(ZipName, digest.ToUpperInvariant())));

            UpdateRelease release = Updates.LatestRelease("test");
            // The tag "v1.2.0" must come back as Version "1.2.0" without the v.
            Assert.Equal("1.2.0", release.Version);
            string download = Path.Combine(Dir, release.ZipName), fresh = Path.Combine(Dir, "new");
            long seen = 0;
            // The callback keeps only the latest done count, which after the last chunk must equal
            // the zip's byte length.
            Updates.Download(release.ZipUrl, "test", download, (done, total) => seen = done, CancellationToken.None);
            Assert.Equal(zip.Length, seen);
            Assert.Equal(release.Sha256, Updates.FileSha256(download));
            Updates.Extract(download, fresh, CancellationToken.None);
            var skipped = new List<string>();
            List<string> program = Updates.ProgramFiles(Path.Combine(fresh, Updates.ReleaseFolder), skipped);
            Assert.Equal(3, program.Count);
            Assert.Equal(2, skipped.Count);
            // The log callback is ignored here; the failure test uses it to interfere mid-install.
            Updates.Install(root, Path.Combine(fresh, Updates.ReleaseFolder), program, text => { });

            Assert.Equal("new " + Updates.LauncherName, File.ReadAllText(Path.Combine(root, Updates.LauncherName)));
            Assert.Equal("new outrun.exe", File.ReadAllText(Path.Combine(root, "resources", "outrun.exe")));
            Assert.Equal("new LICENSE.txt", File.ReadAllText(Path.Combine(root, "licenses", "LICENSE.txt")));
            Assert.Equal("player", File.ReadAllText(Path.Combine(root, "resources", "outrun.toml")));
            Assert.Equal("save", File.ReadAllText(Path.Combine(root, "resources", "userdata", "save.dat")));
            // A successful install must leave no journal behind, or start-up recovery would act on
            // it.
            Assert.False(File.Exists(Path.Combine(root, "resources", ".update-journal.txt")));
        }

        [Fact]
        public void TheReleaseMustCarryAChecksum() {
            string sum = new string('a', 64);
            // With no digest on the zip asset, the checksum comes from a ".sha256" asset in "HASH
            // name" form, upper case in the file and expected in lower case.
            files["/latest"] = Encoding.UTF8.GetBytes(Release(Asset(ZipName, null) + "," + Asset(ZipName + ".sha256", null)));
            files["/" + ZipName + ".sha256"] = Encoding.ASCII.GetBytes(sum.ToUpperInvariant() + "  " + ZipName + "\n");
            Assert.Equal(sum, Updates.LatestRelease("test").Sha256);

            // Then three failures in turn: no checksum source, no matching zip asset, and a 404
            // for /latest itself.
            files["/latest"] = Encoding.UTF8.GetBytes(Release(Asset(ZipName, null)));
            Assert.Contains("checksum is missing", Assert.Throws<UpdateException>(() => Updates.LatestRelease("test")).Message);
            files["/latest"] = Encoding.UTF8.GetBytes(Release(Asset("Other-v1.2.0.zip", sum)));
            Assert.Contains("has no " + ZipName, Assert.Throws<UpdateException>(() => Updates.LatestRelease("test")).Message);
            files.Remove("/latest");
            Assert.Equal("no release was found", Assert.Throws<UpdateException>(() => Updates.LatestRelease("test")).Message);
        }

        [Fact]
        public void AFailedInstallPutsEveryFileBack() {
            Write("new/" + Updates.LauncherName, Encoding.ASCII.GetBytes("new exe"));
            Write("new/resources/outrun.exe", Encoding.ASCII.GetBytes("new runtime"));
            string exe = Path.Combine(root, Updates.LauncherName);
            Action<Action<string>> install = log => {
                // The fail hook makes Install throw partway through; finally clears it so later
                // Install calls in this process run normally.
                Environment.SetEnvironmentVariable("OUTRUN_UPDATE_TEST_FAIL_AFTER", "1");
                try { Assert.Throws<UpdateException>(() => Updates.Install(root, Path.Combine(Dir, "new"), new List<string> { Updates.LauncherName, "resources/outrun.exe" }, log)); }
                finally { Environment.SetEnvironmentVariable("OUTRUN_UPDATE_TEST_FAIL_AFTER", null); }
            };
            install(text => { });
            Assert.Equal("old exe", File.ReadAllText(exe));
            Assert.False(File.Exists(Path.Combine(root, "resources", "outrun.exe")));
            // A rolled-back install must leave no "*.update-*" working copies anywhere under the
            // install.
            Assert.Empty(Directory.GetFiles(root, "*.update-*", SearchOption.AllDirectories));
            // The new launcher is in use while the old one is put back: the next start-up puts it back.
            install(text => { File.Delete(exe); Directory.CreateDirectory(exe); });
            // A file holding the new launcher replaces the blocking directory, the state a restart
            // would find; recovery must still bring back the old one.
            Directory.Delete(exe); File.WriteAllText(exe, "new exe");
            Updates.RecoverInterrupted(root);
            Assert.Equal("old exe", File.ReadAllText(exe));
        }

        [Fact]
        public void StartUpRecoveryRollsBackOrFinishesAnInterruptedUpdate() {
            string exe = Path.Combine(root, Updates.LauncherName), journal = Path.Combine(root, "resources", ".update-journal.txt");
            // Cut off after the launcher was swapped and a new file came in: both go back.
            File.WriteAllText(exe + Updates.OldSuffix, "older exe"); Write("OutRun/resources/new.dll", new byte[1]);
            // "1" marks a replaced file whose old copy sits at path plus OldSuffix; "0" marks a
            // file the update added. outrun.toml is listed as added, yet it must keep "player".
            File.WriteAllText(journal, "1\t" + Updates.LauncherName + "\n0\tresources/new.dll\n0\tresources/outrun.toml\n");
            Updates.RecoverInterrupted(root);
            Assert.Equal("older exe", File.ReadAllText(exe));
            Assert.False(File.Exists(Path.Combine(root, "resources", "new.dll")) || File.Exists(journal));
            Assert.Equal("player", File.ReadAllText(Path.Combine(root, "resources", "outrun.toml")));
            // Committed: the new files stay, only the old copies go.
            File.WriteAllText(exe + Updates.OldSuffix, "oldest exe");
            // A "committed" line rolls forward instead: the current launcher stays, which is
            // "older exe" left by the previous rollback, and only the old copy is deleted.
            File.WriteAllText(journal, "1\t" + Updates.LauncherName + "\ncommitted\n");
            Updates.RecoverInterrupted(root);
            Assert.Equal("older exe", File.ReadAllText(exe));
            Assert.False(File.Exists(exe + Updates.OldSuffix) || File.Exists(journal));
        }

        [Fact]
        public void ExtractRefusesAnEntryThatEscapes() {
            // These four names cover parent traversal, traversal hidden behind a subfolder, a
            // rooted path and a drive-relative path.
            foreach (string name in new[] { "../evil.txt", "a/../../evil.txt", "/evil.txt", "C:evil.txt" }) {
                string zip = Path.Combine(Dir, "bad.zip");
                File.WriteAllBytes(zip, Zip(name));
                Assert.Throws<UpdateException>(() => Updates.Extract(zip, Path.Combine(Dir, "out"), CancellationToken.None));
            }
            Assert.False(File.Exists(Path.Combine(Dir, "evil.txt")));
        }

        [Fact]
        public void VersionsCompareByNumberThenSuffix() {
            // 10 beats 9 as a number, not as text; a leading v and a trailing .0 do not count; a
            // bare version beats one with a suffix; suffixes compare as text, so alpha < beta and
            // rc < x.
            Assert.Equal(1, Updates.CompareVersions("1.10", "1.9"));
            Assert.Equal(0, Updates.CompareVersions("v1.2", "1.2.0"));
            Assert.Equal(1, Updates.CompareVersions("1.2", "1.2-beta"));
            Assert.Equal(-1, Updates.CompareVersions("1.2-alpha", "1.2-beta"));
            Assert.Equal(-1, Updates.CompareVersions("1.2rc", "1.2x"));
        }
    }
}
