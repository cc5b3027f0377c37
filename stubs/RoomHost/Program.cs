// Stand-in room host: a WinMX room and a WPN node on loopback, with visitors who share files.
// The lines typed on its input are spoken as the first visitor, and what that visitor sees in the
// room is printed, with the private messages that the node gets.
using System.Net;
using WinMX.Core;

if (args.Length < 3 || !int.TryParse(args[0], out int roomPort) || !int.TryParse(args[1], out int wpnPort))
{
    Console.Error.WriteLine("Usage: RoomHost <room port> <WPN port> <admin key> [Name=file1,file2 ...]");
    return 2;
}
using HostedRoom room = new("MX Seek Room", args[2], false, roomPort,
    blockedAccess: RoomAccess.Banned, invisibleAccess: RoomAccess.Banned);
using WpnNode node = new(wpnPort, Console.WriteLine);
string address = room.AddressFor(IPAddress.Loopback);
Console.WriteLine("Room address: " + address);
var visitors = new List<RoomSession>();
foreach (string seat in args[3..])
{
    string[] parts = seat.Split('=', 2);
    node.Share(parts[0], parts.Length > 1 ? parts[1].Split(',') : []);
    RoomSession visitor = new(new WinMxChatCipher(), "RoomHost");
    Action<RoomMessage> show = visitors.Count == 0 ? Show : _ => { };
    visitors.Add(visitor);
    // 0x0100007F is 127.0.0.1: each visitor is reached through the node.
    _ = visitor.RunAsync(RoomAddress.Endpoint(address), address, parts[0], show, CancellationToken.None,
        attendee: new WpnRecipient(parts[0], 0x0100007F, node.Port));
}
while (Console.ReadLine() is { } line)
{
    if (visitors.Count > 0) await visitors[0].SendTextAsync(line, CancellationToken.None);
}
return 0;

static void Show(RoomMessage message)
{
    string? line = message.Type switch
    {
        113 => "* " + message.User?.Name + " joined",
        115 => "* " + message.User?.Name + " left",
        201 => "<" + message.User?.Name + "> " + message.Text,
        210 or 211 => "! " + message.Text,
        _ => null
    };
    if (line is not null) Console.WriteLine(line);
}
