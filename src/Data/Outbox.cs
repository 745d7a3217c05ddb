using System;
using System.Collections.Generic;
using System.IO;
using GalviNix.Legacy.Core;

namespace GalviNix.Legacy.Data
{
    /// <summary>Offline sale outbox. Requests made while the cloud API is
    /// unreachable are queued here (JSON file in the data folder) with their path
    /// and body, and posted again by Flush.</summary>
    public static class Outbox
    {
        static string F() { return Path.Combine(Db.DataDir, "outbox.json"); }
        static readonly object Gate = new object(); // one reader or writer of the file at a time

        static List<object> Load()
        {
            if (!File.Exists(F())) return new List<object>();
            // A file that cannot be read or is not a JSON array throws instead of reading as an
            // empty queue, so no Save overwrites what it still holds.
            var a = Json.ParseAny(File.ReadAllText(F())) as object[];
            if (a == null) throw new InvalidDataException(F() + " n'est pas une liste JSON");
            return new List<object>(a);
        }

        static void Save(List<object> l)
        {
            try
            {
                // Written beside, then swapped in, so the file is never left half written.
                File.WriteAllText(F() + ".tmp", Json.Stringify(l));
                if (File.Exists(F())) File.Replace(F() + ".tmp", F(), null); else File.Move(F() + ".tmp", F());
            }
            catch { /* degraded: unsaved at worst */ }
        }

        public static void Enqueue(string path, object body)
        {
            lock (Gate)
            {
                var l = Load();
                l.Add(new Dictionary<string, object>
                {
                    { "id", Guid.NewGuid().ToString("N") }, { "path", path }, { "body", body },
                    { "ts", DateTime.UtcNow.ToString("o") }
                });
                Save(l);
            }
        }

        public static int Count() { lock (Gate) return Load().Count; }

        /// <summary>Try to push queued sales; keeps the ones that still fail.
        /// Returns the number flushed.</summary>
        public static int Flush()
        {
            List<object> l;
            lock (Gate) l = Load();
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
            lock (Gate)
            {
                // Entries enqueued while the loop ran are kept after the failures: all that the
                // file holds now and the loop did not read.
                var read = new HashSet<string>(l.ConvertAll(Json.Stringify));
                keep.AddRange(Load().FindAll(o => !read.Contains(Json.Stringify(o))));
                Save(keep);
            }
            return done;
        }
    }
}
