/*
 * Keeps offline copies of reference data as one JSON file per kind in Db.DataDir and reads them
 * back as lists of dictionaries. Each Save method wraps its data under a fixed key and hands it to
 * Write, which replaces the whole file. Each Get method passes the matching file and key to
 * Section, which parses the file and returns the dictionary entries under that key. No failure
 * reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalviNix.Legacy.Core;

namespace GalviNix.Legacy.Data
{
    /// <summary>Offline catalogue cache. Catalogue, employees, tables, customers,
    /// promotions, variants and combos kept as JSON snapshots in the data folder,
    /// to be read back when no connection is available.</summary>
    public static class LocalCache
    {
        /// <summary>
        /// Until Db.Init sets the folder, Db.DataDir is null and Path.Combine throws, which the try
        /// blocks in Write and Section turn into a dropped write or an empty list.
        /// </summary>
        static string F(string n) { return Path.Combine(Db.DataDir, n); }

        public static void SaveCatalog(object categories, object products)
        {
            // Categories and products share one file, so saving the catalog replaces both together
            // and GetProducts and GetCategories read the same snapshot; the at field stores the
            // UTC save time in round-trip format.
            Write("catalog.json", new Dictionary<string, object>
            {
                { "categories", categories }, { "products", products },
                { "at", DateTime.UtcNow.ToString("o") }
            });
        }
        public static List<Dictionary<string, object>> GetProducts() { return Section("catalog.json", "products"); }
        public static List<Dictionary<string, object>> GetCategories() { return Section("catalog.json", "categories"); }

        public static void SaveEmployees(object employees)
        {
            Write("employees.json", new Dictionary<string, object> { { "employees", employees } });
        }
        public static List<Dictionary<string, object>> GetEmployees() { return Section("employees.json", "employees"); }

        public static void SaveTables(object tables)
        {
            Write("tables.json", new Dictionary<string, object> { { "tables", tables } });
        }
        public static List<Dictionary<string, object>> GetTables() { return Section("tables.json", "tables"); }

        public static void SaveCustomers(object customers)
        {
            Write("customers.json", new Dictionary<string, object> { { "customers", customers } });
        }
        public static List<Dictionary<string, object>> GetCustomers() { return Section("customers.json", "customers"); }

        public static void SavePromotions(object promotions)
        {
            Write("promotions.json", new Dictionary<string, object> { { "promotions", promotions } });
        }
        public static List<Dictionary<string, object>> GetPromotions() { return Section("promotions.json", "promotions"); }

        public static void SaveVariants(object variants)
        {
            Write("variants.json", new Dictionary<string, object> { { "variants", variants } });
        }
        public static List<Dictionary<string, object>> GetVariants() { return Section("variants.json", "variants"); }

        public static void SaveCombos(object combos)
        {
            Write("combos.json", new Dictionary<string, object> { { "combos", combos } });
        }
        public static List<Dictionary<string, object>> GetCombos() { return Section("combos.json", "combos"); }

        // Every writer is wrapped in try/catch {} so a failed file write can never
        // propagate out into the app thread — the cache is best-effort by design.
        static void Write(string file, object o)
        {
            try { File.WriteAllText(F(file), Json.Stringify(o)); }
            catch { /* cache is best-effort */ }
        }

        static List<Dictionary<string, object>> Section(string file, string key)
        {
            var r = new List<Dictionary<string, object>>();
            try
            {
                if (!File.Exists(F(file))) return r;
                var snap = Json.Parse(File.ReadAllText(F(file)));
                object v;
                if (snap.TryGetValue(key, out v))
                {
                    var l = v as System.Collections.IEnumerable;
                    // Only elements that are dictionaries are kept: for tables stored as
                    // [{"id":"1"}, 5, null], GetTables returns a list of one.
                    if (l != null) foreach (object o in l) { var m = o as Dictionary<string, object>; if (m != null) r.Add(m); }
                }
            }
            catch { }
            // Each call returns a new list, empty rather than null when the file, key or list is
            // missing or unreadable.
            return r;
        }
    }
}
