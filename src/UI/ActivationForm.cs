/*
 * Builds a fixed dialog that registers this device with a product key, then waits for back-office
 * approval before storing the token it receives. Clicking the button posts the key, device id and
 * device name. If that succeeds, it checks status once right away and otherwise starts a
 * three-second timer that repeats the same check. A token found in a status reply is saved through
 * Config and RdpProvision, and the form then closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalviNix.Legacy.Core;

namespace GalviNix.Legacy.UI
{
    public class ActivationForm : Form
    {
        readonly TextBox _key;
        readonly TextBox _name;
        readonly Label _status;
        readonly Button _activate;
        /// <summary>
        /// Ticks every 3000 ms and starts only after a successful registration; it stops on a saved
        /// token, on a token_issued reply, or when the form closes.
        /// </summary>
        readonly Timer _poll;
        /// <summary>
        /// Set in OnActivate before any status request, since every CheckStatus call, including
        /// timer ticks, escapes it into the query string.
        /// </summary>
        string _productKey;

        public ActivationForm()
        {
            Text = "GalviNix — Activation";
            Width = 500; Height = 400;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Theme.Bg;
            Font = Theme.UI();

            var card = new Panel { Left = 22, Top = 20, Width = 452, Height = 344, BackColor = Theme.Surface };
            Theme.Round(card, 14);
            Controls.Add(card);

            var dot = new Panel { Left = 22, Top = 22, Width = 14, Height = 14, BackColor = Theme.Primary };
            Theme.Round(dot, 4);
            card.Controls.Add(dot);
            card.Controls.Add(new Label { Left = 44, Top = 16, Width = 300, Height = 26, Text = "Activation caisse", Font = Theme.UI(15, FontStyle.Bold), ForeColor = Theme.Text });
            card.Controls.Add(new Label { Text = "Clé produit", Left = 22, Top = 58, Width = 408, ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _key = new TextBox { Left = 22, Top = 80, Width = 408, Height = 28, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UI(12), CharacterCasing = CharacterCasing.Upper };
            card.Controls.Add(_key);
            card.Controls.Add(new Label { Text = "Nom de cette caisse", Left = 22, Top = 118, Width = 408, ForeColor = Theme.Muted, Font = Theme.UI(9.5f) });
            _name = new TextBox { Left = 22, Top = 140, Width = 408, Height = 28, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UI(12), Text = Environment.MachineName };
            card.Controls.Add(_name);
            _activate = new Button { Left = 22, Top = 184, Width = 408, Height = 42, Text = "Activer" };
            Theme.Flat(_activate, Theme.Primary, Color.White, 12, true);
            Theme.Round(_activate, 9);
            _activate.Click += OnActivate;
            card.Controls.Add(_activate);
            _status = new Label { Left = 22, Top = 236, Width = 408, Height = 92, ForeColor = Theme.Muted, Font = Theme.UI(9.5f) };
            card.Controls.Add(_status);

            _poll = new Timer { Interval = 3000 };
            _poll.Tick += (s, e) => CheckStatus(false);
            // Polling is stopped on every close, whether the dialog ends with a token or is
            // dismissed by the user.
            FormClosed += (s, e) => _poll.Stop();
        }

        void Add(Control c) { Controls.Add(c); }

        void OnActivate(object sender, EventArgs e)
        {
            var key = _key.Text.Trim();
            // The key is upper-cased by the text box and trimmed here; anything shorter than 8
            // characters is rejected without a request.
            if (key.Length < 8) { _status.Text = "Clé produit invalide."; return; }
            _productKey = key;
            _activate.Enabled = false;
            _status.ForeColor = Color.DimGray;
            _status.Text = "Connexion au cloud…";
            // Lets the disabled button and the new status text repaint before the synchronous Post
            // call holds the UI thread.
            Application.DoEvents();
            var r = ApiClient.Post("/api/pos/register", new Dictionary<string, object> {
                { "product_key", key }, { "device_id", Config.DeviceId }, { "device_name", _name.Text.Trim() }
            }, auth: false);
            if (!r.Ok)
            {
                _status.ForeColor = Color.Firebrick;
                // Shows the first non-null of the body's message, the body's reason, or the client
                // error, falling back to a fixed word.
                _status.Text = $"Échec enregistrement (HTTP {r.Code}) : {Get(r.Body, "message") ?? Get(r.Body, "reason") ?? r.Error ?? "inconnu"}";
                _activate.Enabled = true;
                return;
            }
            // already approved? (rare) else wait for approval
            if (CheckStatus(true)) return;
            _status.Text = "En attente d'approbation dans le backoffice… (vérification auto toutes les 3 s)";
            _poll.Start();
        }

        /// <returns>true if token received and activated</returns>
        bool CheckStatus(bool manual)
        {
            // A failed request shows an error only when manual is true; timer ticks fail silently
            // and simply try again on the next tick.
            var r = ApiClient.Get($"/api/pos/status?key={Uri.EscapeDataString(_productKey)}&device={Uri.EscapeDataString(Config.DeviceId)}");
            if (!r.Ok) { if (manual) { _status.ForeColor = Color.Firebrick; _status.Text = $"Statut indisponible (HTTP {r.Code}) : {Get(r.Body, "message") ?? Get(r.Body, "reason") ?? r.Error}"; } return false; }
            var token = Get(r.Body, "token");
            if (!string.IsNullOrEmpty(token))
            {
                Save(token);
                return true;
            }
            var issued = Get(r.Body, "token_issued");
            // The flag is compared as text, so a boolean value read through ToString matches as
            // "True" and a numeric flag as "1".
            if (issued == "True" || issued == "1")
            {
                _poll.Stop();
                _status.ForeColor = Color.Firebrick;
                _status.Text = "Token déjà émis pour cette caisse (fenêtre dépassée).\r\nDans le backoffice : suspendre puis ré-approuver cette caisse, puis relancer.";
                _activate.Enabled = true;
                return false;
            }
            var st = Get(r.Body, "status");
            _status.ForeColor = Color.DimGray;
            // An approved status that has no token yet keeps the timer running, so a later tick
            // can pick the token up.
            _status.Text = st == "approved" ? "Approuvée — récupération du token…" : "En attente d'approbation (statut : " + (st ?? "?") + ")… vérification auto toutes les 3 s.";
            return false;
        }

        /// <summary>
        /// Stops the timer first so no further tick can run a status check while the token is
        /// stored and the form closes.
        /// </summary>
        void Save(string token)
        {
            _poll.Stop();
            Config.Set("pos_token", token);
            RdpProvision.Write(token);
            _status.ForeColor = Color.Green;
            _status.Text = "Caisse activée ✓";
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a null value; any other value is
        /// returned through ToString.
        /// </summary>
        static string Get(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : null; }
    }
}
