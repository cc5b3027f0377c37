/*
 * Either runs SelfTest.RunAsync alone, or parses the settings file named by the first argument and
 * runs SearchBot.RunAsync for every chosen room at once. The rooms share one Configuration and one
 * cancellation source that Ctrl+C trips. The exit code is 0 on success, 1 when setup or any room
 * fails, and 2 when no argument is given.
 */
namespace MxSeek;

// Starts the self-test, or joins the chosen rooms of a settings file, one SearchBot run each.
internal static class Program
{
    internal static async Task<int> Main(string[] args)
    {
        // The list pattern matches only a lone argument, so "--self-test" followed by anything
        // else is read as a settings path.
        if (args is ["--self-test"])
        {
            try
            {
                await SelfTest.RunAsync();
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
        }
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: MxSeek <settings file> [room label ...] | --self-test");
            return 2;
        }
        Configuration settings;
        // Only file and format errors become exit code 1 here; any other exception escapes Main.
        try
        {
            settings = RoomSettings.Parse(File.ReadAllLines(args[0]));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
        // Labels choose rooms; without them every room with AutoJoin = Yes is joined.
        RoomProfile[] rooms = [.. settings.Rooms.Where(room => args.Length > 1 ? args[1..].Contains(room.Label) : room.AutoJoin)];
        if (rooms.Length == 0)
        {
            Console.Error.WriteLine("No room of " + args[0] + " is chosen.");
            return 1;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, press) =>
        {
            // Cancelling the key press keeps the process alive, so each room can end through the
            // token.
            press.Cancel = true;
            stop.Cancel();
        };
        bool[] failed = await Task.WhenAll(rooms.Select(async room =>
        {
            void Log(string line) => Console.WriteLine($"[{room.Label}] {line}");
            try
            {
                await SearchBot.RunAsync(room, settings, Log, stop.Token);
                return false;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Cancellation counts as success only when this token asked for it; any other
                // OperationCanceledException reaches the catch below as a failure.
                return false;
            }
            catch (Exception error)
            {
                Log(error.Message);
                return true;
            }
        }));
        return failed.Contains(true) ? 1 : 0;
    }
}
