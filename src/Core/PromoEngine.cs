/*
 * Computes a cart discount from cached promotion dictionaries, read through F and Num, so a
 * missing field becomes empty text or 0. Coupon-only, out-of-window and menu promotions are
 * skipped. For each remaining promotion, the lines it targets give an eligible net and quantity,
 * its type turns them into a discount capped at that net, and any positive discount is recorded.
 * Each promotion sees the full eligible net, and the final sum is capped at the cart subtotal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.Core {
    public class PromoLine { public string ProductId, CategoryId; public decimal Price; public int Qty; }
    public class PromoHit  { public string Name; public decimal Amount; }
    public class PromoResult { public decimal Total; public List<PromoHit> Hits = new List<PromoHit>(); }

    /// <summary>
    /// Moteur promo local : promotions actives (cache) filtrées sur la fenêtre
    /// starts_at→ends_at, appliquées dans l'ordre (bornées au sous-total
    /// produit/catégorie ciblé, jamais au-delà du total du panier).
    /// </summary>
    public static class PromoEngine {
        public static PromoResult Compute(List<PromoLine> cart) {
            var res = new PromoResult();
            if (cart == null || cart.Count == 0) return res;
            decimal sub = 0;
            foreach (var l in cart) sub += l.Price * l.Qty;
            DateTime now = DateTime.Now;
            foreach (var p in LocalCache.GetPromotions()) {
                if (F(p, "requires_coupon") == "1" || F(p, "requires_coupon").ToLowerInvariant() == "true") continue; // bons/coupons exclus du panier
                if (!InWindow(F(p, "starts_at"), F(p, "ends_at"), now)) continue;
                string appliesTo = F(p, "applies_to");
                string appliesId = F(p, "applies_id");
                if (appliesTo == "menu") continue; // ignoré
                decimal eligibleNet = 0;
                int eligibleQty = 0;
                foreach (var l in cart) {
                    bool hit = appliesTo == "all"
                        || (appliesTo == "product" && l.ProductId != null && l.ProductId == appliesId)
                        || (appliesTo == "category" && l.CategoryId != null && l.CategoryId == appliesId);
                    if (!hit) continue;
                    eligibleNet += l.Price * l.Qty;
                    eligibleQty += l.Qty;
                }
                if (eligibleNet <= 0 || eligibleQty <= 0) continue;
                // Mean unit price of the targeted lines. The quantity-based types value their free
                // or bundled units at this mean, not at any one line's price.
                decimal avg = eligibleNet / eligibleQty;
                decimal d = 0;
                switch (F(p, "type")) {
                    // Example: 10 percent of an eligible 45.50 gives 4.55 after rounding to cents.
                    case "percent": d = Math.Round(eligibleNet * Num(p, "value") / 100m, 2); break;
                    case "fixed_euro": d = Math.Min(eligibleNet, Num(p, "value")); break;
                    case "x_plus_x_free": {
                        int bq = (int)Num(p, "buy_qty"), fq = (int)Num(p, "free_qty");
                        int x = bq + fq; if (x <= 0) break;
                        // Example: buy 2 get 1 free on 7 eligible units worth 70.00 gives avg 10,
                        // x 3 and n 2 complete sets, so the discount is 2 × 1 × 10 = 20.00.
                        // Quantities from Num are truncated to int.
                        int n = eligibleQty / x;
                        d = Math.Round(n * fq * avg, 2);
                        break; }
                    case "price_at_qty": {
                        int bq = (int)Num(p, "buy_qty");
                        decimal fp = Num(p, "fixed_price");
                        if (bq > 0) {
                            // Example: 3 for 25.00 on 7 units worth 70.00 gives 2 sets, full 60.00
                            // and a discount of 60 − 50 = 10.00. A bundle price above the normal
                            // price gives no discount.
                            int sets = eligibleQty / bq;
                            decimal full = sets * bq * avg;
                            d = Math.Max(0, Math.Round(full - (sets * fp), 2));
                        }
                        break; }
                    default: break;
                }
                if (d <= 0) continue;
                if (d > eligibleNet) d = eligibleNet;
                res.Hits.Add(new PromoHit { Name = F(p, "name"), Amount = d });
                res.Total += d;
            }
            if (res.Total > sub) res.Total = sub;
            return res;
        }

        /// <summary>
        /// A bound that is empty or does not parse is treated as open. Both bounds are inclusive
        /// and are compared with local time.
        /// </summary>
        static bool InWindow(string starts, string ends, DateTime now) {
            DateTime dt;
            if (!string.IsNullOrEmpty(starts) && DateTime.TryParse(starts, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) && now < dt) return false;
            if (!string.IsNullOrEmpty(ends) && DateTime.TryParse(ends, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) && now > dt) return false;
            return true;
        }
        static string F(Dictionary<string, object> m, string k) { object v; return m != null && m.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
        /// <summary>
        /// Parses with the invariant culture, so the decimal point is '.', and anything unparsable
        /// counts as 0.
        /// </summary>
        static decimal Num(Dictionary<string, object> m, string k) { decimal v; return decimal.TryParse(F(m, k), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0; }
    }
}
