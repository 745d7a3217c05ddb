/*
 * Serializes objects to JSON and back through one JavaScriptSerializer that accepts up to 64 MB of
 * text, and uses it in a small HTTP client for GET, POST and PATCH calls to Config.ApiUrl plus a
 * path. Every call goes through Send, which either uses HttpWebRequest or, when
 * TlsHttp.NeedsManagedTls is set, hands off to SendManaged. Both fill an ApiResult with the status
 * code, the parsed body and any error text instead of throwing. Ok means a 2xx status.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

namespace GalviNix.Legacy.Core {
    public static class Json {
        public static string Stringify(object o) { return S.Serialize(o); }
        /// <summary>
        /// Only a top-level JSON object comes through: an array or a scalar fails the dictionary
        /// cast and yields an empty dictionary, as do null and empty input. Malformed text throws
        /// from the serializer, and ReadJson and SendManaged catch that.
        /// </summary>
        public static Dictionary<string, object> Parse(string s) {
            if (string.IsNullOrEmpty(s)) return new Dictionary<string, object>();
            var o = S.DeserializeObject(s) as Dictionary<string, object>;
            return o ?? new Dictionary<string, object>();
        }
        static readonly System.Web.Script.Serialization.JavaScriptSerializer S = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        /// <summary>
        /// Unlike Parse, this returns whatever the serializer builds, such as a dictionary, an
        /// object array, a string or a number, and null for empty input.
        /// </summary>
        public static object ParseAny(string s) { return string.IsNullOrEmpty(s) ? null : S.DeserializeObject(s); }
    }

    public class ApiResult {
        public bool Ok; public int Code; public string Error;
        public Dictionary<string, object> Body = new Dictionary<string, object>();
    }

    public static class ApiClient {
        /// <summary>
        /// Runs once before ApiClient is first used, so these process-wide settings are in place
        /// before any request. Assigning Tls12 replaces the whole enabled protocol set, and any
        /// exception from that assignment is ignored.
        /// </summary>
        static ApiClient() {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.Expect100Continue = false; // pas d'attente 100-Continue
        }

        public static ApiResult Get(string path) { return Send("GET", path, null, true); }
        public static ApiResult Post(string path, object body, bool auth = true) { return Send("POST", path, body, auth); }
        public static ApiResult Patch(string path, object body, bool auth = true) { return Send("PATCH", path, body, auth); }

        /// <summary>
        /// Returns an empty list when the call fails, the key is absent or its value is not
        /// enumerable. Only elements that are dictionaries are kept, so a string value, which
        /// enumerates as characters, also gives an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> GetList(string path, string key) {
            var l = new List<Dictionary<string, object>>();
            ApiResult r = Get(path);
            object o;
            if (!r.Ok || !r.Body.TryGetValue(key, out o)) return l;
            var arr = o as IEnumerable;
            if (arr == null) return l;
            foreach (var item in arr) { var d = item as Dictionary<string, object>; if (d != null) l.Add(d); }
            return l;
        }

        public static string Field(Dictionary<string, object> m, string k) {
            object v;
            return m != null && m.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        static ApiResult Send(string method, string path, object body, bool auth) {
            if (TlsHttp.NeedsManagedTls) return SendManaged(method, path, body, auth);
            var res = new ApiResult();
            try {
                var req = (HttpWebRequest)WebRequest.Create(Config.ApiUrl + path);
                req.Method = method;
                req.Accept = "application/json";
                req.Timeout = 20000;
                req.UserAgent = "DalteZa/1.0";
                if (auth && !string.IsNullOrEmpty(Config.PosToken)) req.Headers.Add("X-POS-Token", Config.PosToken);
                if (body != null) {
                    byte[] bytes = Encoding.UTF8.GetBytes(Json.Stringify(body));
                    req.ContentType = "application/json";
                    // ContentLength is set before the request stream is opened, as HttpWebRequest
                    // requires. A null body sends no content at all.
                    req.ContentLength = bytes.Length;
                    using (var st = req.GetRequestStream()) st.Write(bytes, 0, bytes.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    res.Code = (int)resp.StatusCode;
                    res.Body = ReadJson(resp);
                    res.Ok = res.Code >= 200 && res.Code < 300;
                }
            } catch (WebException we) {
                // HttpWebRequest reports non-success statuses as a WebException, so the server's
                // status and JSON error body are still read here while Ok stays false. Without a
                // response, for example on a timeout, Code stays 0.
                var resp = we.Response as HttpWebResponse;
                if (resp != null) { res.Code = (int)resp.StatusCode; res.Body = ReadJson(resp); }
                res.Error = we.Message;
            } catch (Exception ex) {
                res.Error = ex.Message;
            }
            return res;
        }

        // Repli TLS 1.2 pour les systèmes sans support natif.
        static ApiResult SendManaged(string method, string path, object body, bool auth) {
            var res = new ApiResult();
            try {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                if (auth && !string.IsNullOrEmpty(Config.PosToken)) headers["X-POS-Token"] = Config.PosToken;
                byte[] bytes = body != null ? Encoding.UTF8.GetBytes(Json.Stringify(body)) : null;
                // POST and PATCH go with their method and body; GET goes as it is.
                TlsResp r = method == "POST"
                    ? TlsHttp.Post(Config.ApiUrl + path, bytes, "application/json", 20000, headers)
                    : method == "PATCH" ? TlsHttp.Patch(Config.ApiUrl + path, bytes, "application/json", 20000, headers)
                    : TlsHttp.Get(Config.ApiUrl + path, 20000, headers);
                res.Code = r.Code;
                // An unreadable body keeps the status code and gives an empty dictionary.
                try { res.Body = Json.Parse(r.Text); } catch { res.Body = new Dictionary<string, object>(); }
                res.Ok = res.Code >= 200 && res.Code < 300;
            } catch (Exception ex) {
                res.Error = ex.Message;
            }
            return res;
        }

        static Dictionary<string, object> ReadJson(HttpWebResponse resp) {
            try {
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    string txt = sr.ReadToEnd();
                    return Json.Parse(txt);
                }
            } catch { return new Dictionary<string, object>(); }
        }
    }
}
