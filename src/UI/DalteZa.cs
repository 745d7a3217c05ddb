/*
 * Provides three touch-style point-of-sale windows: a full-screen fuel entry form and two small
 * modal prompts built when called. In the fuel form, picking a grade loads its per-litre price
 * into an editable box. The litres and amount boxes each recompute the other from that price, and
 * a shared _guard flag stops their TextChanged handlers from feeding back into each other.
 * Confirming stores a description and an amount in public fields and closes with OK, for the
 * caller to read after the dialog returns. The guest prompt returns a head count or -1 on cancel,
 * and the card prompt returns whether payment was confirmed.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace GalviNix.Legacy.UI
{
    public class FuelForm : Form
    {
        private class Grade { public string Code, Name; public decimal Price; public Color Col; }
        /// <summary>
        /// Grade list with starting prices and button colours; Price is mutable, so an edit in the
        /// price box stays on that Grade and is reused when the grade is picked again.
        /// </summary>
        private readonly List<Grade> _grades = new List<Grade>
        {
            new Grade{ Code="diesel", Name="Diesel", Price=1.750m, Col=ColorTranslator.FromHtml("#374151") },
            new Grade{ Code="sp95",   Name="SP95-E10", Price=1.720m, Col=ColorTranslator.FromHtml("#16A34A") },
            new Grade{ Code="sp98",   Name="SP98", Price=1.800m, Col=ColorTranslator.FromHtml("#2563EB") },
            new Grade{ Code="e85",    Name="E85", Price=0.950m, Col=ColorTranslator.FromHtml("#CA8A04") },
            new Grade{ Code="gpl",    Name="GPL", Price=0.950m, Col=ColorTranslator.FromHtml("#9333EA") }
        };
        /// <summary>
        /// Currently chosen grade; set by Select in the constructor, so it is non-null once the
        /// form is built.
        /// </summary>
        private Grade _sel;
        /// <summary>
        /// True while code writes to a text box, so the litres and amount handlers skip the write
        /// instead of recomputing back and forth.
        /// </summary>
        private bool _guard = false;

        private readonly ComboBox _pump;
        private readonly TextBox _price, _liters, _amount;
        private readonly Label _total;
        private readonly FlowLayoutPanel _gradeFlow;
        /// <summary>
        /// Filled only by Confirm just before closing with OK; after a cancel they keep their
        /// defaults (null and 0).
        /// </summary>
        public string SelectedLabel;
        public decimal SelectedAmount;

        public FuelForm()
        {
            this.Text = "GalviNix — Carburant";
            this.FormBorderStyle = FormBorderStyle.None; this.WindowState = FormWindowState.Maximized; this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Theme.Bg; this.Font = Theme.UI(10f); this.ForeColor = Theme.Text;
            // KeyPreview lets the form see Escape before the focused text box or combo box does.
            this.KeyPreview = true;
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

            var head = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg, Padding = new Padding(20, 12, 16, 6) };
            var accent = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = Theme.Primary };
            var title = new Label { Dock = DockStyle.Left, Width = 260, Text = "Carburant", Font = Theme.UI(17f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
            var close = new Button { Dock = DockStyle.Right, Width = 110, Height = 38, Text = "Fermer" };
            Theme.Flat(close, Theme.Surface, Theme.Danger, 10.5f, true); close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = Theme.Border; Theme.Round(close, 8);
            close.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            head.Controls.Add(title); head.Controls.Add(accent); head.Controls.Add(close);
            this.Controls.Add(head);

            var body = new Panel { Left = 24, Top = 78, Width = 760, Height = 470, BackColor = Theme.Surface };
            Theme.Round(body, 14);
            this.Controls.Add(body);

            body.Controls.Add(new Label { Left = 24, Top = 20, Width = 120, Height = 22, Text = "Pompe", ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _pump = new ComboBox { Left = 24, Top = 44, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.UI(13f) };
            for (int i = 1; i <= 8; i++) _pump.Items.Add("Pompe " + i);
            // Preselecting index 0 keeps SelectedItem non-null, so Confirm normally labels the
            // line with a real pump name.
            _pump.SelectedIndex = 0;
            body.Controls.Add(_pump);

            body.Controls.Add(new Label { Left = 220, Top = 20, Width = 160, Height = 22, Text = "Prix / litre (€)", ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _price = new TextBox { Left = 220, Top = 44, Width = 140, Font = Theme.UI(13f), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Right };
            // Unlike the litres and amount handlers, this one ignores _guard, so Select's own
            // write to the price box also runs through here. Text that fails to parse keeps the
            // grade's previous price but still refreshes the amount.
            _price.TextChanged += (s, e) => { if (_sel != null) { decimal v; if (TryDec(_price.Text, out v)) { _sel.Price = v; } Recompute(true); } };
            body.Controls.Add(_price);

            body.Controls.Add(new Label { Left = 24, Top = 116, AutoSize = true, Text = "Carburant", ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _gradeFlow = new FlowLayoutPanel { Top = 140, Left = 24, Width = 712, Height = 96 };
            _gradeFlow.BackColor = Theme.Bg;
            body.Controls.Add(_gradeFlow);
            foreach (var g in _grades) { _gradeFlow.Controls.Add(GradeButton(g)); }

            body.Controls.Add(new Label { Left = 24, Top = 250, Width = 200, Height = 22, Text = "Litres", ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _liters = new TextBox { Left = 24, Top = 274, Width = 200, Font = Theme.UI(20f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Right };
            // Typing litres recomputes the amount; writes made by RecomputeFromAmount are skipped
            // through _guard.
            _liters.TextChanged += (s, e) => { if (_guard) { return; } Recompute(false); };
            body.Controls.Add(_liters);

            body.Controls.Add(new Label { Left = 248, Top = 250, Width = 200, Height = 22, Text = "Montant (€)", ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _amount = new TextBox { Left = 248, Top = 274, Width = 200, Font = Theme.UI(20f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Right };
            // Typing an amount recomputes the litres; writes made by Recompute or the quick
            // buttons are skipped through _guard.
            _amount.TextChanged += (s, e) => { if (_guard) { return; } RecomputeFromAmount(); };
            body.Controls.Add(_amount);

            var quick = new FlowLayoutPanel { Left = 468, Top = 250, Width = 268, Height = 110, BackColor = Theme.Surface };
            foreach (decimal q in new decimal[] { 10, 20, 30, 50 })
            {
                var b = new Button { Width = 80, Height = 44, Margin = new Padding(4), Text = q.ToString("0") + " €" };
                Theme.Flat(b, Theme.Bg, Theme.Text, 12f, true); b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 8);
                // The amount box is written under _guard so its handler stays silent, and then
                // RecomputeFromAmount runs exactly once. For example, the 20 button writes
                // "20.00".
                b.Click += (s, e) => { _guard = true; _amount.Text = q.ToString("0.00", CultureInfo.InvariantCulture); _guard = false; RecomputeFromAmount(); };
                quick.Controls.Add(b);
            }
            body.Controls.Add(quick);

            _total = new Label { Left = 24, Top = 340, Width = 420, Height = 50, Font = Theme.UI(26f, FontStyle.Bold), ForeColor = Theme.Primary };
            _total.Text = "0.00 €";
            body.Controls.Add(_total);

            var ok = new Button { Left = 468, Top = 392, Width = 268, Height = 56, Text = "Ajouter à la caisse" };
            Theme.Flat(ok, Theme.Primary, Color.White, 14f, true); Theme.Round(ok, 10);
            ok.Click += (s, e) => Confirm();
            body.Controls.Add(ok);

            // Choosing the first grade here fills the price box and sets _sel before the form is
            // shown.
            Select(_grades[0]);
        }

        private Button GradeButton(Grade g)
        {
            // The caption shows the price as it is when the button is built, rounded to two
            // decimals; a later edit in the price box does not change this text.
            var b = new Button
            {
                Width = 132, Height = 80, Margin = new Padding(6), Tag = g,
                Text = g.Name + "\r\n" + g.Price.ToString("0.00", CultureInfo.InvariantCulture) + " €/L"
            };
            Theme.Flat(b, Theme.Surface, g.Col, 12f, true); b.FlatAppearance.BorderSize = 2; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 10);
            b.Click += (s, e) => Select(g);
            return b;
        }

        /// <summary>
        /// Makes g current, highlights its button and reloads its price into the price box. Buttons
        /// are matched to grades by reference through Tag, and every other button goes back to the
        /// neutral border and background.
        /// </summary>
        private void Select(Grade g)
        {
            _sel = g;
            foreach (Control c in _gradeFlow.Controls)
            {
                var b = c as Button; if (b == null) { continue; }
                var gg = b.Tag as Grade;
                bool on = (gg == g);
                b.FlatAppearance.BorderColor = on ? g.Col : Theme.Border;
                b.BackColor = on ? ColorTranslator.FromHtml("#FFF4EC") : Theme.Surface;
            }
            _guard = true;
            _price.Text = g.Price.ToString("0.000", CultureInfo.InvariantCulture);
            _guard = false;
            Recompute(false);
        }

        /// <summary>
        /// Amount is litres times price, rounded to 2 decimals. For example, 12.34 L at 1.720 gives
        /// 21.2248, shown as 21.22. Unparseable litres count as 0, which empties the amount box and
        /// shows 0.00 € in the total. The priceChanged argument is not read.
        /// </summary>
        private void Recompute(bool priceChanged)
        {
            if (_sel == null) { return; }
            decimal l; if (!TryDec(_liters.Text, out l)) { l = 0m; }
            decimal amt = Math.Round(l * _sel.Price, 2);
            _guard = true;
            _amount.Text = amt > 0 ? amt.ToString("0.00", CultureInfo.InvariantCulture) : "";
            _guard = false;
            _total.Text = amt.ToString("0.00", CultureInfo.InvariantCulture) + " €";
        }

        /// <summary>
        /// Litres are the amount divided by the price, rounded to 2 decimals; 20 € at 1.750 gives
        /// 11.428..., shown as 11.43. The total shows the typed amount as entered. A price of zero
        /// or less returns early, so the total keeps its previous value.
        /// </summary>
        private void RecomputeFromAmount()
        {
            if (_sel == null || _sel.Price <= 0) { return; }
            decimal amt; if (!TryDec(_amount.Text, out amt)) { amt = 0m; }
            decimal l = Math.Round(amt / _sel.Price, 2);
            _guard = true;
            _liters.Text = l > 0 ? l.ToString("0.00", CultureInfo.InvariantCulture) : "";
            _guard = false;
            _total.Text = amt.ToString("0.00", CultureInfo.InvariantCulture) + " €";
        }

        private void Confirm()
        {
            if (_sel == null) { return; }
            // The TryDec results are ignored here because a failed parse already leaves the out
            // value at 0, which the check below rejects for the amount.
            decimal amt; TryDec(_amount.Text, out amt);
            decimal l; TryDec(_liters.Text, out l);
            if (amt <= 0) { MessageBox.Show("Saisissez un montant ou des litres.", this.Text); return; }
            string pump = _pump.SelectedItem != null ? _pump.SelectedItem.ToString() : "Pompe";
            // Builds a caption such as "Diesel 11.43 L (Pompe 1)", using the litres box as it
            // stands.
            this.SelectedLabel = _sel.Name + " " + l.ToString("0.00", CultureInfo.InvariantCulture) + " L (" + pump + ")";
            this.SelectedAmount = amt;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Commas become dots, so "1,75" parses as 1.75. Null is treated as empty, and empty input
        /// returns false with v = 0. Parsing uses the invariant culture, so the result does not
        /// depend on the machine's locale.
        /// </summary>
        private static bool TryDec(string s, out decimal v)
        {
            s = (s ?? "").Replace(',', '.').Trim();
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }
    }

    /// <summary>Question couverts à l'ouverture d'une table.</summary>
    public static class GuestsDialog
    {
        /// <summary>
        /// Shows a modal picker for 1 to 8 guests and returns the chosen count, or -1 if the dialog
        /// closes without OK. The default is raised to at least 1, and a default above 8 is
        /// returned unchanged if no button is pressed.
        /// </summary>
        public static int Ask(int dflt, string tableName)
        {
            int val = Math.Max(1, dflt);
            using (var f = new Form())
            {
                f.Text = "Couverts";
                f.FormBorderStyle = FormBorderStyle.None;
                f.StartPosition = FormStartPosition.CenterScreen; f.Size = new Size(360, 360);
                f.BackColor = Theme.Surface; f.Font = Theme.UI(10f); Theme.Round(f, 16);
                var title = new Label { Left = 24, Top = 20, Width = 312, Height = 26, Text = "Table " + tableName, Font = Theme.UI(14f, FontStyle.Bold), ForeColor = Theme.Text };
                var sub = new Label { Left = 24, Top = 48, Width = 312, Height = 20, Text = "Nombre de personnes", Font = Theme.UI(10f), ForeColor = Theme.Muted };
                var disp = new Label { Left = 24, Top = 72, Width = 312, Height = 56, Text = val.ToString(), Font = Theme.UI(34f, FontStyle.Bold), ForeColor = Theme.Primary, TextAlign = ContentAlignment.MiddleCenter };
                f.Controls.Add(title); f.Controls.Add(sub); f.Controls.Add(disp);

                int x = 24, y = 140, col = 0;
                for (int i = 1; i <= 8; i++)
                {
                    // A per-iteration copy is needed because all lambdas created in a for loop
                    // share the same i; without it every button would set 9.
                    int n = i;
                    // Lays out eight buttons in a 4-column grid. The fifth button (col = 4) lands
                    // in column 0 of row 1, at x = 24 and y = 196.
                    var b = new Button { Left = x + (col % 4) * 78, Top = y + (col / 4) * 56, Width = 70, Height = 48, Text = i.ToString() };
                    Theme.Flat(b, Theme.Bg, Theme.Text, 14f, true); b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 10);
                    b.Click += (s, e) => { val = n; disp.Text = val.ToString(); };
                    f.Controls.Add(b); col++;
                }
                var ok = new Button { Left = 24, Top = 268, Width = 200, Height = 50, Text = "Ouvrir la table", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Primary, Color.White, 13f, true); Theme.Round(ok, 10);
                var cancel = new Button { Left = 232, Top = 268, Width = 104, Height = 50, Text = "Annuler", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Danger, 11.5f, true); cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border; Theme.Round(cancel, 10);
                f.Controls.Add(ok); f.Controls.Add(cancel);
                // Enter triggers OK and Escape triggers Cancel; each button's DialogResult closes
                // the modal form.
                f.AcceptButton = ok; f.CancelButton = cancel;

                return f.ShowDialog() == DialogResult.OK ? val : -1;
            }
        }
    }

    /// <summary>Confirmation de paiement par carte.</summary>
    public static class CardConfirmDialog
    {
        /// <summary>
        /// Shows the card total with two decimals and returns true only when the OK button (or
        /// Enter) closes the dialog; Cancel, Escape or any other close returns false.
        /// </summary>
        public static bool Confirm(decimal total)
        {
            using (var f = new Form())
            {
                f.FormBorderStyle = FormBorderStyle.None;
                f.StartPosition = FormStartPosition.CenterScreen; f.Size = new Size(420, 280);
                f.BackColor = Theme.Surface; f.Font = Theme.UI(10f); Theme.Round(f, 16);
                var top = new Panel { Dock = DockStyle.Top, Height = 6, BackColor = Theme.Blue };
                var title = new Label { Left = 28, Top = 26, Width = 364, Height = 28, Text = "Paiement par carte", Font = Theme.UI(15f, FontStyle.Bold), ForeColor = Theme.Text };
                var lbl = new Label { Left = 28, Top = 58, Width = 364, Height = 22, Text = "Montant à payer par carte :", Font = Theme.UI(10.5f), ForeColor = Theme.Muted };
                var amt = new Label { Left = 28, Top = 82, Width = 364, Height = 60, Text = total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " €", Font = Theme.UI(38f, FontStyle.Bold), ForeColor = Theme.Blue, TextAlign = ContentAlignment.MiddleCenter };
                var ok = new Button { Left = 28, Top = 158, Width = 364, Height = 52, Text = "✓ En ordre de paiement", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Green, Color.White, 13f, true); Theme.Round(ok, 10);
                var cancel = new Button { Left = 28, Top = 218, Width = 364, Height = 44, Text = "Annuler le paiement", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Danger, 11.5f, true); cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border; Theme.Round(cancel, 10);
                f.Controls.Add(amt); f.Controls.Add(lbl); f.Controls.Add(title); f.Controls.Add(top);
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK;
            }
        }
    }

}
