using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.Net
{
    /// <summary>
    /// LAN layer of the multi-register table sharing: every 5 s this register announces its
    /// occupied tables over UDP (`peer.address`, broadcast by default, port `peer.port`), and a
    /// background thread keeps the other registers' latest announcements.
    /// </summary>
    public static class PeerLan
    {
        /// <summary>Tables this register occupies; Peer changes it under its own lock.</summary>
        public static readonly HashSet<string> LocalOccupied = new HashSet<string>();

        // Per other device: its last announced tables and when they arrived.
        static readonly Dictionary<string, KeyValuePair<DateTime, List<string>>> _peers = new Dictionary<string, KeyValuePair<DateTime, List<string>>>();
        static UdpClient _udp;
        static Timer _timer;

        /// <summary>Tables announced by other registers in the last 30 s.</summary>
        public static HashSet<string> PeerOccupied()
        {
            var set = new HashSet<string>();
            lock (_peers)
                foreach (var p in _peers.Values)
                    if ((DateTime.UtcNow - p.Key).TotalSeconds <= 30) set.UnionWith(p.Value);
            return set;
        }

        public static void Start()
        {
            if (_udp != null) return;
            int port;
            if (!int.TryParse(Db.GetSetting("peer.port"), out port)) port = 47810;
            _udp = new UdpClient();
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            _udp.EnableBroadcast = true;
            string address = Db.GetSetting("peer.address");
            var target = new IPEndPoint(IPAddress.Parse(string.IsNullOrEmpty(address) ? "255.255.255.255" : address), port);
            new Thread(Listen) { IsBackground = true, Name = "PeerLan" }.Start();
            _timer = new Timer(delegate { try { Announce(target); } catch { } }, null, 0, 5000);
        }

        static void Announce(IPEndPoint target)
        {
            string[] tables;
            lock (LocalOccupied) { tables = new string[LocalOccupied.Count]; LocalOccupied.CopyTo(tables); }
            byte[] b = Encoding.UTF8.GetBytes(Json.Stringify(new Dictionary<string, object> { { "device", Config.DeviceId }, { "tables", tables } }));
            _udp.Send(b, b.Length, target);
        }

        static void Listen()
        {
            string me = Config.DeviceId;
            while (true)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var msg = Json.Parse(Encoding.UTF8.GetString(_udp.Receive(ref from)));
                    object dev, t;
                    // Our own broadcasts come back to us: drop them.
                    if (!msg.TryGetValue("device", out dev) || dev == null || dev.ToString() == me) continue;
                    var tables = new List<string>();
                    if (msg.TryGetValue("tables", out t) && t is IEnumerable)
                        foreach (object o in (IEnumerable)t) if (o != null) tables.Add(o.ToString());
                    lock (_peers) _peers[dev.ToString()] = new KeyValuePair<DateTime, List<string>>(DateTime.UtcNow, tables);
                }
                catch (ObjectDisposedException) { return; }
                catch { /* bad datagram: ignore it */ }
            }
        }
    }
}
