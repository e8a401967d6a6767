/*
 * Shows a modal, fixed-size About dialog whose whole layout is built in the private constructor. A
 * top-down flow panel holds an icon-and-title row, then translated labels, clickable links whose
 * targets come from App, and a close button. The screen DPI is measured once at construction, and
 * every margin and padding is passed through ScaleToDpi, so dpiScale must be set before any layout
 * value is built. Callers reach the form only through ShowAbout, which disposes it once the dialog
 * closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DropboxIgnore
{
    /// <summary>Okno O aplikaci: verze, popis a odkazy z App.</summary>
    internal class AboutForm : Form
    {
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96. At 144 DPI it is 1.5, so a 14-pixel padding
        /// becomes 21.
        /// </summary>
        private readonly float dpiScale;

        public static void ShowAbout(IWin32Window owner)
        {
            using (var f = new AboutForm())
            {
                // With no owner, CenterParent has no parent window to center on, so the dialog is
                // centered on the screen instead.
                if (owner == null) f.StartPosition = FormStartPosition.CenterScreen;
                f.ShowDialog(owner);
            }
        }

        private AboutForm()
        {
            // A graphics context for the desktop window (handle zero) reports the current screen
            // DPI. It is read first because every ScaleToDpi call below depends on it.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpiScale = g.DpiX / 96f;
            Text = Localization.Translate("O aplikaci DropboxIgnore");
            Font = new Font("Segoe UI", 9F);
            Icon = AppContext.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // With GrowAndShrink the form sizes itself to fit the auto-sized flow panel, so no
            // ClientSize is set.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Padding = new Padding(ScaleToDpi(14))
            };
            var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            head.Controls.Add(new PictureBox { Image = AppContext.AppIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
            head.Controls.Add(new Label
            {
                Text = "DropboxIgnore", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(Font.FontFamily, 14F, FontStyle.Bold)
            });
            panel.Controls.Add(head);
            panel.Controls.Add(MakeLabel(string.Format(Localization.Translate("verze {0} · Windows 10/11 · zdarma"), App.Version), SystemColors.GrayText));
            panel.Controls.Add(MakeLabel(Localization.Translate("Označí složky a soubory v Dropboxu, které se nemají synchronizovat (build složky, node_modules, dočasná data), a hlídá je podle pravidel."), SystemColors.ControlText));
            panel.Controls.Add(MakeLink(Localization.Translate("Nejnovější verze a návod"), App.DownloadUrl));
            panel.Controls.Add(MakeLink(Localization.Translate("Nahlásit chybu nebo nápad"), App.FeedbackUrl));
            panel.Controls.Add(MakeLabel(Localization.Translate("DropboxIgnore je zdarma – když šetří čas, kupte mi kafe."), SystemColors.ControlText));
            panel.Controls.Add(MakeLink(Localization.Translate("Podpořit vývoj"), App.KofiUrl));
            panel.Controls.Add(MakeLabel(Localization.Translate("Vytvořil"), SystemColors.GrayText));
            panel.Controls.Add(MakeLink(Localization.Translate("vývoj hardwaru, firmwaru a softwaru · syrivio.cz"), App.WebUrl));

            var close = new Button
            {
                Text = Localization.Translate("Zavřít"), AutoSize = true, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right,
                Padding = new Padding(ScaleToDpi(6), ScaleToDpi(2), ScaleToDpi(6), ScaleToDpi(2)),
                Margin = new Padding(0, ScaleToDpi(12), 0, 0)
            };
            panel.Controls.Add(close);
            // DialogResult OK closes the modal dialog without a click handler. Registering the
            // button as both accept and cancel button lets Enter and Escape close it too.
            AcceptButton = close;
            CancelButton = close;
            Controls.Add(panel);
        }

        /// <summary>
        /// Rounds to the nearest pixel. At scale 1.25, a value of 6 gives 7.5, which becomes 8.
        /// </summary>
        private int ScaleToDpi(int v) { return (int)Math.Round(v * dpiScale); }

        private Label MakeLabel(string text, Color color)
        {
            // A maximum width of 400 scaled pixels with height 0 (unlimited) makes long text wrap
            // onto more lines instead of widening the dialog.
            return new Label
            {
                Text = text, AutoSize = true, ForeColor = color, MaximumSize = new Size(ScaleToDpi(400), 0),
                Margin = new Padding(0, ScaleToDpi(6), 0, 0)
            };
        }

        private LinkLabel MakeLink(string text, string url)
        {
            var l = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, ScaleToDpi(6), 0, 0) };
            // The delegate captures url, so each link opens its own target through App.OpenUrl.
            l.LinkClicked += delegate { App.OpenUrl(url); };
            return l;
        }
    }
}
