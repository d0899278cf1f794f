/*
 * Checks Paths: Child's handling of separators and escapes, CheckName's refusals, and
 * CheckParents' refusal of a symbolic link above a path.
 */
using System.Diagnostics;
using System.IO;
using Outrun.Setup;
using Xunit;

namespace Outrun.Tests {
    public class PathsTests : TempFolder {
        [Fact]
        public void ChildTakesBothSeparatorsAndStaysInside() {
            Assert.Equal(Path.Combine(Dir, "resources", "assets", "a.bin"), Paths.Child(Dir, "resources\\assets/a.bin"));
            // "a/.." resolves to Dir itself and "." does too, and both fail because the result
            // must lie strictly inside.
            foreach (string bad in new[] { "", "..", "a/../..", "/etc/passwd", "\\x", "a/..", "." })
                Assert.Throws<InvalidDataException>(() => Paths.Child(Dir, bad));
        }

        [Fact]
        public void CheckNameRefusesWhatIsNoFileName() {
            Paths.CheckName("default.xex");
            foreach (string bad in new[] { "", ".", "..", "a/b", "a\\b", "a\0b" })
                Assert.Throws<InvalidDataException>(() => Paths.CheckName(bad));
        }

        [Fact]
        public void CheckParentsRefusesALinkAbove() {
            Directory.CreateDirectory(Path.Combine(Dir, "real", "resources"));
            Paths.CheckParents(Path.Combine(Dir, "real", "resources", "x"));
            // ln -s needs a Unix-like host. The link's target is a plain folder, yet the link
            // above the path is still refused.
            Process.Start("ln", "-s \"" + Path.Combine(Dir, "real") + "\" \"" + Path.Combine(Dir, "link") + "\"").WaitForExit();
            Assert.Throws<IOException>(() => Paths.CheckParents(Path.Combine(Dir, "link", "resources", "x")));
        }
    }
}
