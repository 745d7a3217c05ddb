/*
 * Sends one card payment to a terminal over TCP and decides whether it was approved. Pay reads
 * host, port, register id and currency from settings, falling back to defaults, then encodes them
 * as tag, 3-digit length, value fields. It writes the request in ASCII, reads the reply once and
 * sets Approved when Code00 finds a "00" result or the reply contains "APPROVED". Exceptions
 * raised inside the exchange are reported through Error, leaving Approved false.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using GalviNix.Legacy.Data;

namespace GalviNix.Legacy.Payments
{
    public class PayResult { public bool Approved; public string Raw; public string Error; }

    /// <summary>CTEP/CMF payment-terminal IP client: builds the request frame and reads the response.</summary>
    public static class Ctep
    {
        private static string S(string k, string d) { var v = Db.GetSetting(k); return v ?? d; }

        public static PayResult Pay(long amountCents)
        {
            var r = new PayResult();
            string host = S("payterm.host", "127.0.0.1");
            int port = int.Parse(S("payterm.port", "8888"));
            string caisse = S("payterm.caisse", "01");
            string currency = S("payterm.currency", "978");

            // The amount is zero-padded to 12 digits, so 1234 cents becomes "000000001234".
            string amt = amountCents.ToString("D12");
            string req = Tlv("CB", amt) + Tlv("CA", caisse) + Tlv("CE", currency);

            try
            {
                using (var tcp = new TcpClient())
                {
                    tcp.Connect(host, port);
                    // Read waits up to two minutes, and a timeout is reported through Error.
                    tcp.ReceiveTimeout = 120000;
                    using (var ns = tcp.GetStream())
                    {
                        byte[] outB = Encoding.ASCII.GetBytes(req);
                        ns.Write(outB, 0, outB.Length);
                        ns.Flush();
                        var buf = new byte[4096];
                        // Only the bytes returned by this single Read are examined.
                        int n = ns.Read(buf, 0, buf.Length);
                        r.Raw = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n));
                        r.Approved = Code00(r.Raw) || r.Raw.IndexOf("APPROVED", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
            }
            catch (Exception e) { r.Error = e.Message; }
            return r;
        }

        private static string Tlv(string tag, string val)
        {
            return tag + val.Length.ToString("D3") + val;
        }

        /// <summary>Result code "00": the whole answer, or the value of one of its fields (tag, 3-digit length, value),
        /// not two zeros anywhere in an echoed amount or a length.</summary>
        private static bool Code00(string raw)
        {
            if (raw.Trim() == "00") return true;
            int len;
            // Walks the fields in order and stops at the first length that is not numeric or runs
            // past the end. For example, in "CB003100AE00200" the value "100" is skipped, then
            // "00" matches.
            for (int i = 0; i + 5 <= raw.Length && int.TryParse(raw.Substring(i + 2, 3), NumberStyles.None, CultureInfo.InvariantCulture, out len) && i + 5 + len <= raw.Length; i += 5 + len)
                if (raw.Substring(i + 5, len) == "00") return true;
            return false;
        }
    }
}
