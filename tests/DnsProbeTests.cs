using System.Net;
using System.Net.Sockets;

namespace Obronix.AI.Tests;

public class DnsProbeTests
{
    /// <summary>Отвечает на один запрос: сначала ответом с чужим id, затем настоящим.</summary>
    private static async Task Respond(UdpClient udp, byte rcode, params byte[][] addrs)
    {
        var q = await udp.ReceiveAsync();
        var m = q.Buffer;
        var reply = new List<byte>(m);
        reply[2] = 0x81; reply[3] = (byte)(0x80 | rcode);
        reply[7] = (byte)addrs.Length;
        // A-записи со ссылкой на имя из вопроса.
        foreach (var a in addrs) reply.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }.Concat(a));
        var foreign = reply.ToArray();
        foreign[0] ^= 0xFF;
        await udp.SendAsync(foreign, q.RemoteEndPoint);
        await udp.SendAsync(reply.ToArray(), q.RemoteEndPoint);
    }

    [Fact]
    public async Task QueryAReadsTheAnswerWithItsOwnId()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        var server = Respond(udp, 0, new byte[] { 10, 1, 2, 3 }, new byte[] { 10, 1, 2, 4 });

        var a = await DnsProbe.QueryA("127.0.0.1", "codex-cloud-backend.chatgpt.com.");
        await server;
        Assert.Null(a.Error);
        Assert.Equal(new[] { "10.1.2.3", "10.1.2.4" }, a.Addrs);
    }

    [Fact]
    public async Task QueryAReportsRcodesTimeoutsAndBadNames()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        var server = Respond(udp, 3);
        var nx = await DnsProbe.QueryA("127.0.0.1", "missing.example");
        await server;
        Assert.Equal("NXDOMAIN", nx.Error);
        Assert.Null(nx.Addrs);

        var silent = await DnsProbe.QueryA("127.0.0.1", "a.example", 300);
        Assert.Equal("нет ответа за 0 с", silent.Error);
        Assert.Equal("ArgumentException", (await DnsProbe.QueryA("127.0.0.1", "a..b")).Error);
        Assert.Equal("FormatException", (await DnsProbe.QueryA("not-an-ip", "a.example")).Error);
    }
}
