using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.UI;
using Xunit;

namespace DalteZa.Tests
{
    public class DialogTests : Env
    {
        static T Ask<T>(System.Func<T> ask, params System.Action<Form>[] steps)
        {
            Ui.Then(steps);
            T r = ask();
            Ui.Check();
            return r;
        }
        static void Type(Form f, int index, string text) { Ui.All<TextBox>(f).ElementAt(index).Text = text; }

        [Fact]
        public void GuestsDialogReturnsTheChosenCountOrMinusOneOnCancel()
        {
            Assert.Equal(4, Ask(() => GuestsDialog.Ask(2, "5"), f => { Ui.Click(f, "4"); Ui.Click(f, "Ouvrir la table"); }));
            Assert.Equal(-1, Ask(() => GuestsDialog.Ask(2, "5"), f => Ui.Click(f, "Annuler")));
        }

        [Fact]
        public void CardConfirmIsTrueOnlyWhenConfirmed()
        {
            string shown = null;
            Assert.True(Ask(() => CardConfirmDialog.Confirm(9.35m), f => { shown = Ui.Labels(f); Ui.Click(f, "✓ En ordre"); }));
            Assert.Contains("9.35 €", shown);
            Assert.False(Ask(() => CardConfirmDialog.Confirm(9.35m), f => Ui.Click(f, "Annuler le paiement")));
        }

        [Fact]
        public void AdditionPreviewIsTrueOnPrintOnly()
        {
            string listed = null;
            Assert.True(Ask(() => AdditionPreview.Show(new[] { "1 × Café  2.50 €" }, 2.5m, "Table 1"),
                f => { listed = (string)Ui.All<ListBox>(f).First().Items[0]; Ui.Click(f, "🖨 Imprimer"); }));
            Assert.Equal("1 × Café  2.50 €", listed);
            Assert.False(Ask(() => AdditionPreview.Show(new string[0], 0m, "Table 1"), f => Ui.Click(f, "Fermer")));
        }

        [Fact]
        public void ReceiptQrDialogShowsTheImageUntilOk()
        {
            PictureBox pic = null;
            using (var qr = new Bitmap(40, 40))
                Ask(() => { ReceiptQrDialog.Show(qr, "https://t.example/1", 12.5m); return 0; }, f => { pic = Ui.All<PictureBox>(f).First(); Assert.NotNull(pic.Image); Ui.Click(f, "OK"); });
            Assert.NotNull(pic);
        }

        [Fact]
        public void PaymentCashGivesChangeAndShortCashIsRefused()
        {
            var r = Ask(() => PaymentDialog.Ask(37.40m), f => { Type(f, 0, "50"); Ui.Click(f, "Valider"); });
            Assert.True(r.Ok); Assert.Equal("cash", r.Method); Assert.Equal(37.40m, r.Cash); Assert.Equal(12.60m, r.Change);
            r = Ask(() => PaymentDialog.Ask(37.40m), f => { Type(f, 0, "30"); Ui.Click(f, "Valider"); }, f => Ui.Click(f, "OK"));
            Assert.False(r.Ok);
        }

        [Fact]
        public void PaymentMixedSplitsCashAndCardOrTurnsToCash()
        {
            var r = Ask(() => PaymentDialog.Ask(37.40m), f => { Ui.Click(f, "Mixte"); Type(f, 0, "20"); Ui.Click(f, "Valider"); });
            Assert.Equal("mixed", r.Method); Assert.Equal(20m, r.Cash); Assert.Equal(17.40m, r.Card);
            r = Ask(() => PaymentDialog.Ask(37.40m), f => { Ui.Click(f, "Mixte"); Type(f, 0, "40,00"); Ui.Click(f, "Valider"); });
            Assert.Equal("cash", r.Method); Assert.Equal(37.40m, r.Cash); Assert.Equal(2.60m, r.Change);
        }

        [Fact]
        public void PaymentCardAndOther()
        {
            var r = Ask(() => PaymentDialog.Ask(12m), f => { Ui.Click(f, "Carte"); Ui.Click(f, "Valider"); });
            Assert.True(r.Ok); Assert.Equal(12m, r.Card); Assert.Equal(0m, r.Cash);
            r = Ask(() => PaymentDialog.Ask(12m), f => { Ui.Click(f, "Autre"); Ui.All<TextBox>(f).First(t => t.Width == 360).Text = "Chèque"; Ui.Click(f, "Valider"); });
            Assert.Equal(12m, r.Other); Assert.Equal("Chèque", r.OtherLabel);
            r = Ask(() => PaymentDialog.Ask(12m), f => { Ui.Click(f, "Autre"); Ui.All<TextBox>(f).First(t => t.Width == 180).Text = "5"; Ui.Click(f, "Valider"); });
            Assert.Equal(5m, r.Other); Assert.Equal(7m, r.Card);
        }

