/*
 * Validates a room profile, joins a WinMX chat room through a RoomSession, and handles every
 * incoming room message on a single reader loop fed through a bounded channel. RunAsync builds a
 * BotRoom that holds the shared state: a member map keyed by name, per-recipient index, finish and
 * moderation maps keyed by object reference, a one-slot scan signal channel, and the pending
 * query, policy and scan tasks. The reader tracks members from user records and detects admission.
 * Once admitted, it sends the login and greeting, starts the share scan and, when patterns exist,
 * the policy task, then serves throttled "!find" commands. ModerateBlockedFileAsync warns, kicks
 * or bans, waits for a server status line to confirm, and counts confirmed actions so repeat
 * visits escalate to a ban.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Aimx;
using WinMX.Core;

namespace MxSeek;

// -----------------------------------------------------------------------------
// Search bot service
//
// The service joins a room through WinMX.Core, then watches chat messages such
// as "!find iTunes". It indexes the shared lists of current users and reports
// matching filenames. When blocked patterns are configured it can also warn,
// kick or ban users who share a blocked filename.
// -----------------------------------------------------------------------------
static partial class SearchBot
{
    /// <summary>
    /// Every profile check runs before any connection, so bad settings throw early. The room
    /// session and the message reader then run together, and the method returns when either ends,
    /// after cancelling the rest and waiting for every task it started.
    /// </summary>
    internal static async Task RunAsync(RoomProfile profile, Configuration settings,
        Action<string> log, CancellationToken cancellation,
        Func<WpnRecipient, CancellationToken, Task<string[]>>? probe = null)
    {
        var context = new RunContext { log = log, profile = profile, probe = probe, settings = settings };
        var bot = new BotRoom { Context = context };
        IPEndPoint server = RoomAddress.Endpoint(profile.Address);
        // For example, "Seek Bot-1" passes, while "bot_1" fails on the underscore and a
        // 25-character name fails on length.
        if (profile.Name.Length is < 1 or > 24 ||
            profile.Name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ' ' and not '-'))
        {
            throw new InvalidDataException("Use a bot name of 1 to 24 letters, numbers, spaces or hyphens.");
        }
        // A leading slash is rejected because "/login", "/kick" and "/ban" go through the same
        // SendTextAsync call, so such a greeting would be sent as a room command.
        if (!string.IsNullOrEmpty(profile.Greeting) &&
            (profile.Greeting.StartsWith('/') || profile.Greeting.Length > 230))
        {
            throw new InvalidDataException("The greeting must be a short chat message.");
        }
        bot.blockedAction = ParseBlockedAction(profile.BlockedAction);
        // With Off, configured patterns are ignored entirely, which leaves blocked empty so the
        // policy task is never started. Patterns that differ only in case collapse to one.
        bot.blocked = bot.blockedAction == BlockedAction.Off ? []
            : (profile.BlockedPatterns ?? [])
                .Select(NormalizePattern)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        // SafeLine can reduce a message made only of non-whitespace control characters to an empty
        // string, which the next check catches for the warning modes.
        bot.warning = string.IsNullOrWhiteSpace(profile.BlockedWarning)
            ? "A filename you share is blocked in this room, so you will be kicked. Remove it from your shares before rejoining."
            : SafeLine(profile.BlockedWarning);
        if (bot.blockedAction is BlockedAction.WarnThenKick or BlockedAction.WarnKickThenBan &&
            string.IsNullOrWhiteSpace(bot.warning))
        {
            throw new InvalidDataException("The blocked-file warning must contain a message.");
        }

        // Each value names an environment variable. An empty name yields null, meaning no
        // credential.
        bot.password = Secret(profile.RoomPasswordEnvironment);
        bot.key = Secret(profile.LoginKeyEnvironment);
        if (!string.IsNullOrWhiteSpace(profile.LoginName) && bot.key is null)
        {
            throw new InvalidDataException("Set LoginKeyEnvironment for the named bot account.");
        }

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        bot.token = stop.Token;
        bot.ownName = ChatUsername.ForLogin(profile.Name);
        bot.session = new RoomSession(new WinMxChatCipher(), "MX Seek Test 2");
        // QueueRoomMessage is the only writer and ReadRoomMessagesAsync the only reader. Because
        // writes use TryWrite, a full channel of 2048 messages makes the write fail instead of
        // waiting.
        bot.inbox = Channel.CreateBounded<RoomMessage>(new BoundedChannelOptions(2048)
        {
            SingleWriter = true,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        bot.members = new ConcurrentDictionary<string, WpnRecipient>(StringComparer.OrdinalIgnoreCase);
        // Reference equality matters because a rejoin at a new endpoint creates a new
        // WpnRecipient, so entries kept for the old object never match the new member.
        bot.indexed = new ConcurrentDictionary<WpnRecipient, string[]>(ReferenceEqualityComparer.Instance);
        bot.finished = new ConcurrentDictionary<WpnRecipient, byte>(ReferenceEqualityComparer.Instance);
        // With one slot, scan signals coalesce: a TryWrite made while a signal is already pending
        // simply fails, and the scanner wakes once.
        bot.scans = Channel.CreateBounded<bool>(1);
        bot.scan = Task.CompletedTask;
        bot.chat = new ChatInput();
        bot.query = Task.CompletedTask;
        bot.policy = Task.CompletedTask;
        bot.canBan = false;
        bot.moderated = new ConcurrentDictionary<WpnRecipient, byte>();
        // Strikes are keyed by screen name, endpoint and pattern and are not cleared by
        // RemoveMember, so they persist across leave and rejoin for this run.
        bot.strikes = new Dictionary<(string Username, uint Address, ushort Port, string Filename), int>();
        bot.moderationReceipt = null;

        Task read = bot.ReadRoomMessagesAsync();
        Task room = bot.session.RunAsync(server, profile.Address, bot.ownName,
            bot.QueueRoomMessage,
            bot.token,
            onProgress: context.ReportStage);
        try
        {
            // WhenAny returns whichever task finished first, and awaiting that task rethrows its
            // exception, such as a fatal join status from the reader.
            await await Task.WhenAny(room, read);
        }
        finally
        {
            // Cancelling first stops the session and the background tasks; completing the inbox
            // ends the reader loop. Cancellation exceptions are swallowed only when this run's
            // token was cancelled.
            await stop.CancelAsync();
            bot.inbox.Writer.TryComplete();
            try { await Task.WhenAll(room, read, bot.query, bot.policy, bot.scan); }
            catch (OperationCanceledException) when (bot.token.IsCancellationRequested) { }
        }
    }

    // Without "*" or "?" the term matches any filename that contains it,
    // ignoring case; with them it is matched as a simple wildcard expression.
    internal static bool Matches(string term, string filename)
    {
        // For example, "iTunes" matches "My iTunes Setup.exe" as a substring, while "*.exe" must
        // match the whole name as a wildcard expression.
        if (term.IndexOfAny(['*', '?']) < 0)
            return filename.Contains(term, StringComparison.OrdinalIgnoreCase);
        return FileSystemName.MatchesSimpleExpression(term.AsSpan(), filename.AsSpan(),
            ignoreCase: true);
    }
    /// <summary>
    /// Strips chat colour formatting and keeps only the run text, so status lines and filenames can
    /// be compared as plain text.
    /// </summary>
    private static string Clean(string value) => string.Concat(
        ChatColours.Parse(value).Select(run => run.Text));

    /// <summary>
    /// With WarnKickThenBan, 0, 1 or 2 prior confirmed actions give WarnThenKick, and 3 gives Ban.
    /// Strikes are capped at 3, so later visits stay at Ban.
    /// </summary>
    internal static BlockedAction ActionForVisit(BlockedAction configured, int priorConfirmedActions) => configured ==
        BlockedAction.WarnKickThenBan
            ? priorConfirmedActions < 3 ? BlockedAction.WarnThenKick : BlockedAction.Ban
            : configured;

    internal static BlockedAction ParseBlockedAction(string raw)
    {
        // TryParse also accepts numeric strings and comma lists. IsDefined rejects undefined
        // values, and the ToString comparison rejects numeric forms such as "1" even when they map
        // to a defined member.
        if (Enum.TryParse(raw, true, out BlockedAction action) &&
            Enum.IsDefined(action) && action.ToString().Equals(raw, StringComparison.OrdinalIgnoreCase))
        {
            return action;
        }
        throw new InvalidDataException(
            "BlockedAction must be Off, Kick, Ban, WarnThenKick or WarnKickThenBan.");
    }

    internal static string NormalizePattern(string raw)
    {
        string text = raw.Trim();
        // The trimmed pattern must be 2 to 100 characters, contain no path separators or control
        // characters, and not be made only of wildcards, so "*" and "??" are refused.
        if (text.Length is < 2 or > 100 || text.IndexOfAny(['/', '\\']) >= 0 ||
            text.All(c => c is '*' or '?') || text.Any(char.IsControl))
            throw new InvalidDataException("Use a filename or a pattern such as *.exe in BlockedPatterns.");
        // ".exe" becomes "*.exe", so it matches only names ending in .exe. Left as a plain
        // substring, it would also match "a.exe.txt".
        return text.StartsWith('.') ? "*" + text : text;
    }

    /// <summary>
    /// Drops control characters, replaces anything above code 126 with '?', and keeps at most 230
    /// characters, so "café" becomes "caf?".
    /// </summary>
    private static string SafeLine(string value) => new([..value
        .Where(c => !char.IsControl(c))
        .Select(c => c <= 126 ? c : '?')
        .Take(230)]);
    private static string? Secret(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string? value = Environment.GetEnvironmentVariable(name);
        // A named variable that is unset, empty or holds anything outside printable ASCII throws,
        // rather than silently logging in without a credential.
        if (value is null || value.Length == 0 || !value.All(c => c is >= ' ' and <= '~'))
            throw new InvalidDataException("Set the " + name + " environment variable to a valid room credential.");
        return value;
    }

    private sealed class RunContext
    {
        public Action<string> log = null!;
        public RoomProfile profile = null!;
        public Func<WpnRecipient, CancellationToken, Task<string[]>>? probe;
        public Configuration settings = null!;

        /// <summary>
        /// The "Joined room" stage is skipped because the reader logs "Joined room." itself once it
        /// has detected admission.
        /// </summary>
        internal void ReportStage(string stage)
        {
            if (stage != "Joined room") log(stage);
        }
    }

    private sealed partial class BotRoom
    {
        public Channel<RoomMessage> inbox = null!;
        public CancellationToken token;
        public ChatInput chat = null!;
        public TaskCompletionSource<bool>? moderationReceipt;
        public string ownName = "";
        public bool canBan;
        public ConcurrentDictionary<string, WpnRecipient> members = null!;
        public Channel<bool> scans = null!;
        public RoomSession session = null!;
        public string? password;
        public string? key;
        public Task scan = Task.CompletedTask;
        public string[] blocked = [];
        public Task policy = Task.CompletedTask;
        public Task query = Task.CompletedTask;
        public ConcurrentDictionary<WpnRecipient, byte> finished = null!;
        public ConcurrentDictionary<WpnRecipient, string[]> indexed = null!;
        public ConcurrentDictionary<WpnRecipient, byte> moderated = null!;
        public BlockedAction blockedAction;
        public Dictionary<(string Username, uint Address, ushort Port, string Filename), int> strikes = null!;
        public string warning = "";
        public RunContext Context = null!;

        /// <summary>
        /// This callback never blocks. A full inbox throws instead, and the exception is not caught
        /// here.
        /// </summary>
        internal void QueueRoomMessage(RoomMessage message)
        {
            if (!inbox.Writer.TryWrite(message))
                throw new IOException("Room messages arrived faster than MX Seek could process them.");
        }

        internal async Task ReadRoomMessagesAsync()
        {
            bool acknowledged = false, admitted = false, native = false, passwordRequested = false;
            long nextQuery = 0;
            await foreach (RoomMessage message in inbox.Reader.ReadAllAsync(token))
            {
                // Every message reaches chat.Observe, including those that arrive before
                // admission.
                chat.Observe(message);
                Participant? previous = message.PreviousUser;
                // When a message carries a previous participant that is not the same identity as
                // its user, that old name's member state is dropped.
                if (previous is not null && !(message.User?.SameIdentity(previous) ?? false))
                    RemoveMember(previous.Name);
                // Only the listed status texts settle a pending moderation: the two success texts
                // give true and the listed failures give false. Any other status line leaves the
                // receipt waiting until its timeout.
                if (moderationReceipt is { } receipt && message.Type is 210 or 211)
                {
                    string status = Clean(message.Text);
                    if (status is "Guest kicked." or "Guest banned.")
                        receipt.TrySetResult(true);
                    else if (status is "Could not save the ban." or "Access denied." ||
                        status.StartsWith("Choose a ", StringComparison.Ordinal))
                        receipt.TrySetResult(false);
                }
                if (message.User is { } identity)
                {
                    if (string.Equals(identity.Name, ownName, StringComparison.OrdinalIgnoreCase) &&
                        (message.Type is 110 or 111 or 112 or 113 or 114 or 116 or 117))
                    {
                        // The bot's own user records refresh canBan, so admin rights gained or
                        // lost later take effect in moderation checks.
                        canBan = identity.IsAdmin;
                    }
                    if (message.Type == 115) RemoveMember(identity.Name);
                    else if (message.Type is 110 or 111 or 112 or 113 or 114 or 116 or 117 &&
                        !string.Equals(identity.Name, ownName, StringComparison.OrdinalIgnoreCase))
                    {
                        // A user with a zero address or port cannot be reached, so any existing
                        // entry for that name is removed instead of being kept.
                        if (identity.PrimaryAddress != 0 && identity.PrimaryPort != 0)
                        {
                            // A new recipient is made only when the name is new or its endpoint
                            // changed. The same endpoint keeps the old object, so its index and
                            // finished state survive.
                            if (!members.TryGetValue(identity.Name, out WpnRecipient? old) ||
                                old.PrimaryAddress != identity.PrimaryAddress || old.PrimaryPort != identity.PrimaryPort)
                            {
                                RemoveMember(identity.Name);
                                members[identity.Name] = new WpnRecipient(identity.Name, identity.PrimaryAddress, identity.PrimaryPort);
                                scans.Writer.TryWrite(true);
                            }
                        }
                        else
                        {
                            RemoveMember(identity.Name);
                        }
                    }
                }

                if (message.Type == 102) acknowledged = true;
                if (!admitted && message.Type is 210 or 211)
                {
                    string status = Clean(message.Text);
                    if (status.StartsWith("This channel is hosted on ", StringComparison.OrdinalIgnoreCase))
                    {
                        native = true;
                    }
                    // The password is sent as soon as the room asks for it, and continue skips the
                    // admission check for this message.
                    if (status.StartsWith("This room requires /login", StringComparison.Ordinal))
                    {
                        native = true;
                        passwordRequested = true;
                        await session.SendTextAsync("/login " + (password ?? throw new InvalidDataException(
                            "This room requires RoomPasswordEnvironment.")), token);
                        continue;
                    }
                    // These statuses end the reader with an exception, which makes RunAsync finish
                    // and cancel the session.
                    if (status is "Room admission denied." or "This room is full." or
                        "Username already in use." || status.StartsWith("Incorrect room password.", StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(status);
                    }
                }
                bool mine = message.Type is 110 or 113 && string.Equals(message.User?.Name, ownName, StringComparison.OrdinalIgnoreCase);
                // Admission needs the 102 acknowledgement plus either the bot's own 110 or 113
                // record or, in a room that has not shown native status lines, any of the listed
                // message types.
                if (acknowledged && !admitted && (mine || (!native && message.Type is 114 or 117 or 201 or 300 or 301)))
                {
                    admitted = true;
                    Context.log("Joined room.");
                    if (key is not null)
                    {
                        // Sending the key again would repeat a "/login" the room has already
                        // received, when the password already sent was the login key.
                        if (!passwordRequested || key != password || !string.IsNullOrWhiteSpace(Context.profile.LoginName))
                            await session.SendTextAsync("/login " + (string.IsNullOrWhiteSpace(Context.profile.LoginName) ? key :
                                Context.profile.LoginName + " " + key), token);
                    }
                    if (!string.IsNullOrWhiteSpace(Context.profile.Greeting))
                        await session.SendTextAsync(Context.profile.Greeting, token);
                    // The first scan signal is queued before the scan task starts, so it is
                    // already waiting when the task first reads.
                    scans.Writer.TryWrite(true);
                    scan = ScanSharesAsync();
                    if (blocked.Length > 0)
                        policy = ApplyPolicyAsync();
                }
                if (!admitted) continue;
                var publicCommand = chat.Read(message);
                if (publicCommand is null || string.Equals(publicCommand.Value.Username, ownName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!publicCommand.Value.Command.Equals("!find", StringComparison.OrdinalIgnoreCase) &&
                    !publicCommand.Value.Command.StartsWith("!find ", StringComparison.OrdinalIgnoreCase)) continue;
                // Only one query runs at a time, and a new one needs 3000 ms after the last
                // accepted one: one accepted at tick 10000 blocks others until 13000. Blocked
                // commands are dropped, not queued.
                if (!query.IsCompleted || Environment.TickCount64 < nextQuery) continue;
                nextQuery = Environment.TickCount64 + 3000;
                // Substring(5) removes "!find", so "!find  iTunes " gives "iTunes" and a bare
                // "!find" gives an empty term.
                string term = publicCommand.Value.Command.Substring(5).Trim();
                query = RunFindAsync(term);
            }
        }

        internal bool IsStaleMember(WpnRecipient user) => !IsCurrentMember(user);

        internal bool NeedsIndexing(WpnRecipient user) => IsCurrentMember(user) && !indexed.ContainsKey(user);

        internal void StoreShares(WpnRecipient user, string[] files)
        {
            // The membership check runs again after the write, so shares stored for a member
            // removed meanwhile are taken back out.
            if (!IsCurrentMember(user)) return;
            indexed[user] = files;
            if (!IsCurrentMember(user)) indexed.TryRemove(user, out _);
        }

        /// <summary>
        /// A recipient is current only while the member map holds this exact object under its name.
        /// </summary>
        internal bool IsCurrentMember(WpnRecipient user) =>
            members.TryGetValue(user.Name, out WpnRecipient? current) && ReferenceEquals(current, user);

        /// <summary>
        /// Clears all per-recipient state of the removed object and signals a rescan. A name that
        /// is not present changes nothing.
        /// </summary>
        internal void RemoveMember(string name)
        {
            if (members.TryRemove(name, out WpnRecipient? user))
            {
                moderated.TryRemove(user, out _);
                indexed.TryRemove(user, out _);
                finished.TryRemove(user, out _);
                scans.Writer.TryWrite(true);
            }
        }

        internal bool IsNotModerated(WpnRecipient user) => !moderated.ContainsKey(user);

        internal async Task ModerateBlockedFileAsync(WpnSession browser, WpnRecipient user, string filename)
        {
            // Moderation needs admin rights, a user who is still the same current object, and a
            // name made only of printable ASCII before it is placed in a command.
            bool CanModerateUser() => canBan && members.TryGetValue(user.Name, out WpnRecipient? current) &&
                ReferenceEquals(current, user) && user.Name.All(c => c is >= ' ' and <= '~');

            if (!CanModerateUser()) return;
            // The filename must match one of the blocked patterns, or First throws. The first
            // matching pattern becomes part of the strike key.
            string blockedPattern = blocked.First(pattern => Matches(pattern, filename));
            var identity = (ChatUsername.ScreenName(Clean(user.Name)).ToUpperInvariant(), user.PrimaryAddress, user.PrimaryPort,
                blockedPattern.ToUpperInvariant());
            BlockedAction action = ActionForVisit(blockedAction,
                strikes.GetValueOrDefault(identity));
            if (action == BlockedAction.WarnThenKick)
            {
                await browser.SendPrivateAsync(user, warning).WaitAsync(token);
                Context.log("Private warning submitted for " + user.Name + ".");
                // After the warning, a 2-second pause gives the user a chance to read it.
                // Membership is checked again because the user may leave or rejoin during the
                // wait.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                if (!CanModerateUser()) return;
            }
            string command = action == BlockedAction.Ban ? "/ban" : "/kick";
            var receipt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // One receipt slot is shared, and the reader settles it from status lines. It is reset
            // in the finally block, whether the action succeeds or fails.
            moderationReceipt = receipt;
            // Marking the user before sending makes IsNotModerated false at once. RemoveMember
            // clears the mark.
            moderated[user] = 0;
            try
            {
                await session.SendTextAsync(command + " " + user.Name, token);
                Context.log($"Requested {command[1..]} for {user.Name}. Blocked filename: {Clean(filename)}");
                // Only a confirmed action in WarnKickThenBan mode adds a strike. A false result
                // adds none, and no confirmation within 5 seconds raises TimeoutException, which
                // is logged below.
                if (await receipt.Task.WaitAsync(TimeSpan.FromSeconds(5), token) &&
                    blockedAction == BlockedAction.WarnKickThenBan)
                {
                    strikes[identity] = Math.Min(3, strikes.GetValueOrDefault(identity) + 1);
                }
            }
            catch (TimeoutException)
            {
                Context.log("The server did not confirm that moderation action.");
            }
            finally
            {
                moderationReceipt = null;
            }
        }

        /// <summary>
        /// A user is pending while still current and not yet marked finished. The finished mark is
        /// cleared with the rest of the member's state on removal.
        /// </summary>
        internal bool IsPendingFinish(WpnRecipient user) => IsCurrentMember(user) && !finished.ContainsKey(user);
    }
}
