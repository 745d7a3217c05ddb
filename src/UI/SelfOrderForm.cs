/*
 * Shows pending QR self-order requests from the server as a grid of cards, reloaded on load, every
 * five seconds by a timer and on demand. Reload fetches the list, disposes the old cards and asks
 * Card to build one card per order with its table, age, items, note, total and two buttons. Either
 * button calls Resolve, which posts validate or reject to the server and, when a validated order
 * is accepted and Store.On is set, creates a matching local order with its items. The _busy flag
 * is set only while Resolve posts; timer ticks skip their reload then and a second resolve is
 * refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.UI
{
    /// <summary>Incoming QR self-order requests, polled; validate creates an order.</summary>
    public class SelfOrderForm : Form
    {
        /// <summary>
        /// Replaced as a whole on every Reload; each card's buttons keep a reference to their own
        /// dictionary from it.
        /// </summary>
        private List<Dictionary<string, object>> _list = new List<Dictionary<string, object>>();
        private readonly FlowLayoutPanel _grid;
        private readonly Label _empty;
        private readonly Timer _timer = new Timer { Interval = 5000 };
        /// <summary>
        /// True only between the start of the post in Resolve and its finally block.
        /// </summary>
        private bool _busy;

        public SelfOrderForm()
        {
            Text = "GalviNix — Commandes QR";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            Font = Theme.UI(10f);
            ForeColor = Theme.Text;
            KeyPreview = true;
            // KeyPreview lets the form see Escape even when a button has focus.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            Panel top = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg, Padding = new Padding(20, 12, 16, 6) };
            Panel accent = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = Theme.Primary };
            Label title = new Label { Dock = DockStyle.Left, Width = 260, Text = "Commandes QR", Font = Theme.UI(17f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
            Button close = new Button { Dock = DockStyle.Right, Width = 110, Height = 38, Text = "Fermer" };
            Theme.Flat(close, Theme.Surface, Theme.Danger, 10.5f, true); close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = Theme.Border; Theme.Round(close, 8);
            close.Click += delegate { Close(); };
            Button refresh = new Button { Dock = DockStyle.Right, Width = 110, Height = 38, Text = "Rafraîchir", Margin = new Padding(0, 0, 8, 0) };
            Theme.Flat(refresh, Theme.Surface, Theme.Text, 10.5f, true); refresh.FlatAppearance.BorderSize = 1; refresh.FlatAppearance.BorderColor = Theme.Border; Theme.Round(refresh, 8);
            refresh.Click += delegate { Reload(); };
            Panel spacer = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Theme.Bg };
            // Docking runs from the last added control backwards, so the accent bar lands left of
            // the title, and Fermer sits at the far right with the spacer between it and
            // Rafraîchir.
            top.Controls.Add(title); top.Controls.Add(accent); top.Controls.Add(refresh); top.Controls.Add(spacer); top.Controls.Add(close);

            _grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), BackColor = Color.FromArgb(0xF1, 0xEE, 0xE9) };
            _empty = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8), Padding = new Padding(8) };

            // The grid is added before the top bar so the bar docks first and the grid fills the
            // remaining space.
            Controls.Add(_grid);
            Controls.Add(top);

            Load += delegate { Reload(); };
            // A tick that arrives during a resolve is dropped, not queued; Resolve reloads itself
            // when it finishes.
            _timer.Tick += delegate { if (!_busy) Reload(); };
            _timer.Start();
            // Stopping the timer keeps ticks from reloading a closed form.
            FormClosed += delegate { _timer.Stop(); };
        }

        private void Reload()
        {
            _list = ApiClient.GetList("/api/pos/selforder/pending", "orders");
            // Layout is suspended so the grid arranges its cards once, after all of them are
            // added.
            _grid.SuspendLayout();
            // The old cards are disposed, not just removed, so their handles do not pile up.
            while (_grid.Controls.Count > 0) _grid.Controls[0].Dispose();
            foreach (Dictionary<string, object> o in _list)
                _grid.Controls.Add(Card(o));
            // With no orders, a single muted label takes the place of the cards.
            if (_list.Count == 0)
                _grid.Controls.Add(new Label { Text = "Aucune commande QR en attente (ou hors-ligne).", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8) });
            _grid.ResumeLayout();
        }

        private Control Card(Dictionary<string, object> o)
        {
            string id = ApiClient.Field(o, "id");
            string table = ApiClient.Field(o, "table_name");
            // With no table name, the table id is shown; with neither, the header falls back to
            // the first six characters of the order id.
            if (table == "") table = ApiClient.Field(o, "table_id");
            string note = ApiClient.Field(o, "note");
            int mins = AgeMinutes(ApiClient.Field(o, "created_at"));
            // Age picks the colour of the stripe and the timer text: under 5 minutes green, 5 to 9
            // amber, 10 or more the danger colour; a 7-minute order is amber.
            Color tone = mins < 5 ? Theme.Green : (mins < 10 ? Color.FromArgb(0xD9, 0x77, 0x06) : Theme.Danger);

            List<Dictionary<string, object>> items = Items(o);
            int w = 280;
            int rowH = 20;
            // At most six item rows are drawn; with 9 items, 6 rows appear followed by "+ 3
            // article(s)…".
            int shown = Math.Min(items.Count, 6);
            // Card height grows with the visible item rows, the overflow row and the note. Example:
            // 4 items and a note give 150 + 4 × 20 + 24 = 254 pixels.
            int h = 150 + shown * rowH + (items.Count > shown ? rowH : 0) + (note == "" ? 0 : 24);

            Panel card = new Panel { Width = w, Height = h, Margin = new Padding(0, 0, 16, 16), BackColor = Theme.Surface };
            Theme.Round(card, 12);
            Panel stripe = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = tone };
            card.Controls.Add(new Label { Left = 16, Top = 12, AutoSize = true, Text = "▦ QR · " + (table != "" ? table : "#" + Short(id)), Font = Theme.UI(13f, FontStyle.Bold), ForeColor = Theme.Text });
            card.Controls.Add(new Label { Left = 16, Top = 40, AutoSize = true, Text = "⏱ " + mins + " min", Font = Theme.UI(10f, FontStyle.Bold), ForeColor = tone });

            // Item rows start below the header at 12 and the age line at 40.
            int y = 66;
            for (int i = 0; i < shown; i++)
            {
                Dictionary<string, object> it = items[i];
                card.Controls.Add(new Label { Left = 16, Top = y, Width = w - 30, Height = rowH, Font = Theme.UI(10f), ForeColor = Theme.Text, Text = Qty(ApiClient.Field(it, "qty")) + " × " + ApiClient.Field(it, "name"), AutoEllipsis = true });
                y += rowH;
            }
            // The overflow line takes the row reserved for it in the height above.
            if (items.Count > shown)
            {
                card.Controls.Add(new Label { Left = 16, Top = y, AutoSize = true, Font = Theme.UI(9f, FontStyle.Italic), ForeColor = Theme.Muted, Text = "+ " + (items.Count - shown) + " article(s)…" });
                y += rowH;
            }
            if (note != "")
            {
                card.Controls.Add(new Label { Left = 16, Top = y, Width = w - 30, Height = 22, Font = Theme.UI(9f, FontStyle.Italic), ForeColor = Theme.Muted, Text = "📝 " + note, AutoEllipsis = true });
                y += 24;
            }

            // The total and the buttons are placed at fixed offsets from the card's bottom, so
            // they follow the height computed above instead of the running y.
            card.Controls.Add(new Label { Left = 16, Top = h - 86, AutoSize = true, Text = Money(ApiClient.Field(o, "total")) + " €", Font = Theme.UI(15f, FontStyle.Bold), ForeColor = Theme.Primary });

            Button accept = new Button { Left = 16, Top = h - 46, Width = 150, Height = 36, Text = "✓ Valider" };
            Theme.Flat(accept, Theme.Green, Color.White, 11f, true); Theme.Round(accept, 8);
            Button reject = new Button { Left = 172, Top = h - 46, Width = 92, Height = 36, Text = "Refuser" };
            Theme.Flat(reject, Theme.Surface, Theme.Danger, 10.5f, true); reject.FlatAppearance.BorderSize = 1; reject.FlatAppearance.BorderColor = Theme.Border; Theme.Round(reject, 8);
            // Each handler captures this card's order dictionary, so a click resolves the order it
            // was drawn for even after _list has been replaced.
            accept.Click += delegate { Resolve(o, true); };
            reject.Click += delegate { Resolve(o, false); };

            // The stripe is added last and docks along the card's left edge.
            card.Controls.Add(accept); card.Controls.Add(reject); card.Controls.Add(stripe);
            return card;
        }

        private void Resolve(Dictionary<string, object> o, bool validate)
        {
            // A resolve already in flight blocks this one; without this guard a double click could
            // post twice.
            if (_busy) return;
            string id = ApiClient.Field(o, "id");
            if (id == "") return;
            // Only a rejection asks for confirmation; a validation posts straight away.
            if (!validate && MessageBox.Show("Refuser cette commande QR ?", "Commandes QR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _busy = true;
            try
            {
                // The id is escaped before it goes into the path, so characters such as slashes
                // cannot change the route.
                ApiResult r = ApiClient.Post("/api/pos/selforder/" + Uri.EscapeDataString(id) + "/resolve", new Dictionary<string, object> { { "action", validate ? "validate" : "reject" } }, true);
                if (!r.Ok)
                {
                    // The server's error text is shown when present, else the result code; the
                    // return still passes through finally, which reloads.
                    MessageBox.Show("Échec : " + (r.Error ?? r.Code.ToString()), Text);
                    return;
                }
                // Mirror into the local store so the order enters the pipeline.
                if (validate && Store.On)
                {
                    string tableId = ApiClient.Field(o, "table_id");
                    // An order with a table id becomes dine-in on that table; without one it
                    // becomes a counter order with a null table.
                    string order = Store.CreateOrder(tableId != "" ? "dine-in" : "counter", tableId != "" ? tableId : null, ApiClient.Field(o, "table_name"), "selforder");
                    foreach (Dictionary<string, object> it in Items(o))
                    {
                        double qty, price;
                        // A failed parse leaves 0; a quantity of 0 or less is then stored as 1,
                        // while an unparsed price stays 0.
                        double.TryParse(ApiClient.Field(it, "qty"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out qty);
                        double.TryParse(ApiClient.Field(it, "unit_price"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out price);
                        Store.AddItem(order, ApiClient.Field(it, "product_id"), ApiClient.Field(it, "name"), qty <= 0 ? 1 : qty, price);
                    }
                }
            }
            finally
            {
                // Clearing the flag before Reload lets the timer resume; the reload also runs
                // after a failed post.
                _busy = false;
                Reload();
            }
        }

        /// <summary>
        /// Returns an empty list when the order is null, has no items key or its value is not
        /// enumerable; entries that are not dictionaries are skipped.
        /// </summary>
        private static List<Dictionary<string, object>> Items(Dictionary<string, object> o)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            object raw;
            if (o == null || !o.TryGetValue("items", out raw)) return list;
            IEnumerable e = raw as IEnumerable;
            if (e == null) return list;
            foreach (object it in e)
            {
                Dictionary<string, object> row = it as Dictionary<string, object>;
                if (row != null) list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Ids shorter than six characters are returned whole.
        /// </summary>
        private static string Short(string id) { return id.Length < 6 ? id : id.Substring(0, 6); }

        private static string Qty(string raw)
        {
            double q;
            // Unparsable text is shown as given, except empty text, which shows as 1.
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out q)) return raw == "" ? "1" : raw;
            // Whole quantities drop their decimals ("2.0" becomes "2"); others keep up to two
            // ("0.333" becomes "0.33").
            return q == Math.Floor(q)
                ? ((int)q).ToString()
                : q.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Money(string raw)
        {
            double n;
            // "12.5" becomes "12.50"; empty text shows 0.00 and unparsable text is shown
            // unchanged.
            return double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n)
                ? n.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                : (raw == "" ? "0.00" : raw);
        }

        /// <summary>Minutes since a timestamp read as UTC, else as local time; 0 when unknown.</summary>
        private static int AgeMinutes(string created)
        {
            DateTime utc;
            // A timestamp without an offset is taken as UTC, one with an offset is converted to
            // UTC; the age is truncated to whole minutes (4.9 becomes 4) and a future time gives
            // 0.
            if (DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out utc))
                return Math.Max(0, (int)(DateTime.Now.ToUniversalTime() - utc).TotalMinutes);
            DateTime local;
            if (DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out local))
                return Math.Max(0, (int)(DateTime.Now - local).TotalMinutes);
            return 0;
        }
    }
}
