// Stand-in for the WinMX peer network: one node on loopback that holds named members' share
// lists, answers browse requests for them and shows the private messages it gets.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

public sealed class WpnNode(int port, Action<string> onPrivate) : LoopbackServer(port)
{
    private readonly ConcurrentDictionary<string, string[]> shares = new(StringComparer.OrdinalIgnoreCase);

    public void Share(string member, string[] files) => shares[member] = files;

    private protected override async Task ServeAsync(TcpClient client)
    {
        WinMxChatCipher cipher = new(true);
        await PacketStream.ServerHandshakeAsync(client, cipher, stop.Token);
        using PacketStream connection = new(client, cipher);
        while (await connection.ReadAsync(stop.Token) is (ushort type, byte[] body))
        {
            // A request's body starts with its target's "Handle\0Name\0", which each answer repeats.
            string[] fields = Encoding.Latin1.GetString(body).Split('\0');
            if (type == WpnSession.Browse)
            {
                foreach (string file in shares.GetValueOrDefault(fields[1]) ?? [])
                    await connection.SendAsync(WpnSession.Result, [.. body, .. Encoding.Latin1.GetBytes(file + "\0"), .. new byte[24]], stop.Token);
                await connection.SendAsync(WpnSession.ResultsEnd, body, stop.Token);
            }
            else if (type == WpnSession.Private) onPrivate($"Private message from {fields[2]} to {fields[1]}: {fields[3]}");
        }
    }
}
