using System;
using System.Collections.Generic;
using System.IO;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.Core {
    /// <summary>Réglages de la caisse, lus dans le store de settings (Db).</summary>
    public static class Config {
        public static string PosToken { get { return Db.GetSetting("pos_token"); } }
        /// <summary>Identifiant de cette caisse : un Guid créé et enregistré à la première lecture,
        /// une seule fois même quand plusieurs threads le lisent en premier (PeerLan au démarrage).</summary>
        public static string DeviceId {
            get {
                lock (Gate) {
                    string id = Db.GetSetting("device_id");
                    if (string.IsNullOrEmpty(id)) { id = Guid.NewGuid().ToString("N"); Db.SetSetting("device_id", id); }
                    return id;
                }
            }
        }
        static readonly object Gate = new object();
        /// <summary>Base de l'API cloud ; le réglage `api.url` la pointe ailleurs (tests, stand-in).</summary>
        public static string ApiUrl { get { string u = Db.GetSetting("api.url"); return string.IsNullOrEmpty(u) ? "https://api.pos-service.example" : u; } }
        public static void Set(string key, string value) { Db.SetSetting(key, value); }
    }

    /// <summary>Enregistrement local du provisionnement (provision.json), best-effort comme LocalCache.</summary>
    public static class RdpProvision {
        public static void Write(string token) {
            try {
                File.WriteAllText(Path.Combine(Db.DataDir, "provision.json"), Json.Stringify(new Dictionary<string, object> {
                    {"token", token}, {"device_id", Config.DeviceId}, {"machine", Environment.MachineName}, {"at", DateTime.UtcNow.ToString("o")}}));
            } catch { }
        }
    }
}
