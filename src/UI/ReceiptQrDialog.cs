/*
 * Shows a borderless modal window with the sale total as a green heading, the given image scaled
 * to fit in the middle, a scan prompt and an OK button, and returns once the window is closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalviNix.Legacy.UI
{
    // Shows the receipt QR at the end of a sale.
    public static class ReceiptQrDialog
    {
        /// <summary>
        /// Nothing is returned; the call only blocks until the window closes. Under Zoom the image
        /// keeps its aspect ratio and sits on a white background.
        /// </summary>
        public static void Show(Image qr, string url, decimal total)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Ticket";
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(420, 520);
                dlg.BackColor = Theme.Surface;
                dlg.Font = Theme.UI(10);
                Theme.Round(dlg, 16);

                var title = new Label
                {
                    Dock = DockStyle.Top, Height = 56,
                    Text = "Vente terminée — " + total.ToString("0.00") + " €",
                    Font = Theme.UI(15, FontStyle.Bold), ForeColor = Theme.Green,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                var pic = new PictureBox
                {
                    Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                    Image = qr, BackColor = Color.White
                };
                var foot = new Label
                {
                    Dock = DockStyle.Bottom, Height = 40, Text = "Scannez pour votre ticket",
                    ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.UI(10)
                };
                var ok = new Button { Dock = DockStyle.Bottom, Height = 50, Text = "OK", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Primary, Color.White, 13, true);
                Theme.Round(ok, 10);
                // The Fill picture is added first so it gets what remains after the other
                // controls. The title takes the top, the OK button the bottom edge, and the prompt
                // sits just above OK.
                dlg.Controls.Add(pic); dlg.Controls.Add(foot); dlg.Controls.Add(ok); dlg.Controls.Add(title);
                // Enter closes the window through OK; no cancel button is set.
                dlg.AcceptButton = ok;
                dlg.ShowDialog();
            }
        }
    }
}