        [Fact]
        public void DiscountPercentIsClampedFixedPassesAndRemoval()
        {
            var r = Ask(() => RemiseDialog.Ask(null, 0), f => { Type(f, 0, "150"); Ui.Click(f, "Appliquer"); });
            Assert.Equal("percent", r.Type); Assert.Equal(100m, r.Value);
            r = Ask(() => RemiseDialog.Ask(null, 0), f => { Ui.Click(f, "Montant"); Ui.Click(f, "5"); Ui.Click(f, "Appliquer"); });
            Assert.Equal("fixed", r.Type); Assert.Equal(5m, r.Value);
            r = Ask(() => RemiseDialog.Ask("fixed", 5), f => Ui.Click(f, "Retirer"));
            Assert.True(r.Ok && r.Remove);
            r = Ask(() => RemiseDialog.Ask("fixed", 5), f => { Type(f, 0, "0"); Ui.Click(f, "Appliquer"); });
            Assert.True(r.Ok && r.Remove);
        }

        [Fact]
        public void SplitEqualPutsTheRemainderOnTheLastShare()
        {
            var lines = new List<KeyValuePair<string, decimal>> { new KeyValuePair<string, decimal>("Burger", 12m), new KeyValuePair<string, decimal>("Soda", 3m) };
            var parts = Ask(() => SplitDialog.Ask(lines, 100m), f => { Ui.All<NumericUpDown>(f).First().Value = 3; Ui.Click(f, "Encaisser"); });
            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, parts);
        }

        [Fact]
        public void SplitPerItemGivesEachPersonTheirItems()
        {
            var lines = new List<KeyValuePair<string, decimal>> { new KeyValuePair<string, decimal>("Burger", 12m), new KeyValuePair<string, decimal>("Soda", 3m) };
            var parts = Ask(() => SplitDialog.Ask(lines, 15m), f =>
            {
                Ui.Click(f, "Par article");
                Ui.All<ComboBox>(f).ElementAt(1).SelectedIndex = 1;
                Ui.Click(f, "Encaisser");
            });
            Assert.Equal(new[] { 12m, 3m }, parts);
        }

        [Fact]
        public void FuelLinksLitresAndAmountWithPresetsAndPriceEdit()
        {
            string total = null;
            var f0 = new FuelForm();
            Ui.Then(f =>
            {
                var boxes = Ui.All<TextBox>(f).ToList(); // prix, litres, montant
                boxes[1].Text = "10";
                Assert.Equal("17.50", boxes[2].Text);          // 10 L × 1.750
                Ui.Click(f, "20 €");
                Assert.Equal("11.43", boxes[1].Text);          // 20.00 / 1.750
                boxes[0].Text = "2,000";
                Assert.Equal("22.86", boxes[2].Text);          // 11.43 × 2.000
                total = Ui.All<Label>(f).First(l => l.Text.EndsWith(" €") && l.Text.Contains(".")).Text;
                Ui.Click(f, "Ajouter à la caisse");
            });
            Assert.Equal(DialogResult.OK, f0.ShowDialog());
            Ui.Check();
            Assert.Equal("22.86 €", total);
            Assert.Equal("Diesel 11.43 L (Pompe 1)", f0.SelectedLabel);
            Assert.Equal(22.86m, f0.SelectedAmount);
        }

        [Fact]
        public void CustomerSearchAndCreationThroughTheCloud()
        {
            LocalCache.SaveCustomers(new[] { new Dictionary<string, object> { { "id", "c1" }, { "full_name", "Marie Dupont" }, { "phone", "0612" }, { "loyalty_card", "FID-0001" }, { "loyalty_points", 40 } },
                                             new Dictionary<string, object> { { "id", "c9" }, { "full_name", "Paul Martin" }, { "phone", "0699" } } });
            var picked = Ask(() => CustomerDialog.Ask(), f =>
            {
                Ui.All<TextBox>(f).First().Text = " fid-0001 ";
                var list = Ui.All<ListView>(f).First();
                Assert.Single(list.Items);
                list.Items[0].Selected = true;
                Ui.Click(f, "Rattacher");
            });
            Assert.Equal("c1", picked["id"]);

            var created = Ask(() => CustomerDialog.Ask(), f => Ui.Click(f, "➕ Nouveau client"),
                f => { Ui.All<TextBox>(f).ElementAt(0).Text = "Jean Neuf"; Ui.All<TextBox>(f).ElementAt(1).Text = "0700"; Ui.Click(f, "Créer"); });
            Assert.Equal("Jean Neuf", created["full_name"]);
            Assert.StartsWith("c", (string)created["id"]);

            // Un nom vide n'appelle pas l'API et ne ferme pas la recherche.
            Assert.Null(Ask(() => CustomerDialog.Ask(), f => Ui.Click(f, "➕ Nouveau client"), f => Ui.Click(f, "Créer"), f => Ui.Click(f, "Annuler")));
        }
    }
}
