using System.Collections.Generic;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Net;

namespace GalviNix.Legacy.Services
{
    /// <summary>
    /// Multi-POS awareness. Tables are a shared floor plan, so one register
    /// must SEE when another one is serving a table before anyone seats a diner
    /// there. Two layers:
    ///   1. LAN   — PeerLan, same-subnet machines.
    ///   2. Cloud — the /api/pos/peers endpoint, which also covers different sites.
    /// </summary>
    public static class Peer
    {
        /// <summary>Announce a table's state to the other registers. Call when a
        /// table is occupied or freed. The cloud announcement is only sent while online.</summary>
        public static void Broadcast(string tableId, bool occupied)
        {
            if (string.IsNullOrEmpty(tableId)) return;
            // The LAN layer reads LocalOccupied from other threads, so every change to it takes
            // the same lock.
            lock (PeerLan.LocalOccupied)
            {
                // Sets ignore duplicates, so announcing the same table as occupied twice keeps one
                // entry. Freeing a table that was never claimed does nothing.
                if (occupied) PeerLan.LocalOccupied.Add(tableId);
                else PeerLan.LocalOccupied.Remove(tableId);
            }
            // Only the cloud announcement is skipped while offline. The local set above is already
            // updated, so a LAN peer can still see this table's state.
            if (!SyncService.LastOnline) return;   // LAN may still have reached them
            ApiClient.Post("/api/pos/peers/broadcast", new Dictionary<string, object>
            {
                { "events", new object[] {
                    new Dictionary<string, object>
                    {
                        { "event_type", occupied ? "table.occupied" : "table.free" },
                        { "payload", new Dictionary<string, object> { { "table_id", tableId } } }
                    }
                } }
            }, true);
        }

        /// <summary>All tables currently claimed by other POS devices: LAN peers plus the
        /// cloud set (deduplicated).</summary>
        public static HashSet<string> OccupiedTableIds()
        {
            var set = PeerLan.PeerOccupied();
            if (!SyncService.LastOnline) return set;   // LAN only while offline
            // A failed cloud call returns the LAN set alone, never an empty result.
            var res = ApiClient.Get("/api/pos/peers");
            object ev;
            if (!res.Ok) return set;
            // The response may carry either an "events" or a "tables" list, and "events" wins when
            // both exist. With neither, only the LAN result is returned.
            if (!res.Body.TryGetValue("events", out ev)
                && !res.Body.TryGetValue("tables", out ev)) return set;
            var list = ev as System.Collections.IEnumerable;
            if (list == null) return set;
            foreach (object o in list)
            {
                var d = o as Dictionary<string, object>;
                object tid;
                // Entries that are not objects, or that lack a table_id, are skipped rather than
                // failing the whole lookup.
                if (d != null && d.TryGetValue("table_id", out tid) && tid != null)
                    set.Add(tid.ToString());
            }
            return set;
        }
    }
}
