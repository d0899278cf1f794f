/*
 * Drives PortableGame through a portable folder at Dir/OutRun that has an older Game installation
 * beside it. The tests cover migration, the refused import, moving user data, fullscreen edits,
 * launching, recovery from an import journal, and a rendered preview of the import window. xUnit
 * builds a new instance for each test, so every test starts from the constructor's layout. The
 * launch test runs sh and chmod, so it needs a Unix-like host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Outrun.Setup;
using Xunit;

namespace Outrun.Tests {
    // The launcher's jobs through PortableGame, as its windows call it.
    public class LauncherTests : TempFolder {
        readonly PortableGame game;
        readonly string old;

        public LauncherTests() {
            // A portable folder as the build lays it out, with an older installation beside it.
            string root = Path.Combine(Dir, "OutRun");
            Directory.CreateDirectory(Path.Combine(root, "resources"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "defaults.toml"), Path.Combine(root, "resources", "defaults.toml"));
            game = new PortableGame(root);
            old = Path.Combine(Dir, "Game");
            // The older installation holds assets with default.xex, a save, and two settings files
            // with fullscreen = false; the play test rewrites the settings files later.
            Write("Game/assets/default.xex", StfsBuilder.Bytes(100, 1));
            Write("Game/userdata/save.dat", StfsBuilder.Bytes(10, 2));
            Write("Game/outrun.toml", System.Text.Encoding.ASCII.GetBytes("[video]\nfullscreen = false\n"));
            Write("Game/pc-settings.toml", System.Text.Encoding.ASCII.GetBytes("fullscreen = false\n"));
        }

        /// <summary>
        /// Always migrates from the first installation NearbyLegacy finds, ignoring progress, and
        /// cannot be cancelled.
        /// </summary>
        void Migrate() { game.Migrate(game.NearbyLegacy()[0], (p, t) => { }, CancellationToken.None); }

        [Fact]
        public void ReusesANearbyOlderInstallationAndLeavesItUntouched() {
            Assert.False(game.Ready());
            // Exactly one nearby installation is found, the Game folder beside the portable
            // folder.
            Assert.Equal(new[] { old }, game.NearbyLegacy());
            Migrate();
            Assert.True(game.Ready());
            Assert.Equal(StfsBuilder.Bytes(10, 2), File.ReadAllBytes(Path.Combine(game.Resources, "userdata", "save.dat")));
            // Migration copies rather than moves: the old folder keeps its save and its
            // default.xex.
            Assert.True(File.Exists(Path.Combine(old, "userdata", "save.dat")) && File.Exists(Path.Combine(old, "assets", "default.xex")));
            // A second migration fails because every item now exists on both sides.
            Assert.Throws<IOException>(() => Migrate());
        }

        [Fact]
        public void MigrationRefusesAnItemOnBothSides() {
            // A userdata folder already in Resources makes the migration refuse. The message names
            // the item, and nothing is imported: the game is not ready and there is no Assets
            // folder.
            Directory.CreateDirectory(Path.Combine(game.Resources, "userdata"));
            var error = Assert.Throws<IOException>(() => Migrate());
            Assert.Contains("userdata", error.Message);
            Assert.False(game.Ready());
            Assert.False(Directory.Exists(game.Assets));
        }

        [Fact]
        public void ImportKeepsTheRevisionCheck() {
            string package = Write("package", StfsBuilder.Sample().Build());
            // The sample package fails the revision check, so Import throws, and no folder is left
            // under Resources.
            Assert.Throws<InvalidDataException>(() => game.Import(package, (p, t) => { }, CancellationToken.None));
            Assert.False(Directory.Exists(game.Assets));
            Assert.Empty(Directory.GetDirectories(game.Resources));
        }

        [Fact]
        public void PlayCopiesSavesWritesFullscreenAndStartsTheGame() {
            Migrate();
            string custom = Path.Combine(Dir, "saves");
            // The message must mention copying, and the save then exists in both the new and the
            // old place.
            Assert.Contains("copied", game.SetUserData(custom));
            Assert.Equal(custom, game.UserData);
            Assert.True(File.Exists(Path.Combine(custom, "save.dat")) && File.Exists(Path.Combine(game.Resources, "userdata", "save.dat")));
            // An empty folder inside the current one would be copied into itself.
            Assert.Throws<IOException>(() => game.SetUserData(Path.Combine(custom, "new")));
            // The refused move left no nested copy behind.
            Assert.False(Directory.Exists(Path.Combine(custom, "new", "new")));
            game.SetUserData(game.DefaultUserData);
            // Going back to the default location removes userdata-location.txt.
            Assert.False(File.Exists(Path.Combine(game.Resources, "userdata-location.txt")));
            Assert.Equal(game.DefaultUserData, game.UserData);

            game.ApplyExtras(true, false);
            // Only the fullscreen value changes, and the rest of each file's text is kept.
            Assert.Equal("[video]\nfullscreen = true\n", File.ReadAllText(Path.Combine(game.Resources, "outrun.toml")));
            Assert.Equal("fullscreen = true\n", File.ReadAllText(Path.Combine(game.Resources, "pc-settings.toml")));
            File.AppendAllText(Path.Combine(game.Resources, "outrun.toml"), "fullscreen = false\n");
            // With two fullscreen lines in outrun.toml, ApplyExtras throws instead of picking one.
            Assert.Throws<IOException>(() => game.ApplyExtras(true, false));

            // A game that leaves a mark where it was started.
            string exe = Path.Combine(game.Resources, "outrun.exe");
            File.WriteAllText(exe, "#!/bin/sh\npwd > started.txt\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            game.Launch();
            // Polls up to 100 × 50 ms, about 5 s, because the script runs in its own process.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(game.Resources, "started.txt")); i++) Thread.Sleep(50);
            // pwd must print Resources, so the game starts with Resources as its working folder.
            Assert.Equal(game.Resources, File.ReadAllText(Path.Combine(game.Resources, "started.txt")).Trim());
        }

        [Fact]
        public void UserDataInsideResourcesIsRefused() {
            // Both a folder inside Resources and a relative name are refused.
            Assert.Throws<IOException>(() => PortableGame.CheckUserDataFolder(Path.Combine(game.Resources, "saves"), game.Resources, game.DefaultUserData));
            Assert.Throws<IOException>(() => PortableGame.CheckUserDataFolder("saves", game.Resources, game.DefaultUserData));
        }

        // A journal as Commit leaves it, with the backup of outrun.toml in its stage.
        string Journal(bool committed) {
            string stage = ".import-" + Guid.NewGuid().ToString("N");
            Write("OutRun/resources/" + stage + "/backup/0", System.Text.Encoding.ASCII.GetBytes("old"));
            Write("OutRun/resources/outrun.toml", System.Text.Encoding.ASCII.GetBytes("new"));
            var journal = new ImportJournal { stage = stage, committed = committed };
            // The journal records one move from config.toml to outrun.toml; the target existed
            // before, and its backup holds "old" while the live file holds "new".
            journal.moves.Add(new ImportMove { source = "config.toml", target = "outrun.toml", backup = "backup/0", existed = true });
            game.WriteJson(Path.Combine(game.Resources, ".import-journal.json"), journal);
            return Path.Combine(game.Resources, stage);
        }

        [Fact]
        public void RecoveryRollsBackAnUncommittedImportAndCleansUpACommittedOne() {
            string stage = Journal(false);
            string stray = Path.Combine(game.Resources, ".import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stray);
            Directory.CreateDirectory(Path.Combine(game.Resources, ".import-keep"));
            game.Recover();
            Assert.Equal("old", File.ReadAllText(Path.Combine(game.Resources, "outrun.toml")));
            // Recovery of an uncommitted import restores "old" and removes the stage, the journal
            // and a stray .import-<guid> folder. .import-keep, which has no GUID after the prefix,
            // survives.
            Assert.False(Directory.Exists(stage) || Directory.Exists(stray) || File.Exists(Path.Combine(game.Resources, ".import-journal.json")));
            Assert.True(Directory.Exists(Path.Combine(game.Resources, ".import-keep")));

            stage = Journal(true);
            game.Recover();
            // A committed import keeps "new" and only cleans up.
            Assert.Equal("new", File.ReadAllText(Path.Combine(game.Resources, "outrun.toml")));
            Assert.False(Directory.Exists(stage) || File.Exists(Path.Combine(game.Resources, ".import-journal.json")));
        }

        [Fact]
        public void AJournalNamingAnotherTargetIsRefused() {
            string stage = Journal(false);
            string path = Path.Combine(game.Resources, ".import-journal.json");
            // The target now points outside Resources. Recover throws and leaves the stage in
            // place.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"outrun.toml\"", "\"../escape\""));
            Assert.Throws<IOException>(() => game.Recover());
            Assert.True(Directory.Exists(stage));
            Assert.False(game.Ready());
        }

        [Fact]
        public void RenderPreviewWritesThePictureAndAPassingReport() {
            string png = Path.Combine(Dir, "shot.png");
            using (var form = new ImportForm(game, null, true)) {
                form.Preview("progress");
                SetupPreview.Render(form, png, 144);
            }
            // Rendering writes shot.png, shot.4k.png and a shot.txt report containing PASS.
            Assert.True(new FileInfo(png).Length > 0 && File.Exists(Path.Combine(Dir, "shot.4k.png")));
            Assert.Contains("PASS", File.ReadAllText(Path.Combine(Dir, "shot.txt")));
        }
    }
}
