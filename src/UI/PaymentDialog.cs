/*
 * Asks how a total is paid: cash, card, a cash-and-card mix, or another means. It returns the
 * split in a PayResult. The current method lives in res.Method, and the tab buttons set it and
 * call render to rebuild the body panel. Recompute refreshes the change or card-remainder label
 * from the cash box. After OK, the typed amounts are parsed again and turned into the final Cash,
 * Card, Other and Change values. A cash payment that falls short is refused at that point.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalviNix.Legacy.UI
{
    /// <summary>
    /// Ok is false on cancel or refusal. Cash holds the part of the total paid in cash, not the
    /// money handed over, and Change is set only when the cash covers the total. Other and
    /// OtherLabel are set only for the other method.
    /// </summary>
    public class PayResult { public bool Ok; public string Method; public decimal Cash, Card, Other, Change; public string OtherLabel; }

    /// <summary>Fenêtre de paiement : espèces, carte, mixte ou autre. Les espèces doivent couvrir le total.</summary>
    public static class PaymentDialog
    {
        public static PayResult Ask(decimal total, string title = "Payer")
        {
            // The dialog opens on the cash tab, and every result starts with this method unless a
            // tab click changes it.
            var res = new PayResult { Method = "cash" };
            using (var dlg = new Form())
            {
                dlg.Text = title; dlg.FormBorderStyle = FormBorderStyle.None; dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(440, 470); dlg.BackColor = Theme.Surface; dlg.Font = Theme.UI(10.0f);
                Theme.Round(dlg, 16);
                var ti = new Label { Left = 24, Top = 18, Width = 392, Height = 28, Text = title, Font = Theme.UI(15.0f, FontStyle.Bold), ForeColor = Theme.Text };
                var tot = new Label { Left = 24, Top = 48, Width = 392, Height = 54, Text = total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " €",
                    Font = Theme.UI(34.0f, FontStyle.Bold), ForeColor = Theme.Primary, TextAlign = ContentAlignment.MiddleCenter };
                dlg.Controls.Add(ti); dlg.Controls.Add(tot);
                var tabs = new FlowLayoutPanel { Left = 24, Top = 110, Width = 392, Height = 44, BackColor = Theme.Surface };
                // The labels and keys are paired by index. The key is what res.Method holds and
                // what render and the final switch compare against.
                var localized = new[] { "Espèces", "Carte", "Mixte", "Autre" };
                string[] keys = { "cash", "card", "mixed", "other" };
                var tabBtns = new System.Collections.Generic.Dictionary<string, Button>();
                dlg.Controls.Add(tabs);
                var body = new Panel { Left = 24, Top = 162, Width = 392, Height = 200, BackColor = Theme.Surface };
                dlg.Controls.Add(body);
                var lblChange = new Label { Left = 0, Top = 150, Width = 392, Height = 30, Font = Theme.UI(13.0f, FontStyle.Bold), ForeColor = Theme.Green, TextAlign = ContentAlignment.MiddleLeft };
                var tbCash = new TextBox { Width = 180, Font = Theme.UI(20.0f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Right };
                var tbOtherAmt = new TextBox { Width = 180, Font = Theme.UI(18.0f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Right };
                var tbOtherLbl = new TextBox { Width = 360, Font = Theme.UI(12.0f), BorderStyle = BorderStyle.FixedSingle };
                Action render = null;
                Action recompute = () =>
                {
                    // Commas become dots before invariant parsing, so "12,50" reads as 12.50. Text
                    // that does not parse gives 0, which on the cash tab shows the whole total as
                    // missing.
                    decimal.TryParse((tbCash.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out decimal cash);
                    // With a total of 12.00, cash of 20 shows "Rendu : 8.00" and cash of 10 shows
                    // "Manque : 2.00". On the mixed tab, cash of 10 shows "Carte : 2.00", and the
                    // card part never goes below 0.
                    if (res.Method == "cash") lblChange.Text = cash >= total ? "Rendu : " + (cash - total).ToString("0.00") + " €" : "Manque : " + (total - cash).ToString("0.00") + " €";
                    else if (res.Method == "mixed") lblChange.Text = "Carte : " + Math.Max(0m, total - cash).ToString("0.00") + " €";
                    else lblChange.Text = "";
                };
                render = () =>
                {
                    // The same text boxes are re-added on each render, so amounts typed on one tab
                    // survive a switch to another; what the last render built is disposed.
                    for (int i = body.Controls.Count - 1; i >= 0; i--)
                        if (Array.IndexOf(new Control[] { tbCash, tbOtherAmt, tbOtherLbl, lblChange }, body.Controls[i]) < 0) body.Controls[i].Dispose();
                    body.Controls.Clear();
                    foreach (var kv in tabBtns)
                    {
                        // Only the tab matching the current method gets the primary colours, so
                        // the highlight follows each click.
                        bool on = kv.Key == res.Method;
                        Theme.Flat(kv.Value, on ? Theme.Primary : Theme.Surface, on ? Color.White : Theme.Text, 10.5f, true);
                        kv.Value.FlatAppearance.BorderColor = Theme.Border;
                    }
                    if (res.Method == "cash" || res.Method == "mixed")
                    {
                        body.Controls.Add(new Label { Left = 0, Top = 4, Width = 392, Height = 20, Text = res.Method == "mixed" ? "Montant espèces reçu :" : "Espèces reçues :", ForeColor = Theme.Muted });
                        tbCash.Left = 0; tbCash.Top = 26; body.Controls.Add(tbCash);
                        var quick = new FlowLayoutPanel { Left = 0, Top = 70, Width = 392, Height = 70, BackColor = Theme.Surface };
                        // The first quick button gives the exact total and the rest are fixed
                        // notes. Because the label tests d == total, a total of exactly 20 also
                        // labels the 20 button "Exact".
                        decimal[] denoms = new[] { total, 5m, 10m, 20m, 50m };
                        foreach (var d in denoms)
                        {
                            var b = new Button { Width = 72, Height = 30, Margin = new Padding(2), Text = d == total ? "Exact" : d.ToString("0") + "€" };
                            Theme.Flat(b, Theme.Bg, Theme.Text, 10f, true); b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 6);
                            // Setting the text also triggers recompute through TextChanged when
                            // the text actually changes. The direct call refreshes the label even
                            // when the same amount is pressed twice.
                            b.Click += (s, e) => { tbCash.Text = d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); recompute(); };
                            quick.Controls.Add(b);
                        }
                        body.Controls.Add(quick);
                        body.Controls.Add(lblChange);
                    }
                    else if (res.Method == "card")
                    {
                        body.Controls.Add(new Label { Left = 0, Top = 30, Width = 392, Height = 40, Text = "Paiement intégral par carte : " + total.ToString("0.00") + " €", Font = Theme.UI(12f), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleCenter });
                    }
                    else // other
                    {
                        body.Controls.Add(new Label { Left = 0, Top = 4, Width = 392, Height = 20, Text = "Libellé (chèque, ticket resto, virement…) :", ForeColor = Theme.Muted });
                        tbOtherLbl.Left = 0; tbOtherLbl.Top = 26; body.Controls.Add(tbOtherLbl);
                        body.Controls.Add(new Label { Left = 0, Top = 64, Width = 392, Height = 20, Text = "Montant :", ForeColor = Theme.Muted });
                        tbOtherAmt.Left = 0; tbOtherAmt.Top = 86;
                        // The amount box is pre-filled with the total only while it is empty, so
                        // an amount typed earlier survives tab switches.
                        if (string.IsNullOrEmpty(tbOtherAmt.Text)) tbOtherAmt.Text = total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        body.Controls.Add(tbOtherAmt);
                    }
                    // Each render ends with recompute so the label fits the newly chosen method,
                    // and it is blank for card and other.
                    recompute();
                };
                for (int i = 0; i < keys.Length; i++)
                {
                    // The key is copied into a local inside the loop so each click handler
                    // captures its own method, not the shared loop counter.
                    var key = keys[i];
                    var b = new Button { Width = 92, Height = 38, Text = localized[i], Margin = new Padding(0, 0, 6, 0) };
                    Theme.Round(b, 8); b.Click += (s, e) => { res.Method = key; render(); };
                    tabBtns[key] = b; tabs.Controls.Add(b);
                }
                tbCash.TextChanged += (s, e) => recompute();
                var ok = new Button { Left = 24, Top = 372, Width = 280, Height = 56, Text = "Valider le paiement", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Green, Color.White, 14f, true); Theme.Round(ok, 10);
                var cancel = new Button { Left = 312, Top = 372, Width = 104, Height = 56, Text = "Annuler", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Danger, 11.5f, true); cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border; Theme.Round(cancel, 10);
                dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // The first render runs before ShowDialog so the cash tab is built and highlighted
                // when the window opens.
                render();
                // On cancel the result comes back with Ok false, and Method still holds the last
                // tab chosen.
                if (dlg.ShowDialog() != DialogResult.OK) { res.Ok = false; return res; }
                // Both boxes are parsed whatever the final tab is, with the same comma rule as
                // recompute, so an unparsed box counts as 0.
                decimal.TryParse((tbCash.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal cashGiven);
                decimal.TryParse((tbOtherAmt.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal otherTyped);
                switch (res.Method)
                {
                    case "cash":
                        // A shortfall shows a message and returns Ok false. The window has already
                        // closed at this point, so the caller receives a refusal rather than a
                        // reopened dialog.
                        if (cashGiven < total) { MessageBox.Show("Montant espèces insuffisant.", title); res.Ok = false; return res; }
                        // With a total of 12 and 20 given, Cash is 12 and Change is 8.
                        res.Cash = total; res.Change = cashGiven - total; break;
                    case "card":
                        res.Card = total; break;
                    case "mixed":
                        // If the cash covers the total, a mixed payment becomes plain cash, and
                        // Method is rewritten to "cash". With a total of 12 and 5 in cash, Cash is
                        // 5 and Card is 7.
                        if (cashGiven >= total) { res.Method = "cash"; res.Cash = total; res.Change = cashGiven - total; break; }
                        res.Cash = cashGiven; res.Card = total - cashGiven; break;
                    case "other":
                        // The amount typed is paid by the other means, up to the total; as in mixed,
                        // the rest goes on card. With 5 typed on 12, Other is 5 and Card 7.
                        res.Other = Math.Min(otherTyped, total); res.Card = total - res.Other; res.OtherLabel = tbOtherLbl.Text.Trim(); break;
                }
                // Ok is set only after the chosen method has been turned into amounts, so every
                // early return above keeps it false.
                res.Ok = true;
                return res;
            }
        }
    }
}
