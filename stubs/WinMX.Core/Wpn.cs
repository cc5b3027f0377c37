// Stand-in for the WinMX peer network (WPN) client: recipients, and a session to a node that
// relays browse requests, their results and private messages.
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

public sealed record WpnRecipient(string Name, uint PrimaryAddress, ushort PrimaryPort)
{
    // Eight hex digits of the address, first octet lowest (127.0.0.1 is 0100007F), then four of the port.
    public string Handle => HandleOf(PrimaryAddress, PrimaryPort);

    internal static string HandleOf(uint address, ushort port) => $"{address:X8}{port:X4}";

    internal byte[] Encode() => Encoding.Latin1.GetBytes($"{Handle}\0{Name}\0");

    internal static (uint Address, ushort Port) ParseHandle(string handle, string source) =>
        handle.Length == 12 && uint.TryParse(handle[..8], NumberStyles.HexNumber, null, out uint address) &&
        ushort.TryParse(handle[8..], NumberStyles.HexNumber, null, out ushort port)
            ? (address, port)
            : throw new FormatException("'" + source + "' does not end in twelve hex digits of an address and a port.");
}

public sealed class WpnSession : IDisposable
{
    internal const ushort Browse = 7001, BrowseOpen = 7002, Result = 7100, ResultsEnd = 7110, Private = 7200;
    private readonly PacketStream connection;
    private readonly WpnRecipient self;

    // Wraps a connection whose key exchange is done; it sends nothing itself.
    internal WpnSession(TcpClient client, WinMxChatCipher cipher, WpnRecipient self)
    {
        connection = new(client, cipher);
        this.self = self;
    }

    // Takes the first of the comma-separated peer cache hosts that answers on the port.
    public static async Task<WpnSession> ConnectAsync(string hosts, int port, WpnRecipient self, CancellationToken token)
    {
        foreach (string host in hosts.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            TcpClient client = new();
            try
            {
                await client.ConnectAsync(host, port, token);
                WinMxChatCipher cipher = new(true);
                await PacketStream.ClientHandshakeAsync(client, cipher, token);
                return new(client, cipher, self);
            }
            catch (Exception error) when (error is SocketException or IOException)
            {
                client.Dispose();
            }
        }
        throw new IOException("No peer cache answered at " + hosts + " port " + port + ".");
    }

    public async Task RequestBrowseAsync(WpnRecipient target, CancellationToken token)
    {
        await connection.SendAsync(BrowseOpen, target.Encode(), token);
        await connection.SendAsync(Browse, target.Encode(), token);
    }

    // The next browse result: a shared path of the sender, or a null path once its list has ended.
    public async Task<(WpnRecipient From, string? Path)> ReadBrowseResultAsync(CancellationToken token)
    {
        while (true)
        {
            var (type, body) = await connection.ReadAsync(token) ??
                throw new IOException("The peer cache closed the connection.");
            if (type is not (Result or ResultsEnd)) continue;
            string[] fields = Encoding.Latin1.GetString(body).Split('\0');
            var (address, port) = WpnRecipient.ParseHandle(fields[0], fields[0]);
            return (new(fields[1], address, port), type == Result ? fields[2] : null);
        }
    }

    public Task SendPrivateAsync(WpnRecipient recipient, string text) => connection.SendAsync(Private,
        [.. recipient.Encode(), .. Encoding.Latin1.GetBytes(self.Name + "\0" + text)], CancellationToken.None);

    public void Dispose() => connection.Dispose();
}
