using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Services;
using Xunit;

namespace DalteZa.Tests
{
    public class DataTests : Env
    {
        [Fact]
        public void SettingsPersistAcrossInitAndABrokenFileStartsEmpty()
        {
            Db.SetSetting("test.key", "valeur");
            string file = Path.Combine(Db.DataDir, "settings.json"), saved = File.ReadAllText(file);
            Db.Init();
            Assert.Equal("valeur", Db.GetSetting("test.key"));
            Assert.Null(Db.GetSetting("test.absent"));
            File.WriteAllText(file, "{ pas du json");
            Db.Init();
            Assert.Null(Db.GetSetting("test.key"));
            File.WriteAllText(file, saved);
            Db.Init();
            Assert.Equal(32, Config.DeviceId.Length);
            Assert.Equal(Config.DeviceId, Db.GetSetting("device_id"));
        }

        [Fact]
        public void OpenOrdersAreOldestFirstWithTheirTotals()
        {
            foreach (var o in Store.OpenOrders()) Store.SetOrderStatus((string)o["id"], "closed");
            string a = Store.CreateOrder("takeaway", null, "Léa", "phone");
            Store.AddItem(a, "p-soda", "Soda", 2, 3.1);
            Store.AddItem(a, "p-cafe", "Café", 1, 2.5);
            string b = Store.CreateOrder("dine-in", "t1", null, "pos");
            Store.SetOrderStatus(Store.CreateOrder("counter", null, null, "pos"), "ready");
            var open = Store.OpenOrders();
            Assert.Equal(new[] { a, b }, open.Select(o => (string)o["id"]));
            Assert.Equal("8.7", open[0]["total"]);
            Assert.Equal("0", open[1]["total"]);
            Assert.Equal("phone", open[0]["source"]);
            Assert.Equal(new[] { "2", "1" }, Store.Items(a).Select(i => (string)i["qty"]));
        }

        [Fact]
        public void TotalsSplitSalesAndRefundsAndReadTheSameInAnyCulture()
        {
            Thread.Sleep(1100);
            string from = DateTime.Now.ToString("s");
            foreach (var pay in new[] { new[] { 10.5m, 2m, 0m }, new[] { 0m, 0m, 1.25m }, new[] { -4.5m, 0m, 0m } })
                Store.RecordPayment(Store.CreateOrder("counter", null, null, "pos"), pay[0], pay[1], pay[2]);
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                var t = Store.TotalsSince(from);
                Assert.Equal("3", t["count"].ToString());
                Assert.Equal("13.75", t["sales"].ToString());
                Assert.Equal("4.5", t["refunds"].ToString());
                Assert.Equal("9.25", t["total"].ToString());
                Assert.Equal("6", t["cash"].ToString());
                Assert.Equal("2", t["card"].ToString());
                Assert.Equal("1.25", t["other"].ToString());
                Assert.Contains("Ventes  : 13.75 EUR", ZService.SummaryLines(t, from));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal("0", Store.TotalsSince("9999-01-01T00:00:00")["count"].ToString());
        }

        [Fact]
        public void SyncFillsTheOfflineCacheAndFlushesTheOutbox()
        {
            foreach (var f in new[] { "catalog.json", "tables.json", "customers.json", "promotions.json" }) File.Delete(Path.Combine(Db.DataDir, f));
            Assert.Empty(LocalCache.GetProducts());
            Outbox.Enqueue("/api/pos/peers/broadcast", new { events = new object[0] });
            SyncService.Start();
            for (int i = 0; i < 100 && (LocalCache.GetPromotions().Count == 0 || Outbox.Count() > 0); i++) Thread.Sleep(100);
            Assert.True(SyncService.LastOnline);
            Assert.Equal(4, LocalCache.GetProducts().Count);
            Assert.Equal(2, LocalCache.GetCategories().Count);
            Assert.Equal(3, LocalCache.GetTables().Count);
            Assert.Contains(LocalCache.GetCustomers(), c => (string)c["full_name"] == "Marie Dupont");
            Assert.Single(LocalCache.GetPromotions());
            Assert.Equal(0, Outbox.Count());
            File.WriteAllText(Path.Combine(Db.DataDir, "tables.json"), "{\"tables\":[1,null,{\"id\":\"t1\"}]}");
            Assert.Single(LocalCache.GetTables());
        }
    }
}
