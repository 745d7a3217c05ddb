// Stand-in for the cloud POS API (not the real service): an HttpListener on 127.0.0.1 with
// in-memory state seeded from seed.json, answering only the paths DalteZa calls. Its licence part
// (/api/pos/register, /api/pos/status) always refuses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalteZa.Stubs
{
    public class CloudStub
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly HttpListener _http = new HttpListener();
        readonly Dictionary<string, object> _seed;
        readonly List<object> _customers, _pending;
        readonly Dictionary<string, int> _z = new Dictionary<string, int>();
        readonly Dictionary<string, HashSet<string>> _occupied = new Dictionary<string, HashSet<string>>();

        public CloudStub(int port, string seedFile)
        {
            _seed = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(seedFile));
            _customers = List("customers");
            _pending = List("selforders");
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        List<object> List(string key)
        {
            object v;
            return _seed.TryGetValue(key, out v) && v is IEnumerable ? ((IEnumerable)v).Cast<object>().ToList() : new List<object>();
        }

        public void Start()
        {
            _http.Start();
            new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); } catch { return; }
                    try { lock (this) Handle(ctx); } catch (Exception e) { Reply(ctx, 500, new { message = e.Message }); }
                }
            }) { IsBackground = true }.Start();
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, method = ctx.Request.HttpMethod;
            string token = ctx.Request.Headers["X-POS-Token"] ?? "";
            var body = new Dictionary<string, object>();
            if (ctx.Request.HasEntityBody)
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = Json.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object> ?? body;

            if (path == "/api/pos/register" || path == "/api/pos/status")
            { Reply(ctx, 403, new { message = "Licence refusée : ce serveur de substitution n'active aucune caisse." }); return; }
            if (token == "") { Reply(ctx, 401, new { message = "X-POS-Token manquant." }); return; }

            if (method == "GET" && path == "/api/pos/catalog") Reply(ctx, 200, new { categories = List("categories"), products = List("products") });
            else if (method == "GET" && path == "/api/pos/tables") Reply(ctx, 200, new { tables = List("tables") });
            else if (method == "GET" && path == "/api/pos/promotions") Reply(ctx, 200, new { promotions = List("promotions") });
            else if (method == "GET" && path == "/api/customers") Reply(ctx, 200, new { customers = _customers });
            else if (method == "POST" && path == "/api/customers")
            {
                string name = Field(body, "full_name").Trim();
                if (name == "") { Reply(ctx, 400, new { message = "Nom obligatoire." }); return; }
                var c = new Dictionary<string, object> { { "id", "c" + (_customers.Count + 1) }, { "full_name", name }, { "phone", Field(body, "phone") }, { "loyalty_points", 0 } };
                _customers.Add(c);
                Reply(ctx, 201, new { id = c["id"], customer = c });
            }
            else if (method == "GET" && path == "/api/pos/selforder/pending") Reply(ctx, 200, new { orders = _pending });
            else if (method == "POST" && path.StartsWith("/api/pos/selforder/") && path.EndsWith("/resolve"))
            {
                string id = Uri.UnescapeDataString(path.Substring(19, path.Length - 19 - 8));
                var o = _pending.FirstOrDefault(p => Field(p as Dictionary<string, object>, "id") == id);
                if (o == null) { Reply(ctx, 404, new { message = "Commande inconnue ou déjà traitée." }); return; }
                _pending.Remove(o);
                Reply(ctx, 200, new { id, status = Field(body, "action") == "validate" ? "validated" : "rejected" });
            }
            else if (method == "POST" && path == "/api/pos/z-close")
            {
                int n; _z.TryGetValue(token, out n); _z[token] = ++n;
                Reply(ctx, 200, new { z_number = n });
            }
            else if (method == "POST" && path == "/api/pos/peers/broadcast")
            {
                HashSet<string> mine;
                if (!_occupied.TryGetValue(token, out mine)) _occupied[token] = mine = new HashSet<string>();
                object evs;
                if (body.TryGetValue("events", out evs) && evs is IEnumerable)
                    foreach (var ev in ((IEnumerable)evs).OfType<Dictionary<string, object>>())
                    {
                        object p;
                        string table = ev.TryGetValue("payload", out p) ? Field(p as Dictionary<string, object>, "table_id") : "";
                        if (Field(ev, "event_type") == "table.occupied") mine.Add(table); else mine.Remove(table);
                    }
                Reply(ctx, 200, new { ok = true });
            }
            else if (method == "GET" && path == "/api/pos/peers")
                Reply(ctx, 200, new { tables = _occupied.Where(kv => kv.Key != token).SelectMany(kv => kv.Value).Distinct().Select(t => new { table_id = t }).ToList() });
            else Reply(ctx, 404, new { message = "Chemin inconnu : " + path });
        }

        static string Field(Dictionary<string, object> m, string k)
        {
            object v;
            return m != null && m.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        static void Reply(HttpListenerContext ctx, int code, object o)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(o));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
    }
}
