using System.IO;

namespace Outrun.Setup {
    // The path rules that every writer and deleter shares: nothing is reached through a link, no
    // name leaves the folder it is meant for.
    internal static class Paths {
        static readonly char[] Separators = { '\\', '/' };

        // Every existing folder above path, up to the root, must be a plain folder.
        internal static void CheckParents(string path) {
            for (string folder = Path.GetDirectoryName(Path.GetFullPath(path)); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
                if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A folder above " + path + " is a link. Choose a plain folder.");
        }

        // Both separators count, whichever the caller wrote; the result must lie strictly inside root.
        internal static string Child(string root, string relative) {
            if (string.IsNullOrEmpty(relative) || relative.IndexOfAny(Separators) == 0 || Path.IsPathRooted(relative)) throw new InvalidDataException("Unsafe path: " + relative);
            string folder = Path.GetFullPath(root).TrimEnd(Separators) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(folder + string.Join(Path.DirectorySeparatorChar.ToString(), relative.Split(Separators)));
            if (!full.StartsWith(folder, System.StringComparison.OrdinalIgnoreCase) || full.TrimEnd(Separators).Length < folder.Length) throw new InvalidDataException("Unsafe path: " + relative);
            return full;
        }

        internal static void CheckName(string name) {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(Separators) >= 0)
                throw new InvalidDataException("Unsafe file name: " + name);
        }
    }
}
