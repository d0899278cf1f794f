/*
 * Builds packages with StfsBuilder and checks that StfsPackage reads them byte for byte, follows
 * chains through either table copy, honours cancellation and refuses damaged data and unsafe
 * names. The last tests cover the install path: the revision check, the package search, and
 * InstallEngine's staging, which leaves no trace when it fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Outrun.Setup;
using Xunit;

namespace Outrun.Tests {
    public class PackageTests : TempFolder {
        [Fact]
        public void ReadsConsecutiveAndChainedFilesByteForByte() {
            var sample = StfsBuilder.Sample();
            string path = Write("package", sample.Build());
            int last = -1;
            using (var package = new StfsPackage(path, false)) {
                // ReadFile finds default.xex in the root. track.bin lies in media, so ReadFile
                // cannot reach it.
                Assert.Equal(StfsBuilder.Bytes(5000, 1), package.ReadFile("default.xex"));
                Assert.Throws<FileNotFoundException>(() => package.ReadFile("track.bin"));
                package.Extract(Path.Combine(Dir, "out"), (percent, text) => { Assert.True(percent >= last && percent <= 100); last = percent; }, CancellationToken.None);
            }
            Assert.Equal(100, last);
            Assert.Equal(StfsBuilder.Bytes(5000, 1), File.ReadAllBytes(Path.Combine(Dir, "out", "default.xex")));
            Assert.Equal("OutRun", File.ReadAllText(Path.Combine(Dir, "out", "title.txt")));
            Assert.Equal(StfsBuilder.Bytes(9000, 2), File.ReadAllBytes(Path.Combine(Dir, "out", "media", "track.bin")));
        }

        [Fact]
        public void TablesKeptTwiceAreReadFromTheActiveCopy() {
            // Separation 2 gives shift 1, and with top 0 Table takes the second copy. StfsBuilder
            // writes next-block fields only into that copy, so track.bin's chain 6→4→5 reads back
            // correctly only if that copy is chosen.
            string path = Write("package", StfsBuilder.Sample().Build("LIVE", true));
            using (var package = new StfsPackage(path, false)) package.Extract(Path.Combine(Dir, "out"), (p, t) => { }, CancellationToken.None);
            Assert.Equal(StfsBuilder.Bytes(9000, 2), File.ReadAllBytes(Path.Combine(Dir, "out", "media", "track.bin")));
        }

        [Fact]
        public void ExtractHonoursTheToken() {
            string path = Write("package", StfsBuilder.Sample().Build());
            using (var package = new StfsPackage(path, false))
                Assert.Throws<OperationCanceledException>(() => package.Extract(Path.Combine(Dir, "out"), (p, t) => { }, new CancellationToken(true)));
        }

        [Fact]
        public void AFileThatIsNotAPackageIsInvalidData() {
            byte[] good = StfsBuilder.Sample().Build();
            Assert.Throws<InvalidDataException>(() => new StfsPackage(Write("magic", StfsBuilder.Sample().Build("ABCD")), false));
            // 0x200 bytes is shorter than the 0x39D-byte header.
            Assert.Throws<InvalidDataException>(() => new StfsPackage(Write("short", good.Take(0x200).ToArray()), false));
            // Cut off inside the file table.
            Assert.Throws<InvalidDataException>(() => new StfsPackage(Write("cut", good.Take(0x1800).ToArray()), false));
            // A chained block that points past the end.
            var b = new StfsBuilder(); b.File("default.xex", StfsBuilder.Bytes(5000, 1), new[] { 1, 40 });
            // The cut keeps 0x4000 bytes, so block 1 at 0x3000 still reads. Its chain then points
            // to block 40 at 0x2A000, and Read refuses that offset.
            byte[] broken = b.Build().Take(0x1000 + 3 * 0x1000).ToArray();
            using (var package = new StfsPackage(Write("broken", broken), false))
                Assert.Throws<InvalidDataException>(() => package.ReadFile("default.xex"));
        }

        [Fact]
        public void AnUnsafeNameInThePackageIsRefused() {
            var b = new StfsBuilder(); b.File("..", StfsBuilder.Bytes(10, 3), new[] { 1 });
            using (var package = new StfsPackage(Write("package", b.Build()), false))
                Assert.Throws<InvalidDataException>(() => package.Extract(Path.Combine(Dir, "out"), (p, t) => { }, CancellationToken.None));
        }

        [Fact]
        public void TheRevisionCheckStaysInForceAndTheSearchSkipsWhatFails() {
            string package = Write("games/package", StfsBuilder.Sample().Build());
            Write("games/notes.txt", System.Text.Encoding.ASCII.GetBytes("LIVE but not a package"));
            var error = Assert.Throws<InvalidDataException>(() => PortableGame.ValidatePackage(package));
            // The rejection message must carry 0.0.1.5.
            Assert.Contains("0.0.1.5", error.Message);
            // The search skips both the failing package and a text file that begins with LIVE.
            Assert.Empty(PortableGame.FindPackages(Dir, true, CancellationToken.None));
            Assert.Throws<InvalidDataException>(() => InstallEngine.Install(package, Path.Combine(Dir, "target"), (p, t) => { }));
            // Install validates before unpacking, so the target folder is never created.
            Assert.False(Directory.Exists(Path.Combine(Dir, "target")));
        }

        [Fact]
        public void TheWizardInstallsIntoGameAssetsAndNeverOverwrites() {
            string package = Write("package", StfsBuilder.Sample().Build());
            string target = Path.Combine(Dir, "install");
            // Every report is given InstallEngine's own text instead of the package's file names.
            InstallEngine.Unpack(package, target, (percent, text) => Assert.Equal("Importing game files", text));
            Assert.Equal(StfsBuilder.Bytes(9000, 2), File.ReadAllBytes(Path.Combine(target, "Game", "assets", "media", "track.bin")));
            // Only assets remains in Game, so the staging folder was moved into place.
            Assert.Equal(new[] { "assets" }, Directory.GetFileSystemEntries(Path.Combine(target, "Game")).Select(Path.GetFileName));
            File.WriteAllText(Path.Combine(target, "Game", "assets", "default.xex"), "kept");
            Assert.Throws<IOException>(() => InstallEngine.Unpack(package, target, (p, t) => { }));
            // The second install throws and leaves the existing default.xex as it was.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "Game", "assets", "default.xex")));
        }

        [Fact]
        public void AnInstallThatFailsTheCheckLeavesTheTargetAsItWas() {
            var b = new StfsBuilder(); b.File("title.txt", StfsBuilder.Bytes(10, 3), new[] { 1 });
            string target = Path.Combine(Dir, "install");
            Directory.CreateDirectory(target);
            // The package has no default.xex, so the check fails after extraction. The stage and
            // the Game folder this run made are deleted, which leaves the target empty again.
            Assert.Throws<InvalidDataException>(() => InstallEngine.Unpack(Write("package", b.Build()), target, (p, t) => { }));
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }
    }
}
