using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Printing;

namespace GalviNix.Legacy.Core {
    /// <summary>
    /// Clôture Z. Clôture automatique quotidienne : dès qu'une nouvelle journée démarre,
    /// la période précédente est clôturée en arrière-plan (push /api/pos/z-close + ticket
    /// de totaux). En cas d'échec du push, la clôture est mise en outbox.
    /// </summary>
    public static class ZService {
        static System.Threading.Timer _timer;
        static readonly object _tick = new object();

        /// <summary>Début de la période : dernière clôture Z (`z.last_at`), sinon minuit du jour.</summary>
        public static string PeriodFrom() {
            string last = Db.GetSetting("z.last_at");
            if (!string.IsNullOrEmpty(last)) return last;
            // With no previous Z the period starts at local midnight in the same sortable form
            // used for z.last_at.
            return DateTime.Now.ToString("yyyy-MM-dd") + "T00:00:00";
        }

        public static string[] SummaryLines(Dictionary<string, object> t, string from) {
            return new[]{
                "Depuis : " + FmtFrom(from),
                "Tickets : " + (int)D(t, "count"),
                "Ventes  : " + D(t, "sales").ToString("0.00", CultureInfo.InvariantCulture) + " EUR",
                "Retours : " + D(t, "refunds").ToString("0.00", CultureInfo.InvariantCulture) + " EUR",
                "Especes : " + D(t, "cash").ToString("0.00", CultureInfo.InvariantCulture) + " EUR",
                "Carte   : " + D(t, "card").ToString("0.00", CultureInfo.InvariantCulture) + " EUR",
                "Autre   : " + D(t, "other").ToString("0.00", CultureInfo.InvariantCulture) + " EUR"};
        }

        /// <summary>Exécute la clôture Z et retourne le numéro attribué (numéro local si le serveur n'en donne pas).</summary>
        public static int PerformZ(bool auto, bool print = true) {
            string from = PeriodFrom();
            var t = Store.TotalsSince(from);
            // The "s" format matches PeriodFrom's layout, so the next period starts exactly where
            // this one ended.
            string to = DateTime.Now.ToString("s");
            int n = 0;
            try {
                var payload = new Dictionary<string, object> {
                    {"period_from", from}, {"period_to", to}, {"tickets", (int)D(t, "count")},
                    {"total_net", D(t, "total")}, {"sales", D(t, "sales")}, {"refunds", D(t, "refunds")},
                    {"cash", D(t, "cash")}, {"card", D(t, "card")}, {"other", D(t, "other")}, {"auto", auto}};
                ApiResult r = ApiClient.Post("/api/pos/z-close", payload);
                if (r.Ok) {
                    object zn;
                    // A zero or unparsable z_number falls back to the local counter.
                    if (r.Body.TryGetValue("z_number", out zn) && zn != null) int.TryParse(zn.ToString(), out n);
                } else {
                    // Any non-2xx reply queues the payload; an exception thrown before or during
                    // the call is swallowed without queuing.
                    Outbox.Enqueue("/api/pos/z-close", payload);
                }
            } catch { }
            // The local number is the last stored counter plus one; a missing counter starts at 1.
            if (n == 0) { int ln; int.TryParse(Db.GetSetting("z.counter"), out ln); n = ln + 1; }
            // The state is stored whether or not the push succeeded, so a failed push is never
            // retried as a fresh Z here.
            Db.SetSetting("z.counter", n.ToString());
            Db.SetSetting("z.last_at", to);
            Db.SetSetting("z.last_close_date", DateTime.Now.ToString("yyyy-MM-dd"));
            if (print) {
                var lines = new List<string> { "No Z : " + n };
                lines.AddRange(SummaryLines(t, from));
                if (auto) lines.Add("(cloture automatique)");
                lines.Add("Cloture : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                ReceiptPrinter.PrintTicket("CLOTURE Z #" + n, lines.ToArray(), "TOTAL NET  " + D(t, "total").ToString("0.00", CultureInfo.InvariantCulture) + " EUR", null);
            }
            return n;
        }

        /// <summary>Arme la vérification de changement de jour (toutes les minutes, en arrière-plan).</summary>
        public static void StartAuto() {
            if (_timer != null) return;
            if (string.IsNullOrEmpty(Db.GetSetting("z.last_close_date")))
                Db.SetSetting("z.last_close_date", DateTime.Now.ToString("yyyy-MM-dd")); // premier démarrage : pas de rétro-clôture
            // First check runs after 30 s, then every minute; exceptions are swallowed so the
            // timer thread survives. A tick that finds the last one still running (a slow push or
            // print) is skipped, so one period is not closed twice.
            _timer = new System.Threading.Timer(delegate { if (!Monitor.TryEnter(_tick)) return; try { Tick(); } catch { } finally { Monitor.Exit(_tick); } }, null, 30000, 60000);
        }

        static void Tick() {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string last = Db.GetSetting("z.last_close_date") ?? "";
            // yyyy-MM-dd strings compare ordinally in date order, so the Z runs at most once per
            // day.
            if (string.Compare(last, today, StringComparison.Ordinal) >= 0) return; // déjà traité aujourd'hui
            var t = Store.TotalsSince(PeriodFrom());               // période = depuis le dernier Z effectif
            if ((int)D(t, "count") > 0) PerformZ(true, true);      // journée écoulée non vide : Z auto
            else Db.SetSetting("z.last_close_date", today);        // rien à clôturer : on marque juste le jour
        }

        static string FmtFrom(string iso) {
            DateTime d;
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return iso;
            return d.ToString("dd/MM/yyyy HH:mm");
        }
        static double D(Dictionary<string, object> m, string k) {
            object v; double d;
            // Missing, null or non-numeric totals count as 0 instead of failing the closing.
            if (m == null || !m.TryGetValue(k, out v) || v == null || !double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return 0;
            return d;
        }
    }
}
