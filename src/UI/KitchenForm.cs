/*
 * Shows a full-screen kitchen board with one card per open order read from the local Store, and
 * rebuilds it every five seconds, on the refresh button and after each card action. Reload clears
 * the grid and asks the Store for open orders, then BuildCard makes each card and fetches that
 * order's items. A card's colour and minute count come from AgeMinutes, and its button sets the
 * order to 'ready' and reloads. F turns any missing or null dictionary value into an empty string,
 * so the display code never sees null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.UI
{
    /// <summary>KDS — écran cuisine : commandes ouvertes depuis le Store local.
    /// Cartes par commande, couleur selon l'ancienneté, marquer prêt → status 'ready'.</summary>
    public class KitchenForm : Form
    {
        readonly FlowLayoutPanel _grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(12) };
        /// <summary>
        /// Fires Reload every 5000 ms once Load starts it; FormClosed stops it.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 5000 };
        readonly Label _count = new Label();

        public KitchenForm()
        {
            Text = "GalviNix — Cuisine (KDS)"; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Bg; Font = Theme.UI(10f); ForeColor = Theme.Text;

            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Theme.Bg, Padding = new Padding(20, 14, 20, 6) };
            var bar = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = Theme.Primary };
            var title = new Label { Dock = DockStyle.Left, Width = 300, Text = "Cuisine — KDS", Font = Theme.UI(17f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
            _count.Dock = DockStyle.Left; _count.Width = 160; _count.ForeColor = Theme.Muted; _count.Font = Theme.UI(11f); _count.TextAlign = ContentAlignment.MiddleLeft;
            var close = new Button { Dock = DockStyle.Right, Width = 120, Height = 38, Text = "Fermer" };
            Theme.Flat(close, Theme.Surface, Theme.Danger, 10.5f, true); close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = Theme.Border; Theme.Round(close, 8);
            close.Click += (s, e) => Close();
            var refreshBtn = new Button { Dock = DockStyle.Right, Width = 120, Height = 38, Text = "Rafraîchir", Margin = new Padding(0, 0, 8, 0) };
            Theme.Flat(refreshBtn, Theme.Surface, Theme.Text, 10.5f, true); refreshBtn.FlatAppearance.BorderSize = 1; refreshBtn.FlatAppearance.BorderColor = Theme.Border; Theme.Round(refreshBtn, 8);
            refreshBtn.Click += (s, e) => Reload();
            var gap = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Theme.Bg };
            // Docked controls are laid out from the last added back to the first, so the accent
            // bar ends up leftmost and the close button rightmost.
            header.Controls.Add(_count); header.Controls.Add(title); header.Controls.Add(bar); header.Controls.Add(refreshBtn); header.Controls.Add(gap); header.Controls.Add(close);

            // The grid is added before the header so the header docks to the top first and the
            // grid fills what remains.
            Controls.Add(_grid); Controls.Add(header);

            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            _timer.Tick += (s, e) => Reload();
            // The first reload happens before the timer starts, so the board is filled when the
            // form appears.
            Load += (s, e) => { Reload(); _timer.Start(); };
            FormClosed += (s, e) => _timer.Stop();
        }

        void Reload()
        {
            // Layout is held until ResumeLayout below, so cards are not repositioned one by one as
            // they are removed and added.
            _grid.SuspendLayout();
            // The old cards are disposed, not just removed: the timer rebuilds them every 5 s.
            while (_grid.Controls.Count > 0) _grid.Controls[0].Dispose();
            if (!Store.On)
            {
                _grid.Controls.Add(new Label { Text = "Store local indisponible (SQLite absent).", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(14) });
                _count.Text = "";
            }
            else
            {
                var orders = Store.OpenOrders();
                int n = 0;
                // Cards are counted here rather than read from a count on the orders collection.
                foreach (var o in orders) { _grid.Controls.Add(BuildCard(o)); n++; }
                if (n == 0) _grid.Controls.Add(new Label { Text = "Aucune commande en cuisine.", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(14) });
                // Adds an "s" only above one: 1 gives "1 commande", 3 gives "3 commandes", 0 gives
                // "0 commande".
                _count.Text = n + " commande" + (n > 1 ? "s" : "");
            }
            _grid.ResumeLayout();
        }

        Panel BuildCard(Dictionary<string, object> o)
        {
            string id = F(o, "id");
            var items = Store.Items(id);
            // An order with no items still gets one row of height, for the "(aucun article)"
            // placeholder.
            int lines = Math.Max(1, items.Count);
            // 84 px for the header area, 24 px per row, 50 px for the button: 3 items give 84 + 72
            // + 50 = 206.
            int h = 84 + lines * 24 + 50;
            var p = new Panel { Width = 280, Height = h, BackColor = Theme.Surface, Margin = new Padding(8) };
            Theme.Round(p, 12);

            // pastille couleur selon ancienneté
            int age = AgeMinutes(F(o, "created_at"));
            // Under 5 minutes is green, 5 to 9 is amber, 10 or more is the danger colour; a
            // 7-minute order is amber.
            Color accent = age >= 10 ? Theme.Danger : (age >= 5 ? Color.FromArgb(0xD9, 0x77, 0x06) : Theme.Green);
            var bar = new Panel { Left = 0, Top = 0, Width = 8, Height = h, BackColor = accent }; p.Controls.Add(bar);
            // A non-empty table_id wins over source; an unknown or empty source shows as counter.
            string kind = !string.IsNullOrEmpty(F(o, "table_id")) ? "Table" : F(o, "source") == "phone" ? "📱 Téléphone" : F(o, "source") == "selforder" ? "QR" : "Comptoir";
            string cust = F(o, "customer_name");
            p.Controls.Add(new Label { Left = 18, Top = 12, Width = 200, Height = 24, Text = "#" + Short(id) + "  " + kind, Font = Theme.UI(13f, FontStyle.Bold), ForeColor = Theme.Text });
            p.Controls.Add(new Label { Left = 18, Top = 38, Width = 254, Height = 20, Text = (string.IsNullOrEmpty(cust) ? "" : cust + " · ") + age + " min", Font = Theme.UI(9.5f), ForeColor = accent });
            p.Controls.Add(new Panel { Left = 18, Top = 62, Width = 246, Height = 1, BackColor = Theme.Border });

            // Item rows start just below the divider at 62 and step 24 px each.
            int y = 70;
            if (items.Count == 0) { p.Controls.Add(new Label { Left = 18, Top = y, Width = 246, Height = 22, Text = "(aucun article)", ForeColor = Theme.Muted, Font = Theme.UI(9.5f) }); y += 24; }
            foreach (var it in items)
            {
                string line = F(it, "qty") + " × " + F(it, "name");
                p.Controls.Add(new Label { Left = 18, Top = y, Width = 252, Height = 22, Text = line, Font = Theme.UI(10.5f), ForeColor = Theme.Text, AutoEllipsis = true });
                y += 24;
            }

            // Placed 46 px above the bottom, inside the 50 px reserved for it in h.
            var btn = new Button { Left = 18, Top = h - 46, Width = 244, Height = 36, Text = "Marquer prêt" };
            Theme.Flat(btn, Theme.Green, Color.White, 11f, true); Theme.Round(btn, 8);
            // The id is captured per card, and Reload then rebuilds every card from the Store.
            btn.Click += (s, e) => { Store.SetOrderStatus(id, "ready"); Reload(); };
            p.Controls.Add(btn);
            return p;
        }

        /// <summary>
        /// Strings without an offset are read as local time; a future time is clamped to 0 and an
        /// unparsable one also gives 0. Minutes are truncated, so 90 seconds gives 1.
        /// </summary>
        static int AgeMinutes(string iso)
        {
            DateTime dt;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
            { int m = (int)(DateTime.Now - dt).TotalMinutes; return m < 0 ? 0 : m; }
            return 0;
        }
        /// <summary>
        /// Shows at most the first six characters, e.g. "abcdef123" becomes "abcdef"; null or empty
        /// gives "?".
        /// </summary>
        static string Short(string id) => string.IsNullOrEmpty(id) ? "?" : (id.Length > 6 ? id.Substring(0, 6) : id);
        /// <summary>
        /// Returns "" for a null map, a missing key or a null value.
        /// </summary>
        static string F(Dictionary<string, object> m, string k) { object v; return (m != null && m.TryGetValue(k, out v) && v != null) ? v.ToString() : ""; }
    }
}
