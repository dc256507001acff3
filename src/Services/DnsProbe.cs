/*
 * Sends a hand-built DNS A query over UDP port 53 straight to a given IPv4 server and turns the
 * reply into addresses or an error text, plus the elapsed milliseconds. QueryA builds the packet
 * with Build, then keeps receiving until Parse accepts a reply carrying the same random id, all
 * under one timeout token. HostsEntry and NrptRules are separate registry and file lookups that
 * swallow every failure and fall back to null or zero counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obronix.AI.Services;

/// <summary>Диагностика DNS и разложенных политик — чистое чтение, ничего не меняет.</summary>
public static class DnsProbe
{
    /// <summary>Результат одного запроса A-записи к указанному серверу напрямую (UDP:53, без системного стека).</summary>
    public sealed record Answer(string Server, string[]? Addrs, string? Error, int Ms);

    public static async Task<Answer> QueryA(string server, string host, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // GetInt32's upper bound is exclusive, so the id is in 1..65534.
            var id = (ushort)RandomNumberGenerator.GetInt32(1, 65535);
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // A malformed server string throws FormatException here, which the last catch reports
            // as its type name.
            udp.Connect(IPAddress.Parse(server), 53);
            // One token covers the send and every receive, so stray replies cannot stretch the
            // total wait past timeoutMs.
            using var cts = new CancellationTokenSource(timeoutMs);
            await udp.SendAsync(Build(id, host), cts.Token);

            // ждём ответ с нашим id — чужие/искажённые отбрасываются
            while (true)
            {
                var r = await udp.ReceiveAsync(cts.Token);
                // A false result drops the datagram and waits for the next one.
                if (Parse(r.Buffer, id, out var addrs, out var err))
                    return new Answer(server, addrs, err, (int)sw.ElapsedMilliseconds);
            }
        }
        catch (OperationCanceledException) { return new Answer(server, null, $"нет ответа за {timeoutMs / 1000} с", (int)sw.ElapsedMilliseconds); }
        catch (SocketException ex) { return new Answer(server, null, ex.SocketErrorCode.ToString(), (int)sw.ElapsedMilliseconds); }
        catch (Exception ex) { return new Answer(server, null, ex.GetType().Name, (int)sw.ElapsedMilliseconds); }
    }

    private static byte[] Build(ushort id, string host)
    {
        // The 12-byte header holds the id big-endian, flags 0x0100 (recursion desired), a question
        // count of 1 and zero for the other counts.
        var p = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
        // The trailing dot is trimmed so "a.b." and "a.b" encode alike; an empty label, as in
        // "a..b", throws, and QueryA reports "ArgumentException".
        foreach (var lbl in host.TrimEnd('.').Split('.'))
        {
            var b = Encoding.ASCII.GetBytes(lbl);
            if (b.Length is 0 or > 63) throw new ArgumentException("имя");
            p.Add((byte)b.Length);
            p.AddRange(b);
        }
        // The first zero byte ends the name.
        p.AddRange(new byte[] { 0, 0, 0x01, 0x00, 0x01 });  // QTYPE=A, QCLASS=IN
        return p.ToArray();
    }

    private static bool Parse(byte[] m, ushort id, out string[]? addrs, out string? err)
    {
        addrs = null; err = null;
        // Too short, a foreign id or a clear QR bit means not our response.
        if (m.Length < 12 || ((m[0] << 8) | m[1]) != id || (m[2] & 0x80) == 0) return false;
        var rcode = m[3] & 0x0F;
        // A nonzero RCODE still counts as an answer and ends the wait, e.g. 3 gives "NXDOMAIN".
        if (rcode != 0) { err = rcode == 3 ? "NXDOMAIN" : rcode == 5 ? "REFUSED" : $"RCODE {rcode}"; return true; }
        int qd = (m[4] << 8) | m[5], an = (m[6] << 8) | m[7], pos = 12;
        // Each question is a name followed by 4 bytes of type and class.
        for (int i = 0; i < qd; i++) pos = SkipName(m, pos) + 4;
        var list = new List<string>();
        for (int i = 0; i < an && pos < m.Length; i++)
        {
            pos = SkipName(m, pos);
            if (pos + 10 > m.Length) break;
            // The fixed record part is 10 bytes: type, class, TTL, then data length at offsets
            // 8–9.
            int type = (m[pos] << 8) | m[pos + 1], len = (m[pos + 8] << 8) | m[pos + 9];
            pos += 10;
            // A truncated record stops parsing but keeps addresses already found.
            if (pos + len > m.Length) break;
            // Only type-1 records with 4 data bytes become addresses; CNAMEs and others are
            // skipped by their length.
            if (type == 1 && len == 4) list.Add($"{m[pos]}.{m[pos + 1]}.{m[pos + 2]}.{m[pos + 3]}");
            pos += len;
        }
        addrs = list.ToArray();                 // NOERROR без A — корректный пустой ответ
        return true;
    }

    /// <summary>
    /// Returns the index after a name; a pointer with both top bits set is two bytes and ends it.
    /// The result may pass the buffer's end, which the callers' bounds checks then stop on.
    /// </summary>
    private static int SkipName(byte[] m, int p)
    {
        while (p < m.Length)
        {
            int n = m[p];
            if (n == 0) return p + 1;
            if ((n & 0xC0) == 0xC0) return p + 2;   // ссылка
            p += n + 1;
        }
        return p;
    }

    /// <summary>Адрес, заданный для имени в файле hosts, или null, если записи нет.</summary>
    public static string? HostsEntry(string host)
    {
        try
        {
            foreach (var raw in File.ReadLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts")))
            {
                // Text after '#' is dropped; the first field is the address and the rest are
                // names, and the first matching line wins.
                var line = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (line.Length >= 2 && line.Skip(1).Any(n => n.Equals(host, StringComparison.OrdinalIgnoreCase)))
                    return line[0];
            }
        }
        catch { }
        // A missing or unreadable file gives null, the same as no entry.
        return null;
    }

    /// <summary>
    /// Правила NRPT. Applied — правила в SYSTEM (Dnscache) с указанным комментарием;
    /// Policy — число правил в SOFTWARE (политики GPO).
    /// </summary>
    public static (int Applied, int Policy) NrptRules(string comment)
    {
        int applied = 0, policy = 0;
        try
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig"))
            {
                // The body runs only when k exists, since a missing key yields an empty name list.
                foreach (var sub in k?.GetSubKeyNames() ?? Array.Empty<string>())
                    using (var r = k!.OpenSubKey(sub))
                        if ($"{r?.GetValue("Comment")}" == comment) applied++;
            }
            using var s = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig");
            // A missing policy key counts as zero; an exception keeps whatever counts were
            // reached.
            policy = s?.SubKeyCount ?? 0;
        }
        catch { }
        return (applied, policy);
    }
}
