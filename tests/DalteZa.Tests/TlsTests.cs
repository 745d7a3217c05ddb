/*
 * Checks that when the runtime's protocol setting leaves out TLS 1.2, the API client still reaches
 * an HTTPS endpoint and refuses bad certificates. SelfSigned makes a certificate with
 * BouncyCastle, and Serve runs a background loopback TLS 1.2 server for a set number of
 * connections, answering chunked JSON. The test trusts one certificate, forces SecurityProtocol to
 * Tls, makes three good calls and two failing ones, then restores the protocol and the API URL.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace DalteZa.Tests
{
    public class TlsTests : Env
    {
        /// <summary>
        /// Makes a 2048-bit RSA certificate whose subject and issuer are both CN=host, valid from a
        /// day ago to a day ahead, with host as its only DNS subject alternative name.
        /// </summary>
        static X509Certificate2 SelfSigned(string host)
        {
            var random = new SecureRandom();
            var kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(random, 2048));
            var kp = kpg.GenerateKeyPair();
            var name = new X509Name("CN=" + host);
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetIssuerDN(name); gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1)); gen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            gen.SetPublicKey(kp.Public);
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            gen.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, host)));
            var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private, random));
            // The PKCS#12 round trip puts the private key into the X509Certificate2, which
            // AuthenticateAsServer needs; the same password is used to save and to load.
            var p12 = new Pkcs12StoreBuilder().Build();
            p12.SetKeyEntry("k", new AsymmetricKeyEntry(kp.Private), new[] { new X509CertificateEntry(cert) });
            var ms = new MemoryStream();
            p12.Save(ms, "pw".ToCharArray(), random);
            return new X509Certificate2(ms.ToArray(), "pw", X509KeyStorageFlags.Exportable);
        }

        /// <summary>A one-connection-at-a-time HTTPS server on loopback answering a chunked JSON body.</summary>
        static int Serve(X509Certificate2 cert, int connections)
        {
            // Port 0 lets the OS pick a free port, so several servers can run at once; the port is
            // returned at the end.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new Thread(() =>
            {
                // Accepts exactly `connections` clients, one request each, so the count must match
                // the calls the test makes: 3 for Get, GetList and Patch.
                for (int i = 0; i < connections; i++)
                    using (var c = l.AcceptTcpClient())
                    using (var ssl = new SslStream(c.GetStream()))
                    {
                        // A client that rejects the certificate makes the handshake throw, and the
                        // loop moves on to the next accept.
                        try
                        {
                            // No client certificate, TLS 1.2 only, no revocation check.
                            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                            // Reads one byte at a time until the blank line that ends the headers.
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)ssl.ReadByte());
                            var length = System.Text.RegularExpressions.Regex.Match(head.ToString(), "Content-Length: (\\d+)");
                            // Without a Content-Length header, the body is empty.
                            var body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                            // Loops because Read may return fewer bytes than asked.
                            for (int n = 0; n < body.Length; ) n += ssl.Read(body, n, body.Length - n);
                            // PATCH echoes its body under "patched", so {"status":"ready"} comes
                            // back as {"patched":{"status":"ready"}}. The tables list comes back
                            // only when the token header is present.
                            string answer = head.ToString().StartsWith("PATCH ") ? "{\"patched\":" + Encoding.UTF8.GetString(body) + "}"
                                : head.ToString().Contains("X-POS-Token: token-A") ? "{\"tables\":[{\"id\":\"t1\"}]}" : "{}";
                            // The chunk size is written in hex: the 24-character tables answer
                            // gives "18". A zero-length chunk ends the body.
                            byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n"
                                + answer.Length.ToString("x") + "\r\n" + answer + "\r\n0\r\n\r\n");
                            ssl.Write(b, 0, b.Length);
                        }
                        catch { /* handshake refused by the client */ }
                    }
                l.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        [Fact]
        public void WithoutNativeTls12TheManagedClientIsUsedAndChecksTheCertificate()
        {
            var trusted = SelfSigned("localhost");
            // RawData adds only the public certificate to the current user's Root store, so the
            // first server's chain validates.
            using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(new X509Certificate2(trusted.RawData)); }
            ApiClient.Field(null, "");                                            // son constructeur statique a tenté TLS 1.2
            var protocols = ServicePointManager.SecurityProtocol;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;  // runtime sans TLS 1.2
                Assert.True(TlsHttp.NeedsManagedTls);
                int port = Serve(trusted, 3);
                Db.SetSetting("api.url", "https://localhost:" + port);
                var r = ApiClient.Get("/api/pos/tables");
                Assert.True(r.Ok, r.Error);
                // Getting t1 shows the request went out with the token-A header.
                Assert.Equal("t1", ApiClient.GetList("/api/pos/tables", "tables")[0]["id"]);
                r = ApiClient.Patch("/api/pos/orders/o1", new { status = "ready" });               // PATCH part avec sa méthode et son corps
                Assert.Equal("ready", ((System.Collections.Generic.Dictionary<string, object>)r.Body["patched"])["status"]);

                Db.SetSetting("api.url", "https://127.0.0.1:" + Serve(trusted, 1));             // nom d'hôte absent du certificat
                Assert.NotNull(ApiClient.Get("/api/pos/tables").Error);
                // A new certificate with the same name, but not in the Root store, so the chain is
                // untrusted.
                Db.SetSetting("api.url", "https://localhost:" + Serve(SelfSigned("localhost"), 1)); // chaîne non approuvée
                Assert.NotNull(ApiClient.Get("/api/pos/tables").Error);
            }
            finally
            {
                ServicePointManager.SecurityProtocol = protocols;
                // Points the client back at the plain HTTP API port used by the other tests.
                Db.SetSetting("api.url", "http://127.0.0.1:" + ApiPort);
            }
        }
    }
}
