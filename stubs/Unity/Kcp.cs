// Stand-in for the kcp2k transport: holds its settings; the one-process network needs no socket.
namespace kcp2k
{
    public class KcpTransport : Mirror.Transport
    {
        public ushort Port = 7777;

        public override string ToString() => $"KCP [{Port}]";
    }
}
