using System.Collections.Concurrent;
using WinMX.Core;

namespace MxSeek;

// The share index: browsing members over the WPN, answering "!find" and applying the blocked-file
// policy to what is indexed.
static partial class SearchBot
{
    private const int MaxFindLines = 5;

    /// <summary>
    /// Browses the targets over one WPN session and returns "Name shares file" lines for the files
    /// that match the term, only for targets that are still the current members under their names.
    /// </summary>
    internal static async Task<string[]> BrowseAsync(WpnRecipient[] targets, string term, Configuration settings,
        string ownName, ConcurrentDictionary<string, WpnRecipient> members, CancellationToken token,
        Func<CancellationToken, Task<WpnSession>>? connect = null)
    {
        // A room of its own, so that this runs through the same browse code as the bot's share scan.
        var room = new BotRoom
        {
            Context = new RunContext { settings = settings },
            ownName = ownName,
            members = members,
            token = token,
            indexed = new ConcurrentDictionary<WpnRecipient, string[]>(ReferenceEqualityComparer.Instance),
            finished = new ConcurrentDictionary<WpnRecipient, byte>(ReferenceEqualityComparer.Instance)
        };
        await room.BrowseSharesAsync(targets, connect);
        return room.Find(term);
    }

    private sealed partial class BotRoom
    {
        internal async Task ScanSharesAsync()
        {
            await foreach (bool _ in scans.Reader.ReadAllAsync(token))
            {
                WpnRecipient[] pending = [.. members.Values.Where(NeedsIndexing)];
                if (pending.Length == 0) continue;
                try
                {
                    if (Context.probe is { } probe)
                    {
                        foreach (WpnRecipient user in pending) StoreShares(user, await probe(user, token));
                    }
                    else await BrowseSharesAsync(pending);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // Whoever is left unindexed is tried again on the next pass.
                    Context.log("Share scan failed: " + error.Message);
                }
                if (pending.Any(indexed.ContainsKey))
                    await session.SendTextAsync("Room file scan complete.", token);
            }
        }

        // Stores each target's filenames, folders dropped, once its list has ended; waits no longer
        // for a target that has left.
        internal async Task BrowseSharesAsync(WpnRecipient[] targets, Func<CancellationToken, Task<WpnSession>>? connect = null)
        {
            using WpnSession browser = await (connect ?? ConnectAsync)(token);
            // Results name their sender by value, so this finds the asked target's own object.
            Dictionary<WpnRecipient, WpnRecipient> asked = targets.Distinct().ToDictionary(target => target);
            var files = asked.Keys.ToDictionary(target => target, _ => new List<string>());
            foreach (WpnRecipient target in asked.Keys) await browser.RequestBrowseAsync(target, token);
            while (asked.Values.Any(IsPendingFinish))
            {
                var (from, path) = await browser.ReadBrowseResultAsync(token);
                if (!asked.TryGetValue(from, out WpnRecipient? target) || IsStaleMember(target)) continue;
                if (path is null)
                {
                    StoreShares(target, [.. files[target]]);
                    finished[target] = 0;
                }
                else if (Path.GetFileName(path.Replace('\\', '/')) is { Length: > 0 } file) files[target].Add(file);
            }
        }

        internal async Task RunFindAsync(string term)
        {
            string[] lines = term.Length == 0
                ? ["Type !find and part of a filename, for example !find FileName."]
                : [.. Find(term).Take(MaxFindLines)];
            if (lines.Length == 0) lines = ["Sorry, I could not find a match for " + term + "."];
            foreach (string line in lines) await session.SendTextAsync(SafeLine(line), token);
        }

        internal string[] Find(string term) => [.. indexed.Where(pair => IsCurrentMember(pair.Key))
            .SelectMany(pair => pair.Value.Where(file => Matches(term, file))
                .Select(file => Clean(pair.Key.Name) + " shares " + file))];

        // Runs while the room does; a member stays moderated until RemoveMember clears the mark.
        internal async Task ApplyPolicyAsync()
        {
            WpnSession? browser = null;
            try
            {
                while (true)
                {
                    foreach (var (user, files) in indexed)
                    {
                        string? file = files.FirstOrDefault(name => blocked.Any(pattern => Matches(pattern, name)));
                        if (file is null || !IsCurrentMember(user) || !IsNotModerated(user)) continue;
                        // The session carries the private warning, so it is connected when first needed.
                        browser ??= await ConnectAsync(token);
                        await ModerateBlockedFileAsync(browser, user, file);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
            }
            finally
            {
                browser?.Dispose();
            }
        }

        private Task<WpnSession> ConnectAsync(CancellationToken cancel) => WpnSession.ConnectAsync(
            Context.settings.PeerCacheHost, Context.settings.PeerCachePort, new WpnRecipient(ownName, 0, 0), cancel);
    }
}
