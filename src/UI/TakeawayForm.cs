/*
 * Shows a full-screen grid of open takeaway orders and lets the operator resume one, mark it ready
 * or closed, or create a new one. Reload fills the grid from Store.OpenOrders on load and every
 * five seconds, building one card per order through Card. Card buttons either write a status to
 * Store and rebuild the grid, or set SelectedOrderId and SelectedCustomer and close with
 * DialogResult.OK. NewOrder does the same after creating an order from a modal name prompt.
 * Callers should read the two Selected fields only after an OK result; Escape and « Fermer » close
 * with Cancel and never set them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.UI {

// À EMPORTER — grille des commandes takeaway ouvertes + création rapide.
// « Reprendre » renvoie la commande choisie à l'appelant.
public class TakeawayForm : Form {

    private readonly FlowLayoutPanel _grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), BackColor = ColorTranslator.FromHtml("#F1EEE9") };
    /// <summary>
    /// Resolves to the Windows Forms timer, so Tick runs on the UI thread and Reload can touch
    /// controls directly; FormClosed stops it.
    /// </summary>
    private readonly Timer _timer = new Timer { Interval = 5000 };
    /// <summary>
    /// Last snapshot from Store.OpenOrders, holding every order type; the takeaway filter is
    /// applied only while building cards.
    /// </summary>
    private List<Dictionary<string, object>> _list = new List<Dictionary<string, object>>();

    /// <summary>
    /// Written only by the « Reprendre » handler and NewOrder, just before closing with OK.
    /// </summary>
    public string SelectedOrderId;
    public string SelectedCustomer;

    public TakeawayForm() {
        Text = "GalviNix — À emporter";
        FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg; Font = Theme.UI(10f); ForeColor = Theme.Text;
        // KeyPreview lets the form see Escape even when a child button has focus.
        KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

        var top = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg, Padding = new Padding(20, 12, 16, 6) };
        var orange = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = Theme.Primary };
        var title = new Label { Dock = DockStyle.Left, Width = 220, Text = "À emporter", Font = Theme.UI(17f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
        var close = new Button { Dock = DockStyle.Right, Width = 110, Height = 38, Text = "Fermer" };
        Theme.Flat(close, Theme.Surface, Theme.Danger, 10.5f, true); close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = Theme.Border;
        Theme.Round(close, 8); close.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        var newB = new Button { Dock = DockStyle.Right, Width = 240, Height = 38, Text = "➕ Nouvelle commande", Margin = new Padding(0, 0, 8, 0) };
        Theme.Flat(newB, Theme.Primary, Color.White, 11f, true); Theme.Round(newB, 8); newB.Click += (s, e) => NewOrder();
        var rightSpacer = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Theme.Bg };
        // Docked controls added later take the edge first, so close sits at the far right with the
        // spacer and newB to its left, and orange sits at the far left before title.
        top.Controls.Add(title); top.Controls.Add(orange); top.Controls.Add(newB); top.Controls.Add(rightSpacer); top.Controls.Add(close);

        // _grid is added before top so top claims its strip first and the Fill grid gets the area
        // below it.
        Controls.Add(_grid); Controls.Add(top);
        Load += (s, e) => Reload();
        _timer.Tick += (s, e) => Reload(); _timer.Start();
        FormClosed += (s, e) => _timer.Stop();
    }

    private void Reload() {
        // Disposing a control also removes it from _grid.Controls, which is what lets this loop
        // end.
        _grid.SuspendLayout(); while (_grid.Controls.Count > 0) _grid.Controls[0].Dispose(); // old cards freed
        // ResumeLayout must still run on this early return, or the grid stays suspended.
        if (!Store.On) { _grid.Controls.Add(new Label { Text = "SQLite absent — store fichier.", AutoSize = true, ForeColor = Theme.Muted }); _grid.ResumeLayout(); return; }
        _list = Store.OpenOrders();
        int shown = 0;
        foreach (var o in _list) {
            // The match ignores case; an order with no "type" value reads as "" and is skipped.
            if (F(o, "type").ToLowerInvariant() != "takeaway") continue;
            _grid.Controls.Add(Card(o)); shown++;
        }
        // shown counts only takeaway cards, so this message appears even when orders of other
        // types are open.
        if (shown == 0) _grid.Controls.Add(new Label { Text = "Aucune commande à emporter. Cliquez « Nouvelle commande ».", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8) });
        _grid.ResumeLayout();
    }

    private Control Card(Dictionary<string, object> o) {
        string id = F(o, "id"), cust = F(o, "customer_name");
        int age = AgeMinutes(F(o, "created_at"));
        // Age picks the colour: 3 min gives green, 7 gives amber, and 10 or more gives Danger.
        Color c = age < 5 ? Theme.Green : age < 10 ? ColorTranslator.FromHtml("#D97706") : Theme.Danger;
        // This runs one Store.Items query for each card on every reload.
        int n = Store.Items(id).Count;

        var card = new Panel { Width = 240, Height = 150, Margin = new Padding(0, 0, 16, 16), BackColor = Theme.Surface };
        Theme.Round(card, 12);

        var bar = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = c };
        // When the customer name is empty, the card shows "#" plus the first six characters of the
        // id.
        var name = new Label { Left = 16, Top = 12, AutoSize = true, Text = "🥡 " + (cust != "" ? cust : "#" + Short(id)), Font = Theme.UI(13f, FontStyle.Bold), ForeColor = Theme.Text };
        var sub = new Label { Left = 16, Top = 40, AutoSize = true, Text = "⏱ " + age + " min  ·  " + n + " art.", Font = Theme.UI(10.5f, FontStyle.Regular), ForeColor = c };
        var total = new Label { Left = 16, Top = 64, AutoSize = true, Text = Money(F(o, "total")) + " €", Font = Theme.UI(16f, FontStyle.Bold), ForeColor = Theme.Primary };
        var take = new Button { Left = 16, Top = 100, Width = 100, Height = 34, Text = "Reprendre" };
        Theme.Flat(take, Theme.Surface, Theme.Text, 10f, true); take.FlatAppearance.BorderSize = 1; take.FlatAppearance.BorderColor = Theme.Border;
        Theme.Round(take, 8);
        var ready = new Button { Left = 122, Top = 100, Width = 50, Height = 34, Text = "✓" };
        Theme.Flat(ready, Theme.Green, Color.White, 11f, true); Theme.Round(ready, 8);
        var close = new Button { Left = 178, Top = 100, Width = 46, Height = 34, Text = "✕" };
        Theme.Flat(close, Theme.Primary, Color.White, 11f, true); Theme.Round(close, 8);

        // The handlers capture this card's id and cust, so each card's buttons act on that card's
        // own order and customer.
        take.Click += (s, e) => { SelectedOrderId = id; SelectedCustomer = cust; DialogResult = DialogResult.OK; Close(); };
        // Both status buttons rebuild the grid at once instead of waiting for the next timer tick.
        ready.Click += (s, e) => { Store.SetOrderStatus(id, "ready"); Reload(); };
        close.Click += (s, e) => { Store.SetOrderStatus(id, "closed"); Reload(); };

        card.Controls.Add(take); card.Controls.Add(ready); card.Controls.Add(close);
        // bar is added last so it docks against the left edge; the labels at Left = 16 sit clear
        // of its 6-pixel width.
        card.Controls.Add(total); card.Controls.Add(sub); card.Controls.Add(name); card.Controls.Add(bar);
        return card;
    }

    private void NewOrder() {
        string cust = Prompt("Nom du client (à emporter) :", "À emporter");
        // null means the prompt was cancelled; an empty name still creates an order.
        if (cust == null) return;
        string id = Store.CreateOrder("takeaway", null, cust.Trim(), "pos");
        SelectedOrderId = id; SelectedCustomer = cust.Trim();
        DialogResult = DialogResult.OK; Close();
    }

    private static string Prompt(string label, string title) {
        using (var form = new Form()) {
            form.Text = title; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.StartPosition = FormStartPosition.CenterParent;
            form.Width = 420; form.Height = 180; form.MaximizeBox = false; form.MinimizeBox = false;
            form.BackColor = Theme.Bg; form.Font = Theme.UI(10f);
            var lab = new Label { Left = 18, Top = 16, Width = 380, Text = label, ForeColor = Theme.Text };
            var tb = new TextBox { Left = 18, Top = 44, Width = 380, Font = Theme.UI(12f), BorderStyle = BorderStyle.FixedSingle };
            var ok = new Button { Left = 198, Top = 92, Width = 100, Height = 36, Text = "Créer", DialogResult = DialogResult.OK };
            Theme.Flat(ok, Theme.Primary, Color.White, 11f, true); Theme.Round(ok, 8);
            var cancel = new Button { Left = 304, Top = 92, Width = 94, Height = 36, Text = "Annuler", DialogResult = DialogResult.Cancel };
            Theme.Flat(cancel, Theme.Surface, Theme.Text, 11f, true); cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border; Theme.Round(cancel, 8);
            form.Controls.Add(lab); form.Controls.Add(tb); form.Controls.Add(ok); form.Controls.Add(cancel);
            form.AcceptButton = ok; form.CancelButton = cancel;
            // ok and cancel carry DialogResult values, so clicking them, or Enter and Escape
            // through AcceptButton and CancelButton, ends ShowDialog; tb.Text is read before the
            // using block disposes the form.
            return form.ShowDialog() == DialogResult.OK ? tb.Text : null;
        }
    }

    /// <summary>
    /// Ids shorter than six characters are returned whole, for example "abc" stays "abc".
    /// </summary>
    private static string Short(string id) { return id.Length >= 6 ? id.Substring(0, 6) : id; }
    /// <summary>
    /// Parsed with the invariant culture and compared with local DateTime.Now; whole minutes are
    /// kept, so 7.9 minutes gives 7. Future times clamp to 0, and unparseable ones also give 0,
    /// which shows green.
    /// </summary>
    private static int AgeMinutes(string created) { DateTime t; if (DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)) return Math.Max(0, (int)(DateTime.Now - t).TotalMinutes); return 0; }
    /// <summary>
    /// "12.5" becomes "12.50"; unparseable non-empty text is shown as is, and an empty value shows
    /// "0.00".
    /// </summary>
    private static string Money(string raw) { double v; if (double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); return raw == "" ? "0.00" : raw; }
    /// <summary>
    /// A null map, a missing key or a null value all give "", so callers test against "" rather
    /// than null.
    /// </summary>
    private static string F(Dictionary<string, object> m, string k) { object v; return (m != null && m.TryGetValue(k, out v) && v != null) ? v.ToString() : ""; }
}
}
