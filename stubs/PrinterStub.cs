// Stand-in for a network ESC/POS receipt printer (not a real device): appends the bytes of each
// job, one TCP connection each, to a file.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DalteZa.Stubs
{
    public class PrinterStub
    {
        readonly TcpListener _tcp;
        readonly string _file;

        public PrinterStub(int port, string file)
        {
            _tcp = new TcpListener(IPAddress.Loopback, port);
            _file = file;
        }

        public void Start()
        {
            _tcp.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = _tcp.AcceptTcpClient(); } catch { return; }
                    using (c)
                    using (var s = c.GetStream())
                    using (var job = new MemoryStream())
                    {
                        s.CopyTo(job);
                        lock (this) using (var f = new FileStream(_file, FileMode.Append)) job.WriteTo(f);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { _tcp.Stop(); }
    }
}
