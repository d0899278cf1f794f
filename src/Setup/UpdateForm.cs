/*
 * Runs a self-update of the program files in a fixed-size window whose text, progress bar and
 * buttons are all driven by one Stage value. Shown starts Work on a pool thread, and Work moves
 * through the stages in order, reporting each one through Set, which marshals Show onto the UI
 * thread. Work also writes the fields version, error, done and total that Show reads when it runs.
 * Cancellation flows the other way through a shared CancellationTokenSource and is honoured only
 * up to the download; from verifying to installing the window refuses to close. After a successful
 * install a timer starts the game.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Outrun.Setup {
    // Shows the update step by step: waiting for the current copy to close, checking for the latest
    // release, downloading the release archive and verifying its SHA-256, unpacking, replacing the
    // program files, and reporting the result. Saves and settings are kept.
    internal sealed class UpdateForm : Form {
        /// <summary>
        /// Members are compared by order (&lt;= Downloading, Verifying to Installing, &gt;=
        /// Updated), so a new stage must be placed with those ranges in mind.
        /// </summary>
        private enum Stage {
            Waiting,
            Checking,
            Downloading,
            Verifying,
            Unpacking,
            Installing,
            Updated,
            UpToDate,
            Failed,
            Cancelled
        }

        /// <summary>
        /// When the variable is exactly "1" the window opens without taking focus, at the right of
        /// the working area, and never flashes.
        /// </summary>
        private static readonly bool background =
            Environment.GetEnvironmentVariable("OUTRUN_UPDATE_BACKGROUND") == "1";

        private readonly PortableGame game;
        private readonly Label title = new Label();
        private readonly Label phase = new Label();
        private readonly Label detail = new Label();
        private readonly Label stats = new Label();
        private readonly Label copy = new Label();
        private readonly ImportProgress progress = new ImportProgress();
        private readonly ArcadeButton left = new ArcadeButton();
        private readonly ArcadeButton play = new ArcadeButton();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Fires once, 1.8 s after Updated is shown, to start the game.
        /// </summary>
        private readonly System.Windows.Forms.Timer autoStart = new System.Windows.Forms.Timer { Interval = 1800 };
        private Stage stage;
        private string version = "";
        private string error = "";
        private string installed;
        /// <summary>
        /// Byte counts written by the download callback on the worker thread and read by Show;
        /// total starts as the release's ZipSize and is replaced by any positive size reported
        /// during the download.
        /// </summary>
        private long done, total;

        /// <summary>
        /// Read by Program.Main to choose the exit code; an already current copy counts as success.
        /// </summary>
        internal bool Succeeded { get { return stage == Stage.Updated || stage == Stage.UpToDate; } }

        internal UpdateForm(PortableGame game) {
            this.game = game;
            installed = Updates.InstalledVersion(game.Resources) ?? "unknown";

            SuspendLayout();
            Text = "OutRun Online Arcade Update";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = CoastPalette.Paper;
            ForeColor = CoastPalette.Ink;
            ClientSize = new Size(640, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // An executable path the icon cannot be read from leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            Controls.Add(new CoastScene { Location = Point.Empty, Size = new Size(640, 157) });
            title.Location = new Point(28, 174); title.Size = new Size(584, 32);
            title.Font = new Font("Segoe UI", 15F, FontStyle.Bold); Controls.Add(title);
            phase.Location = new Point(28, 214); phase.Size = new Size(400, 22);
            phase.Font = new Font("Segoe UI", 9F, FontStyle.Bold); Controls.Add(phase);
            stats.Location = new Point(432, 214); stats.Size = new Size(180, 22);
            stats.Font = new Font("Segoe UI", 9F); stats.ForeColor = CoastPalette.Muted;
            stats.TextAlign = ContentAlignment.TopRight; Controls.Add(stats);
            progress.Location = new Point(28, 240); progress.Size = new Size(584, 6);
            Controls.Add(progress);
            detail.Location = new Point(28, 256); detail.Size = new Size(584, 58);
            detail.Font = new Font("Segoe UI", 9F); detail.ForeColor = CoastPalette.Muted;
            Controls.Add(detail);

            Panel bar = new Panel { Location = new Point(0, 330), Size = new Size(640, 90), BackColor = CoastPalette.Ink };
            Controls.Add(bar);
            copy.Text = "This copy: version " + installed;
            copy.Location = new Point(28, 34); copy.Size = new Size(260, 24);
            copy.Font = new Font("Segoe UI", 9F); copy.ForeColor = Color.FromArgb(192, 219, 219);
            bar.Controls.Add(copy);
            left.Text = "Cancel"; left.Bounds = new Rectangle(300, 22, 126, 46);
            left.Font = new Font("Segoe UI", 10F, FontStyle.Bold); bar.Controls.Add(left);
            play.Text = "Play"; play.Bounds = new Rectangle(446, 18, 166, 54); play.Primary = true;
            play.Font = new Font("Segoe UI", 16F, FontStyle.Bold | FontStyle.Italic); bar.Controls.Add(play);

            left.Click += delegate {
                // Up to the download the button cancels and disables itself until Work reports the
                // outcome; from then on it only closes the window.
                if (stage <= Stage.Downloading) { cancel.Cancel(); left.Enabled = false; Show(stage); }
                else Close();
            };
            play.Click += delegate { StartGame(); };
            autoStart.Tick += delegate { autoStart.Stop(); StartGame(); };
            FormClosing += delegate (object s, FormClosingEventArgs e) {
                // Closing is refused while files are verified, unpacked or installed; earlier,
                // closing requests cancellation, which Work notices at its next check.
                if (stage >= Stage.Verifying && stage <= Stage.Installing) e.Cancel = true;
                else if (stage <= Stage.Downloading) cancel.Cancel();
            };
            Shown += async delegate {
                // The window opens in the Waiting view before the worker reports anything.
                Show(Stage.Waiting);
                await Task.Run(new Action(Work));
            };
            ResumeLayout(false); PerformLayout();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) { autoStart.Dispose(); cancel.Dispose(); }
            base.Dispose(disposing);
        }

        protected override bool ShowWithoutActivation { get { return background; } }
        protected override CreateParams CreateParams {
            // 0x08000000 is WS_EX_NOACTIVATE, matching ShowWithoutActivation so a background
            // update does not take focus.
            get { CreateParams cp = base.CreateParams; if (background) cp.ExStyle |= 0x08000000; return cp; }
        }
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (background) {
                Rectangle r = Screen.PrimaryScreen.WorkingArea;
                StartPosition = FormStartPosition.Manual;
                // Placed at the right edge of the primary working area, 8 px in and 380 px below
                // its top.
                Location = new Point(r.Right - Width - 8, r.Top + 380);
            }
        }

        private void StartGame() {
            // A launch failure stops the pending timer and turns the window into the Failed view
            // with the reason.
            try { game.Launch(); Updates.Log(game.Root, "Update window: game started."); Close(); }
            catch (Exception ex) { autoStart.Stop(); error = "The game could not start: " + ex.Message; Show(Stage.Failed); }
        }
        private void Set(Stage s) {
            // Work can call this after the form is gone; a disposed form is skipped, and a handle
            // that is missing or destroyed makes BeginInvoke throw InvalidOperationException,
            // which is ignored.
            if (IsDisposed) return;
            try { BeginInvoke(new Action(delegate { Show(s); })); } catch (InvalidOperationException) { }
        }
        private void Show(Stage s) {
            stage = s;
            string ver = version.Length > 0 ? "v" + version : "";
            // Once cancellation is requested, any stage up to Downloading shows as CANCELLING with
            // the button disabled until Work moves to a later stage.
            bool aborted = cancel.IsCancellationRequested && s <= Stage.Downloading;
            progress.Indeterminate = s == Stage.Waiting || s == Stage.Checking;
            progress.Visible = s <= Stage.Installing;
            stats.Text = ""; phase.ForeColor = CoastPalette.Teal; detail.ForeColor = CoastPalette.Muted;
            detail.Text = "Only the program files change. Your saves, settings and game files are kept.";
            switch (s) {
                case Stage.Waiting:
                    title.Text = "Updating OutRun"; phase.Text = "WAITING FOR THE GAME TO CLOSE"; break;
                case Stage.Checking:
                    title.Text = "Updating OutRun"; phase.Text = "CHECKING GITHUB FOR THE LATEST RELEASE"; break;
                case Stage.Downloading:
                    title.Text = "Updating to " + ver; phase.Text = "DOWNLOADING";
                    // Example: done 5,242,880 and total 20,971,520 bytes show "5.0 / 20.0 MB" and
                    // a bar at 25; with an unknown total only "5.0 MB" shows and the bar stays at
                    // 0.
                    stats.Text = (done / 1048576.0).ToString("0.0") + (total > 0 ? " / " + (total / 1048576.0).ToString("0.0") : "") + " MB";
                    progress.Value = total > 0 ? (int)(done * 100 / total) : 0; break;
                case Stage.Verifying:
                    title.Text = "Updating to " + ver; phase.Text = "CHECKING THE DOWNLOAD"; progress.Value = 100; break;
                case Stage.Unpacking:
                    title.Text = "Updating to " + ver; phase.Text = "UNPACKING"; progress.Value = 100; break;
                case Stage.Installing:
                    title.Text = "Updating to " + ver; phase.Text = "INSTALLING"; progress.Value = 100; break;
                case Stage.Updated:
                    // Rereads the version from disk so the footer reflects the installed files,
                    // falling back to the release version.
                    copy.Text = "This copy: version " + (Updates.InstalledVersion(game.Resources) ?? version);
                    title.Text = "Updated to " + ver; phase.Text = "STARTING OUTRUN"; phase.ForeColor = CoastPalette.Teal;
                    detail.Text = "The new version starts in a moment. Your saves and settings were kept."; break;
                case Stage.UpToDate:
                    title.Text = "OutRun is up to date"; phase.Text = "NO NEWER VERSION";
                    detail.Text = "You have the latest version (v" + installed + ")."; break;
                case Stage.Failed:
                    title.Text = "The update did not complete"; phase.Text = "UPDATE FAILED";
                    phase.ForeColor = CoastPalette.Red; detail.ForeColor = CoastPalette.Ink;
                    detail.Text = error + " Details: resources\\logs\\update.log"; break;
                case Stage.Cancelled:
                    title.Text = "Update cancelled"; phase.Text = "NOTHING WAS CHANGED"; phase.ForeColor = CoastPalette.Muted; break;
            }
            if (aborted) phase.Text = "CANCELLING";
            bool busy = s >= Stage.Verifying && s <= Stage.Installing;
            left.Text = s <= Stage.Downloading ? "Cancel" : "Close";
            left.Enabled = !busy && !aborted;
            // Play is enabled only in UpToDate, Failed and Cancelled; after Updated both buttons
            // lock and the timer starts the game.
            play.Enabled = s >= Stage.Updated && s != Stage.Updated;
            if (s == Stage.Updated) { play.Enabled = false; left.Enabled = false; autoStart.Start(); }
            // Flashes only when the user is in another window and this is not a background update.
            if ((s == Stage.Failed || s == Stage.Updated) && !ContainsFocus && !background) FlashWindow();
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }
        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO info);
        private void FlashWindow() {
            // 0x0F is FLASHW_ALL | FLASHW_TIMERNOFG: caption and taskbar button flash until the
            // window comes to the foreground.
            FLASHWINFO info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = Handle, dwFlags = 0x0F };
            FlashWindowEx(ref info);
        }

        // The entire update, off the UI thread so the window stays responsive.
        private void Work() {
            string root = game.Root;
            // Scratch folder for the archive and its unpacked copy; cleanup deletes it on every
            // exit after it is created and ignores a folder that is still locked.
            string work = Path.Combine(game.Resources, ".update");
            Action<string> fail = delegate (string why) {
                Updates.Log(root, "Update FAILED: " + why);
                // A failure after cancellation was requested shows as Cancelled; the reason is
                // still logged and kept in error.
                error = why; Set(cancel.IsCancellationRequested ? Stage.Cancelled : Stage.Failed);
            };
            Action cleanup = delegate {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
            try {
                // 1. The current copy must be closed; files it has loaded are usually locked — never force.
                for (int i = 0; i < 150 && Updates.GameRunning(game.Resources); i++) {
                    if (cancel.IsCancellationRequested) { Set(Stage.Cancelled); return; }
                    Thread.Sleep(200);
                }
                if (Updates.GameRunning(game.Resources)) {
                    fail("OutRun is still running from this folder. Close it, then try again."); return;
                }

                // 2. The latest release, and the version it has to be newer than.
                Set(Stage.Checking);
                string ua = "OutRun-Online-Arcade-PC-Launcher/" + installed;
                UpdateRelease rel;
                try { rel = Updates.LatestRelease(ua); }
                catch (UpdateException ex) { fail("Could not check for updates: " + ex.Message + "."); return; }
                version = rel.Version; total = rel.ZipSize;
                Updates.Log(root, "Update: latest release v" + rel.Version + ", this copy v" + installed);
                // An unknown installed version skips this test, so such a copy always downloads
                // the latest release; otherwise a release equal to or older than this copy ends as
                // UpToDate.
                if (installed != "unknown" && Updates.CompareVersions(rel.Version, installed) <= 0) {
                    Set(Stage.UpToDate); return;
                }
                if (cancel.IsCancellationRequested) { Set(Stage.Cancelled); return; }

                // Clears leftovers of an earlier run before the scratch folder is created again.
                cleanup();
                Directory.CreateDirectory(work);
                string zip = Path.Combine(work, rel.ZipName);

                // 3. Download the archive.
                Set(Stage.Downloading);
                try {
                    long last = 0;
                    Updates.Download(rel.ZipUrl, ua, zip, delegate (long d, long t) {
                        done = d; if (t > 0) total = t;
                        long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                        // The window is redrawn at most about every 100 ms, so fast callbacks do
                        // not flood the UI queue, while done and total change on every call.
                        if (now - last > 100) { last = now; Set(Stage.Downloading); }
                    }, cancel.Token);
                }
                catch (OperationCanceledException) { cleanup(); Set(Stage.Cancelled); return; }
                catch (UpdateException ex) { cleanup(); fail("The download did not finish: " + ex.Message + ". Nothing was changed."); return; }

                // 4. Verify the archive against the release's SHA-256.
                Set(Stage.Verifying);
                string got = Updates.FileSha256(zip);
                // The digest is compared to the release's value as an exact string, so any
                // difference, letter case included, rejects the archive.
                if (got != rel.Sha256) {
                    cleanup();
                    Updates.Log(root, "Update: SHA-256 " + got + ", expected " + rel.Sha256);
                    fail("The download did not match the release's checksum, so it was not used. Nothing was changed."); return;
                }
                Updates.Log(root, "Update: downloaded " + rel.ZipName + ", SHA-256 verified.");
                // Last cancellation point: unpacking runs with CancellationToken.None and the
                // later steps never check the token.
                if (cancel.IsCancellationRequested) { cleanup(); Set(Stage.Cancelled); return; }

                // 5. Unpack, and require an actual release of OutRun at exactly that version.
                Set(Stage.Unpacking);
                string fresh = Path.Combine(work, "new");
                try { Updates.Extract(zip, fresh, CancellationToken.None); }
                catch (UpdateException ex) { cleanup(); fail("The download could not be unpacked: " + ex.Message + ". Nothing was changed."); return; }
                string copyRoot = Path.Combine(fresh, Updates.ReleaseFolder);
                // A release is recognised by the launcher inside ReleaseFolder and a readable
                // version under its resources; if either is missing, found is null.
                string found = File.Exists(Path.Combine(copyRoot, Updates.LauncherName))
                    ? Updates.InstalledVersion(Path.Combine(copyRoot, "resources"))
                    : null;
                if (found == null) { cleanup(); fail("The download is not an OutRun Online Arcade release. Nothing was changed."); return; }
                // The unpacked version must equal the advertised one; a release tagged 2.1 whose
                // files report 2.0 is rejected.
                if (Updates.CompareVersions(found, rel.Version) != 0) {
                    cleanup(); fail("The download holds version " + found + ", not " + rel.Version + ". Nothing was changed."); return;
                }

                // 6. What the new copy needs, against what this one has. Only that comes across.
                Set(Stage.Installing);
                List<string> skipped = new List<string>();
                // ProgramFiles returns the files to copy and fills skipped with what it leaves
                // out; those are only logged.
                List<string> files = Updates.ProgramFiles(copyRoot, skipped);
                foreach (string s in skipped) Updates.Log(root, "Update: left out " + s + " (player data or not a program file).");

                // 7. Make sure no copy can be started while the files are replaced, then swap them.
                try {
                    // The lock is held across both the running check and the install, so no launch
                    // can start between them.
                    using (game.Lock()) {
                        game.CheckNotRunning();   // the game could have started after step 1
                        Updates.Install(root, copyRoot, files, delegate (string text) { Updates.Log(root, text); });
                    }
                }
                catch (UpdateException ex) { cleanup(); fail("The update could not be installed: " + ex.Message + "."); return; }
                catch (IOException ex) { cleanup(); fail("The update could not be installed: " + ex.Message + " Nothing was changed."); return; }
                cleanup();
                Updates.Log(root, "Update: installed v" + rel.Version + " (" + files.Count + " program files).");
                Set(Stage.Updated);
            }
            catch (Exception ex) { cleanup(); fail("Unexpected error: " + ex.Message); }
        }
    }
}
