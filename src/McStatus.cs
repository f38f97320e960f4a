/*
 * Queries a Minecraft server over TCP with the Server List Ping exchange and returns the online
 * and maximum player counts, a sample of player names, and the connect latency. Query takes an
 * explicit host:port, or else asks a DNS-over-HTTPS service for an SRV record. It then sends a
 * handshake and a status request, both length-prefixed through Send and VarInt. It reads the reply
 * header with ReadVarInt, loads the JSON body, and parses its players object.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SeldaNia
{
    internal static class McStatus
    {
        /// <summary>
        /// One shared client for SRV lookups, with a 5-second limit per request.
        /// </summary>
        static readonly System.Net.Http.HttpClient Dns = new() { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>Interroge directement le serveur (protocole Server List Ping) et renvoie les joueurs en ligne.
        /// Respecte un enregistrement SRV _minecraft._tcp (ex. hôte Playit.gg).</summary>
        public static async Task<(int online, int max, List<string> names, long pingMs)> Query(string address)
        {
            string host = address; int port = 25565;
            int colon = address.LastIndexOf(':');
            // A port is taken only if there is text before the last colon and the text after it
            // parses as an integer. For example, "example.net:25566" gives host example.net and
            // port 25566. Otherwise the whole address goes to the SRV lookup, and 25565 stays if
            // no record is found.
            if (colon > 0 && int.TryParse(address[(colon + 1)..], out var p)) { host = address[..colon]; port = p; }
            else { var srv = await ResolveSrv(host); if (srv != null) { host = srv.Value.host; port = srv.Value.port; } }

            using var tcp = new TcpClient();
            // This 6-second token limits the connect, the writes and the body reads; ReadVarInt
            // uses blocking ReadByte, so only ReadTimeout limits it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var sw = Stopwatch.StartNew();
            await tcp.ConnectAsync(host, port, cts.Token);
            // Measures the TCP connect alone, before any packet is exchanged.
            long ping = sw.ElapsedMilliseconds;   // latence TCP réelle au serveur (ms)
            var st = tcp.GetStream(); st.ReadTimeout = 6000;

            // Handshake (status, protocole -1)
            var hs = new List<byte>();
            // Packet id 0 and protocol -1; the uint cast in VarInt makes -1 five bytes long.
            VarInt(hs, 0); VarInt(hs, -1);
            var hb = Encoding.UTF8.GetBytes(host);
            VarInt(hs, hb.Length); hs.AddRange(hb);
            // Port as a big-endian 16-bit value, followed by next state 1, which asks for status.
            hs.Add((byte)(port >> 8)); hs.Add((byte)port);
            VarInt(hs, 1);
            await Send(st, hs, cts.Token);
            await Send(st, new List<byte> { 0x00 }, cts.Token);   // Status Request

            // The third VarInt is the byte length of the JSON string.
            ReadVarInt(st); ReadVarInt(st);                        // longueur + id du paquet de réponse
            int len = ReadVarInt(st);
            if (len < 0) throw new IOException();
            using var ms = new MemoryStream();
            var chunk = new byte[8192];
            // Each read is capped to the bytes still missing; a read of zero means the server
            // closed early.
            while (ms.Length < len) { int n = await st.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, len - ms.Length)), cts.Token); if (n <= 0) throw new IOException(); ms.Write(chunk, 0, n); }

            // GetBuffer can be larger than the data written, so it is sliced to Length.
            using var doc = JsonDocument.Parse(ms.GetBuffer().AsMemory(0, (int)ms.Length));
            var players = doc.RootElement.GetProperty("players");
            var names = new List<string>();
            if (players.TryGetProperty("sample", out var sample) && sample.ValueKind == JsonValueKind.Array)
                foreach (var s in sample.EnumerateArray())
                    if (s.TryGetProperty("name", out var nm) && nm.GetString() is string nn && !nn.StartsWith("§") && nn.Length > 0) names.Add(nn);
            // A missing online or max field throws to the caller.
            return (players.GetProperty("online").GetInt32(), players.GetProperty("max").GetInt32(), names, ping);
        }

        static async Task<(string host, int port)?> ResolveSrv(string host)
        {
            // Any failure here returns null, so Query keeps the default port.
            try
            {
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "https://cloudflare-dns.com/dns-query?type=SRV&name=_minecraft._tcp." + Uri.EscapeDataString(host));
                req.Headers.Accept.ParseAdd("application/dns-json");
                var res = await Dns.SendAsync(req);
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("Answer", out var ans)) return null;
                foreach (var a in ans.EnumerateArray())
                {
                    // The SRV data reads "priority weight port target". For example, "0 5 25565
                    // mc.example.net." gives port 25565 and host mc.example.net. The first usable
                    // answer wins.
                    var p = a.GetProperty("data").GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 4 && int.TryParse(p[2], out var port)) return (p[3].TrimEnd('.'), port);
                }
            }
            catch { }
            return null;
        }

        static async Task Send(NetworkStream st, List<byte> data, CancellationToken ct)
        {
            var pkt = new List<byte>(); VarInt(pkt, data.Count); pkt.AddRange(data);
            await st.WriteAsync(pkt.ToArray(), ct);
        }
        static void VarInt(List<byte> b, int v)
        {
            uint u = (uint)v;
            // Seven bits per byte, low bits first, with the high bit marking that more bytes
            // follow. For example, 300 becomes 0xAC 0x02.
            do { byte vb = (byte)(u & 0x7F); u >>= 7; if (u != 0) vb |= 0x80; b.Add(vb); } while (u != 0);
        }
        static int ReadVarInt(NetworkStream st)
        {
            int v = 0, pos = 0;
            // A value with too many continuation bytes throws an IOException.
            while (true) { int by = st.ReadByte(); if (by < 0) throw new IOException(); v |= (by & 0x7F) << pos; if ((by & 0x80) == 0) return v; pos += 7; if (pos > 35) throw new IOException(); }
        }
    }
}
