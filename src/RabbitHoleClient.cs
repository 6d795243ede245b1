namespace PribeZa;
public partial class RabbitHoleClient
{
    public RabbitHoleClient(string a, int p, int l, string v6, bool f) { }
    public struct PacketSource { }
}
