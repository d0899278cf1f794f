using System;
using System.IO;
using System.Threading;

namespace Outrun.Setup {
    // The setup wizard's install: the package's files go to <target>\Game\assets, the layout that
    // the portable launcher's LegacyResources and Migrate read back.
    internal static class InstallEngine {
        internal static void Install(string package, string target, Action<int, string> report) {
            PortableGame.ValidatePackage(package);
            Unpack(package, target, report);
        }

        // Extracted into a staging folder beside Game\assets, moved into place only once the files
        // pass the check; a failure removes what this run created and leaves the rest as it was.
        internal static void Unpack(string package, string target, Action<int, string> report) {
            string game = Path.Combine(Path.GetFullPath(target), "Game"), assets = Path.Combine(game, "assets");
            Paths.CheckParents(assets);
            if (Directory.Exists(assets) || File.Exists(assets)) throw new IOException("This folder already holds an installation in Game\\assets. It was not changed. Choose another install folder.");
            string created = game;
            while (!Directory.Exists(Path.GetDirectoryName(created))) created = Path.GetDirectoryName(created);
            if (Directory.Exists(created)) created = null;
            string stage = Path.Combine(game, ".install-" + Guid.NewGuid().ToString("N"));
            try {
                using (var p = new StfsPackage(package, false)) p.Extract(stage, delegate (int percent, string text) { report(percent, "Importing game files"); }, CancellationToken.None);
                GameValidation.Check(stage);
                Directory.Move(stage, assets);
            } catch {
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                if (created != null && Directory.Exists(created)) Directory.Delete(created, true);
                throw;
            }
        }
    }
}
