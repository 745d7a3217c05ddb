using System.Threading;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.Services
{
    /// <summary>
    /// Background sync with the cloud: every minute the catalogue, tables, customers and
    /// promotions go into the offline cache, then the outbox is flushed while online.
    /// </summary>
    public static class SyncService
    {
        /// <summary>Whether the cloud API answered at the last run.</summary>
        public static bool LastOnline;
        static Timer _timer;

        public static void Start()
        {
            if (_timer != null) return;
            // First run at once, then every minute; exceptions are swallowed so the timer survives.
            _timer = new Timer(delegate { try { Run(); } catch { } }, null, 0, 60000);
        }

        static void Run()
        {
            // A section is saved only when its call is Ok, so offline keeps the last cache.
            ApiResult r = ApiClient.Get("/api/pos/catalog");
            LastOnline = r.Code > 0;
            if (r.Ok) LocalCache.SaveCatalog(Part(r, "categories"), Part(r, "products"));
            r = ApiClient.Get("/api/pos/tables");
            if (r.Ok) LocalCache.SaveTables(Part(r, "tables"));
            r = ApiClient.Get("/api/customers");
            if (r.Ok) LocalCache.SaveCustomers(Part(r, "customers"));
            r = ApiClient.Get("/api/pos/promotions");
            if (r.Ok) LocalCache.SavePromotions(Part(r, "promotions"));
            if (LastOnline) Outbox.Flush();
        }

        static object Part(ApiResult r, string key)
        {
            object v;
            return r.Body.TryGetValue(key, out v) && v != null ? v : new object[0];
        }
    }
}
