/*
 * Builds ESC/POS byte streams for receipt printers and delivers them either to a Windows spooler
 * queue or to a raw TCP socket. EscPos collects commands in one growing buffer through chained
 * calls, starting with a printer reset, and ToBytes takes a snapshot of it. RawPrinter sends a
 * finished buffer through winspool or a socket and reports success as a bool. ReceiptPrinter reads
 * the settings through Db.GetSetting on every call to choose the route. An OPOS device gets plain
 * text, while other cases build ESC/POS bytes that only reach a printer when the type is escpos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace GalviNix.Legacy.Printing
{
    public class EscPos
    {
        private readonly System.Text.Encoding _enc;
        /// <summary>
        /// Every command and text byte is appended here in call order, and nothing is sent until
        /// ToBytes is read and handed on for sending.
        /// </summary>
        private readonly List<byte> _b = new List<byte>();
        /// <summary>
        /// The encoding is fixed here and used for Text, Line and QrCode data. The reset is written
        /// first, so every buffer begins from the printer's default state.
        /// </summary>
        public EscPos(int codepage = 858) { _enc = Encoding.GetEncoding(codepage); Raw(new byte[] { 0x1B, 0x40 }); }
        public EscPos Raw(params byte[] bytes) { _b.AddRange(bytes); return this; }
        /// <summary>
        /// No line feed is added, so consecutive Text calls print on the same line.
        /// </summary>
        public EscPos Text(string s) { _b.AddRange(_enc.GetBytes(s)); return this; }
        public EscPos Line(string s) { return Text(s).Feed(1); }
        public EscPos Feed(int n = 1) { for (int i = 0; i < n; i++) _b.Add(0x0A); return this; }
        public EscPos AlignLeft() { return Raw(new byte[] { 0x1B, 0x61, 0 }); }
        public EscPos AlignCenter() { return Raw(new byte[] { 0x1B, 0x61, 1 }); }
        public EscPos AlignRight() { return Raw(new byte[] { 0x1B, 0x61, 2 }); }
        public EscPos Bold(bool on) { return Raw(new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) }); }
        public EscPos DoubleSize(bool on) { return Raw(new byte[] { 0x1D, 0x21, (byte)(on ? 0x11 : 0x00) }); }
        /// <summary>Full paper cut. Feeds first so the ticket clears the head.</summary>
        public EscPos Cut() { return Feed(3).Raw(new byte[] { 0x1D, 0x56, 0x00 }); }
        /// <summary>Open a drawer connected through the printer (RJ12).</summary>
        public EscPos OpenDrawer(int pin = 0) { return Raw(new byte[] { 0x1B, 0x70, (byte)(pin == 0 ? 0 : 1), 0x19, 0xFA }); }
        /// <summary>Print a full-width “line : price” pair, padded out to the printer width.</summary>
        public EscPos TwoCols(string left, string right, int width = 42)
        {
            // Worked example: "Coffee" and "2.50" at width 42 give a gap of 42 - 6 - 4 = 32
            // spaces. Lengths are counted in chars, not in printed columns.
            int gap = width - left.Length - right.Length;
            // When the two texts alone reach the width, a single space is kept and the line comes
            // out longer than width.
            if (gap < 1) gap = 1;
            return Line(left + new string(' ', gap) + right);
        }

        /// <summary>
        /// Native ESC/POS QR code — the printer draws it, no image needed.
        /// GS ( k — model 2, error correction M.
        /// </summary>
        public EscPos QrCode(string data, byte size = 6)
        {
            // Null data becomes an empty payload, and the full command sequence is still emitted.
            byte[] bytes = _enc.GetBytes(data ?? "");
            Raw(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 49, 65, 50, 0 });      // model
            Raw(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 67, size });        // module size
            Raw(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 69, 49 });          // error correction M

            // The store command's length counts the payload plus its three fixed bytes (49, 80,
            // 48), sent low byte first. For 300 payload bytes, len is 303, sent as 0x2F then 0x01.
            int len = bytes.Length + 3;
            Raw(new byte[] { 0x1D, 0x28, 0x6B, (byte)(len & 0xFF), (byte)((len >> 8) & 0xFF), 49, 80, 48 });
            // The payload goes into the buffer directly after its header, so the printer reads
            // exactly len bytes.
            _b.AddRange(bytes);

            Raw(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 81, 48 });          // print
            return this;
        }
        /// <summary>Bitmap printing: GS v 0 raster, 1-bit. QR codes and logos.</summary>
        public EscPos Image(Image src, int maxWidth = 384)
        {
            int w = src.Width, h = src.Height;
            // Oversized images are scaled down to maxWidth with the aspect ratio kept, and the
            // product is computed in long. For example, 600x300 at 384 becomes 384x192. Smaller
            // images are never enlarged.
            if (w > maxWidth) { h = (int)((long)h * maxWidth / w); w = maxWidth; }
            // Clamped so that a very flat or narrow image still yields at least one dot in each
            // direction.
            w = Math.Max(1, w);
            h = Math.Max(1, h);
            using (Bitmap bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Transparent areas of the source land on white, which is then read as paper.
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, w, h);
                }

                // Each row is packed into whole bytes. 384 dots give 48 bytes, and 100 dots give
                // 13 bytes with the last four bits unused.
                int bytesPerRow = (w + 7) / 8;
                // Header: the width in bytes and then the height in dots, each sent low byte
                // first.
                Raw(new byte[] { 0x1D, 0x76, 0x30, 0x00,
                                 (byte)(bytesPerRow & 0xFF), (byte)((bytesPerRow >> 8) & 0xFF),
                                 (byte)(h & 0xFF), (byte)((h >> 8) & 0xFF) });
                byte[] row = new byte[bytesPerRow];
                for (int y = 0; y < h; y++)
                {
                    // The row buffer is reused, so it is zeroed before each row's bits are set.
                    for (int x = 0; x < bytesPerRow; x++) row[x] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        // Weighted luminance in the range 0..255; for example, pure red (255,0,0)
                        // gives 76.
                        int lum = (c.R * 30 + c.G * 59 + c.B * 11) / 100;
                        // A dot is printed when the pixel is mostly opaque and darker than 160, so
                        // pure red prints. Bits go most significant first: x = 10 sets 0x20 in
                        // row[1].
                        if (c.A > 32 && lum < 160) row[x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                    _b.AddRange(row);
                }
            }
            return this;
        }
        /// <summary>
        /// ToArray returns a new array, so the builder can keep being extended after this call.
        /// </summary>
        public byte[] ToBytes() { return _b.ToArray(); }
    }

    public static class RawPrinter
    {
        /// <summary>
        /// Strings are marshalled as wide strings to match the W entry points imported below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true,
                   CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string src, out IntPtr hPrinter, IntPtr pd);
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true,
                   CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// Runs the spooler sequence: open, start document, start page, write, end page, end
        /// document, close. The RAW data type asks the spooler to pass the bytes through unchanged.
        /// It returns false when the printer cannot be opened, the document cannot start, or the
        /// page or write fails or writes fewer bytes than given.
        /// </summary>
        public static bool SendToSystemPrinter(string printerName, byte[] data)
        {
            IntPtr h;
            // With no handle there is nothing to close, so this returns before the try.
            if (!OpenPrinter(printerName, out h, IntPtr.Zero)) return false;
            try
            {
                DOCINFOA di = new DOCINFOA { pDocName = "GalviNix Ticket", pDataType = "RAW" };
                // Returning here still closes the handle through the outer finally.
                if (!StartDocPrinter(h, 1, di)) return false;
                bool ok = StartPagePrinter(h);
                // WritePrinter takes a native pointer, so the bytes are copied to unmanaged
                // memory. That memory is freed whether or not the write succeeds.
                IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(data.Length);
                try
                {
                    Marshal.Copy(data, 0, pUnmanagedBytes, data.Length);
                    int written;
                    // A refused page or write, or a short one, is reported as a failure.
                    ok = ok && WritePrinter(h, pUnmanagedBytes, data.Length, out written) && written == data.Length;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);
                }
                // The page and the document are ended even after a failed write, and their results
                // do not change ok.
                EndPagePrinter(h);
                EndDocPrinter(h);
                return ok;
            }
            finally
            {
                ClosePrinter(h);
            }
        }
        /// <summary>
        /// Connects, writes the whole buffer and closes the connection. Any exception, whether from
        /// name resolution, connecting or writing, becomes false.
        /// </summary>
        public static bool SendToTcp(string host, int port, byte[] data)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    c.Connect(host, port);
                    using (NetworkStream s = c.GetStream())
                    {
                        s.Write(data, 0, data.Length);
                        s.Flush();
                    }
                }
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// High-level helpers used by the POS screens — print a sales receipt, open the drawer.
    /// Reads the printer settings the user configured; OPOS is used when set.
    /// </summary>
    public static class ReceiptPrinter
    {
        /// <summary>
        /// Returns the stored setting, or the default when the store returns null; an empty stored
        /// string is kept as it is. Settings are read fresh on each call, so changes apply to the
        /// next print.
        /// </summary>
        private static string S(string k, string d) { return GalviNix.Legacy.Data.Db.GetSetting(k) ?? d; }

        /// <summary>
        /// Only printer.type "escpos" sends anything. Every other type, including opos, returns
        /// false with no output.
        /// </summary>
        public static bool PrintRaw(byte[] data)
        {
            string type = S("printer.type", "none");
            if (type == "escpos")
            {
                string iface = S("printer.interface", "printer");
                if (iface == "tcp")
                {
                    string addr = S("printer.address", "");
                    // An address such as "printhost:9101" splits into that host and port 9101, and
                    // without a colon port 9100 is used. A colon at position 0 is not taken as a
                    // separator, so the whole text becomes the host. The text after the colon goes
                    // through int.Parse and must be numeric.
                    int sep = addr.IndexOf(':');
                    string host = sep > 0 ? addr.Substring(0, sep) : addr;
                    int port = sep > 0 ? int.Parse(addr.Substring(sep + 1)) : 9100;
                    return RawPrinter.SendToTcp(host, port, data);
                }
                // For the spooler route, printer.address names the queue, and printer.system_name
                // is used only when the address setting is absent.
                return RawPrinter.SendToSystemPrinter(S("printer.address", S("printer.system_name", "")), data);
            }
            return false;
        }

        /// <summary>
        /// Print a sales ticket: title, the lines, the total and — when given — a QR code
        /// of the supplied URL, drawn with the printer's native GS(k command.
        /// </summary>
        public static bool PrintTicket(string title, string[] lines, string totalLine, string qrUrl = null)
        {
            // OPOS receives plain text lines and shows the URL as text rather than as a QR code.
            string type = S("printer.type", "none");
            if (type == "opos")
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(title);
                foreach (string l in lines) sb.AppendLine(l);
                if (!string.IsNullOrEmpty(totalLine)) sb.AppendLine(totalLine);
                if (!string.IsNullOrEmpty(qrUrl)) { sb.AppendLine(); sb.AppendLine("Ticket : " + qrUrl); }
                return Peripherals.Opos.PrintReceipt(S("opos.POSPrinter.device", ""), sb.ToString());
            }

            // Any other type builds the ESC/POS ticket, and PrintRaw then sends it only when the
            // type is escpos.
            EscPos b = new EscPos(858)
                .AlignCenter().Bold(true).Line(title).Bold(false).Feed()
                .AlignLeft();
            foreach (string l in lines) b.Line(l);
            if (!string.IsNullOrEmpty(totalLine))
            {
                b.Feed();
                b.Bold(true).Line(totalLine).Bold(false);
            }
            if (!string.IsNullOrEmpty(qrUrl))
            {
                b.Feed();
                // The heading and the code are centered, and left alignment is restored
                // afterwards.
                b.AlignCenter().Line("Votre ticket :").QrCode(qrUrl, 6).Feed().AlignLeft();
            }
            b.Cut();
            return PrintRaw(b.ToBytes());
        }

        /// <summary>Kick the cash drawer via the configured routes.</summary>
        public static void OpenDrawer()
        {
            // Both routes are tried independently: an escpos printer gets the drawer pulse, and an
            // OPOS drawer is also opened whenever a device name is set. The outcome of neither is
            // reported.
            string type = S("printer.type", "none");
            if (type == "escpos") { PrintRaw(new EscPos(858).OpenDrawer().ToBytes()); }
            string opos = S("opos.CashDrawer.device", "");
            if (opos != "") Peripherals.Opos.OpenDrawer(opos);
        }
    }
}
