/*
 * Asks for a discount on the order, as a percentage or a fixed amount, starting from the current
 * type and value. The type lives in a local that the two toggle buttons change, and restyle
 * highlights the active one. The shortcut buttons only fill the number box. After closing, the
 * "Retirer" button and a value that is zero, negative or unparsed both return a removal. A
 * percentage above 100 is capped at 100.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalviNix.Legacy.UI
{
    /// <summary>
    /// Ok is false on cancel. When Remove is true the discount is to be cleared, and Type and Value
    /// are filled only when a discount is applied.
    /// </summary>
    public class DiscountResult { public bool Ok, Remove; public string Type; public decimal Value; }

    /// <summary>Remise sur la commande en % ou en € (raccourcis rapides).</summary>
    public static class RemiseDialog
    {
        public static DiscountResult Ask(string curType, decimal curValue)
        {
            var res = new DiscountResult();
            using (var dlg = new Form())
            {
                dlg.Text = "Remise"; dlg.FormBorderStyle = FormBorderStyle.None; dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(380, 340); dlg.BackColor = Theme.Surface; dlg.Font = Theme.UI(10.0f);
                Theme.Round(dlg, 16);
                var ti = new Label { Left = 24, Top = 18, Width = 332, Height = 28, Text = "Remise sur la commande", Font = Theme.UI(15.0f, FontStyle.Bold), ForeColor = Theme.Text };
                dlg.Controls.Add(ti);
                // An empty current type defaults to percent. Any other string is kept as it is, so
                // with an unknown type neither toggle is highlighted, and that type is returned
                // unless one of the toggles is clicked.
                var type = string.IsNullOrEmpty(curType) ? "percent" : curType;
                var bPct = new Button { Left = 24, Top = 56, Width = 162, Height = 40, Text = "Pourcentage (%)" };
                Theme.Round(bPct, 8);
                var bFix = new Button { Left = 194, Top = 56, Width = 162, Height = 40, Text = "Montant (€)" };
                Theme.Round(bFix, 8);
                dlg.Controls.Add(bPct); dlg.Controls.Add(bFix);
                var tb = new TextBox { Left = 24, Top = 116, Width = 332, Font = Theme.UI(26.0f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center,
                    Text = curValue > 0 ? curValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "" };
                dlg.Controls.Add(tb);
                var quick = new FlowLayoutPanel { Left = 24, Top = 168, Width = 332, Height = 44, BackColor = Theme.Surface };
                foreach (int raccourci in new[] { 5, 10, 15, 20, 50 })
                {
                    var b = new Button { Width = 58, Height = 38, Margin = new Padding(2), Text = raccourci.ToString() };
                    Theme.Flat(b, Theme.Bg, Theme.Text, 11f, true); b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 6);
                    // A shortcut writes only the number. A 10 means 10 % or 10 € depending on
                    // which toggle is active, and each handler keeps its own value from the loop.
                    b.Click += (s, e) => tb.Text = raccourci.ToString();
                    quick.Controls.Add(b);
                }
                dlg.Controls.Add(quick);
                Action restyle = () =>
                {
                    Theme.Flat(bPct, type == "percent" ? Theme.Primary : Theme.Surface, type == "percent" ? Color.White : Theme.Text, 11f, true);
                    bPct.FlatAppearance.BorderColor = Theme.Border;
                    Theme.Flat(bFix, type == "fixed" ? Theme.Primary : Theme.Surface, type == "fixed" ? Color.White : Theme.Text, 11f, true);
                    bFix.FlatAppearance.BorderColor = Theme.Border;
                };
                bPct.Click += (s, e) => { type = "percent"; restyle(); };
                bFix.Click += (s, e) => { type = "fixed"; restyle(); };
                // This first call styles both toggles before the window opens so the starting type
                // is visible.
                restyle();
                var ok = new Button { Left = 24, Top = 224, Width = 210, Height = 50, Text = "Appliquer", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Green, Color.White, 13.0f, true); Theme.Round(ok, 10);
                var rm = new Button { Left = 242, Top = 224, Width = 114, Height = 50, Text = "Retirer" };
                Theme.Flat(rm, Theme.Surface, Theme.Danger, 11f, true); rm.FlatAppearance.BorderSize = 1; rm.FlatAppearance.BorderColor = Theme.Border; Theme.Round(rm, 10);
                // The "Retirer" button sets Ok and Remove before closing with OK, so the code
                // after ShowDialog returns the result without reading the box.
                rm.Click += (s, e) => { res.Ok = true; res.Remove = true; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                dlg.Controls.Add(ok); dlg.Controls.Add(rm);
                dlg.AcceptButton = ok;
                var cancel = new Button { Left = 24, Top = 280, Width = 332, Height = 36, Text = "Annuler", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Muted, 10.5f, true); cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border; Theme.Round(cancel, 8);
                dlg.Controls.Add(cancel);
                dlg.CancelButton = cancel;
                // Cancel or Escape returns the untouched result, with Ok false.
                if (dlg.ShowDialog() != DialogResult.OK) return res;
                if (res.Remove) return res;
                // Commas become dots before invariant parsing, and text that does not parse leaves
                // v at 0.
                decimal.TryParse((tb.Text ?? "").Replace(',', '.'),
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal v);
                // Zero, a negative number, or text that does not parse is treated the same as
                // pressing "Retirer".
                if (v <= 0) { res.Ok = true; res.Remove = true; return res; }
                // Only percentages are capped, so 150 % becomes 100. A fixed amount is returned as
                // typed, with no check against the order total here.
                if (type == "percent" && v > 100) v = 100;
                res.Ok = true; res.Type = type; res.Value = v;
                return res;
            }
        }
    }
}
