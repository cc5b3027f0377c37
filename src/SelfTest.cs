/*
 * Runs an end-to-end self-check of the search bot. It first tests pure helpers: filename matching,
 * blocked-file policy parsing and plain-text room settings parsing. It then drives `BrowseAsync`
 * against a fake encrypted peer over a loopback socket. Finally it hosts two local rooms with a
 * visitor and a bot in each. Room messages flow through per-room channels that `Expect` consumes
 * in order, and one 20-second token bounds every wait.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using WinMX.Core;

namespace MxSeek;

internal static class SelfTest
{
  internal static async Task RunAsync()
  {
    // Plain text must match as a case-insensitive substring, and a wildcard pattern must match the
    // extension case-insensitively but reject a different extension.
    if (!SearchBot.Matches("DEMO", "Track - demo.mp3")
      || !SearchBot.Matches("*.wav", "demo.WAV")
      || SearchBot.Matches("*.mp3", "not-a-match.wav"))
      throw new InvalidOperationException("Filename matching failed.");
    // `WarnKickThenBan` must yield `WarnThenKick` for visits 0 to 2 and `Ban` from visit 3. The
    // parser must accept both the exact name and lowercase "off".
    if (SearchBot.NormalizePattern(".EXE") != "*.EXE"
      || SearchBot.ParseBlockedAction("WarnThenKick") != BlockedAction.WarnThenKick
      || SearchBot.ParseBlockedAction("off") != BlockedAction.Off
      || !Enumerable.Range(0, 3).All(i => SearchBot.ActionForVisit(BlockedAction.WarnKickThenBan, i) == BlockedAction.WarnThenKick)
      || SearchBot.ActionForVisit(BlockedAction.WarnKickThenBan, 3) != BlockedAction.Ban)
      throw new InvalidOperationException("Blocked-file policy parsing failed.");
    RoomProfile[] parsed = RoomSettings.Parse(new[]
    {
      "[Room]", "Label = First", "Address = one", "AutoJoin = Yes", "[Room]",
      "Label = Second", "Address = two", "Greeting =",
      "BlockedPattern = *.exe", "BlockedPattern = exact.zip"
    }).Rooms;
    // A room with no Greeting line must keep a non-null greeting, while an explicit empty
    // "Greeting =" must give null. Repeated `BlockedPattern` lines must collect in order.
    if (parsed is not { Length: 2 } || parsed[0] is not { AutoJoin: true, Greeting: not null }
      || parsed[1] is not { Address: "two", Greeting: null, BlockedPatterns: ["*.exe", "exact.zip"] })
      throw new InvalidOperationException("Plain-text room settings failed.");
    await CheckBrowseAsync();

    using HostedRoom first = new("MX Seek test one", "OwnerFirst", false, 0,
      blockedAccess: RoomAccess.Banned, invisibleAccess: RoomAccess.Banned);
    using HostedRoom second = new("MX Seek test two", "OwnerSecond", false, 0,
      blockedAccess: RoomAccess.Banned, invisibleAccess: RoomAccess.Banned);
    string firstAddress = first.AddressFor(IPAddress.Loopback);
    string secondAddress = second.AddressFor(IPAddress.Loopback);
    Configuration settings = new(Array.Empty<RoomProfile>(),
      "caches.winmx4u.com,caches.rapsmx.com,caches.winmxcache.com", 7950);
    using CancellationTokenSource stop = new(TimeSpan.FromSeconds(20));
    // `RunContinuationsAsynchronously` keeps `TrySetResult`, called from a bot's log callback,
    // from running the test's continuation inline on that bot's thread.
    TaskCompletionSource readyA = new(TaskCreationOptions.RunContinuationsAsynchronously);
    TaskCompletionSource readyB = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Channel<RoomMessage> readA = Channel.CreateUnbounded<RoomMessage>(),
      readB = Channel.CreateUnbounded<RoomMessage>();
    RoomSession firstUser = new(new WinMxChatCipher(), null), secondUser = new(new WinMxChatCipher(), null);
    try {
      Task attendeeA = firstUser.RunAsync(RoomAddress.Endpoint(firstAddress), firstAddress,
        "FirstVisitor001_12345", message => readA.Writer.TryWrite(message), stop.Token,
        attendee: new WpnRecipient("FirstVisitor001_12345", 0x0100007F, 6257));
      Task attendeeB = secondUser.RunAsync(RoomAddress.Endpoint(secondAddress), secondAddress,
        "SecondVisitor001_12346", message => readB.Writer.TryWrite(message), stop.Token,
        attendee: new WpnRecipient("SecondVisitor001_12346", 0x0100007F, 6258));
      // Both visitors must have joined, seen as a type-113 message naming them, before the bots
      // start. The bots' scans can then find them.
      await Task.WhenAll(Expect(readA.Reader, "FirstVisitor", 113, stop.Token),
        Expect(readB.Reader, "SecondVisitor", 113, stop.Token));
      Task botA = SearchBot.RunAsync(new("First", firstAddress, false, "MX Seek", null, null, null,
        "Welcome. Try !find demo.mp3.", null, "Off"), settings, line => { if (line == "Joined room.") readyA.TrySetResult(); },
        stop.Token, (member, _) => member.Name == "Arrival001_12347" ? Task.FromResult(new[] { "arrival.wav" }) : Result(member, "FirstVisitor001_12345"));
      Task botB = SearchBot.RunAsync(new("Second", secondAddress, false, "MX Seek", null, null, null,
        "Hello, I'm MX Seek. I search files shared by people in this room. Type !find " +
        "followed by part of the filename, for example !find FileName.", null, "Off"), settings,
        line => { if (line == "Joined room.") readyB.TrySetResult(); }, stop.Token,
        (member, _) => Result(member, "SecondVisitor001_12346"));
      try {
        await Task.WhenAll(readyA.Task, readyB.Task).WaitAsync(stop.Token);
        // `Expect` discards non-matching messages, so the greeting must be read before the scan
        // notice. Reading them in the other order would skip the greeting.
        await Expect(readA.Reader, "Welcome. Try !find demo.mp3.", 201, stop.Token);
        await Task.WhenAll(Expect(readA.Reader, "Room file scan complete.", 201, stop.Token),
          Expect(readB.Reader, "Room file scan complete.", 201, stop.Token));
        await Task.WhenAll(firstUser.SendTextAsync("!find demo.mp3", stop.Token),
          secondUser.SendTextAsync("!find demo.mp3", stop.Token));
        await Task.WhenAll(Expect(readA.Reader, "FirstVisitor001_12345 shares demo.mp3", 201, stop.Token),
          Expect(readB.Reader, "SecondVisitor001_12346 shares demo.mp3", 201, stop.Token));
        // The linked source lets the arrival's session be cancelled alone while the rest of the
        // test keeps running.
        using (CancellationTokenSource visit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
          RoomSession visitor = new(new WinMxChatCipher(), null);
          Task visitTask = visitor.RunAsync(RoomAddress.Endpoint(firstAddress), firstAddress,
            "Arrival001_12347", _ => { }, visit.Token,
            attendee: new WpnRecipient("Arrival001_12347", 0x0100007F, 6259));
          try {
            // The arrival causes another scan notice in room one. Only after it does the visitor
            // search for the arrival's file.
            await Expect(readA.Reader, "Room file scan complete.", 201, stop.Token);
            await Task.Delay(3_100, stop.Token);
            await firstUser.SendTextAsync("!find arrival.wav", stop.Token);
            await Expect(readA.Reader, "Arrival001_12347 shares arrival.wav", 201, stop.Token);
          } finally {
            // Cancelling the arrival makes it leave the room. Only `OperationCanceledException` is
            // swallowed from its task.
            await visit.CancelAsync();
            try { await visitTask; } catch (OperationCanceledException) { }
          }
          // After the type-115 message naming the departed user, the same search must report no
          // match. The departed user's files are then dropped from the index.
          await Expect(readA.Reader, "Arrival001_12347", 115, stop.Token);
          await Task.Delay(3_100, stop.Token);
          await firstUser.SendTextAsync("!find arrival.wav", stop.Token);
          await Expect(readA.Reader, "find a match for arrival.wav", 201, stop.Token);
          Console.WriteLine("PASS two rooms, greeting, scan notices, arrival indexing and removal on departure.");
        }
      } finally {
        // Stops bots and attendees before awaiting them. Any failure other than cancellation still
        // propagates.
        await stop.CancelAsync();
        try { await Task.WhenAll(botA, botB, attendeeA, attendeeB); }
        catch (OperationCanceledException) { }
      }
    } finally {
      // Also covers the case where a join wait fails before the bots exist, so the attendee
      // sessions still get cancelled.
      await stop.CancelAsync();
    }
  }

  /// <summary>
  /// Fakes a remote peer for `BrowseAsync` over a loopback TCP pair. It checks the requests the bot
  /// sends and feeds back replies that must be filtered by pattern and by recipient.
  /// </summary>
  private static async Task CheckBrowseAsync()
  {
    using CancellationTokenSource stop = new(TimeSpan.FromSeconds(12));
    // Port 0 lets the OS pick a free port. The listener is stopped after its single accept, and
    // the accepted connection stays open.
    TcpListener listener = new(IPAddress.Loopback, 0);
    listener.Start();
    using TcpClient client = new();
    // Connect is started before accept and awaited after it, so neither side blocks the other.
    ValueTask connect = client.ConnectAsync((IPEndPoint)listener.LocalEndpoint, stop.Token);
    using TcpClient remoteClient = await listener.AcceptTcpClientAsync(stop.Token);
    await connect;
    listener.Stop();
    WinMxChatCipher host = new(true), remote = new(true);
    // Invokes the non-public `CreateChatServerReply` on `remote` with `host`'s client block,
    // pairing the two ciphers in memory with no network handshake.
    host.AcceptServerBlock((byte[])typeof(WinMxChatCipher).GetMethod("CreateChatServerReply",
      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
      .Invoke(remote, new object[] { host.CreateClientBlock() })!);
    WpnRecipient visitor = new("Visitor001_00001", 0x0100007F, 6257),
      outside = new("Other001_00002", 0x0100007F, 6257),
      bot = new("MXSeek001_00003", 0x0100007F, 6257);
    // Builds a `WpnSession` through its non-public constructor around the client socket. The
    // factory passed to `BrowseAsync` returns it for any argument.
    WpnSession session = (WpnSession)typeof(WpnSession).GetConstructor(
      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null,
      new[] { typeof(TcpClient), typeof(WinMxChatCipher), typeof(WpnRecipient) }, null)!
      .Invoke(new object[] { client, host, bot });
    ConcurrentDictionary<string, WpnRecipient> users = new();
    users[visitor.Name] = visitor;
    // Only `visitor` is in the member list and the user map; `outside` is in neither.
    Task<string[]> task = SearchBot.BrowseAsync(new[] { visitor }, "*.mp3",
      new Configuration(Array.Empty<RoomProfile>(), "caches.winmx4u.com,caches.rapsmx.com,caches.winmxcache.com", 7950), bot.Name, users, stop.Token,
      _ => Task.FromResult(session));
    NetworkStream stream = remoteClient.GetStream();
    // Expects two requests, type 7002 then 7001. Each has a 4-byte header, read with
    // `BitConverter` as type then body length, and a body of handle, NUL, name, NUL.
    for (int i = 0; i < 2; i++) {
      byte[] header = new byte[4];
      await stream.ReadExactlyAsync(header, stop.Token);
      remote.Decrypt(header);
      if (BitConverter.ToUInt16(header, 0) != (i == 0 ? 7002 : 7001))
        throw new IOException("Expected a Browse request.");
      byte[] body = new byte[BitConverter.ToUInt16(header, 2)];
      await stream.ReadExactlyAsync(body, stop.Token);
      remote.Decrypt(body);
      if (Encoding.Latin1.GetString(body) != visitor.Handle + "\0" + visitor.Name + "\0")
        throw new IOException("Browse requested the wrong room user.");
    }
    // A file from a user outside the room must be ignored. Of the visitor's two files only the
    // `.mp3` matches "*.mp3", and type 7110 ends the listing.
    await Send(7100, Concat(EncodeRecipient(outside), "outside.mp3\0"u8, new byte[24]));
    await Send(7100, Concat(EncodeRecipient(visitor), "folder/demo.mp3\0"u8, new byte[24]));
    await Send(7100, Concat(EncodeRecipient(visitor), "folder/demo.wav\0"u8, new byte[24]));
    await Send(7110, EncodeRecipient(visitor));
    string[] matches = await task.WaitAsync(stop.Token);
    // The result must be exactly one entry, with the folder path stripped from the file name.
    if (matches is not [string oneMatch] || oneMatch != visitor.Name + " shares demo.mp3")
      throw new IOException("Browse returned incorrect room-file matches.");
    Console.WriteLine("PASS encrypted WinMX Browse requests, filename filtering and recipient isolation.");

    // Frames the payload, then encrypts the whole packet, header included, with the peer's cipher
    // before writing.
    Task Send(ushort type, byte[] data)
    {
      byte[] packet = ChatPacket.Frame(type, data);
      remote.Encrypt(packet);
      return stream.WriteAsync(packet, stop.Token).AsTask();
    }
    // Joins three byte sequences in order into a new array.
    static byte[] Concat(byte[] left, ReadOnlySpan<byte> middle, byte[] right)
    {
      byte[] result = new byte[left.Length + middle.Length + right.Length];
      left.CopyTo(result, 0); middle.CopyTo(result.AsSpan(left.Length));
      right.CopyTo(result.AsSpan(left.Length + middle.Length));
      return result;
    }
  }
  /// <summary>
  /// Uses the same handle, NUL, name, NUL layout that the browse request body is checked against.
  /// </summary>
  internal static byte[] EncodeRecipient(WpnRecipient recipient) =>
    Encoding.Latin1.GetBytes($"{recipient.Handle}\0{recipient.Name}\0");
  /// <summary>
  /// Asserts the bot asked only about the expected room member, then reports one shared file for
  /// it.
  /// </summary>
  private static Task<string[]> Result(WpnRecipient member, string expected)
  {
    if (member.Name != expected)
      throw new InvalidOperationException("Search included someone outside the room or omitted the room member.");
    return Task.FromResult(new[] { "demo.mp3" });
  }
  /// <summary>
  /// Reads and drops messages until one has the given type and contains the text in either its text
  /// or its user's name. Messages consumed here are gone for later calls, and cancellation ends the
  /// wait with an exception.
  /// </summary>
  private static async Task Expect(ChannelReader<RoomMessage> reader, string text, ushort type,
    CancellationToken token)
  {
    while (true) {
      RoomMessage message = await reader.ReadAsync(token);
      if (message.Type == type && (message.Text.Contains(text, StringComparison.Ordinal) ||
        (message.User?.Name.Contains(text, StringComparison.Ordinal) ?? false))) break;
    }
  }
}
