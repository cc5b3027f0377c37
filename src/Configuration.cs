/*
 * Holds the settings as immutable records: an array of room profiles plus the peer cache hosts and
 * port.
 */
using System.Text.Json;
using WinMX;

namespace MxSeek;

/// <summary>
/// Only Label and Address lack defaults; BlockedPatterns defaults to null, not an empty array.
/// </summary>
internal sealed record RoomProfile(
    string Label,
    string Address,
    bool AutoJoin = false,
    string Name = "MX Seek",
    string? LoginName = null,
    string? LoginKeyEnvironment = null,
    string? RoomPasswordEnvironment = null,
    string Greeting = "Hello, I'm MX Seek. I search files shared by people in this room. Type !find followed by part of the filename, for example !find FileName.",
    string[]? BlockedPatterns = null,
    string BlockedAction = "Off",
    string? BlockedWarning = null);

/// <summary>
/// The default PeerCacheHost is one comma-separated string of three hosts, beside a single default
/// port.
/// </summary>
internal sealed record Configuration(
    RoomProfile[] Rooms,
    string PeerCacheHost = "caches.winmx4u.com,caches.rapsmx.com,caches.winmxcache.com",
    int PeerCachePort = 7950);
