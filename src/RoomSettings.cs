/*
 * Parses the lines in one pass, rebuilding the immutable Configuration and RoomProfile records
 * with `with` for every key. A repeated key therefore overwrites the earlier one, except
 * BlockedPattern, which appends. Every mistake becomes an InvalidDataException naming the 1-based
 * line, and nothing is returned until the whole file is accepted.
 */
namespace MxSeek;

/// <summary>
/// Reads the plain-text settings: "Key = Value" lines, PeerCacheHost and PeerCachePort before the
/// first [Room], then a [Room] section per room whose keys are the RoomProfile members.
/// </summary>
internal static class RoomSettings
{
    internal static Configuration Parse(string[] lines)
    {
        var settings = new Configuration([]);
        // The line of each [Room] header is kept, so a room lacking Label or Address is reported
        // at its header rather than at its last key.
        var rooms = new List<(int Line, RoomProfile Room)>();
        for (int number = 1; number <= lines.Length; number++)
        {
            string line = lines[number - 1].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line == "[Room]")
            {
                // Label and Address have no default; the check after the loop refuses a room without them.
                rooms.Add((number, new RoomProfile(null!, null!)));
                continue;
            }
            int equals = line.IndexOf('=');
            // A result of -1 means no '=' and 0 means an empty key; both are refused.
            if (equals < 1) throw Refuse(number, "is no setting");
            string key = line[..equals].Trim();
            // A blank value becomes null. For PeerCachePort that fails TryParse, for Label or
            // Address it leaves the room incomplete, and for LoginName and the environment keys it
            // means unset.
            string? value = line[(equals + 1)..].Trim() is { Length: > 0 } text ? text : null;
            if (rooms.Count == 0)
            {
                settings = key switch
                {
                    "PeerCacheHost" => settings with { PeerCacheHost = value! },
                    "PeerCachePort" => settings with
                    {
                        PeerCachePort = int.TryParse(value, out int port) ? port : throw Refuse(number, "needs a port number")
                    },
                    _ => throw Refuse(number, "has an unknown key before the first [Room]")
                };
                continue;
            }
            // Keys always go to the most recently opened room; the tuple is replaced because the
            // record cannot be changed in place.
            RoomProfile room = rooms[^1].Room;
            rooms[^1] = (rooms[^1].Line, key switch
            {
                "Label" => room with { Label = value! },
                "Address" => room with { Address = value! },
                "AutoJoin" => room with
                {
                    AutoJoin = value switch { "Yes" => true, "No" => false, _ => throw Refuse(number, "needs Yes or No") }
                },
                "Name" => room with { Name = value! },
                "LoginName" => room with { LoginName = value },
                "LoginKeyEnvironment" => room with { LoginKeyEnvironment = value },
                "RoomPasswordEnvironment" => room with { RoomPasswordEnvironment = value },
                "Greeting" => room with { Greeting = value! },
                // An empty pattern is kept, so that RunAsync refuses it rather than skipping it.
                "BlockedPattern" => room with { BlockedPatterns = [.. room.BlockedPatterns ?? [], value ?? ""] },
                "BlockedAction" => room with { BlockedAction = value! },
                "BlockedWarning" => room with { BlockedWarning = value },
                _ => throw Refuse(number, "has an unknown room key")
            });
        }
        // Checked only after the loop, so within a section Label and Address may come in any order
        // or after other keys.
        foreach (var (line, room) in rooms)
        {
            if (room.Label is null || room.Address is null)
                throw Refuse(line, "starts a room without Label or Address");
        }
        return settings with { Rooms = [.. rooms.Select(entry => entry.Room)] };
    }

    /// <summary>
    /// Returns rather than throws, so it can sit in throw expressions inside the switch arms.
    /// </summary>
    private static InvalidDataException Refuse(int line, string problem) => new($"Settings line {line} {problem}.");
}
