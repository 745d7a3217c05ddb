// Stand-in for a network ESC/POS receipt printer (not a real device): appends the bytes of each
// job, one TCP connection each, to a file.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DalteZa.Stubs
{
    public class PrinterStub : LoopbackServer
    {
        readonly string _file;

        public PrinterStub(int port, string file) : base(port) { _file = file; }

        protected override void Serve(NetworkStream s)
        {
            using (var job = new MemoryStream())
            {
                s.CopyTo(job);
                lock (this) using (var f = new FileStream(_file, FileMode.Append)) job.WriteTo(f);
            }
        }
    }

    /// <summary>A TCP server on 127.0.0.1 that serves one connection at a time on a background thread.</summary>
    public abstract class LoopbackServer
    {
        readonly TcpListener _tcp;

        protected LoopbackServer(int port) { _tcp = new TcpListener(IPAddress.Loopback, port); }

        protected abstract void Serve(NetworkStream s);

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
                        try { Serve(s); } catch { /* a broken connection ends only itself */ }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
