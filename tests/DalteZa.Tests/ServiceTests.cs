/*
 * Exercises the register's services without forms: Z closing and its automatic timer, the outbox
 * of requests kept for later sending, table sharing between registers over UDP and through the
 * cloud, the card terminal protocol, OPOS registry detection, promotions, ticket templates, the
 * receipt printer route and owner roles. Tests change shared settings such as api.url, pos_token,
 * payterm.port or printer.address through Db.SetSetting and put them back in finally blocks,
 * because every test reads the one configuration Env writes. Some tests start their own loopback
 * HTTP or TCP listeners on free ports for answers the cloud server does not give, such as a slow
 * reply or a chosen terminal response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Net;
using GalviNix.Legacy.Payments;
using GalviNix.Legacy.Peripherals;
using GalviNix.Legacy.Printing;
using GalviNix.Legacy.Services;
using Microsoft.Win32;
using Xunit;

namespace DalteZa.Tests
{
    public class ServiceTests : Env
    {
        /// <summary>
        /// Calls the cloud server as a second register identified by token-B. With no body it sends
        /// a GET, otherwise WebClient.UploadString sends a POST with the JSON body.
        /// </summary>
        static string AsOtherRegister(string path, string body = null)
        {
            using (var w = new WebClient())
            {
                w.Headers["X-POS-Token"] = "token-B";
                w.Headers["Content-Type"] = "application/json";
                return body == null ? w.DownloadString("http://127.0.0.1:" + ApiPort + path) : w.UploadString("http://127.0.0.1:" + ApiPort + path, body);
            }
        }
        /// <summary>
        /// Builds a broadcast body with one event, table.occupied or table.free, for the given
        /// table id.
        /// </summary>
        static string Occupy(string table, bool on) { return "{\"events\":[{\"event_type\":\"table." + (on ? "occupied" : "free") + "\",\"payload\":{\"table_id\":\"" + table + "\"}}]}"; }
        /// <summary>An HTTP server on a free loopback port, for answers the cloud stand-in does not give.</summary>
        static HttpListener Listen(out int port)
        {
            port = FreePort();
            var l = new HttpListener();
            // HttpListener requires a prefix that ends with a slash, and this one accepts every
            // path on the port.
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            return l;
        }
        /// <summary>
        /// Creates a counter order and records the amount as its payment, with the other two
        /// amounts at zero. The Z test shows this amount lands under Especes.
        /// </summary>
        static void Pay(decimal amount) { string o = Store.CreateOrder("counter", null, null, "pos"); Store.RecordPayment(o, amount, 0, 0); }

        [Fact]
        public void ZClosingTakesTheServerNumberPrintsAndQueuesWhenRefused()
        {
            // n1 is the number of the period just closed, so the next closing must take n1 + 1
            // from the server.
            int n1 = NewPeriod();
            Pay(4.20m);
            // The argument true marks an automatic closing, which the printed report states as
            // "(cloture automatique)".
            string z = Printed(() => Assert.Equal(n1 + 1, ZService.PerformZ(true)));
            Assert.Contains("CLOTURE Z #" + (n1 + 1), z);
            Assert.Contains("Especes : 4.20 EUR", z);
            Assert.Contains("(cloture automatique)", z);

            string token = Config.PosToken;
            int queued = Outbox.Count();
            Db.SetSetting("pos_token", "");          // le serveur refuse (401) : clôture locale + outbox
            // Even when the server refuses, the local counter advances to n1 + 2, and the closing
            // waits in the outbox.
            try { Assert.Equal(n1 + 2, ZService.PerformZ(false, false)); }
            finally { Db.SetSetting("pos_token", token); }
            Assert.Equal(queued + 1, Outbox.Count());
            // z.counter keeps the number of the last closing, local or not.
            Assert.Equal((n1 + 2).ToString(), Db.GetSetting("z.counter"));
            // Once the token is restored, flushing sends the queued closing and empties the
            // outbox.
            Assert.True(Outbox.Flush() >= 1);
            Assert.Equal(0, Outbox.Count());
        }

        [Fact]
        public void AutomaticZRunsOnceTheDayHasChanged()
        {
            // Le premier envoi automatique reste ouvert 65 s : le contrôle suivant (à 90 s) tombe pendant l'envoi.
            int port, pushes = 0;
            bool released = false;
            var slow = Listen(out port);
            // Each request is served on its own thread, so the held reply does not block later
            // requests. Requests without "auto":true get 503.
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        var c = slow.GetContext();
                        new Thread(() =>
                        {
                            bool auto = new System.IO.StreamReader(c.Request.InputStream).ReadToEnd().Contains("\"auto\":true");
                            c.Response.StatusCode = auto ? 200 : 503;
                            // Only the first automatic push is held. It declares two bytes, sends
                            // one, waits 65 s, then sends the second.
                            if (auto && Interlocked.Increment(ref pushes) == 1)
                            {
                                c.Response.ContentLength64 = 2;
                                c.Response.OutputStream.WriteByte((byte)'{');
                                Thread.Sleep(65000);
                                c.Response.OutputStream.WriteByte((byte)'}');
                                released = true;
                            }
                            c.Response.Close();
                        }) { IsBackground = true }.Start();
                    }
                }
                catch { }   // écoute arrêtée
            }) { IsBackground = true }.Start();
            // The last closing date is set far in the past so that the day has changed when the
            // first check runs.
            Db.SetSetting("api.url", "http://127.0.0.1:" + port);
            Db.SetSetting("z.last_close_date", "2000-01-01");
            Pay(3m);
            string z = Printed(() =>
            {
                ZService.StartAuto();   // premier contrôle après 30 s, puis toutes les minutes
                // Waits at most 120 s, until the held reply has been released and today's date is
                // stored as the last closing. A single push then proves the check that ran during
                // the slow send did not start a second closing.
                for (int i = 0; i < 120 && !(released && Db.GetSetting("z.last_close_date") == DateTime.Now.ToString("yyyy-MM-dd")); i++) Thread.Sleep(1000);
            });
            // api.url is restored before the listener stops, so later tests reach the cloud server
            // again.
            Db.SetSetting("api.url", "http://127.0.0.1:" + ApiPort);
            slow.Stop();
            Assert.Contains("(cloture automatique)", z);
            Assert.Equal(1, pushes);
        }

        [Fact]
        public void OutboxKeepsWhatStillFails()
        {
            // Sends what earlier tests left, so the counts below come from this test's own
            // entries.
            Outbox.Flush();
            Outbox.Enqueue("/api/pos/nowhere", new { a = 1 });
            Outbox.Enqueue("/api/pos/peers/broadcast", new { events = new object[0] });
            Assert.Equal(2, Outbox.Count());
            // Only the broadcast is accepted, and the entry for an unknown path stays queued.
            Assert.Equal(1, Outbox.Flush());
            Assert.Equal(1, Outbox.Count());
            Db.SetSetting("api.url", "http://127.0.0.1:" + FreePort());   // hors-ligne : rien ne part
            try { Assert.Equal(0, Outbox.Flush()); }
            finally { Db.SetSetting("api.url", "http://127.0.0.1:" + ApiPort); }
            Assert.Equal(1, Outbox.Count());
            // Ce qui est mis en file pendant un envoi lent survit à l'enregistrement de Flush.
            int port;
            var slow = Listen(out port);
            // This server answers any path with the default 200, so the leftover entry is sent.
            // The entry queued while that request is pending must still be there after Flush saves
            // the outbox.
            new Thread(() => { var c = slow.GetContext(); Outbox.Enqueue("/api/pos/z-close", new { late = 1 }); c.Response.Close(); slow.Stop(); }) { IsBackground = true }.Start();
            Db.SetSetting("api.url", "http://127.0.0.1:" + port);
            try { Assert.Equal(1, Outbox.Flush()); }
            finally { Db.SetSetting("api.url", "http://127.0.0.1:" + ApiPort); }
            Assert.Equal(1, Outbox.Count());
            // Un fichier écrit à moitié n'est ni lu comme une file vide ni écrasé par la nouvelle entrée.
            string file = System.IO.Path.Combine(Db.DataDir, "outbox.json"), half = "[{\"id\":\"a\",\"path\":\"/api/pos/z-close\"";
            // A truncated outbox file must make Enqueue throw and be left byte for byte as it was.
            System.IO.File.WriteAllText(file, half);
            Assert.ThrowsAny<Exception>(() => Outbox.Enqueue("/api/pos/z-close", new { b = 1 }));
            Assert.Equal(half, System.IO.File.ReadAllText(file));
            System.IO.File.Delete(file);
        }

        [Fact]
        public void LanPeersAreSeenAndOwnAnnouncementsDropped()
        {
            // Of the two UDP announcements, one comes from another device with T9 and one carries
            // this register's own DeviceId with T8. Only T9 may show up among peer tables.
            PeerLan.Start();
            using (var udp = new UdpClient())
                foreach (var dev in new[] { "other-register", Config.DeviceId })
                {
                    byte[] b = Encoding.UTF8.GetBytes(Json.Stringify(new Dictionary<string, object> { { "device", dev }, { "tables", new[] { dev == "other-register" ? "T9" : "T8" } } }));
                    udp.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, PeerPort));
                }
            // Polls for up to 5 s, since the announcements are read on another thread.
            for (int i = 0; i < 50 && !PeerLan.PeerOccupied().Contains("T9"); i++) Thread.Sleep(100);
            Assert.Contains("T9", PeerLan.PeerOccupied());
            Assert.DoesNotContain("T8", PeerLan.PeerOccupied());
        }

        [Fact]
        public void CloudPeersShareTablesOnlyWhileOnline()
        {
            // LastOnline is set by hand to switch cloud sharing on and off without a real
            // connection.
            SyncService.LastOnline = true;
            Peer.Broadcast("t7", true);
            Assert.Contains("t7", AsOtherRegister("/api/pos/peers"));
            AsOtherRegister("/api/pos/peers/broadcast", Occupy("t8", true));
            Assert.Contains("t8", Peer.OccupiedTableIds());
            SyncService.LastOnline = false;
            // While offline, tables the other register broadcast are not reported.
            Assert.DoesNotContain("t8", Peer.OccupiedTableIds());
            SyncService.LastOnline = true;
            // Both registers free their tables, so t7 disappears from the peer list the other
            // register reads.
            Peer.Broadcast("t7", false);
            AsOtherRegister("/api/pos/peers/broadcast", Occupy("t8", false));
            Assert.DoesNotContain("t7", AsOtherRegister("/api/pos/peers"));
        }

        [Fact]
        public void TerminalApprovesWithinTheLimitDeclinesAboveAndReportsNoTerminal()
        {
            // 935 is below the limit the terminal was started with in Env, and 15000 is above it.
            // The decline keeps the terminal's raw answer "DECLINED".
            Assert.True(Ctep.Pay(935).Approved);
            var r = Ctep.Pay(15000);
            Assert.False(r.Approved);
            Assert.Equal("DECLINED", r.Raw);
            // With nothing listening on the port, the payment is not approved and an error is set.
            Db.SetSetting("payterm.port", FreePort().ToString());
            try { r = Ctep.Pay(100); }
            finally { Db.SetSetting("payterm.port", TerminalPort.ToString()); }
            Assert.False(r.Approved);
            Assert.NotNull(r.Error);
            // Un refus qui renvoie le montant (des zéros dedans) reste un refus ; le code 00 en champ approuve.
            foreach (var answer in new[] { "RC00205CB012000000015000", "RC00200CB012000000015000" })
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                // A one-shot listener reads up to 4096 bytes of the request, replies with the
                // given answer, then stops. Only the answer beginning "RC00200" may approve.
                new Thread(() => { using (var c = l.AcceptTcpClient()) { c.GetStream().Read(new byte[4096], 0, 4096); c.GetStream().Write(Encoding.ASCII.GetBytes(answer), 0, answer.Length); } l.Stop(); }).Start();
                Db.SetSetting("payterm.port", ((IPEndPoint)l.LocalEndpoint).Port.ToString());
                try { Assert.Equal(answer.StartsWith("RC00200"), Ctep.Pay(15000).Approved); }
                finally { Db.SetSetting("payterm.port", TerminalPort.ToString()); }
            }
        }

        [Fact]
        public void OposDetectReadsTheRegistryAndComIsAbsentHere()
        {
            const string key = @"SOFTWARE\OLEforRetail\ServiceOPOS\POSPrinter\TestPrinter";
            // Creating a device key under the OPOS POSPrinter branch is enough for Detect to list
            // it.
            Registry.LocalMachine.CreateSubKey(key).Close();
            // Le registre de Mono rend les noms de clés en minuscules.
            try { Assert.Contains("testprinter", Opos.Detect("POSPrinter").Select(n => n.ToLowerInvariant())); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
            // After the key is deleted, nothing is detected. With no such device, PrintReceipt
            // returns false and ReadWeight returns -1.
            Assert.Empty(Opos.Detect("POSPrinter"));
            Assert.False(Opos.PrintReceipt("TestPrinter", "x"));
            Assert.Equal(-1, Opos.ReadWeight("TestScale"));
        }

        static decimal Promo(Dictionary<string, object> promo)
        {
            // Saves this single promotion, then computes the discount for a 33 basket: one burger
            // at 12 in cat-plats and seven sodas at 3 (21) in cat-boissons.
            LocalCache.SavePromotions(new[] { promo });
            return PromoEngine.Compute(new List<PromoLine> {
                new PromoLine { ProductId = "p-burger", CategoryId = "cat-plats", Price = 12m, Qty = 1 },
                new PromoLine { ProductId = "p-soda", CategoryId = "cat-boissons", Price = 3m, Qty = 7 } }).Total;
        }
        static Dictionary<string, object> P(string type, string appliesTo, string id, params object[] kv)
        {
            // Builds a promotion whose name equals its type. The extra arguments are read as
            // alternating key and value pairs.
            var d = new Dictionary<string, object> { { "name", type }, { "type", type }, { "applies_to", appliesTo }, { "applies_id", id } };
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void PromotionKinds()
        {
            // 10 % of the 12 spent in cat-plats is 1.20.
            Assert.Equal(1.20m, Promo(P("percent", "category", "cat-plats", "value", 10)));
            Assert.Equal(5m, Promo(P("fixed_euro", "product", "p-soda", "value", 5)));
            // With groups of 2 + 1, seven sodas make two full groups of three, so 2 × 3 = 6 off.
            Assert.Equal(6m, Promo(P("x_plus_x_free", "product", "p-soda", "buy_qty", 2, "free_qty", 1)));      // 7 sodas : 2 offerts
            // Three pairs of sodas cost 3 × 5 = 15 instead of 18, and the seventh soda stays at
            // full price.
            Assert.Equal(3m, Promo(P("price_at_qty", "product", "p-soda", "buy_qty", 2, "fixed_price", 5)));    // 3 lots : 18 - 15
            Assert.Equal(33m, Promo(P("fixed_euro", "all", "", "value", 100)));                                 // plafonné au panier
        }

        [Fact]
        public void PromotionsOutsideTheirWindowOrNeedingACouponAreSkipped()
        {
            // Promotions that start tomorrow or ended yesterday give nothing.
            Assert.Equal(0m, Promo(P("percent", "all", "", "value", 10, "starts_at", DateTime.Now.AddDays(1).ToString("s"))));
            Assert.Equal(0m, Promo(P("percent", "all", "", "value", 10, "ends_at", DateTime.Now.AddDays(-1).ToString("s"))));
            // An unreadable start date is ignored, so 10 % of the 33 basket applies: 3.30.
            Assert.Equal(3.30m, Promo(P("percent", "all", "", "value", 10, "starts_at", "n'importe quoi", "ends_at", DateTime.Now.AddDays(1).ToString("s"))));
            // A promotion requiring a coupon is skipped, and so is one that applies to a menu.
            Assert.Equal(0m, Promo(P("percent", "all", "", "value", 10, "requires_coupon", "TRUE")));
            Assert.Equal(0m, Promo(P("percent", "menu", "m1", "value", 10)));
        }

        static TicketCtx Ctx(string client, string qr)
        {
            // A fixed ticket: 12.50 total, two lines, one cash payment line, and the loyalty
            // points, client and QR link the template may print.
            var c = new TicketCtx { Total = 12.5m, When = new DateTime(2026, 3, 4, 5, 6, 0), TicketNumber = "T42", ClientName = client, LoyaltyBefore = 40, LoyaltyAfter = 52, QrUrl = qr };
            c.Basket.Add(new TicketItem { Name = "Burger", Qty = 2, UnitPrice = 6m, LineTotal = 12m });
            c.Basket.Add(new TicketItem { Name = "Sauce", Qty = 1, UnitPrice = 0.5m, LineTotal = 0.5m });
            c.PaymentInfo.Add("Especes : 12,50 EUR");
            return c;
        }

        [Fact]
        public void TicketTemplateBuildsEscPosWithItsConditionalsAndColumns()
        {
            string t = Printed(() => TicketTemplate.Print(Ctx("Marie Dupont", "https://t.example/42")));
            // ESC @ resets the printer at the start of the ticket.
            Assert.StartsWith("\x1B@", t);
            // The 42 stars show lines are 42 columns wide.
            Assert.Contains(new string('*', 42), t);
            // Amounts are right-aligned on 42 columns: "TOTAL" (5) + 28 spaces + "12,50 EUR" (9) =
            // 42, and "Burger" (6) + 27 + 9 = 42.
            Assert.Contains("TOTAL" + new string(' ', 28) + "12,50 EUR", t);
            Assert.Contains("Burger" + new string(' ', 27) + "12,00 EUR", t);
            Assert.Contains("  2 x 6,00 EUR", t);
            // A line with quantity 1 gets no quantity × unit price detail row.
            Assert.DoesNotContain("1 x 0,50", t);
            Assert.Contains("Client : Marie Dupont", t);
            Assert.Contains("Points : 40 -> 52", t);
            // GS ( k is the ESC/POS QR code command, and here it carries the ticket URL.
            Assert.Contains("\x1D(k\x17\01P0https://t.example/42", t);
            Assert.Contains("04/03/2026 05:06", t);

            // Without a client or a QR link, those sections are left out, and the missing "%"
            // shows every placeholder was replaced.
            t = Printed(() => TicketTemplate.Print(Ctx(null, null)));
            Assert.DoesNotContain("Client :", t);
            Assert.DoesNotContain("\x1D(k", t);
            Assert.DoesNotContain("%", t);

            // A custom template: %=-separator% must give a line of '=' and one of '-', 42 wide
            // each, and <r> must emit ESC a 2 (right alignment) before the ticket number.
            Db.SetSetting("ticket.template", "%=-separator%\r\n<hr/>\r\n<r>%ticket_number%</r>\r\n<c><b>%payement_media%</b></c>");
            try { t = Printed(() => TicketTemplate.Print(Ctx(null, null))); }
            finally { Db.SetSetting("ticket.template", null); }
            Assert.Contains(new string('=', 42), t);
            Assert.Contains(new string('-', 42), t);
            Assert.Contains("\u001Ba\u0002T42", t);
        }

        [Fact]
        public void ReceiptPrinterSendsTicketsAndDrawerKicksToTheConfiguredRoute()
        {
            // The ticket goes through the configured TCP route, adds a "Votre ticket :" caption
            // for the link and ends with GS V 0, the paper cut.
            string t = Printed(() => Assert.True(ReceiptPrinter.PrintTicket("ADDITION", new[] { "1 x Cafe" }, "TOTAL 2.50", "https://t.example/1")));
            Assert.Contains("ADDITION", t);
            Assert.Contains("Votre ticket :", t);
            Assert.EndsWith("\x1DV\0", t);
            // The expected byte 0xFA is mapped through code page 858 because Printed decodes the
            // output with that code page.
            Assert.Equal("\x1B@\x1Bp\0\x19\xFA".Replace('\xFA', Encoding.GetEncoding(858).GetString(new byte[] { 0xFA })[0]), Printed(ReceiptPrinter.OpenDrawer));

            Db.SetSetting("printer.address", "127.0.0.1:" + FreePort());
            // With nothing listening at the printer address, PrintRaw reports failure.
            try { Assert.False(ReceiptPrinter.PrintRaw(new byte[] { 1 })); }
            finally { Db.SetSetting("printer.address", "127.0.0.1:" + PrinterPort); }
            Db.SetSetting("printer.type", "none");
            // With printer type "none", nothing is printed and PrintTicket returns false.
            try { Assert.False(ReceiptPrinter.PrintTicket("X", new string[0], null)); }
            finally { Db.SetSetting("printer.type", "escpos"); }
        }

        [Fact]
        public void OnlyAdminsAndManagersAreOwners()
        {
            // With no session, nobody counts as owner. Admin and manager do, cashier does not, and
            // the session is cleared again at the end.
            Session.Current = null;
            Assert.False(Session.IsOwner);
            foreach (var role in new[] { "admin", "manager", "cashier" })
            {
                Session.Current = new Staff { Role = role };
                Assert.Equal(role != "cashier", Session.IsOwner);
            }
            Session.Current = null;
        }
    }
}
