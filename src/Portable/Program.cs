/*
 * Starts the portable launcher over the executable's folder and picks a route from the arguments.
 * A --render-preview run draws the setup window to an image and exits before any recovery.
 * --update runs the update window under a per-folder mutex. Otherwise the game starts directly
 * when it is ready, or the import window opens for a dropped package or folder, for --manage, or
 * when Shift is held.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Outrun.Setup;

namespace Outrun.Portable {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            try {
                AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
                AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var game = new PortableGame(AppDomain.CurrentDomain.BaseDirectory);
                // Usage: --render-preview <output> [state] [dpi]. Preview renders return before
                // recovery and never touch the game folder.
                if (args.Length >= 2 && args[0] == "--render-preview") {
                    using (var preview = new ImportForm(game, null, true)) {
                        preview.Preview(args.Length > 2 ? args[2] : "ready");
                        SetupPreview.Render(preview, Path.GetFullPath(args[1]), args.Length > 3 ? int.Parse(args[3]) : 0);
                    }
                    return 0;
                }
                // Recover from an interrupted update before anything else.
                Updates.RecoverInterrupted(game.Root);
                if (args.Length == 1 && args[0] == "--update") {
                    // One update at a time; a second launch just returns.
                    using (var autoUpdate = new Mutex(false, Updates.MutexName(game.Root))) {
                        bool owned;
                        // WaitOne(0) does not block; a mutex abandoned by a copy that exited
                        // without releasing it still counts as owned here.
                        try { owned = autoUpdate.WaitOne(0); }
                        catch (AbandonedMutexException) { owned = true; }
                        if (!owned) return 0;
                        try {
                            game.Recover();
                            Updates.Log(game.Root, "Update window opened (this copy v" + (Updates.InstalledVersion(game.Resources) ?? "unknown") + ")");
                            using (var form = new UpdateForm(game)) {
                                Application.Run(form);
                                return form.Succeeded ? 0 : 1;
                            }
                        } finally { autoUpdate.ReleaseMutex(); }
                    }
                }
                game.Recover();
                // && binds tighter than ||, so management mode means either the lone --manage
                // argument or Shift held at start, whatever else is passed.
                bool manage = args.Length == 1 && args[0] == "--manage" || (Control.ModifierKeys & Keys.Shift) != 0;
                string file = null;
                if (args.Length > 0 && !manage) {
                    // Outside management mode only a single argument naming an existing file or
                    // folder is accepted; two paths, or one that does not exist, throw.
                    if (args.Length != 1 || (!File.Exists(args[0]) && !Directory.Exists(args[0])))
                        throw new ArgumentException("Open OutRun, drop a package/folder on it, or use --manage.");
                    file = args[0];
                }
                // With nothing to import and the game ready, the game starts with no window at
                // all.
                if (!manage && file == null && game.Ready()) { game.Launch(); return 0; }
                Application.Run(new ImportForm(game, file, false));
                return 0;
            } catch (Exception exception) {
                // Preview runs report failure by writing the full exception beside the requested
                // output instead of showing a dialog.
                if (args.Length > 1 && args[0] == "--render-preview") {
                    File.WriteAllText(args[1] + ".error.txt", exception.ToString());
                    return 1;
                }
                MessageBox.Show(exception.Message, "OutRun Online Arcade", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
