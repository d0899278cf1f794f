/*
 * Lays out a form invisibly, optionally rescales it to a target DPI, and checks that every visible
 * control fits its parent and every label or button fits its text. Render measures the real DPI
 * and client size first, then scales fonts and the form by the same ratio. Check walks the control
 * tree recursively and adds to a shared issue count passed by ref. Render then saves a PNG, a
 * 4K-canvas PNG when scaling, and a text report, and throws if any issue was found.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Outrun.Setup
{
    internal static class SetupPreview
    {
        internal static void Render(Form form, string path, int targetDpi)
        {
            var report = new List<string>();
            // Showing at zero opacity and pumping messages lets the form create its handle and lay
            // out without appearing, so the DPI and ClientSize read below are real.
            form.ShowInTaskbar = false;
            form.Opacity = 0;
            form.Show();
            Application.DoEvents();

            float dpi;
            using (Graphics g = form.CreateGraphics()) dpi = g.DpiX;
            // Unscaled client size, kept as the baseline for the size check after scaling.
            var actualSize = form.ClientSize;
            report.Add("Actual desktop: " + Screen.PrimaryScreen.Bounds + "; graphics DPI: " + dpi);
            // A targetDpi of zero or less skips scaling and keeps the measured DPI.
            if (targetDpi > 0)
            {
                if (targetDpi < 96 || targetDpi > 288) throw new ArgumentOutOfRangeException("targetDpi");
                if (targetDpi == 288)
                {
                    form.FormBorderStyle = FormBorderStyle.None;
                    report.Add("300% preview: client only, desktop title-bar clamp excluded");
                }
                // Automatic scaling is turned off so only the explicit font and Scale changes
                // below apply.
                form.AutoScaleMode = AutoScaleMode.None;
                var fonts = new List<KeyValuePair<Control, Font>>();
                // All fonts are captured before any is replaced, because a child that inherits its
                // parent's font would otherwise see the already-scaled size and be scaled twice.
                // For example, going from 96 to 144 DPI turns 9pt into 13.5pt.
                CollectFonts(form, fonts);
                foreach (var pair in fonts)
                    pair.Key.Font = new Font(pair.Value.FontFamily,
                        pair.Value.Size * targetDpi / dpi,
                        pair.Value.Style, pair.Value.Unit);
                form.Scale(new SizeF(targetDpi / dpi, targetDpi / dpi));
                Application.DoEvents();
            }
            report.Add("Target DPI: " + (targetDpi > 0 ? targetDpi : dpi) +
                "; client: " + form.ClientSize + "; window: " + form.Size);

            int issues = 0;
            Check(form, report, ref issues);
            if (targetDpi > 0)
            {
                var c = form.ClientSize;
                // Allows 4 pixels of rounding. An 800-pixel-wide client scaled from 96 to 144 DPI
                // expects 1200, so any width from 1196 to 1204 passes.
                if (Math.Abs(c.Width - actualSize.Width * targetDpi / dpi) > 4 ||
                    Math.Abs(form.ClientSize.Height - actualSize.Height * targetDpi / dpi) > 4)
                {
                    report.Add("FAIL: client size does not match requested DPI");
                    issues++;
                }
            }
            // The bitmap covers the whole window, including any border.
            using (Bitmap bmp = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                if (targetDpi > 0)
                {
                    using (Bitmap canvas = new Bitmap(3840, 2160))
                    {
                        using (Graphics g = Graphics.FromImage(canvas))
                        {
                            g.Clear(Color.FromArgb(29, 48, 62));
                            // The window image is centered on a 3840×2160 canvas. For a path like
                            // "a.png", the canvas is saved as "a.4k.png".
                            g.DrawImageUnscaled(bmp, (3840 - bmp.Width) / 2, (2160 - bmp.Height) / 2);
                        }
                        canvas.Save(Path.ChangeExtension(path, "4k.png"),
                            System.Drawing.Imaging.ImageFormat.Png);
                        // The height limit is 2080, not 2160, so the window must leave 80 pixels
                        // of the canvas height free.
                        if (bmp.Width > 3840 || bmp.Height > 2080)
                        {
                            report.Add("FAIL: exceeds 4K work area"); issues++;
                        }
                    }
                }
            }
            report.Add(issues == 0 ? "PASS: all visible controls/text fit; layout fits 4K canvas" :
                "FAIL: " + issues + " layout issues");
            // The report is written before the throw, so failure details are kept on disk.
            File.WriteAllLines(Path.ChangeExtension(path, "txt"), report.ToArray());
            if (issues > 0) throw new InvalidOperationException("Preview layout validation failed: " + path);
        }

        /// <summary>
        /// Pre-order walk that includes the root control itself.
        /// </summary>
        private static void CollectFonts(Control control, List<KeyValuePair<Control, Font>> fonts)
        {
            fonts.Add(new KeyValuePair<Control, Font>(control, control.Font));
            foreach (Control child in control.Controls) CollectFonts(child, fonts);
        }

        private static void Check(Control parent, List<string> report, ref int issues)
        {
            foreach (Control c in parent.Controls)
            {
                // An invisible control is skipped together with its whole subtree, because the
                // recursion below is never reached for it.
                if (!c.Visible) continue;
                // Up to 1 pixel past the parent's client area is tolerated.
                if (c.Left < 0 || c.Top < 0 || c.Right > parent.ClientSize.Width + 1 || c.Bottom > parent.ClientSize.Height + 1)
                {
                    report.Add("FAIL: outside parent: " + c.GetType().Name + " " +
                        c.Text + " " + c.Bounds);
                    issues++;
                }
                if (c is Label || c is Button)
                {
                    const TextFormatFlags flags = TextFormatFlags.WordBreak;
                    Size measured;
                    using (Graphics g = c.CreateGraphics())
                        measured = TextRenderer.MeasureText(g, c.Text, c.Font,
                            new Size(c.ClientSize.Width, 10000), flags);
                    report.Add(c.GetType().Name + " | " + c.Text.Replace("\n", " / ") +
                        " | " + c.Bounds + " font=" + c.Font.Size + " measured=" + measured);
                    // For example, a 20-pixel-high label whose text measures 22 pixels high fails
                    // this check.
                    if (measured.Height > c.ClientSize.Height + 1 ||
                        measured.Width > c.ClientSize.Width + 1)
                    {
                        report.Add("FAIL: text exceeds control"); issues++;
                    }
                }
                Check(c, report, ref issues);
            }
        }
    }
}
