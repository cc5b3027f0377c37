// Stand-in for the WinMX room client: room addresses, room messages and a session that joins a
// room, hands on what it says and sends chat text.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

public static class RoomAddress
{
    // "Name_" then the twelve hex digits of the room's IPv4 address and port, as in a WPN handle.
    public static IPEndPoint Endpoint(string address)
    {
        int mark = address.LastIndexOf('_');
        var (ip, port) = WpnRecipient.ParseHandle(mark < 0 ? "" : address[(mark + 1)..], address);
        return new(ip, port);
    }
}

public sealed record Participant(string Name, uint PrimaryAddress, ushort PrimaryPort, bool IsAdmin)
{
    // A change of rank keeps the identity; another name or endpoint does not.
    public bool SameIdentity(Participant other) => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) &&
        PrimaryAddress == other.PrimaryAddress && PrimaryPort == other.PrimaryPort;
}

public sealed record RoomMessage(ushort Type, string Text, Participant? User = null, Participant? PreviousUser = null)
{
    internal byte[] Encode() => Encoding.UTF8.GetBytes(string.Join('\0', [Text, .. Fields(User), .. Fields(PreviousUser)]));

    internal static RoomMessage Decode(ushort type, byte[] body)
    {
        string[] fields = Encoding.UTF8.GetString(body).Split('\0');
        return new(type, fields[0], User(1), User(5));

        Participant? User(int at) => fields[at].Length == 0 ? null :
            new(fields[at], uint.Parse(fields[at + 1]), ushort.Parse(fields[at + 2]), fields[at + 3] == "1");
    }

    private static string[] Fields(Participant? user) => user is null ? ["", "", "", ""] :
        [user.Name, user.PrimaryAddress.ToString(), user.PrimaryPort.ToString(), user.IsAdmin ? "1" : "0"];
}

public sealed class RoomSession(WinMxChatCipher cipher, string? client)
{
    internal const ushort Login = 100, Chat = 200;
    private PacketStream? connection;

    // Ends with OperationCanceledException when cancelled and with IOException when the room
    // closes the connection.
    public async Task RunAsync(IPEndPoint server, string room, string username, Action<RoomMessage> onMessage,
        CancellationToken token, Action<string>? onProgress = null, WpnRecipient? attendee = null)
    {
        try
        {
            using TcpClient tcp = new();
            onProgress?.Invoke("Connecting to " + server);
            await tcp.ConnectAsync(server, token);
            await PacketStream.ClientHandshakeAsync(tcp, cipher, token);
            connection = new(tcp, cipher);
            await connection.SendAsync(Login, Encoding.UTF8.GetBytes(string.Join('\0', room, username, client ?? "",
                attendee?.PrimaryAddress ?? 0, attendee?.PrimaryPort ?? 0)), token);
            onProgress?.Invoke("Logging in");
            while (await connection.ReadAsync(token) is (ushort type, byte[] body))
            {
                RoomMessage message = RoomMessage.Decode(type, body);
                if (type is 110 or 113 && message.User?.Name == username) onProgress?.Invoke("Joined room");
                onMessage(message);
            }
            throw new IOException("The room closed the connection.");
        }
        catch (Exception error) when (token.IsCancellationRequested && error is not OperationCanceledException)
        {
            throw new OperationCanceledException(token);
        }
    }

    public Task SendTextAsync(string text, CancellationToken token) =>
        (connection ?? throw new InvalidOperationException("The session has not joined a room."))
            .SendAsync(Chat, Encoding.UTF8.GetBytes(text), token);
}
