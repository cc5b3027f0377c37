// Stand-in for the Aimx chat helpers: WinMX usernames, colour codes in chat text, and reading
// public chat lines.
using System.Text.RegularExpressions;
using WinMX.Core;

namespace Aimx;

public static class ChatUsername
{
    // A room shows a name with a three-digit and a five-digit suffix, such as "Name001_12345".
    public static string ForLogin(string name) => $"{name}{Random.Shared.Next(1000):D3}_{Random.Shared.Next(100000):D5}";

    public static string ScreenName(string username) => Regex.Replace(username, @"\d{3}_\d{5}$", "");
}

public sealed record ColourRun(int Colour, string Text);

public static class ChatColours
{
    // "#c" and a number and "#" start a run in that colour; text before the first code has colour 0.
    public static ColourRun[] Parse(string text)
    {
        string[] parts = Regex.Split(text, @"#c(\d{1,3})#");
        return [new(0, parts[0]), .. Enumerable.Range(0, parts.Length / 2)
            .Select(i => new ColourRun(int.Parse(parts[2 * i + 1]), parts[2 * i + 2]))];
    }
}

// Keeps who is in the room, and reads a public chat line of one of them as its speaker and its
// text without colour codes.
public sealed class ChatInput
{
    private readonly HashSet<string> present = new(StringComparer.OrdinalIgnoreCase);

    public void Observe(RoomMessage message)
    {
        if (message.User is not { } user) return;
        if (message.Type == 115) present.Remove(user.Name);
        else if (message.Type is >= 110 and <= 117) present.Add(user.Name);
    }

    public (string Username, string Command)? Read(RoomMessage message) =>
        message is { Type: 201, User: { } user } && present.Contains(user.Name)
            ? (user.Name, string.Concat(ChatColours.Parse(message.Text).Select(run => run.Text)).Trim())
            : null;
}
