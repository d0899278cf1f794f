using System.IO;

namespace Outrun.Setup {
    // The files an import or an installation must hold before they are used.
    internal static class GameValidation {
        internal static void Check(string assets) {
            if (!File.Exists(Path.Combine(assets, "default.xex")))
                throw new InvalidDataException("These game files are incomplete: default.xex is missing. Choose your original OutRun Online Arcade package.");
        }
    }
}
