using System;
using System.Collections.Generic;
using System.IO;
using GalviNix.Legacy.Core;

namespace GalviNix.Legacy.Data
{
    /// <summary>v132 — offline sale outbox. Requests made while the cloud API is
    /// unreachable are queued here (JSON file in the data folder) with their path
    /// and body, and posted again by Flush.</summary>
    public static class Outbox
    {
        static string F() { return Path.Combine(Db.DataDir, "outbox.json"); }

        static List<object> Load()
        {
            try
            {
                if (!File.Exists(F())) return new List<object>();
                // If the file is not a JSON array, it reads as an empty queue. The next Save then
                // overwrites those contents.
                var a = Json.ParseAny(File.ReadAllText(F())) as object[];
                return a != null ? new List<object>(a) : new List<object>();
            }
            catch { return new List<object>(); }
        }

        static void Save(List<object> l)
        {
            try
            {
                File.WriteAllText(F(), Json.Stringify(l));
            }
            catch { /* degraded: unsaved at worst */ }
        }

        public static void Enqueue(string path, object body)
        {
            // Load, append and Save is not atomic. Two calls at once can lose one of the entries.
            var l = Load();
            l.Add(new Dictionary<string, object>
            {
                { "id", Guid.NewGuid().ToString("N") }, { "path", path }, { "body", body },
                { "ts", DateTime.UtcNow.ToString("o") }
            });
            Save(l);
        }

        public static int Count() { return Load().Count; }

        /// <summary>Try to push queued sales; keeps the ones that still fail.
        /// Returns the number flushed.</summary>
        public static int Flush()
        {
            var l = Load();
            if (l.Count == 0) return 0;
            int done = 0;
            var keep = new List<object>();
            foreach (object o in l)
            {
                // Entries that are not objects are skipped. Since they are not added to keep, they
                // are dropped from the file at the next Save.
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                object p, b;
                m.TryGetValue("path", out p); m.TryGetValue("body", out b);
                // A missing path is posted as an empty string and is kept if it fails.
                var res = ApiClient.Post(p != null ? p.ToString() : "", b, true);
                // Sent items are left out of keep, so only the failures are written back and
                // retried later. Order among them is preserved.
                if (res.Ok) { done++; continue; }
                keep.Add(o);
            }
            // Anything enqueued while this loop runs is overwritten by this save.
            Save(keep);
            return done;
        }
    }
}
