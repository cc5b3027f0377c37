// Stand-in for a WinMX chat room server, on loopback: it lists the people present, relays chat,
// asks for "/login" when told to, and takes "/login", "/kick" and "/ban" with a room's status texts.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Aimx;

namespace WinMX.Core;

public enum RoomAccess { Guest, Banned }

// blockedAccess is what a name banned with "/ban" gets when it comes back.
#pragma warning disable CS9113 // No visitor here is invisible, so invisibleAccess has nothing to apply to.
public sealed class HostedRoom(string name, string key, bool passwordRequired, int port, RoomAccess blockedAccess,
    RoomAccess invisibleAccess) : LoopbackServer(port)
{
    private readonly List<Guest> guests = [];
    private readonly HashSet<string> banned = new(StringComparer.OrdinalIgnoreCase);

    public string AddressFor(IPAddress address) =>
        name + "_" + WpnRecipient.HandleOf(BinaryPrimitives.ReadUInt32LittleEndian(address.GetAddressBytes()), Port);

    private protected override async Task ServeAsync(TcpClient client)
    {
        using TcpClient owned = client;
        // Cancelled by a kick, so that this reader ends and closes the connection itself. It is not
        // disposed, so a kick that races the guest's own departure can still cancel it.
        CancellationTokenSource leave = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        WinMxChatCipher cipher = new();
        await PacketStream.ServerHandshakeAsync(client, cipher, stop.Token);
        PacketStream connection = new(client, cipher);
        if (await connection.ReadAsync(stop.Token) is not (RoomSession.Login, byte[] login)) return;
        string[] fields = Encoding.UTF8.GetString(login).Split('\0');
        Guest guest = new(connection, leave, new(fields[1], uint.Parse(fields[3]), ushort.Parse(fields[4]), false));
        await Send(guest, new(102, ""));
        string? refusal = null;
        lock (guests)
        {
            if (guests.Any(other => Named(other, guest.User.Name))) refusal = "Username already in use.";
            else if (banned.Contains(ChatUsername.ScreenName(guest.User.Name)) && blockedAccess == RoomAccess.Banned)
                refusal = "Room admission denied.";
        }
        bool admitted = false;
        try
        {
            // A refused visitor is kept until it leaves, so that it reads the refusal.
            if (refusal is not null) await Status(guest, refusal);
            else if (passwordRequired) await Status(guest, "This room requires /login");
            else admitted = await AdmitAsync(guest);
            while (await connection.ReadAsync(leave.Token) is (ushort type, byte[] body))
            {
                string text = Encoding.UTF8.GetString(body);
                if (type != RoomSession.Chat || refusal is not null) continue;
                if (text.StartsWith("/login ", StringComparison.Ordinal))
                {
                    // The key both opens a password room and makes its speaker an admin.
                    Participant before = guest.User;
                    if (text[(text.LastIndexOf(' ') + 1)..] != key)
                    {
                        await Status(guest, "Incorrect room password.");
                        if (!admitted) refusal = "Incorrect room password.";
                    }
                    else
                    {
                        guest.User = before with { IsAdmin = true };
                        if (admitted) await Broadcast(new(114, "", guest.User, before));
                        else admitted = await AdmitAsync(guest);
                    }
                }
                else if (!admitted) continue;
                else if (text.StartsWith("/kick ", StringComparison.Ordinal) || text.StartsWith("/ban ", StringComparison.Ordinal))
                    await ModerateAsync(guest, text.StartsWith("/ban ", StringComparison.Ordinal), text[(text.IndexOf(' ') + 1)..]);
                else if (!text.StartsWith('/')) await Broadcast(new(201, text, guest.User));
            }
        }
        finally
        {
            if (admitted)
            {
                lock (guests) guests.Remove(guest);
                await Broadcast(new(115, "", guest.User));
            }
        }
    }

    private async Task ModerateAsync(Guest admin, bool ban, string target)
    {
        Guest? guest;
        lock (guests) guest = guests.FirstOrDefault(other => Named(other, target));
        if (!admin.User.IsAdmin) await Status(admin, "Access denied.");
        else if (guest is null) await Status(admin, "Choose a guest who is in the room.");
        else
        {
            if (ban) lock (guests) banned.Add(ChatUsername.ScreenName(guest.User.Name));
            // Its reader announces the departure.
            await guest.Leave.CancelAsync();
            await Status(admin, ban ? "Guest banned." : "Guest kicked.");
        }
    }

    private async Task<bool> AdmitAsync(Guest guest)
    {
        Guest[] present;
        lock (guests)
        {
            present = [.. guests];
            guests.Add(guest);
        }
        foreach (Guest other in present) await Send(guest, new(110, "", other.User));
        await Broadcast(new(113, "", guest.User));
        return true;
    }

    private Task Broadcast(RoomMessage message)
    {
        Guest[] present;
        lock (guests) present = [.. guests];
        return Task.WhenAll(present.Select(guest => Send(guest, message)));
    }

    private Task Status(Guest guest, string text) => Send(guest, new(210, text));

    private async Task Send(Guest guest, RoomMessage message)
    {
        // A guest whose connection has closed misses the message; its own reader announces it.
        try { await guest.Connection.SendAsync(message.Type, message.Encode(), stop.Token); }
        catch (Exception) { }
    }

    private static bool Named(Guest guest, string name) => string.Equals(guest.User.Name, name, StringComparison.OrdinalIgnoreCase);

    private sealed class Guest(PacketStream connection, CancellationTokenSource leave, Participant user)
    {
        public readonly PacketStream Connection = connection;
        public readonly CancellationTokenSource Leave = leave;
        public Participant User = user;
    }
}
