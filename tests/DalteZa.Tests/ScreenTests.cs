/*
 * Drives the register's forms end to end on the UI thread. Each test seeds local data through
 * LocalCache and Store, queues dialog steps with Ui.Then before the click or ShowDialog that opens
 * those dialogs, then reads labels, stored orders and the bytes Env.Printed collects from the
 * printer port. Ui.Check must follow each batch of queued steps so that a step that threw, or one
 * never used, fails the test. All tests share one data folder and one set of settings and run one
 * at a time, so several first close every open order or call NewPeriod, which keeps earlier tests'
 * orders and payments out of their totals and Z reports.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GalviNix.Legacy;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Net;
using GalviNix.Legacy.UI;
using Xunit;

namespace DalteZa.Tests
{
    /// <summary>
    /// Inheriting Env runs its one-time setup before the first test: data folder, local servers and
    /// the settings that point at them.
    /// </summary>
    public class ScreenTests : Env
    {
        /// <summary>
        /// Reads a field of a stored row through ApiClient.Field as a string, so assertions compare
        /// ids, table ids and totals as text, such as "15".
        /// </summary>
        static string F(Dictionary<string, object> m, string k) { return ApiClient.Field(m, k); }
        /// <summary>
        /// Matches a panel holding a label that equals the title exactly, so a click scoped to the
        /// returned card reaches that card's buttons and not the same caption on another card.
        /// </summary>
        static Panel Card(Control f, string title) { return Ui.All<Panel>(f).First(p => p.Controls.OfType<Label>().Any(l => l.Text == title)); }

        [Fact]
        public void ActivationRefusedByTheLicenceServerEndsTheProgram()
        {
            // The token is saved so the finally block can put it back for later tests. Clearing it
            // is what makes Program.Main show the activation dialog that the queued step drives.
            string token = Config.PosToken, shortKey = null, refused = null;
            Db.SetSetting("pos_token", null);
            try
            {
                Ui.Then(f =>
                {
                    // A three-character key must be rejected locally with "Clé produit invalide.",
                    // while the longer key reaches the licence server, which answers HTTP 403
                    // here. Labels are captured after each click because f.Close() ends the
                    // dialog.
                    var key = Ui.All<TextBox>(f).First();
                    key.Text = "abc"; Ui.Click(f, "Activer"); shortKey = Ui.Labels(f);
                    key.Text = "abcd-efgh-1234"; Ui.Click(f, "Activer"); refused = Ui.Labels(f);
                    f.Close();
                });
                // Main returns once the dialog closes. The checks then require that no token was
                // stored and no MainForm opened, meaning a refused licence ends the program.
                Program.Main();
                Ui.Check();
                Assert.Contains("Clé produit invalide.", shortKey);
                Assert.Contains("HTTP 403", refused);
                Assert.Contains("Licence refusée", refused);
                Assert.True(string.IsNullOrEmpty(Config.PosToken));
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is MainForm);
            }
            finally { Db.SetSetting("pos_token", token); }
        }

        [Fact]
        public void RegisterSaleWithTableDiscountAndMixedPaymentIsPrintedCountedAndFreesTheTable()
        {
            // Two products in one category. Their prices, 12 and 9.5, give the 21.50 asserted once
            // the table's order is taken back.
            LocalCache.SaveCatalog(new object[0], new[] {
                new Dictionary<string, object> { { "id", "p-burger" }, { "name", "Burger" }, { "price", 12 }, { "category_id", "cat-plats" } },
                new Dictionary<string, object> { { "id", "p-salade" }, { "name", "Salade" }, { "price", 9.5 }, { "category_id", "cat-plats" } } });
            // Closing every open order ensures that the Last lookup on table t1 further down finds
            // this test's order.
            foreach (var o in Store.OpenOrders()) Store.SetOrderStatus(F(o, "id"), "closed");
            LocalCache.SaveTables(new[] { new Dictionary<string, object> { { "id", "t1" }, { "name", "1" } } });
            LocalCache.SavePromotions(new object[0]);
            // A fresh period makes the Z report at the end count only this sale, hence "Tickets :
            // 1".
            NewPeriod();
            string ticket;
            using (var main = new MainForm())
            {
                // DoEvents lets the shown form handle its pending messages before clicks are
                // simulated on it.
                main.Show(); Application.DoEvents();
                // The two steps run on the two dialogs the Table button opens: pick table "1",
                // then confirm opening it. Opening marks t1 as occupied for LAN peers.
                Ui.Then(f => Ui.Click(f, "1"), f => Ui.Click(f, "Ouvrir la table"));
                Ui.Click(main, "Table");
                Assert.Contains("t1", PeerLan.LocalOccupied);
                Ui.Click(main, "Burger"); Ui.Click(main, "Salade");
                Assert.Contains("Table 1 · 2 couverts", Ui.Labels(main));
                // Another sale meanwhile, then the table's order (ready in the kitchen) is taken back with its lines.
                Ui.Then(f => Ui.Click(f, "➕ Nouvelle commande"), f => { Ui.All<TextBox>(f).First().Text = "Paul"; Ui.Click(f, "Créer"); });
                // The takeaway dialog's two queued steps create an order for Paul, which replaces
                // the table's order on screen.
                Ui.Click(main, "À emporter");
                Assert.Contains("À emporter · Paul", Ui.Labels(main));
                // Last picks the newest order on table t1, so taking the table back must still
                // find it after its status changes.
                Store.SetOrderStatus(F(Store.OpenOrders().Last(o => F(o, "table_id") == "t1"), "id"), "ready");
                Ui.Then(f => Ui.Click(f, "1"));
                Ui.Click(main, "Table");
                // 12 + 9.50 = 21.50, which shows the order came back with both its lines.
                Assert.Contains("À payer : 21.50 €", Ui.Labels(main));
                Ui.Then(f => { Ui.Click(f, "10"); Ui.Click(f, "Appliquer"); });
                Ui.Click(main, "Remise");
                // 10 % of 21.50 is 2.15, leaving 19.35.
                Assert.Contains("À payer : 19.35 €", Ui.Labels(main));   // (12 + 9,50) - 10 %
                // The bill needs its print dialog confirmed with "🖨 Imprimer". Printed waits until
                // the bytes stop arriving and returns only the new ones.
                Assert.Contains("ADDITION", Printed(() => { Ui.Then(f => Ui.Click(f, "🖨 Imprimer")); Ui.Click(main, "Addition"); }));
                ticket = Printed(() =>
                {
                    // Mixed payment: 10 in cash goes into the first text box and the remaining
                    // 9.35 goes to the card, below the terminal's limit. The second step
                    // acknowledges the result dialog.
                    Ui.Then(f => { Ui.Click(f, "Mixte"); Ui.All<TextBox>(f).First().Text = "10"; Ui.Click(f, "Valider"); },
                            f => Ui.Click(f, "✓ En ordre"));
                    Ui.Click(main, "Payer");
                });
                Ui.Check();
                Assert.Contains("À payer : 0.00 €", Ui.Labels(main));
            }
            // Assert.Matches takes a regular expression, so " +" accepts whatever padding the
            // ticket puts between TOTAL and the amount.
            Assert.Matches("TOTAL +19,35 EUR", ticket);
            Assert.Contains("Especes : 10,00 EUR", ticket);
            Assert.Contains("Carte : 9,35 EUR", ticket);
            // ESC p 0 is the ESC/POS cash-drawer pulse command, so a paid ticket must also open
            // the drawer.
            Assert.Contains("\x1Bp\0", ticket);                              // tiroir
            // Paying frees the table, so its occupancy is no longer announced.
            Assert.DoesNotContain("t1", PeerLan.LocalOccupied);
            // One ticket for 19.35 net shows the discounted amount is what the closing counts.
            string z = Printed(() => ZService.PerformZ(false));
            Assert.Contains("Tickets : 1", z);
            Assert.Contains("TOTAL NET  19.35 EUR", z);
        }

        [Fact]
        public void RefusedCardRecordsNothing()
        {
            // At 150.00 the sale is above the limit the terminal was started with in Env, so the
            // card payment is declined.
            LocalCache.SaveCatalog(new object[0], new[] { new Dictionary<string, object> { { "id", "p-lot" }, { "name", "Lot" }, { "price", 150 } } });
            using (var main = new MainForm())
            {
                main.Show(); Application.DoEvents();
                Ui.Click(main, "Lot");
                // Three dialogs in order: choose Carte and validate, acknowledge, then OK on the
                // refusal message. A fourth dialog would be reported by Ui.Check as unexpected.
                Ui.Then(f => { Ui.Click(f, "Carte"); Ui.Click(f, "Valider"); }, f => Ui.Click(f, "✓ En ordre"),
                        f => Ui.Click(f, "OK"));   // le refus est dit
                Ui.Click(main, "Payer");
                Ui.Check();
                // The full 150.00 still due shows the declined card recorded no payment.
                Assert.Contains("À payer : 150.00 €", Ui.Labels(main));
            }
        }

        [Fact]
        public void KitchenShowsOpenOrdersOldestFirstAndMarksThemReady()
        {
            // Only this test's two orders remain, so the kitchen list and the final check on open
            // orders see nothing else.
            foreach (var o in Store.OpenOrders()) Store.SetOrderStatus(F(o, "id"), "closed");
            // a is created before b, so oldest first puts a at the top. b has no items and must
            // still be listed.
            string a = Store.CreateOrder("counter", null, "Alice", "pos");
            Store.AddItem(a, "p-burger", "Burger", 2, 12);
            string b = Store.CreateOrder("dine-in", "t2", null, "pos");
            List<string> titles = null;
            Ui.Then(f =>
            {
                // Card titles start with "#", then the first six characters of the order id and a
                // place label, as compared after the dialog closes.
                titles = Ui.All<Label>(f).Where(l => l.Text.StartsWith("#")).Select(l => l.Text).ToList();
                Assert.Contains("2 × Burger", Ui.Labels(f));
                // The card is kept before clicking because marking an order ready rebuilds the
                // list and disposes of the old cards.
                var card = Ui.Button(f, "Marquer prêt").Parent;
                Ui.Click(f, "Marquer prêt");
                Assert.True(card.IsDisposed);                                  // l'ancienne carte est libérée
                // Exactly one "Marquer prêt" button is left, the one on b's card.
                Assert.Single(Ui.All<Button>(f), x => x.Text == "Marquer prêt");
                f.Close();
            });
            // ShowDialog blocks until the queued step closes the form, and that step runs inside
            // the form's own modal loop.
            using (var k = new KitchenForm()) k.ShowDialog();
            Ui.Check();
            Assert.Equal(new[] { "#" + a.Substring(0, 6) + "  Comptoir", "#" + b.Substring(0, 6) + "  Table" }, titles);
            // Marking a ready takes it out of the open orders, and only b stays.
            Assert.Equal(new[] { b }, Store.OpenOrders().Select(o => F(o, "id")));
        }

        [Fact]
        public void SelfOrdersAreValidatedIntoLocalOrdersOrRefusedAfterConfirmation()
        {
            // Table t2 must exist locally for the validated QR order. The pending QR orders
            // themselves come from the cloud server, with cards for tables 2 and 3 and the note
            // "Sans oignons".
            LocalCache.SaveTables(new[] { new Dictionary<string, object> { { "id", "t2" }, { "name", "2" } } });
            LocalCache.SavePromotions(new object[0]);
            // A new period lets the Z report at the end count only the group payment.
            NewPeriod();
            string after = null, ticket;
            Ui.Then(f =>
            {
                Assert.Contains("📝 Sans oignons", Ui.Labels(f));
                var two = Card(f, "▦ QR · 2");
                // Validating turns the card into a local order and disposes of that card.
                Ui.Click(two, "✓ Valider");
                Assert.True(two.IsDisposed);
                // Refusing asks for confirmation. That dialog opens from inside this step and is
                // answered by the second queued step, "Yes".
                Ui.Click(Card(f, "▦ QR · 3"), "Refuser");
                after = Ui.Labels(f);
                f.Close();
            }, f => Ui.Button(f, "Yes").PerformClick());
            using (var s = new SelfOrderForm()) s.ShowDialog();
            Ui.Check();
            Assert.Contains("Aucune commande QR en attente", after);
            // The validated QR order becomes a local order with source selforder, table t2 and
            // total 15.
            var o = Store.OpenOrders().Last(x => F(x, "source") == "selforder");
            Assert.Equal("t2", F(o, "table_id"));
            Assert.Equal("15", F(o, "total"));
            // The refused order for t3 created nothing locally.
            Assert.DoesNotContain(Store.OpenOrders(), x => F(x, "table_id") == "t3");
            // Resolving qr-1001 again now returns 404 from the server.
            Assert.Equal(404, ApiClient.Post("/api/pos/selforder/qr-1001/resolve", new { action = "validate" }).Code);
            // The register takes the table's order back and pays it per item: the discount goes with the first share.
            using (var main = new MainForm())
            {
                main.Show(); Application.DoEvents();
                Ui.Then(f => Ui.Click(f, "2"));
                Ui.Click(main, "Table");
                // A fixed discount of 5 takes the order from 15 to the 10 printed as TOTAL.
                Ui.Then(f => { Ui.Click(f, "Montant"); Ui.Click(f, "5"); Ui.Click(f, "Appliquer"); });
                Ui.Click(main, "Remise");
                ticket = Printed(() =>
                {
                    // Pay per item: the second combo box picks entry 1 before Encaisser. The first
                    // share is paid with exact cash, the second by card, then the result is
                    // acknowledged. Cash 7.00 and card 3.00 add up to the 10.00 total.
                    Ui.Then(f => { Ui.Click(f, "Par article"); Ui.All<ComboBox>(f).ElementAt(1).SelectedIndex = 1; Ui.Click(f, "Encaisser"); },
                            f => { Ui.Click(f, "Exact"); Ui.Click(f, "Valider"); },
                            f => { Ui.Click(f, "Carte"); Ui.Click(f, "Valider"); }, f => Ui.Click(f, "✓ En ordre"));
                    Ui.Click(main, "Groupe");
                });
                Ui.Check();
            }
            Assert.Matches("TOTAL +10,00 EUR", ticket);
            Assert.Contains("Especes : 7,00 EUR", ticket);
            Assert.Contains("Carte : 3,00 EUR", ticket);
            // The split payment counts as a single ticket in the Z report.
            string z = Printed(() => ZService.PerformZ(false));
            Assert.Contains("Tickets : 1", z);
            Assert.Contains("TOTAL NET  10.00 EUR", z);
        }

        [Fact]
        public void TakeawayNewOrderResumeReadyAndClose()
        {
            string id;
            using (var t = new TakeawayForm())
            {
                // The name is typed with spaces around it, and SelectedCustomer must come back
                // trimmed to "Inès".
                Ui.Then(f => Ui.Click(f, "➕ Nouvelle commande"), f => { Ui.All<TextBox>(f).First().Text = " Inès "; Ui.Click(f, "Créer"); });
                // Creating an order ends the dialog with OK, and SelectedOrderId carries the new
                // order's id.
                Assert.Equal(DialogResult.OK, t.ShowDialog());
                Ui.Check();
                id = t.SelectedOrderId;
                Assert.Equal("Inès", t.SelectedCustomer);
            }
            // Two sodas at 3 give the 6.00 that Inès's card must show when it is resumed.
            Store.AddItem(id, "p-soda", "Soda", 2, 3);
            // Max's order is created directly, so the next forms list two takeaway cards.
            string max = Store.CreateOrder("takeaway", null, "Max", "pos");
            using (var t = new TakeawayForm())
            {
                // Reprendre closes the form with OK and selects Inès's existing order, not a new
                // one.
                Ui.Then(f => { Assert.Contains("6.00 €", Ui.Labels(Card(f, "🥡 Inès"))); Ui.Click(Card(f, "🥡 Inès"), "Reprendre"); });
                Assert.Equal(DialogResult.OK, t.ShowDialog());
                Ui.Check();
                Assert.Equal(id, t.SelectedOrderId);
            }
            using (var t = new TakeawayForm())
            {
                // ✓ finishes Inès's order and disposes of its card. ✕ removes Max's order, so
                // neither is still open afterwards.
                Ui.Then(f => { var ines = Card(f, "🥡 Inès"); Ui.Click(ines, "✓"); Assert.True(ines.IsDisposed); Ui.Click(Card(f, "🥡 Max"), "✕"); f.Close(); });
                t.ShowDialog();
                Ui.Check();
            }
            Assert.DoesNotContain(Store.OpenOrders(), o => F(o, "id") == id || F(o, "id") == max);
        }
    }
}
