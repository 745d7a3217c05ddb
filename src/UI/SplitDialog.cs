/*
 * Asks how a group bill is split and returns one amount per person. A mode flag and a shared
 * person counter drive a render routine that rebuilds the middle panel. In equal mode it shows the
 * counter alone; in item mode it shows one row per item with a person picker. The mode buttons and
 * counter changes rerun it. After OK, the final mode and counter decide whether the amounts come
 * from the total or from the picked items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalviNix.Legacy.UI
{
    // Group / split payment: equal shares or per chosen item.
    public static class SplitDialog
    {
        // Returns the amount each person pays, or null.
        public static decimal[] Ask(IList<KeyValuePair<string, decimal>> lines, decimal total)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Paiement en groupe";
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(520, 560);
                dlg.BackColor = Theme.Surface;
                dlg.Font = Theme.UI(10);
                Theme.Round(dlg, 16);

                var title = new Label
                {
                    Left = 24, Top = 16, Width = 472, Height = 28,
                    Text = "Paiement en groupe", Font = Theme.UI(15, FontStyle.Bold), ForeColor = Theme.Text
                };
                dlg.Controls.Add(title);

                // Holds either "person" or "item". It is read by render, by the handlers and by
                // the result code, so it must stay one of these two values.
                string mode = "person";
                var bPerson = new Button { Left = 24, Top = 52, Width = 230, Height = 40, Text = "Par personne (égal)" };
                Theme.Round(bPerson, 8);
                var bItem = new Button { Left = 266, Top = 52, Width = 230, Height = 40, Text = "Par article" };
                Theme.Round(bItem, 8);
                dlg.Controls.Add(bPerson); dlg.Controls.Add(bItem);

                var area = new Panel { Left = 24, Top = 104, Width = 472, Height = 340, BackColor = Theme.Surface };
                dlg.Controls.Add(area);

                // The minimum of 2 guarantees at least two shares, so parts[people - 1] below is
                // always a valid index; the maximum caps the count at 50.
                var nud = new NumericUpDown { Minimum = 2, Maximum = 50, Value = 2, Font = Theme.UI(18, FontStyle.Bold), Width = 100 };
                // Holds only the pickers from the latest render, so the result loop sees exactly
                // one per line.
                var combos = new List<ComboBox>();

                Action render = null;
                render = delegate
                {
                    // The rows are disposed; clearing then detaches the shared NumericUpDown without
                    // disposing it, so the same control and its value survive a mode switch.
                    for (int i = area.Controls.Count - 1; i >= 0; i--) if (area.Controls[i] != nud) area.Controls[i].Dispose();
                    area.Controls.Clear();
                    combos.Clear();
                    // The active mode's button is filled with the primary color and white text,
                    // and the other one gets the plain surface look.
                    Theme.Flat(bPerson, mode == "person" ? Theme.Primary : Theme.Surface, mode == "person" ? Color.White : Theme.Text, 11, true);
                    bPerson.FlatAppearance.BorderSize = 1; bPerson.FlatAppearance.BorderColor = Theme.Border;
                    Theme.Flat(bItem, mode == "item" ? Theme.Primary : Theme.Surface, mode == "item" ? Color.White : Theme.Text, 11, true);
                    bItem.FlatAppearance.BorderSize = 1; bItem.FlatAppearance.BorderColor = Theme.Border;

                    if (mode == "person")
                    {
                        area.Controls.Add(new Label { Left = 0, Top = 20, Width = 280, Height = 30, Text = "Nombre de personnes :", Font = Theme.UI(12), ForeColor = Theme.Text });
                        nud.Left = 290; nud.Top = 16;
                        area.Controls.Add(nud);
                        area.Controls.Add(new Label { Left = 0, Top = 70, Width = 472, Height = 30, Text = "→ " + total.ToString("0.00") + " € répartis également.", ForeColor = Theme.Muted, Font = Theme.UI(11) });
                    }
                    else
                    {
                        area.Controls.Add(new Label { Left = 0, Top = 0, Width = 472, Height = 22, Text = "Affectez chaque article à une personne :", ForeColor = Theme.Muted });
                        area.Controls.Add(new Label { Left = 0, Top = 24, Width = 100, Height = 22, Text = "Personnes :", ForeColor = Theme.Muted });
                        nud.Left = 100; nud.Top = 20; nud.Width = 70;
                        area.Controls.Add(nud);
                        var rows = new FlowLayoutPanel { Left = 0, Top = 54, Width = 472, Height = 286, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Surface };
                        // The counter is read at render time, which fixes how many people each
                        // picker offers.
                        int n = (int)nud.Value;
                        foreach (var kv in lines)
                        {
                            var row = new Panel { Width = 446, Height = 36 };
                            row.Controls.Add(new Label { Left = 0, Top = 8, Width = 300, Height = 22, Text = kv.Key + "  (" + kv.Value.ToString("0.00") + " €)", ForeColor = Theme.Text, AutoEllipsis = true });
                            var cb = new ComboBox { Left = 320, Top = 4, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.UI(10) };
                            for (int i = 1; i <= n; i++) cb.Items.Add("Pers. " + i);
                            // Every item starts assigned to Pers. 1 (index 0). Tag keeps the line
                            // amount so the result code can add it without looking the line up
                            // again.
                            cb.SelectedIndex = 0;
                            cb.Tag = kv.Value;
                            combos.Add(cb);
                            row.Controls.Add(cb);
                            rows.Controls.Add(row);
                        }
                        area.Controls.Add(rows);
                    }
                };
                bPerson.Click += delegate { mode = "person"; render(); };
                bItem.Click += delegate { mode = "item"; render(); };
                // In item mode a new count rebuilds every row so the pickers list exactly that
                // many people, which resets each assignment to Pers. 1. Equal mode needs no
                // rebuild because its text does not show the count.
                nud.ValueChanged += delegate { if (mode == "item") render(); };

                var pay = new Button { Left = 24, Top = 458, Width = 340, Height = 56, Text = "Encaisser les parts", DialogResult = DialogResult.OK };
                Theme.Flat(pay, Theme.Green, Color.White, 13, true);
                Theme.Round(pay, 10);
                var cancel = new Button { Left = 372, Top = 458, Width = 124, Height = 56, Text = "Annuler", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Danger, 11.5f, true);
                cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border;
                Theme.Round(cancel, 10);
                dlg.Controls.Add(pay); dlg.Controls.Add(cancel);
                dlg.AcceptButton = pay; dlg.CancelButton = cancel;

                // Builds the initial equal-shares view before the dialog opens.
                render();

                // Cancel, Escape or any other non-OK close yields null.
                if (dlg.ShowDialog() != DialogResult.OK) return null;

                int people = (int)nud.Value;
                if (mode == "person")
                {
                    var parts = new decimal[people];
                    // For 100.00 among 3 people, each share is 33.33, acc reaches 99.99 and the
                    // last person gets 33.34. Math.Round sends midpoints to even, so the remainder
                    // can be negative: 0.07 among 2 gives 0.035, rounded to 0.04, then acc 0.08
                    // and the last person gets 0.03. Either way the parts sum exactly to total.
                    decimal share = Math.Round(total / people, 2);
                    decimal acc = 0m;
                    for (int i = 0; i < people; i++) { parts[i] = share; acc += share; }
                    parts[people - 1] += total - acc; // rounding remainder on last person
                    return parts;
                }
                else
                {
                    var parts = new decimal[people];
                    foreach (var cb in combos)
                    {
                        // SelectedIndex is the person's zero-based slot, and it stays below people
                        // because the rows were rebuilt for the current count. Anyone with no
                        // items keeps 0, and the parts add up to the sum of the line amounts.
                        parts[cb.SelectedIndex] += (decimal)cb.Tag;
                    }
                    return parts;
                }
            }
        }
    }
}
