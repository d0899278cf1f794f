/*
 * Runs the setup window that gets the game's files into this portable folder before the game can
 * be played. When the window is first shown it checks `game.Ready()` on a worker thread. If the
 * game is not ready it either imports the path given at construction, offers nearby older
 * installations to migrate, or searches the game root for packages. Every import, migration or
 * search goes through `Run`, which sets `busy`, creates the shared `CancellationTokenSource`, runs
 * the work on the thread pool, checks `Ready()` again and then rebuilds the button states through
 * `ApplyReady`. Worker threads send progress through `Report`, which moves each update onto the UI
 * thread. Closing the window while work is running cancels that work and delays the close until it
 * has unwound.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Outrun.Setup
{
    sealed class ImportForm : Form
    {
        readonly PortableGame game;
        readonly ArcadeButton browse, play, cancel;
        readonly TextBox package;
        readonly Label status;
        readonly Label hint, statusTitle, packageNote;
        readonly LinkLabel details;
        readonly PackagePanel drop;
        readonly ToolTip tips = new ToolTip();
        readonly ImportProgress progress;
        readonly CheckBox fullscreen, desktop;
        readonly ArcadeButton dataBrowse, dataDefault;
        readonly PathLabel dataPath;
        /// <summary>
        /// Non-null only while `Run` is active. Operation lambdas read `cancellation.Token` when
        /// they execute, after `Run` has assigned it.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// `busy` blocks overlapping operations and drag-drop. `closeRequested` records a close
        /// attempt made while busy. `acceptReports` lets `Report` callbacks that are still queued
        /// be dropped once an operation has ended.
        /// </summary>
        bool busy, closeRequested, preview, ready, acceptReports;
        /// <summary>
        /// Path passed at construction. It is used once, from the Shown handler, and only if the
        /// game is not already ready.
        /// </summary>
        readonly string initial;
        /// <summary>
        /// Folder currently shown in the save panel. It is handed to the game only when Play is
        /// clicked, so browsing or resetting it changes nothing on disk by itself.
        /// </summary>
        string userData;
        internal ImportForm(PortableGame game, string input = null, bool preview = false)
        {
            this.game = game;
            initial = input;
            this.preview = preview;
            SuspendLayout();
            Text = "OutRun Online Arcade";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = CoastPalette.Paper;
            ForeColor = CoastPalette.Ink;
            ClientSize = new Size(960, 740);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(new CoastScene { Location = Point.Empty, Size = new Size(960, 236) });
            Controls.Add(new Label { Text = "01   GAME PACKAGE", Location = new Point(28, 258), Size = new Size(564, 25), Font = new Font("Segoe UI", 11F, FontStyle.Bold) });
            Controls.Add(new Label { Text = "02   PREFERENCES", Location = new Point(630, 258), Size = new Size(302, 25), Font = new Font("Segoe UI", 11F, FontStyle.Bold) });
            drop = new PackagePanel { Location = new Point(28, 298), Size = new Size(564, 188) };
            Controls.Add(drop);
            hint = new Label { Text = "Add your game", Location = new Point(22, 18), Size = new Size(518, 31), Font = new Font("Segoe UI", 15F, FontStyle.Bold) };
            drop.Controls.Add(hint);
            packageNote = new Label { Text = "Drop an original Xbox 360 package or supported folder.", Location = new Point(22, 56), Size = new Size(518, 28), ForeColor = CoastPalette.Muted };
            drop.Controls.Add(packageNote);
            package = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Text = "Your original package stays untouched.", Location = new Point(22, 96), Size = new Size(518, 24), AccessibleName = "Selected game package", ForeColor = CoastPalette.Muted, Font = new Font("Segoe UI", 9F) };
            drop.Controls.Add(package);
            ButtonStyle(browse = new ArcadeButton(), "Browse package", new Rectangle(342, 132, 198, 40), false);
            drop.Controls.Add(browse);
            fullscreen = new CheckBox { Text = "Start in fullscreen", Location = new Point(630, 310), Size = new Size(302, 30) };
            Controls.Add(fullscreen);
            Controls.Add(new Label { Text = "Use the whole display when you play.", Location = new Point(651, 343), Size = new Size(281, 42), Font = new Font("Segoe UI", 9F), ForeColor = CoastPalette.Muted });
            desktop = new CheckBox { Text = "Create desktop shortcut", Location = new Point(630, 400), Size = new Size(302, 30) };
            Controls.Add(desktop);
            Controls.Add(new Label { Text = "Optional. You can also play from this folder.", Location = new Point(651, 433), Size = new Size(281, 46), Font = new Font("Segoe UI", 9F), ForeColor = CoastPalette.Muted });
            Controls.Add(new Label { Text = "03   SAVE & USER DATA", Location = new Point(28, 508), Size = new Size(904, 25), Font = new Font("Segoe UI", 11F, FontStyle.Bold), UseMnemonic = false });
            var dataPanel = new Panel { Location = new Point(28, 540), Size = new Size(904, 56), BackColor = Color.White };
            dataPanel.Paint += (_, e) => { using (var pen = new Pen(Color.FromArgb(182, 204, 202))) e.Graphics.DrawRectangle(pen, 0, 0, dataPanel.Width - 1, dataPanel.Height - 1); };
            Controls.Add(dataPanel);
            dataPath = new PathLabel { Location = new Point(16, 17), Size = new Size(560, 24), BackColor = Color.White, Font = new Font("Segoe UI", 9.5F), AccessibleName = "Save and user data folder" };
            dataPanel.Controls.Add(dataPath);
            ButtonStyle(dataBrowse = new ArcadeButton(), "Browse folder", new Rectangle(592, 9, 170, 38), false);
            dataBrowse.BackColor = Color.White;
            dataPanel.Controls.Add(dataBrowse);
            ButtonStyle(dataDefault = new ArcadeButton(), "Default", new Rectangle(770, 9, 118, 38), false);
            dataDefault.BackColor = Color.White;
            dataPanel.Controls.Add(dataDefault);
            Controls.Add(new Label { Text = "Default keeps saves in this game's resources\\userdata folder. Existing saves are copied when you change it, never moved.", Location = new Point(28, 600), Size = new Size(904, 20), Font = new Font("Segoe UI", 9F), ForeColor = CoastPalette.Muted, UseMnemonic = false });
            var bottom = new Panel { Location = new Point(0, 624), Size = new Size(960, 116), BackColor = CoastPalette.Ink };
            Controls.Add(bottom);
            statusTitle = new Label { Text = "Select your game package", Location = new Point(28, 19), Size = new Size(557, 27), Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.White };
            bottom.Controls.Add(statusTitle);
            status = new Label { Text = "Play unlocks after the game files are imported.", Location = new Point(28, 50), Size = new Size(557, 39), Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(192, 219, 219), AutoEllipsis = true };
            bottom.Controls.Add(status);
            details = new LinkLabel { Text = "View details", Location = new Point(28, 90), Size = new Size(200, 23), Font = new Font("Segoe UI", 9F), LinkColor = Color.FromArgb(255, 210, 99), Visible = false };
            details.LinkClicked += (_, e) => MessageBox.Show(this, status.Text, "OutRun setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            bottom.Controls.Add(details);
            progress = new ImportProgress { Location = new Point(0, 0), Size = new Size(960, 5), Visible = false };
            bottom.Controls.Add(progress);
            ButtonStyle(cancel = new ArcadeButton(), "Cancel", new Rectangle(602, 34, 126, 50), false);
            bottom.Controls.Add(cancel);
            ButtonStyle(play = new ArcadeButton(), "Play", new Rectangle(756, 29, 176, 60), true);
            play.Font = new Font("Segoe UI", 16F, FontStyle.Bold | FontStyle.Italic);
            bottom.Controls.Add(play);
            play.Enabled = false;
            cancel.Enabled = false;
            cancel.Visible = false;
            AcceptButton = play;
            // The dialog stays alive until `SelectInput` finishes because the await sits inside
            // the using block.
            browse.Click += async (s, e) => { using (var dialog = new OpenFileDialog { Title = "Choose OutRun Online Arcade's original Xbox 360 package", Filter = "Xbox 360 package|*.*", RestoreDirectory = true }) if (dialog.ShowDialog(this) == DialogResult.OK) await SelectInput(dialog.FileName); };
            // This only signals the token. `Run` catches the resulting
            // `OperationCanceledException` and writes the final status. Disabling the button stops
            // repeated clicks while the cancel is in flight.
            cancel.Click += (s, e) => { if (cancellation != null) { cancel.Enabled = false; SetStatus("Cancelling import", "Your original package and existing files are preserved.", false); cancellation.Cancel(); } };
            dataBrowse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { Description = "Choose where OutRun keeps saves and user data", ShowNewFolderButton = true })
                {
                    // Preselects the current folder when it exists. An ArgumentException here is
                    // ignored, so the dialog still opens at its own default.
                    try { if (Directory.Exists(userData)) dialog.SelectedPath = userData; } catch (ArgumentException) { }
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // The folder is validated against the game's resources and default folder, and
                    // the checked result is what gets stored. On failure the previous `userData`
                    // stays in place and the message is shown as an error.
                    try { ShowUserData(PortableGame.CheckUserDataFolder(dialog.SelectedPath, game.Resources, game.DefaultUserData)); }
                    catch (Exception exception) { SetStatus("Choose another save folder", exception.Message, true); }
                }
            };
            // Reverts to the default folder. `ShowUserData` then disables this button, because the
            // path is now the default.
            dataDefault.Click += (s, e) => ShowUserData(game.DefaultUserData);
            userData = game.UserData;
            ShowUserData(userData);
            // Steps run in order: persist the save folder, apply fullscreen and shortcut choices,
            // launch, then close. If any step throws, the window stays open with the message, and
            // earlier steps may already have taken effect.
            play.Click += (s, e) =>
            {
                try
                {
                    game.SetUserData(userData);
                    game.ApplyExtras(fullscreen.Checked, desktop.Checked, null);
                    game.Launch();
                    Close();
                }
                catch (Exception exception) { SetStatus("Couldn't start the game", exception.Message, true); }
            };
            EnableDrop(this);
            // Vetoes the close while work runs, cancels that work and sets `closeRequested`.
            // `Run`'s finally block, or the Shown handler, calls `Close` again once `busy` is
            // false, and that second call is allowed.
            FormClosing += (s, e) => { if (!busy) return; closeRequested = true; if (cancellation != null) cancellation.Cancel(); e.Cancel = true; };
            Shown += async (s, e) =>
            {
                // In preview mode nothing is checked or imported, so `Preview` can set up the
                // controls by hand.
                if (preview) return;
                busy = true;
                ApplyReady(false);
                SetStatus("Checking game files", "Checking this portable folder.", false);
                bool failed = false;
                // The readiness check runs off the UI thread. `busy` is cleared in the finally
                // block before `ApplyReady`, so the buttons it enables reflect the idle state even
                // when the check threw.
                try { ready = await Task.Run(() => game.Ready()); }
                catch (Exception exception) { failed = true; SetStatus("Couldn't check game files", exception.Message, true); }
                finally { busy = false; ApplyReady(ready); }
                // The user tried to close during the check; `FormClosing` vetoed it, so the close
                // is finished here.
                if (closeRequested) { Close(); return; }
                // A ready game needs nothing more. A failed check leaves its error visible instead
                // of starting a search.
                if (ready || failed) return;
                if (initial != null) { await SelectInput(initial); return; }
                try
                {
                    // Migration is offered only when older installations are found. Declining the
                    // chooser, or finding none, falls back to a non-nested package search of the
                    // game root.
                    var choices = game.NearbyLegacy();
                    string chosen = choices.Count > 0 ? Choose(choices, "Reuse an existing OutRun installation?") : null;
                    // `cancellation.Token` is read inside the lambda on the worker thread, after
                    // `Run` has created the source. Reading it before the call would hit a null
                    // field.
                    if (chosen != null) await Run(() => game.Migrate(chosen, Report, cancellation.Token));
                    else await Find(game.Root, false);
                }
                catch (Exception exception) { SetStatus("Couldn't find a package", exception.Message, true); }
            };
            ResumeLayout(false); PerformLayout();
        }
        /// <summary>
        /// `primary` marks the button for the emphasised style; only Play passes true.
        /// </summary>
        static void ButtonStyle(ArcadeButton button, string text, Rectangle bounds, bool primary)
        {
            button.Text = text; button.Bounds = bounds; button.Primary = primary;
            button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        }
        /// <summary>
        /// The ToolTip is a component, not a child control, so it is not disposed with `Controls`
        /// and is released here.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Shows a title and message in the bottom bar and recolours the package panel. The accent
        /// is red for an error, teal when Play is enabled, and grey otherwise. The result depends
        /// on `play.Enabled` at the moment of the call, which is why `ApplyReady` sets the buttons
        /// before calling this.
        /// </summary>
        private void SetStatus(string title, string message, bool error)
        {
            statusTitle.Text = title; statusTitle.ForeColor = error ? Color.FromArgb(255, 210, 99) : Color.White;
            status.Text = message; status.AccessibleDescription = message;
            tips.SetToolTip(status, message);
            details.Visible = error;
            drop.HasValidPackage = play.Enabled && !error;
            drop.Accent = error ? CoastPalette.Red : play.Enabled ? CoastPalette.Teal : Color.FromArgb(182, 204, 202);
            drop.Invalidate();
        }
        /// <summary>
        /// Updates only the displayed folder and the Default button. Default stays disabled while
        /// busy or when the path is already the default.
        /// </summary>
        private void ShowUserData(string path)
        {
            userData = path;
            bool isDefault = game.IsDefaultUserData(path);
            dataPath.Prefix = isDefault ? "DEFAULT" : "CUSTOM"; dataPath.Text = path;
            dataPath.ForeColor = CoastPalette.Ink; dataPath.AccessibleDescription = path;
            dataPath.Invalidate();
            tips.SetToolTip(dataPath, path); dataDefault.Enabled = !busy && !isDefault;
        }
        /// <summary>
        /// Draws an optional bold teal prefix ("DEFAULT" or "CUSTOM") followed by the path,
        /// shortening the middle of the path with an ellipsis when it is too long.
        /// </summary>
        private sealed class PathLabel : Control
        {
            internal string Prefix = "";
            internal PathLabel()
            {
                DoubleBuffered = true; SetStyle(ControlStyles.Selectable, false);
            }
            protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                // `start` is where the path begins. For example, if the bold prefix measures 60
                // px, the path starts at x = 70 and gets `Width - 70` pixels. `Math.Max` keeps
                // that width at zero instead of negative when the prefix is wider than the
                // control.
                e.Graphics.Clear(BackColor); int start = 0;
                if (Prefix.Length > 0)
                {
                    using (var bold = new Font(Font, FontStyle.Bold))
                    {
                        TextRenderer.DrawText(e.Graphics, Prefix, bold, new Rectangle(0, 0, Width, Height), CoastPalette.Teal, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        start = TextRenderer.MeasureText(e.Graphics, Prefix, bold, Size, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 10;
                    }
                }
                // `NoPrefix` stops `&` in folder names from being read as a mnemonic.
                TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(start, 0, Math.Max(0, Width - start), Height), ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        /// <summary>
        /// Attaches the handlers to this control and, recursively, to every child that exists now,
        /// so a drop anywhere on the window works. Controls added after this call do not get them.
        /// </summary>
        private void EnableDrop(Control control)
        {
            control.AllowDrop = true;
            // A drop is accepted only when idle and Browse is enabled, which means the game is not
            // yet ready.
            control.DragEnter += (s, e) => { if (!busy && browse.Enabled && e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effect = DragDropEffects.Copy; drop.DragActive = true; drop.Invalidate(); } };
            control.DragLeave += (s, e) => { drop.DragActive = false; drop.Invalidate(); };
            control.DragDrop += async (s, e) =>
            {
                drop.DragActive = false; drop.Invalidate();
                // The state is checked again because an operation may have started between the
                // drag entering and the drop.
                if (busy || !browse.Enabled || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                string[] dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
                // More than one dropped item is rejected rather than picking one.
                if (dropped.Length != 1) { SetStatus("Choose one package", "Drop one package or folder at a time.", true); return; }
                await SelectInput(dropped[0]);
            };
            foreach (Control child in control.Controls) EnableDrop(child);
        }
        /// <summary>
        /// Unlike the Shown handler, this calls `Ready()` on the calling thread and waits for it.
        /// </summary>
        internal void RefreshReady() { ApplyReady(game.Ready()); }
        /// <summary>
        /// Derives every button's enabled state from `busy` and `ready`. Cancel is shown only when
        /// a `Run` owns a token, so the first readiness check shows progress without a Cancel
        /// button. Only the ready branch changes texts; otherwise the current status is kept.
        /// </summary>
        private void ApplyReady(bool isReady)
        {
            ready = isReady;
            browse.Enabled = !busy && !ready; play.Enabled = !busy && ready;
            cancel.Visible = busy && cancellation != null; progress.Visible = busy;
            fullscreen.Enabled = desktop.Enabled = dataBrowse.Enabled = !busy; dataDefault.Enabled = !busy && userData != null && !game.IsDefaultUserData(userData);
            if (ready)
            {
                progress.Value = 100; hint.Text = "Game files ready";
                packageNote.Text = "Imported and validated. No package needed next time.";
                // Replaces the placeholder text only, so a selected package path stays visible.
                if (package.Text == "Your original package stays untouched.") package.Text = "Game files are stored in resources.";
                SetStatus("Ready to play", "Choose your preferences, then click Play.", false);
            }
        }
        /// <summary>
        /// Called from worker threads. The handle check comes first because `BeginInvoke` needs a
        /// window handle.
        /// </summary>
        private void Report(int value, string text)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // Updates that arrive after the operation ended, failed or was cancelled are
                // dropped, so they cannot overwrite the final status.
                if (!acceptReports || !busy || cancellation == null || cancellation.IsCancellationRequested) return;
                progress.Indeterminate = false; progress.Value = value;
                // From 95 on, the final step cannot be cancelled. For example, a value of 67 shows
                // "Importing game files · 67%" with Cancel enabled, while 96 shows "Finishing
                // import" with Cancel disabled.
                hint.Text = value >= 95 ? "Finishing import" : "Importing your game";
                SetStatus(value >= 95 ? "Finishing import" : "Importing game files  ·  " + value + "%", text, false);
                cancel.Enabled = value < 95;
            }));
        }
        /// <summary>
        /// Does nothing if another operation is running. Exceptions from `operation` are caught and
        /// shown here, so callers only learn the outcome through the resulting form state.
        /// </summary>
        private async Task Run(Action operation, string title = "Checking game package")
        {
            if (busy) return;
            busy = true; acceptReports = true; cancellation = new CancellationTokenSource();
            ApplyReady(false); cancel.Enabled = true;
            progress.Value = 0; progress.Indeterminate = true; hint.Text = title;
            SetStatus(title, "Please wait. You can cancel before the final step.", false);
            try { await Task.Run(operation); }
            catch (OperationCanceledException)
            {
                acceptReports = false;
                hint.Text = "Import cancelled";
                SetStatus("Import cancelled", "Choose a package when you're ready. Your original files are untouched.", false);
            }
            catch (Exception exception) { acceptReports = false; hint.Text = "Package needs attention"; SetStatus("Couldn't import this package", exception.Message, true); }
            // Cleared on every path before the final `Ready()` check, so `Report` callbacks still
            // queued are ignored.
            acceptReports = false;
            bool isReady = false;
            // Readiness is checked after success, cancellation and failure alike. If the files are
            // ready anyway, `ApplyReady` replaces the cancel or error status with "Ready to play".
            try { isReady = await Task.Run(() => game.Ready()); } catch (Exception exception) { SetStatus("Couldn't verify game files", exception.Message, true); }
            finally { busy = false; cancel.Enabled = false; cancellation.Dispose(); cancellation = null; progress.Indeterminate = false; ApplyReady(isReady); if (closeRequested) Close(); }
        }
        /// <summary>
        /// `choices` is assigned inside the worker lambda. It stays null if the search threw or was
        /// cancelled, because `Run` absorbs those exceptions.
        /// </summary>
        private async Task Find(string folder, bool nested)
        {
            List<string> choices = null;
            await Run(() => choices = PortableGame.FindPackages(folder, nested, cancellation.Token), "Looking for a package");
            if (choices == null || closeRequested) return;
            // Finding no packages returns the form to its initial prompt instead of showing an
            // error.
            if (choices.Count == 0) { hint.Text = "Add your game"; SetStatus("Select your game package", "Play unlocks after the game files are imported.", false); return; }
            // A single match is used directly; several open the chooser, and dismissing it ends
            // the flow.
            string chosen = choices.Count == 1 ? choices[0] : Choose(choices, "Choose a compatible OutRun package");
            if (chosen != null) await SelectInput(chosen);
        }
        /// <summary>
        /// Ignored while busy or once ready. A folder holding older resources is migrated; any
        /// other folder is searched with `nested` set; a file is imported directly. The catch
        /// covers failures while inspecting the path, since `Run` handles failures of the work
        /// itself.
        /// </summary>
        private async Task SelectInput(string path)
        {
            if (busy || ready) return;
            try
            {
                if (Directory.Exists(path))
                {
                    string old = game.LegacyResources(path);
                    if (old != null) { package.Text = old; await Run(() => game.Migrate(old, Report, cancellation.Token)); }
                    else await Find(path, true);
                }
                else
                {
                    package.Text = path;
                    await Run(() => game.Import(path, Report, cancellation.Token));
                }
            }
            catch (Exception exception) { SetStatus("Couldn't open this package", exception.Message, true); }
        }
        /// <summary>
        /// Modal list with the first entry preselected. It returns the chosen path, or null on
        /// Cancel or close. Callers pass only non-empty lists.
        /// </summary>
        private string Choose(List<string> paths, string title)
        {
            using (var selector = new Form { Text = title, ClientSize = new Size(700, 300), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = Font, AutoScaleMode = AutoScaleMode.Dpi })
            {
                var list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true }; list.Items.AddRange(paths.ToArray()); list.SelectedIndex = 0;
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
                var use = new Button { Text = "Use selected", Width = 140, Height = 36, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Width = 100, Height = 36, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(use); buttons.Controls.Add(cancel); selector.Controls.Add(list); selector.Controls.Add(buttons);
                selector.AcceptButton = use; selector.CancelButton = cancel;
                return selector.ShowDialog(this) == DialogResult.OK ? (string)list.SelectedItem : null;
            }
        }
        /// <summary>
        /// Sets the controls for a named state ("selected", "validation", "progress", "complete",
        /// "error", "ready", "empty") without touching game files. A sample package path fills the
        /// package box for every state except "ready" and "empty".
        /// </summary>
        internal void Preview(string state)
        {
            if (state != "ready" && state != "empty") package.Text = @"D:\Xbox 360\OutRun Online Arcade\58410968";
            if (state == "selected") { hint.Text = "Package selected"; SetStatus("Package selected", "Checking compatibility before importing game files.", false); }
            if (state == "validation" || state == "progress") { browse.Enabled = false; fullscreen.Enabled = desktop.Enabled = false; progress.Visible = true; progress.Value = state == "progress" ? 67 : 0; cancel.Enabled = true; cancel.Visible = true; hint.Text = state == "progress" ? "Importing your game" : "Checking game package"; SetStatus(state == "progress" ? "Importing game files  ·  67%" : "Checking game package", state == "progress" ? "Copying validated game files into this portable folder." : "Checking the package against this version of OutRun.", false); }
            if (state == "complete") { browse.Enabled = false; progress.Value = 100; play.Enabled = true; hint.Text = "Game files ready"; packageNote.Text = "Imported and validated. No package needed next time."; SetStatus("Ready to play", "Choose your preferences, then click Play.", false); }
            if (state == "error") { hint.Text = "Package needs attention"; SetStatus("Incompatible game package", "Choose OutRun Online Arcade version 0.0.1.5. Your original package has not been changed.", true); }
        }
        /// <summary>
        /// Exposes the two main buttons' states for code outside the form.
        /// </summary>
        internal bool PlayEnabled { get { return play.Enabled; } }
        internal bool BrowseEnabled { get { return browse.Enabled; } }
    }
}
