/*
 * Runs the register's main screen: product tiles from the local cache, the current order's lines
 * with the amount due, and a bank of action tiles. The order in progress lives in fields (_order,
 * _table, _takeaway, the discount and _client). Product taps, Fuel, tables and takeaway add to or
 * switch the Store order, and each change ends in ShowOrder, which recomputes through Due and
 * redraws. Bill, Pay and Group all start from Items and Due. Pay and Group charge card parts
 * through Charge, then Finish records, prints, frees the table and resets every order field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Payments;
using GalviNix.Legacy.Printing;
using GalviNix.Legacy.Services;

namespace GalviNix.Legacy.UI
{
    /// <summary>Caisse : commande en cours (lignes, promotions, remise, client), tuiles produits et actions.</summary>
    public class MainForm : Form
    {
        readonly FlowLayoutPanel _products = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(12) };
        readonly FlowLayoutPanel _tiles = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 236, BackColor = Theme.Surface, Padding = new Padding(4) };
        readonly ListBox _lines = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, Font = Theme.UI(11f) };
        readonly Label _info = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = Theme.Muted, Font = Theme.UI(10.5f) };
        readonly Label _due = new Label { Dock = DockStyle.Bottom, Height = 56, Font = Theme.UI(22f, FontStyle.Bold), ForeColor = Theme.Primary, TextAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// This is the WinForms timer, since System.Windows.Forms is imported, so ticks run on the
        /// UI thread and may rebuild controls.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 5000 };
        /// <summary>
        /// A null _order means nothing has been rung up yet. A non-null _table means dine-in. A
        /// _takeaway of "" is takeaway with no customer name. _discType is "percent", "fixed" or
        /// null.
        /// </summary>
        string _order, _table, _tableName, _takeaway, _discType;
        decimal _discValue;
        int _guests;
        Dictionary<string, object> _client;

        public MainForm()
        {
            // The form is borderless and maximized; the Size only matters if the window is
            // restored.
            Text = "GalviNix — Caisse"; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized; Size = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Bg; Font = Theme.UI(10f); ForeColor = Theme.Text;

            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg, Padding = new Padding(20, 14, 20, 6) };
            var bar = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = Theme.Primary };
            var title = new Label { Dock = DockStyle.Left, Width = 300, Text = "Caisse", Font = Theme.UI(17f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
            var close = new Button { Dock = DockStyle.Right, Width = 120, Height = 38, Text = "Quitter" };
            Theme.Flat(close, Theme.Surface, Theme.Danger, 10.5f, true); close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = Theme.Border; Theme.Round(close, 8);
            close.Click += (s, e) => Close();
            // Docking is resolved from the last added control backward: close takes the right
            // edge, bar the left edge, and title sits just right of bar.
            header.Controls.Add(title); header.Controls.Add(bar); header.Controls.Add(close);

            var right = new Panel { Dock = DockStyle.Right, Width = 440, BackColor = Theme.Surface, Padding = new Padding(12) };
            // By the same rule, _tiles takes the bottom first, _due sits above it, _info takes the
            // top, and _lines fills the middle.
            right.Controls.Add(_lines); right.Controls.Add(_info); right.Controls.Add(_due); right.Controls.Add(_tiles);
            // Tiles appear in call order; Tile paints the one named "Payer" green.
            Tile("Table", OpenTable); Tile("À emporter", Takeaway); Tile("Carburant", Fuel); Tile("Client", Customer);
            Tile("Remise", Discount); Tile("Addition", Bill); Tile("Payer", Pay); Tile("Groupe", Group);
            Tile("Cuisine", () => { using (var f = new KitchenForm()) f.ShowDialog(); });
            Tile("Commandes QR", () => { using (var f = new SelfOrderForm()) f.ShowDialog(); });
            Tile("Clôture Z", () => MessageBox.Show("Clôture Z n° " + ZService.PerformZ(false), Text));
            Tile("Tiroir", ReceiptPrinter.OpenDrawer);

            // header claims the top, then right takes the right side below it, and _products fills
            // what remains.
            Controls.Add(_products); Controls.Add(right); Controls.Add(header);
            // Le catalogue arrive par la synchro en arrière-plan : les tuiles suivent le cache.
            _timer.Tick += (s, e) => { if (_products.Controls.OfType<Button>().Count() != LocalCache.GetProducts().Count) LoadProducts(); };
            // The tick compares the number of product buttons with the cached product count. The
            // empty-catalogue label is not a Button, so an empty cache gives 0 == 0 and no reload.
            Load += (s, e) => { LoadProducts(); ShowOrder(); _timer.Start(); };
            FormClosed += (s, e) => _timer.Stop();
        }

        void Tile(string text, Action act)
        {
            var b = new Button { Width = 100, Height = 50, Margin = new Padding(3), Text = text };
            // The colour is picked by comparing the text, so renaming "Payer" changes its look.
            Theme.Flat(b, text == "Payer" ? Theme.Green : Theme.Bg, text == "Payer" ? Color.White : Theme.Text, 10f, true);
            b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 8);
            b.Click += (s, e) => act();
            _tiles.Controls.Add(b);
        }

        void LoadProducts()
        {
            _products.SuspendLayout();
            while (_products.Controls.Count > 0) _products.Controls[0].Dispose();
            foreach (var p in LocalCache.GetProducts())
            {
                var b = new Button { Width = 140, Height = 80, Margin = new Padding(6), Text = F(p, "name") + "\r\n" + Num(p, "price").ToString("0.00", CultureInfo.InvariantCulture) + " €" };
                Theme.Flat(b, Theme.Surface, Theme.Text, 11f, true); b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border; Theme.Round(b, 10);
                // Each tap adds one unit at the price captured when the tiles were built, opening
                // a counter order first through Ensure.
                b.Click += (s, e) => { if (Ensure()) { Store.AddItem(_order, F(p, "id"), F(p, "name"), 1, (double)Num(p, "price")); ShowOrder(); } };
                _products.Controls.Add(b);
            }
            if (_products.Controls.Count == 0) _products.Controls.Add(new Label { Text = "Catalogue vide (synchronisation en attente).", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(14) });
            _products.ResumeLayout();
        }

        /// <summary>A counter order is opened on the first line when there is none.</summary>
        bool Ensure()
        {
            if (!Store.On) { MessageBox.Show("Store local indisponible (SQLite absent).", Text); return false; }
            // The counter order is created lazily here, so a sale exists in Store only once it has
            // a line.
            if (_order == null) _order = Store.CreateOrder("counter", null, null, "pos");
            return true;
        }

        /// <summary>
        /// With no order yet, an empty list is returned, so Bill, Pay and Group return early
        /// without touching Store.
        /// </summary>
        List<Dictionary<string, object>> Items() { return _order == null ? new List<Dictionary<string, object>>() : Store.Items(_order); }

        /// <summary>Amount due: lines less promotions, less the discount (percent of the rest or fixed), never below 0.</summary>
        decimal Due(List<Dictionary<string, object>> items, out decimal promo, out decimal disc)
        {
            var cats = new Dictionary<string, string>();
            // Lines whose product is not in the cache, such as fuel lines, get no category for the
            // promotion rules.
            foreach (var p in LocalCache.GetProducts()) cats[F(p, "id")] = F(p, "category_id");
            decimal sub = 0;
            var cart = new List<PromoLine>();
            foreach (var it in items)
            {
                string cat; cats.TryGetValue(F(it, "product_id"), out cat);
                // Promotions see the quantity truncated to whole units, so 2.5 counts as 2, while
                // sub uses the exact line total.
                cart.Add(new PromoLine { ProductId = F(it, "product_id"), CategoryId = cat, Price = Num(it, "unit_price"), Qty = (int)Num(it, "qty") });
                sub += LineTotal(it);
            }
            promo = PromoEngine.Compute(cart).Total;
            decimal rest = sub - promo;
            // Example: sub 30, promo 5, rest 25, percent 10 gives disc 2.50 and due 22.50. A fixed
            // value is taken as is, and Max keeps due from going below 0.
            disc = _discType == "percent" ? Math.Round(rest * _discValue / 100m, 2) : _discType == "fixed" ? _discValue : 0m;
            return Math.Max(0m, rest - disc);
        }

        /// <summary>
        /// The same strings feed the on-screen list and the printed bill. A quantity stored as 2.0
        /// comes back as "2", giving "2 × Café  3.00 €".
        /// </summary>
        List<string> Lines(List<Dictionary<string, object>> items, decimal promo, decimal disc)
        {
            var l = items.Select(it => F(it, "qty") + " × " + F(it, "name") + "  " + Money(LineTotal(it))).ToList();
            if (promo > 0) l.Add("Promotions  -" + Money(promo));
            if (disc > 0) l.Add("Remise  -" + Money(disc));
            return l;
        }

        /// <summary>
        /// Each redraw rereads the lines from Store and the products from the cache, so the total
        /// always matches what is saved.
        /// </summary>
        void ShowOrder()
        {
            decimal promo, disc;
            var items = Items();
            decimal due = Due(items, out promo, out disc);
            _lines.Items.Clear();
            foreach (string s in Lines(items, promo, disc)) _lines.Items.Add(s);
            _info.Text = Place() + (_client != null ? " · " + F(_client, "full_name") : "");
            _due.Text = "À payer : " + Money(due);
        }

        /// <summary>Where the order stands: the table's name (and guests, when known), the takeaway client, or the counter.</summary>
        string Place()
        {
            // The checks run in order: table first, then takeaway, then an existing counter order,
            // and otherwise "Nouvelle vente".
            return _table != null ? "Table " + _tableName + (_guests > 0 ? " · " + _guests + " couverts" : "")
                : _takeaway != null ? "À emporter" + (_takeaway != "" ? " · " + _takeaway : "") : _order != null ? "Comptoir" : "Nouvelle vente";
        }

        void OpenTable()
        {
            // Tables reported busy by Peer are filtered out of the cached list before picking.
            var busy = Peer.OccupiedTableIds();
            var free = LocalCache.GetTables().Where(t => !busy.Contains(F(t, "id"))).ToList();
            var table = Pick("Tables libres", free);
            // Store.On is checked only after picking, so without SQLite the dialog still opens but
            // nothing changes.
            if (table == null || !Store.On) return;
            // The table's unpaid order is resumed with its lines; guests are asked only for a new one.
            string open = Store.UnpaidTableOrder(F(table, "id"));
            // A negative answer from GuestsDialog cancels before any field changes; resuming an
            // order leaves guests at 0, so no guest count is shown.
            int guests = open != null ? 0 : GuestsDialog.Ask(2, F(table, "name"));
            if (guests < 0) return;
            _table = F(table, "id"); _tableName = F(table, "name"); _guests = guests; _takeaway = null;
            _order = open ?? Store.CreateOrder("dine-in", _table, null, "pos");
            // The table is announced as occupied; Finish announces it free again.
            Peer.Broadcast(_table, true);
            ShowOrder();
        }

        static Dictionary<string, object> Pick(string title, List<Dictionary<string, object>> tables)
        {
            // chosen is set by the button closures. Closing the dialog any other way leaves it
            // null, which OpenTable treats as cancel.
            Dictionary<string, object> chosen = null;
            using (var f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterScreen;
                f.Size = new Size(460, 360); f.BackColor = Theme.Surface; f.Font = Theme.UI(10f);
                var grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
                foreach (var t in tables)
                {
                    var b = new Button { Width = 96, Height = 56, Margin = new Padding(4), Text = F(t, "name") };
                    Theme.Flat(b, Theme.Bg, Theme.Text, 12f, true); Theme.Round(b, 8);
                    b.Click += (s, e) => { chosen = t; f.DialogResult = DialogResult.OK; f.Close(); };
                    grid.Controls.Add(b);
                }
                if (tables.Count == 0) grid.Controls.Add(new Label { Text = "Aucune table libre.", AutoSize = true, ForeColor = Theme.Muted });
                f.Controls.Add(grid);
                f.ShowDialog();
            }
            return chosen;
        }

        void Takeaway()
        {
            using (var f = new TakeawayForm())
                if (f.ShowDialog() == DialogResult.OK) { _order = f.SelectedOrderId; _takeaway = f.SelectedCustomer; _table = null; ShowOrder(); }
        }

        void Fuel()
        {
            using (var f = new FuelForm())
                if (f.ShowDialog() == DialogResult.OK && Ensure()) { Store.AddItem(_order, null, f.SelectedLabel, 1, (double)f.SelectedAmount); ShowOrder(); }
        }

        void Customer()
        {
            var c = CustomerDialog.Ask();
            if (c != null) { _client = c; ShowOrder(); }
        }

        void Discount()
        {
            var r = RemiseDialog.Ask(_discType, _discValue);
            if (!r.Ok) return;
            // Removing clears both type and value, so Due falls back to no discount.
            if (r.Remove) { _discType = null; _discValue = 0; } else { _discType = r.Type; _discValue = r.Value; }
            ShowOrder();
        }

        void Bill()
        {
            decimal promo, disc;
            var items = Items();
            if (items.Count == 0) return;
            decimal due = Due(items, out promo, out disc);
            var lines = Lines(items, promo, disc);
            // Only prints the bill; the order stays open and unpaid.
            if (AdditionPreview.Show(lines, due, Place()))
                ReceiptPrinter.PrintTicket("ADDITION", lines.ToArray(), "TOTAL  " + Money(due));
        }

        void Pay()
        {
            decimal promo, disc;
            var items = Items();
            if (items.Count == 0) return;
            // Finish runs only when the dialog is confirmed and any card part is approved.
            var p = PaymentDialog.Ask(Due(items, out promo, out disc));
            if (p.Ok && Charge(p)) Finish(new List<PayResult> { p }, items, promo, disc);
        }

        void Group()
        {
            decimal promo, disc;
            var items = Items();
            if (items.Count == 0) return;
            decimal due = Due(items, out promo, out disc);
            // Every line of the bill, promotions and discount as negative lines, so the per-item parts add up to the amount due.
            var lines = items.Select(it => new KeyValuePair<string, decimal>(F(it, "name"), LineTotal(it))).ToList();
            if (promo > 0) lines.Add(new KeyValuePair<string, decimal>("Promotions", -promo));
            if (disc > 0) lines.Add(new KeyValuePair<string, decimal>("Remise", -disc));
            // The promotion and discount lines are negative, so the parts SplitDialog returns can
            // add up to due.
            var parts = SplitDialog.Ask(lines, due);
            if (parts == null) return;
            var pays = new List<PayResult>();
            for (int i = 0; i < parts.Length; i++)
            {
                // Parts of zero or less are skipped, and the label still counts them, e.g. "Part
                // 3/3".
                if (parts[i] <= 0) continue;
                var p = PaymentDialog.Ask(parts[i], "Part " + (i + 1) + "/" + parts.Length);
                // The first cancelled or refused part ends the group before anything is recorded.
                if (!p.Ok || !Charge(p)) return;
                pays.Add(p);
            }
            Finish(pays, items, promo, disc);
        }

        /// <summary>A card part is confirmed, then sent to the terminal; a refusal is shown and nothing is recorded.</summary>
        bool Charge(PayResult p)
        {
            // A payment with no card amount needs no terminal and passes straight through.
            if (p.Card <= 0) return true;
            if (!CardConfirmDialog.Confirm(p.Card)) return false;
            // The amount goes to the terminal in cents: 12.34 becomes 1234.
            var r = Ctep.Pay((long)Math.Round(p.Card * 100m));
            if (r.Approved) return true;
            MessageBox.Show("Paiement carte refusé : " + (r.Error ?? r.Raw), Text);
            return false;
        }

        /// <summary>Records and prints the sale with the lines, promotions and discount it was charged on.</summary>
        void Finish(List<PayResult> pays, List<Dictionary<string, object>> items, decimal promo, decimal disc)
        {
            // Amounts are summed over every part; change is kept out of the recorded totals.
            decimal cash = pays.Sum(p => p.Cash), card = pays.Sum(p => p.Card), other = pays.Sum(p => p.Other), change = pays.Sum(p => p.Change);
            Store.RecordPayment(_order, cash, card, other);
            var ctx = new TicketCtx
            {
                Total = cash + card + other, When = DateTime.Now, TicketNumber = _order.Substring(0, 6),
                CashierCode = Session.Current != null ? Session.Current.Code : null,
                PaymentMedia = string.Join(" + ", pays.Select(p => p.Method).Distinct())
            };
            foreach (var it in items)
                ctx.Basket.Add(new TicketItem { Name = F(it, "name"), Qty = Num(it, "qty"), UnitPrice = Num(it, "unit_price"), LineTotal = LineTotal(it) });
            if (promo > 0) ctx.Basket.Add(new TicketItem { Name = "Promotions", Qty = 1, LineTotal = -promo });
            if (disc > 0) ctx.Basket.Add(new TicketItem { Name = "Remise", Qty = 1, LineTotal = -disc });
            if (cash > 0) ctx.PaymentInfo.Add("Especes : " + TicketTemplate.Money(cash));
            if (card > 0) ctx.PaymentInfo.Add("Carte : " + TicketTemplate.Money(card));
            if (other > 0) ctx.PaymentInfo.Add(string.Join(", ", pays.Where(p => p.Other > 0).Select(p => p.OtherLabel)) + " : " + TicketTemplate.Money(other));
            if (change > 0) ctx.PaymentInfo.Add("Rendu : " + TicketTemplate.Money(change));
            if (_client != null)
            {
                // Un point de fidélité par euro entier payé.
                ctx.ClientName = F(_client, "full_name");
                ctx.LoyaltyBefore = (int)Num(_client, "loyalty_points");
                // Example: a total of 23.90 with 100 points gives 123 after.
                ctx.LoyaltyAfter = ctx.LoyaltyBefore + (int)Math.Floor(ctx.Total);
            }
            TicketTemplate.Print(ctx);
            // The drawer opens only when some cash was taken.
            if (cash > 0) ReceiptPrinter.OpenDrawer();
            Peer.Broadcast(_table, false);
            // Resetting every order field lets the next tap start a fresh counter order through
            // Ensure.
            _order = null; _table = null; _takeaway = null; _discType = null; _discValue = 0; _client = null;
            ShowOrder();
        }

        static decimal LineTotal(Dictionary<string, object> it) { return Num(it, "qty") * Num(it, "unit_price"); }
        static string Money(decimal v) { return v.ToString("0.00", CultureInfo.InvariantCulture) + " €"; }
        static string F(Dictionary<string, object> m, string k) { return ApiClient.Field(m, k); }
        /// <summary>
        /// A missing or unparsable value reads as 0, so a bad row shows 0.00 instead of throwing.
        /// </summary>
        static decimal Num(Dictionary<string, object> m, string k) { decimal v; return decimal.TryParse(F(m, k), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0m; }
    }
}
