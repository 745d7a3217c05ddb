/*
 * Builds and shows a borderless modal window that lists the given text lines, shows the formatted
 * total beneath them, and reports whether the user chose to print. Every control is created in
 * code and docked to an edge of the form. The form is disposed when the using block ends, whatever
 * the answer.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalviNix.Legacy.UI
{
    // "Addition" (check) preview, confirmed by printing.
    public static class AdditionPreview
    {
        /// <summary>
        /// Returns true only when the dialog closes with OK, which the print button or Enter gives;
        /// the close button or Escape gives Cancel and so false. ctx is appended to the title, and
        /// each line becomes one list entry, in order.
        /// </summary>
        public static bool Show(IList<string> lines, decimal total, string ctx)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Addition";
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(420, 520);
                dlg.BackColor = Theme.Surface;
                dlg.Font = Theme.UI(10);
                Theme.Round(dlg, 16);

                var title = new Label
                {
                    Dock = DockStyle.Top, Height = 50, Text = "Addition — " + ctx,
                    Font = Theme.UI(15, FontStyle.Bold), ForeColor = Theme.Text,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                var list = new ListBox
                {
                    Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                    Font = Theme.UI(12), IntegralHeight = false
                };
                foreach (var l in lines) list.Items.Add(l);

                // The total is shown with two decimals in the current culture, so 12.5 shows as
                // 12.50, or as 12,50 under a comma culture.
                var tot = new Label
                {
                    Dock = DockStyle.Bottom, Height = 56,
                    Text = "TOTAL : " + total.ToString("0.00") + " €",
                    Font = Theme.UI(18, FontStyle.Bold), ForeColor = Theme.Primary,
                    TextAlign = ContentAlignment.MiddleRight,
                    Padding = new Padding(0, 0, 20, 0)
                };
                var bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Theme.Surface, Padding = new Padding(20, 8, 20, 8) };
                var print = new Button { Dock = DockStyle.Right, Width = 180, Height = 48, Text = "🖨 Imprimer", DialogResult = DialogResult.OK };
                Theme.Flat(print, Theme.Primary, Color.White, 12, true);
                Theme.Round(print, 10);
                var close = new Button { Dock = DockStyle.Right, Width = 120, Height = 48, Text = "Fermer", DialogResult = DialogResult.Cancel, Margin = new Padding(0, 0, 8, 0) };
                Theme.Flat(close, Theme.Surface, Theme.Text, 11.5f, true);
                close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = Theme.Border;
                Theme.Round(close, 10);
                // Both buttons dock right, and docking is laid out from the last-added control
                // back, so Fermer ends up at the far right with Imprimer to its left.
                bar.Controls.Add(print); bar.Controls.Add(close);

                // The Fill list is added first so it is laid out last and takes only the space the
                // other controls leave. That is the title at the top, and the bar and total at the
                // bottom. The bar is added after the total, so it sits at the very edge with the
                // total just above it.
                dlg.Controls.Add(list); dlg.Controls.Add(tot); dlg.Controls.Add(bar); dlg.Controls.Add(title);
                dlg.AcceptButton = print; dlg.CancelButton = close;
                return dlg.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
