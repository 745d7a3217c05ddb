// Stand-in for the CTEP card terminal (not a real device): reads the request frame (tag, 3-digit
// length, value), approves it, or declines when the amount is above the limit it was given.
using System.Net.Sockets;
using System.Text;

namespace DalteZa.Stubs
{
    public class TerminalStub : LoopbackServer
    {
        readonly long _declineAboveCents;

        /// <param name="declineAboveCents">Amounts above this are declined; negative approves all.</param>
        public TerminalStub(int port, long declineAboveCents) : base(port) { _declineAboveCents = declineAboveCents; }

        protected override void Serve(NetworkStream s)
        {
            var buf = new byte[4096];
            string frame = Encoding.ASCII.GetString(buf, 0, s.Read(buf, 0, buf.Length));
            long cents = -1;
            for (int i = 0; i + 5 <= frame.Length; )
            {
                int len = int.Parse(frame.Substring(i + 2, 3));
                if (frame.Substring(i, 2) == "CB") cents = long.Parse(frame.Substring(i + 5, len));
                i += 5 + len;
            }
            bool ok = cents >= 0 && (_declineAboveCents < 0 || cents <= _declineAboveCents);
            byte[] answer = Encoding.ASCII.GetBytes(ok ? "APPROVED" : "DECLINED");
            s.Write(answer, 0, answer.Length);
        }
    }
}
