using System.IO;
using System.Text;

namespace AlreDex.Desktop.Services;

/// <summary>
/// Bounded, after-the-fact proof. A failure that happens while nothing is watching is lost,
/// unless it was written down. Repeats of the same message are throttled.
/// </summary>
public static class AppLog
{
    private const int RetentionDays = 14;

    private static readonly string Directory_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyraLia", "logs");

    private static readonly object Gate = new();
    private static bool _prepared;

    public static string LogDirectory => Directory_;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                var now = DateTime.Now;
                // Throttling is per exact message text, so messages with varying details are never
                // suppressed by this check.
                if (LastWritten.TryGetValue(message, out var last) && now - last < RepeatInterval)
                {
                    return; // a fault in a hot loop must not become a log in a hot loop
                }
                // Over 512 distinct messages the whole map is cleared, which lets throttled
                // messages through once again rather than growing without limit.
                if (LastWritten.Count > 512) LastWritten.Clear();
                LastWritten[message] = now;

                PrepareOnce();
                // The file name uses local time, so each local day gets its own file; the appends
                // are serialized by the lock.
                File.AppendAllText(
                    Path.Combine(Directory_, $"app-{now:yyyyMMdd}.log"),
                    $"{now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never be the thing that breaks the app.
        }
    }

    private static void PrepareOnce()
    {
        if (_prepared) return;
        // The flag is set before the work, so a failure creating or pruning runs only once per
        // process; later writes still try to append.
        _prepared = true;
        Directory.CreateDirectory(Directory_);

        // Pruning goes by last write time, not by the date in the name, and only at first write,
        // so a long-running process does not prune again.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in new DirectoryInfo(Directory_).GetFiles("app-*.log")
                     .Where(f => f.LastWriteTime < cutoff))
        {
            file.Delete();
        }
    }

    private static readonly TimeSpan RepeatInterval = TimeSpan.FromSeconds(30);
    private static readonly Dictionary<string, DateTime> LastWritten = new();
}

/// <summary>
/// What an enumerable device looked like once it was identified — the fingerprint of the
/// thing, which the remembered name can legitimately differ from.
/// <see cref="Kind"/> makes that difference explainable.
/// </summary>
public sealed record DeviceSignal(string Kind, string Hash);
