/*
 * Sends one HTTP/1.1 request over a TLS 1.2 connection that BouncyCastle builds directly on a
 * TcpClient socket, and returns the status code and the body as UTF-8 text. Get, Post and Patch
 * all go through Send. Send connects, runs the handshake through Client, writes the request head
 * and body, then parses the status line, headers and body by hand. During the handshake, Auth
 * checks the server chain with X509Chain and then matches the host against the certificate's DNS
 * names. Each call opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace GalviNix.Legacy.Core {
    public class TlsResp { public int Code; public string Text; }

    /// <summary>
    /// Client HTTP/1.1 sur TLS 1.2 géré (BouncyCastle), pour les runtimes sans TLS 1.2 natif.
    /// Le certificat serveur est vérifié comme le ferait le chemin natif : chaîne X509Chain, puis nom d'hôte.
    /// </summary>
    public static class TlsHttp {
        /// <summary>
        /// Reads the process-wide SecurityProtocol flags, so it reflects whatever was set there;
        /// for example Ssl3 | Tls masks to 0 and gives true.
        /// </summary>
        public static bool NeedsManagedTls { get { return (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0; } }

        public static TlsResp Get(string url, int timeoutMs, Dictionary<string, string> headers) { return Send("GET", url, null, null, timeoutMs, headers); }
        public static TlsResp Post(string url, byte[] body, string contentType, int timeoutMs, Dictionary<string, string> headers) { return Send("POST", url, body, contentType, timeoutMs, headers); }
        public static TlsResp Patch(string url, byte[] body, string contentType, int timeoutMs, Dictionary<string, string> headers) { return Send("PATCH", url, body, contentType, timeoutMs, headers); }

        /// <summary>
        /// timeoutMs applies to each socket read and write, not to the whole exchange. A DNS,
        /// connect, handshake or status failure escapes as an exception, and the using block still
        /// disposes the socket.
        /// </summary>
        static TlsResp Send(string method, string url, byte[] body, string contentType, int timeoutMs, Dictionary<string, string> headers) {
            var uri = new Uri(url);
            using (var tcp = new TcpClient()) {
                tcp.ReceiveTimeout = timeoutMs; tcp.SendTimeout = timeoutMs;
                tcp.Connect(uri.Host, uri.Port);
                var tls = new TlsClientProtocol(tcp.GetStream());
                // Blocking handshake: Auth.NotifyServerCertificate runs inside Connect, so a
                // rejected certificate throws here before any request byte is written.
                tls.Connect(new Client(uri.Host));
                Stream s = tls.Stream;
                var sb = new StringBuilder();
                sb.Append(method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                sb.Append("Host: ").Append(uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port).Append("\r\n");
                sb.Append("Accept: application/json\r\nUser-Agent: DalteZa/1.0\r\nConnection: close\r\n");
                if (headers != null) foreach (var kv in headers) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                // Content-Length counts the bytes of body, so the body must already be encoded; a
                // null body sends neither header.
                if (body != null) sb.Append("Content-Type: ").Append(contentType).Append("\r\nContent-Length: ").Append(body.Length).Append("\r\n");
                sb.Append("\r\n");
                // ASCII encoding turns any non-ASCII character in the path or caller headers into
                // '?'.
                byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
                s.Write(head, 0, head.Length);
                if (body != null) s.Write(body, 0, body.Length);
                s.Flush();
                var res = new TlsResp();
                string status = ReadLine(s);
                string[] parts = (status ?? "").Split(' ');
                // "HTTP/1.1 404 Not Found" splits to parts[1] = "404"; an empty line from a closed
                // stream gives a single part and throws.
                if (parts.Length < 2 || !int.TryParse(parts[1], out res.Code)) throw new IOException("Réponse HTTP invalide : " + status);
                int length = -1; bool chunked = false;
                // ReadLine returns "" both at the blank line ending the headers and at end of
                // stream, so either one stops the loop; names are lowercased before comparison.
                for (string h = ReadLine(s); !string.IsNullOrEmpty(h); h = ReadLine(s)) {
                    int c = h.IndexOf(':'); if (c <= 0) continue;
                    string k = h.Substring(0, c).Trim().ToLowerInvariant(), v = h.Substring(c + 1).Trim();
                    if (k == "content-length") int.TryParse(v, out length);
                    else if (k == "transfer-encoding" && v.ToLowerInvariant().Contains("chunked")) chunked = true;
                }
                // Framing is chosen in this order: chunked, then Content-Length, otherwise read
                // until the server closes, where an IOException is taken as the end of the body.
                var ms = new MemoryStream();
                if (chunked) {
                    // The hex size drops any ";" extension, so "1a;x" copies 26 bytes; the loop's
                    // ReadLine consumes the CRLF after each chunk, and size 0 ends it.
                    for (int n; (n = Convert.ToInt32(ReadLine(s).Split(';')[0].Trim(), 16)) > 0; ReadLine(s)) Copy(s, ms, n);
                } else if (length >= 0) Copy(s, ms, length);
                else { try { s.CopyTo(ms); } catch (IOException) { } } // jusqu'à la fermeture
                res.Text = Encoding.UTF8.GetString(ms.ToArray());
                // Close sends the TLS close alert; a failure there is ignored because the body is
                // already read.
                try { tls.Close(); } catch { }
                return res;
            }
        }

        /// <summary>
        /// Reads exactly n bytes in blocks of at most 8192, so a truncated body throws
        /// EndOfStreamException instead of returning partial text.
        /// </summary>
        static void Copy(Stream s, Stream to, int n) {
            var buf = new byte[8192];
            while (n > 0) { int r = s.Read(buf, 0, Math.Min(n, buf.Length)); if (r <= 0) throw new EndOfStreamException(); to.Write(buf, 0, r); n -= r; }
        }
        /// <summary>
        /// Reads byte by byte so nothing past the line is consumed, which leaves the body on the
        /// stream; every CR is dropped, so "OK\r\n" gives "OK".
        /// </summary>
        static string ReadLine(Stream s) {
            var b = new List<byte>();
            for (int c; (c = s.ReadByte()) >= 0 && c != '\n'; ) if (c != '\r') b.Add((byte)c);
            return Encoding.ASCII.GetString(b.ToArray());
        }

        /// <summary>
        /// Offers TLS 1.2 only, sends the host as SNI, and hands certificate checks to Auth.
        /// </summary>
        class Client : DefaultTlsClient {
            readonly string _host;
            public Client(string host) : base(new BcTlsCrypto(new SecureRandom())) { _host = host; }
            protected override ProtocolVersion[] GetSupportedVersions() { return ProtocolVersion.TLSv12.Only(); }
            protected override IList<ServerName> GetSniServerNames() { return new List<ServerName> { new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(_host)) }; }
            public override TlsAuthentication GetAuthentication() { return new Auth(_host); }
        }

        class Auth : TlsAuthentication {
            readonly string _host;
            public Auth(string host) { _host = host; }
            /// <summary>
            /// Returning null answers a server's client-certificate request with no certificate.
            /// </summary>
            public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest) { return null; }
            public void NotifyServerCertificate(TlsServerCertificate serverCertificate) {
                var certs = serverCertificate.Certificate;
                if (certs == null || certs.IsEmpty) throw new TlsFatalAlert(AlertDescription.bad_certificate);
                var leaf = new X509Certificate2(certs.GetCertificateAt(0).GetEncoded());
                using (var chain = new X509Chain()) {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Index 0 is the leaf; the intermediates go into ExtraStore so Build can link
                    // them to a root the machine trusts. Revocation is not checked.
                    for (int i = 1; i < certs.Length; i++) chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(certs.GetCertificateAt(i).GetEncoded()));
                    if (!chain.Build(leaf)) throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }
                if (!HostMatches(leaf)) throw new TlsFatalAlert(AlertDescription.certificate_unknown);
            }
            bool HostMatches(X509Certificate2 leaf) {
                var names = new List<string>();
                var sans = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(leaf.RawData).GetSubjectAlternativeNames();
                // Each SAN entry is [type, value]; type 2 is dNSName, so only DNS names are kept.
                // Without any DNS name, the subject's simple name is used.
                if (sans != null) foreach (var san in sans) if (san.Count > 1 && Convert.ToInt32(san[0]) == 2) names.Add(san[1].ToString());
                if (names.Count == 0) names.Add(leaf.GetNameInfo(X509NameType.SimpleName, false));
                foreach (string n in names) {
                    if (string.Equals(n, _host, StringComparison.OrdinalIgnoreCase)) return true;
                    // joker sur le premier label seulement : *.example.com
                    int dot = _host.IndexOf('.');
                    // Substring(1) turns "*.example.com" into ".example.com", which is compared
                    // with the host from its first dot: "pay.example.com" matches, but
                    // "a.b.example.com" does not.
                    if (n.StartsWith("*.") && dot > 0 && string.Equals(n.Substring(1), _host.Substring(dot), StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
        }
    }
}
