/*
 * Shows a borderless modal window for picking a loyalty customer from the local cache. It returns
 * that customer's field dictionary, or null when nothing is chosen. Ask loads the cached customers
 * once into a list that its filter closure reads on every keystroke. CreateNew opens a second
 * modal form, posts the new customer to the server and builds a dictionary for it. Ask then puts
 * that dictionary at the head of the list and returns it. The result is decided only after
 * ShowDialog returns, and a newly created customer takes priority over any row selected in the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.UI
{
    /// <summary>Sélecteur de client fidélité (recherche + création). null si annulé.</summary>
    public static class CustomerDialog
    {
        /// <summary>
        /// Returns null when the window closes without OK, or when it closes with OK but no row is
        /// selected and no customer was created.
        /// </summary>
        public static Dictionary<string, object> Ask()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Client";
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.Size = new Size(460, 540);
                dlg.BackColor = Theme.Surface;
                dlg.Font = Theme.UI(10.0f);
                Theme.Round(dlg, 16);
                var title = new Label { Left = 24, Top = 16, Width = 412, Height = 28, Text = "Client fidélité",
                    Font = Theme.UI(15.0f, FontStyle.Bold), ForeColor = Theme.Text };
                var search = new TextBox { Left = 24, Top = 52, Width = 412, Height = 30, Font = Theme.UI(12.0f), BorderStyle = BorderStyle.FixedSingle };
                dlg.Controls.Add(title);
                dlg.Controls.Add(search);
                var list = new ListView
                {
                    Left = 24, Top = 92, Width = 412, Height = 300, View = View.Details, FullRowSelect = true,
                    BorderStyle = BorderStyle.FixedSingle, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                    Font = Theme.UI(10.5f)
                };
                list.Columns.Add("Nom", 210); list.Columns.Add("Téléphone", 110); list.Columns.Add("Points", 80);
                dlg.Controls.Add(list);
                // The list is loaded once per call. The filter and the new-customer handler both
                // work on this same list, so a created customer can be added in front without
                // reloading the cache.
                var all = LocalCache.GetCustomers();
                Action<string> fill = (string q) =>
                {
                    list.Items.Clear();
                    // The query is trimmed and lower-cased. Each row's name, phone and card are
                    // joined with spaces and lower-cased before a substring test. For example,
                    // "pont 06" matches a name "Dupont" with a phone "0612…", and an empty query
                    // keeps every row.
                    q = (q ?? "").Trim().ToLowerInvariant();
                    foreach (var c in all)
                    {
                        var name = ApiClient.Field(c, "full_name"); var phone = ApiClient.Field(c, "phone");
                        var card = ApiClient.Field(c, "loyalty_card");
                        if (q != "" && !((name + " " + phone + " " + card).ToLowerInvariant().Contains(q))) continue;
                        // Tag holds the whole customer dictionary, and Ask returns it as the
                        // result when this row is the selected one.
                        var it = new ListViewItem(name) { Tag = c };
                        it.SubItems.Add(phone); it.SubItems.Add(ApiClient.Field(c, "loyalty_points"));
                        list.Items.Add(it);
                        // The count is checked after each add, so a broad query shows at most 200
                        // rows, taken in cache order.
                        if (list.Items.Count >= 200) break;
                    }
                };
                fill("");
                // Each keystroke clears and refills the list, which drops any selection, so the
                // user has to pick a row again after changing the search.
                search.TextChanged += (s, e) => fill(search.Text);
                var ok = new Button { Left = 24, Top = 402, Width = 412, Height = 44, Text = "Rattacher ce client", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Primary, Color.White, 12.0f, true); Theme.Round(ok, 9);
                var btnNew = new Button { Left = 24, Top = 452, Width = 200, Height = 42, Text = "➕ Nouveau client" };
                Theme.Flat(btnNew, Theme.Surface, Theme.Text, 11.0f, true); btnNew.FlatAppearance.BorderSize = 1;
                btnNew.FlatAppearance.BorderColor = Theme.Border; Theme.Round(btnNew, 9);
                var cancel = new Button { Left = 232, Top = 452, Width = 204, Height = 42, Text = "Annuler", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Danger, 11.0f, true); cancel.FlatAppearance.BorderSize = 1;
                cancel.FlatAppearance.BorderColor = Theme.Border; Theme.Round(cancel, 9);
                dlg.Controls.Add(ok); dlg.Controls.Add(btnNew); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // A double-click closes with OK only when a row is selected, so the selected row's
                // Tag becomes the result.
                list.DoubleClick += (s, e) => { if (list.SelectedItems.Count > 0) { dlg.DialogResult = DialogResult.OK; dlg.Close(); } };
                // Only the new-customer handler sets this. When it is set, it wins over the list
                // selection once the dialog has closed.
                Dictionary<string, object> chosen = null;
                btnNew.Click += (s, e) =>
                {
                    var nc = CreateNew();
                    // A failed or cancelled creation leaves the picker open. On success, the
                    // dialog closes with OK and no row selected, so chosen carries the result.
                    if (nc != null) { all.Insert(0, nc); fill(""); chosen = nc; dlg.DialogResult = DialogResult.OK; dlg.Close(); }
                };
                var res = dlg.ShowDialog();
                if (res != DialogResult.OK) return null;
                if (chosen != null) return chosen;
                // The cast yields null if a Tag is not a dictionary, so that case also returns
                // null.
                if (list.SelectedItems.Count > 0) return list.SelectedItems[0].Tag as Dictionary<string, object>;
                return null;
            }
        }

        /// <summary>
        /// Asks for a name and phone and posts them to the customers endpoint. It returns null on
        /// cancel, on a blank name, or when the post fails, after a message in that last case.
        /// </summary>
        private static Dictionary<string, object> CreateNew()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Nouveau client"; dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent; dlg.Width = 380; dlg.Height = 230;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.BackColor = Theme.Bg; dlg.Font = Theme.UI(10.0f);
                dlg.Controls.Add(new Label { Left = 18, Top = 14, Width = 340, Text = "Nom", ForeColor = Theme.Muted });
                var tbName = new TextBox { Left = 18, Top = 36, Width = 330, Font = Theme.UI(12.0f), BorderStyle = BorderStyle.FixedSingle };
                dlg.Controls.Add(new Label { Left = 18, Top = 72, Width = 340, Text = "Téléphone", ForeColor = Theme.Muted });
                var tbPhone = new TextBox { Left = 18, Top = 94, Width = 330, Font = Theme.UI(12.0f), BorderStyle = BorderStyle.FixedSingle };
                var ok = new Button { Left = 148, Top = 140, Width = 100, Height = 38, Text = "Créer", DialogResult = DialogResult.OK };
                Theme.Flat(ok, Theme.Primary, Color.White, 11.0f, true); Theme.Round(ok, 8);
                var cancel = new Button { Left = 254, Top = 140, Width = 94, Height = 38, Text = "Annuler", DialogResult = DialogResult.Cancel };
                Theme.Flat(cancel, Theme.Surface, Theme.Text, 11.0f, true); cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor=Theme.Border; Theme.Round(cancel, 8);
                dlg.Controls.Add(tbName); dlg.Controls.Add(tbPhone); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // A cancel, or a name made only of spaces, returns null without calling the
                // server. An empty phone is still accepted and sent as an empty string.
                if (dlg.ShowDialog() != DialogResult.OK || tbName.Text.Trim() == "") return null;
                var res = ApiClient.Post("/api/customers", new Dictionary<string, object>
                { { "full_name", tbName.Text.Trim() }, { "phone", tbPhone.Text.Trim() } }, true);
                if (!res.Ok)
                {
                    MessageBox.Show("Création client impossible (hors-ligne ?).", "Client");
                    return null;
                }
                // The id is read first from the top level of the reply body. If that gives an
                // empty string, it is read from a nested "customer" object instead, when that
                // object is a dictionary.
                var id = ApiClient.Field(res.Body, "id");
                if (id == "" && res.Body.TryGetValue("customer", out object co))
                {
                    var d = co as Dictionary<string, object>;
                    if (d != null) id = ApiClient.Field(d, "id");
                }
                // The result is built from the typed text rather than the server's reply. Points
                // start as the string "0", in the same keyed shape the list reads through Field.
                return new Dictionary<string, object>
                {
                    { "id", id }, { "full_name", tbName.Text.Trim() }, { "phone", tbPhone.Text.Trim() }, { "loyalty_points", "0" }
                };
            }
        }
    }
}
