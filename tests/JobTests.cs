/*
 * Each test builds a HostedRoom and a WpnNode in the constructor, points SearchBot or Program.Main
 * at them, and watches the room through visitor sessions whose messages flow into the seen
 * channel. Expect drains that channel until a message matches, so the order of expectations
 * matters. Dispose cancels the shared token and closes room and node.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using WinMX.Core;
using Xunit;

// One at a time: the start test takes over the console, and tests set environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MxSeek.Tests;

// Each test runs MX Seek against a stand-in room and WPN node on loopback.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own room, node and channel;
    /// after 40 seconds the token cancels any wait that never finishes.
    /// </summary>
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(40));
    private readonly HostedRoom room = new("Test room", "key123", false, 0,
        blockedAccess: RoomAccess.Banned, invisibleAccess: RoomAccess.Banned);
    private readonly WpnNode node;
    private readonly ConcurrentQueue<string> privates = new(), log = new();
    private readonly Channel<RoomMessage> seen = Channel.CreateUnbounded<RoomMessage>();
    private readonly string address;
    private readonly Configuration settings;

    public JobTests()
    {
        node = new(0, privates.Enqueue);
        address = room.AddressFor(IPAddress.Loopback);
        // No rooms, only the peer cache pointing at this node; tests pass their RoomProfiles to
        // SearchBot.RunAsync directly.
        settings = new([], "127.0.0.1", node.Port);
    }

    public void Dispose()
    {
        stop.Cancel();
        room.Dispose();
        node.Dispose();
    }

    [Fact]
    public async Task StartJoinsAutoJoinRoomsAndReportsFailures()
    {
        TextWriter console = Console.Out, errors = Console.Error;
        StringWriter output = new();
        Console.SetOut(TextWriter.Synchronized(output));
        // Errors go to the same synchronized writer, so lines from all concurrently running rooms
        // land in one string.
        Console.SetError(Console.Out);
        try
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, ["PeerCacheHost = 127.0.0.1", "PeerCachePort = " + node.Port,
                "[Room]", "Label = Broken", "Address = nowhere", "AutoJoin = Yes",
                "[Room]", "Label = Here", "Address = " + address, "AutoJoin = Yes", "Greeting = Hello from the start.",
                "[Room]", "Label = Skipped", "Address = " + address]);
            // Alice is seated first so that her session sees the greeting the Here room's bot
            // sends on joining.
            await SeatAsync("Alice", []);
            Task<int> run = Program.Main([file]);
            await Expect(201, "Hello from the start.");
            // The other room goes on after Broken fails, until its room is gone.
            room.Dispose();
            // Main returns only once every room has ended, which is why the room is disposed
            // first; Broken's failure alone makes the result 1.
            Assert.Equal(1, await run.WaitAsync(stop.Token));
            Assert.Contains("[Broken] 'nowhere' does not end in twelve hex digits", output.ToString());
            Assert.Contains("[Here] Joined room.", output.ToString());
            // Skipped has no AutoJoin line and no label is passed, so it is never started.
            Assert.DoesNotContain("[Skipped]", output.ToString());
            File.WriteAllLines(file, ["[Room]", "Label = No address"]);
            Assert.Equal(1, await Program.Main([file]));
            Assert.Contains("Settings line 1 starts a room without Label or Address.", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            Console.SetError(errors);
        }
    }

    [Fact]
    public async Task FindAnswersFromSharesBrowsedThroughTheNode()
    {
        var visitor = await SeatAsync("Alice", [@"music\Demo Song.mp3", "notes.txt"]);
        Task bot = SearchBot.RunAsync(new("Find", address, Greeting: null!), settings, log.Enqueue, stop.Token);
        // Waiting for the scan report ensures Alice's shares were browsed before searching.
        await Expect(201, "Room file scan complete.");
        await visitor.SendTextAsync("!find DEMO", stop.Token);
        // DEMO matched Demo Song.mp3 despite the difference in case.
        await Expect(201, "Alice shares Demo Song.mp3");
        // Requests within three seconds of the last are dropped.
        await Task.Delay(3_100, stop.Token);
        await visitor.SendTextAsync("!find", stop.Token);
        // A bare !find, sent after the pause so it is not dropped, draws the usage hint.
        await Expect(201, "Type !find");
    }

    [Fact]
    public async Task BlockedFileIsWarnedAndKickedThenBannedAfterThreeConfirmedKicks()
    {
        Environment.SetEnvironmentVariable("MXSEEK_TEST_KEY", "key123");
        Task bot = SearchBot.RunAsync(new("Policy", address, Greeting: null!, LoginKeyEnvironment: "MXSEEK_TEST_KEY",
            BlockedPatterns: [".exe"], BlockedAction: "WarnKickThenBan"), settings, log.Enqueue, stop.Token);
        for (int visit = 0; visit < 4; visit++)
            await Assert.ThrowsAsync<IOException>(() => Visit("Eve", [@"tools\setup.EXE"], _ => { }));
        // The bot logs a request once it is sent, which may be after the room has acted on it.
        while (!log.Any(line => line.StartsWith("Requested ban for Eve."))) await Task.Delay(50, stop.Token);
        // Only three of the four visits led to kicks; the fourth is the one that led to the ban.
        Assert.Equal(3, log.Count(line => line.StartsWith("Requested kick for Eve.")));
        Assert.Contains(privates, line => line.Contains("to Eve: A filename you share is blocked"));
        // A fifth visit with no files is denied admission with a type 210 message, which shows the
        // ban holds apart from any file check.
        _ = Visit("Eve", [], message => seen.Writer.TryWrite(message));
        await Expect(210, "Room admission denied.");
    }

    [Fact]
    public async Task PasswordRoomIsJoinedOnlyWithItsPassword()
    {
        using HostedRoom locked = new("Locked", "key123", true, 0,
            blockedAccess: RoomAccess.Banned, invisibleAccess: RoomAccess.Banned);
        RoomProfile profile = new("Locked", locked.AddressFor(IPAddress.Loopback));
        Environment.SetEnvironmentVariable("MXSEEK_TEST_PASSWORD", "key123");
        Environment.SetEnvironmentVariable("MXSEEK_TEST_WRONG", "guess");
        Task bot = SearchBot.RunAsync(profile with { RoomPasswordEnvironment = "MXSEEK_TEST_PASSWORD" }, settings,
            log.Enqueue, stop.Token);
        while (!log.Contains("Joined room.")) await Task.Delay(50, stop.Token);
        foreach (var (password, refusal) in new[] { ((string?)null, "This room requires RoomPasswordEnvironment."),
            ("MXSEEK_TEST_WRONG", "Incorrect room password.") })
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => SearchBot.RunAsync(
                profile with { RoomPasswordEnvironment = password }, settings, log.Enqueue, stop.Token));
            Assert.Equal(refusal, error.Message);
        }
    }

    [Fact]
    public void SettingsParseKeysAndRefuseMistakesByLine()
    {
        Configuration parsed = RoomSettings.Parse(["PeerCacheHost = 127.0.0.1", "PeerCachePort = 7000", "",
            "[Room]", "Label = A", "Address = B", "AutoJoin = No", "BlockedAction = Kick"]);
        Assert.Equal(("127.0.0.1", 7000), (parsed.PeerCacheHost, parsed.PeerCachePort));
        Assert.Equal(new RoomProfile("A", "B", BlockedAction: "Kick"), parsed.Rooms.Single());
        foreach (var (lines, refusal) in new (string[], string)[]
        {
            (["PeerCachePort = x"], "Settings line 1 needs a port number."),
            (["Label = A"], "Settings line 1 has an unknown key before the first [Room]."),
            (["[Room]", "Colour = Red"], "Settings line 2 has an unknown room key."),
            (["[Room]", "Label A"], "Settings line 2 is no setting."),
            (["[Room]", "AutoJoin = Maybe"], "Settings line 2 needs Yes or No."),
            (["[Room]", "Label = A", "[Room]", "Label = B", "Address = C"], "Settings line 1 starts a room without Label or Address.")
        })
            Assert.Equal(refusal, Assert.Throws<InvalidDataException>(() => RoomSettings.Parse(lines)).Message);
    }

    [Fact]
    public async Task RunRefusesBadRoomSettingsBeforeJoining()
    {
        // Nothing listens at this address, so a check that let a profile through would fail to connect instead.
        RoomProfile good = new("Checks", "Nowhere_0100007F0001");
        // Clearing the variable makes the LoginKeyEnvironment case refer to an unset key.
        Environment.SetEnvironmentVariable("MXSEEK_TEST_UNSET", null);
        // Each case changes a single field of good, so each refusal must come from that field's
        // check.
        foreach (RoomProfile bad in new[]
        {
            good with { Name = "Bad/Name" }, good with { Greeting = "/kick everyone" },
            good with { BlockedAction = "2" }, good with { BlockedAction = "Kick", BlockedPatterns = ["*?"] },
            good with { LoginName = "Owner" }, good with { LoginKeyEnvironment = "MXSEEK_TEST_UNSET" }
        })
            await Assert.ThrowsAsync<InvalidDataException>(() => SearchBot.RunAsync(bad, settings, log.Enqueue, stop.Token));
    }

    [Fact]
    public async Task SelfTestPasses() => Assert.Equal(0, await Program.Main(["--self-test"]));

    // Seats a visitor whose view of the room goes to seen, once it is listed.
    private async Task<RoomSession> SeatAsync(string name, string[] files)
    {
        RoomSession visitor = new(new WinMxChatCipher(), null);
        _ = Visit(name, files, message => seen.Writer.TryWrite(message), visitor);
        // Type 113 carrying her name marks her listing in the room; the session task itself runs
        // until the token is cancelled.
        await Expect(113, name);
        return visitor;
    }

    private Task Visit(string name, string[] files, Action<RoomMessage> onMessage, RoomSession? visitor = null)
    {
        // Publishing the files at the node lets the bot browse them, and the attendee ties this
        // visitor to the node's port.
        node.Share(name, files);
        return (visitor ?? new(new WinMxChatCipher(), null)).RunAsync(RoomAddress.Endpoint(address), address, name,
            onMessage, stop.Token, attendee: new WpnRecipient(name, 0x0100007F, node.Port));
    }

    private async Task Expect(ushort type, string text)
    {
        // Reads and discards messages until one has the type and either contains the text or comes
        // from a user of that name. Consumed messages are gone for later calls, and a message that
        // never comes ends in cancellation after the timeout.
        while (await seen.Reader.ReadAsync(stop.Token) is var message &&
            !(message.Type == type && (message.Text.Contains(text) || message.User?.Name == text))) { }
    }
}
