/*
 * Writes timestamped log records to one file in the data directory and keeps the most recent
 * lines, parsed, in memory for display. Records logged before Initialize wait in a bounded pending
 * list and are written after the session banner once a path is set. Every record goes through
 * WriteRecord, which collapses runs of identical keyed messages under one lock. Append then writes
 * each line, rotates the file at its size cap and feeds Remember. WriteRecord swallows file
 * errors.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Calvomex.ModManager.Services;

public static class Logger
{
    /// <summary>
    /// Guards Pending, Recent, the repeat counters and every file append. Remember and Rotate run
    /// only while a caller holds it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Holds records logged before Initialize sets a path. At MaxPending (200) records, later ones
    /// are dropped until a path exists.
    /// </summary>
    private static readonly List<ICollection<string>> Pending = [];
    private static string? _logPath;
    /// <summary>
    /// Byte count of the current log file. Initialize seeds it from the file size, and it is
    /// compared with MaxBytes (4,194,304 bytes) before every line.
    /// </summary>
    private static long _written;
    /// <summary>
    /// Key of the last written keyed record; _repeats counts the identical ones suppressed since. A
    /// null key never matches, so keyless records always print and end a run.
    /// </summary>
    private static string? _lastKey;
    private static long _repeats;
    private const long MaxBytes = 4L * 1024 * 1024;
    private const int MaxDays = 2;
    private const int MaxPending = 200;
    private const string TimeFormat = "dd.MM.yyyy HH:mm:ss";
    /// <summary>
    /// Parsed copies of the last MaxRecent lines, oldest first, numbered by _sequence, which only
    /// increases.
    /// </summary>
    private static readonly List<LogEntry> Recent = [];
    private const int MaxRecent = 15000;
    private static long _sequence;

    /// <summary>
    /// One parsed log line. Raw is the exact line written; the other fields are best-effort splits
    /// of it.
    /// </summary>
    public sealed class LogEntry
    {
        public long Sequence;
        public string Time = string.Empty;
        public string Level = string.Empty;
        public string Stage = string.Empty;
        public string Text = string.Empty;
        public string Raw = string.Empty;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while logging continues.
    /// </summary>
    public static LogEntry[] Snapshot()
    {
        lock (Sync)
        {
            return Recent.ToArray();
        }
    }

    /// <summary>
    /// Parses a line that was just written to the file.
    /// </summary>
    private static void Remember(string line)
    {
        var entry = new LogEntry { Raw = line, Sequence = ++_sequence, Text = line };
        try
        {
            var close = line.IndexOf(']');
            if (line.StartsWith("[") && close > 0)
            {
                // For "[dd.MM.yyyy HH:mm:ss] ..." the stamp is the bracket content. The date
                // before its last space is cut to five characters with dots turned to dashes,
                // giving "dd-MM HH:mm:ss".
                var stamp = line.Substring(1, close - 1).Trim();
                var space = stamp.LastIndexOf(' ');
                if (space > 0)
                {
                    var date = stamp.Substring(0, space);
                    if (date.Length >= 5) date = date.Substring(0, 5).Replace('.', '-');
                    entry.Time = date + " " + stamp.Substring(space + 1);
                }
                else entry.Time = stamp;
                var rest = line.Substring(close + 1).TrimStart();
                // Format pads the level to five characters and adds two spaces, so "INFO   text"
                // splits at index 4 into Level "INFO" and Text "text". A line with no double
                // space, such as the SESSION banner, keeps an empty Level.
                var gap = rest.IndexOf("  ", System.StringComparison.Ordinal);
                if (gap > 0)
                {
                    entry.Level = rest.Substring(0, gap).Trim();
                    entry.Text = rest.Substring(gap).Trim();
                }
                else entry.Text = rest;
                // Stage records read "STAGE  NAME  detail", so a second double-space split moves
                // NAME into Stage.
                if (entry.Level == "STAGE")
                {
                    var sep = entry.Text.IndexOf("  ", System.StringComparison.Ordinal);
                    if (sep > 0)
                    {
                        entry.Stage = entry.Text.Substring(0, sep).Trim();
                        entry.Text = entry.Text.Substring(sep).Trim();
                    }
                }
            }
            else
            {
                // Lines that don't start with '[' (indented exception or block lines, separators,
                // blank lines) are tagged as continuations of the record above.
                entry.Level = "CONT";
                entry.Text = line.Trim();
            }
        }
        catch { }
        // If parsing fails, the entry is still kept with whatever fields were already set.
        Recent.Add(entry);
        // Entries arrive one at a time, so each overflow removes only the single oldest entry.
        if (Recent.Count > MaxRecent) Recent.RemoveRange(0, Recent.Count - MaxRecent);
    }

    public static string? LogPath => _logPath;

    /// <summary>
    /// Turns "...\Calvomex.WoWsModManager.log" into "...\Calvomex.WoWsModManager.1.log".
    /// </summary>
    public static string? PreviousLogPath => _logPath == null ? null : Path.ChangeExtension(_logPath, ".1.log");

    /// <summary>
    /// Until this runs, WriteRecord only buffers. It resets repeat tracking and keeps counting
    /// bytes from the existing file's size.
    /// </summary>
    public static void Initialize(string dataDirectory)
    {
        try
        {
            _logPath = Path.Combine(dataDirectory, "Calvomex.WoWsModManager.log");
            _lastKey = null;
            _repeats = 0;
            _written = 0;
            try
            {
                if (File.Exists(_logPath)) _written = new FileInfo(_logPath).Length;
            }
            catch { }
            // A file at the size cap, or whose first timestamp is more than MaxDays (2) old, is
            // deleted before the banner is written.
            if (_written >= MaxBytes || TooOld())
                lock (Sync) Rotate();
            // No title and no key: the lines are written unindented and reset repeat tracking. The
            // first empty string gives a blank separator line.
            Block(null, new[]
            {
                "",
                "========================================================",
                "[" + Now() + "] SESSION Calvomex's WoWs Mod Manager " + Assembly.GetExecutingAssembly().GetName().Version!.ToString(3),
                "========================================================",
            });
            // Buffered records are written after the banner, so they appear under this session's
            // header.
            FlushPending();
        }
        catch
        {
            // On failure the logger stays without a path, so later records go back to the pending
            // buffer.
            _logPath = null;
        }
    }

    /// <summary>
    /// Takes the buffer under the lock and writes it afterwards. Each record uses a null key, so
    /// none is merged as a repeat.
    /// </summary>
    private static void FlushPending()
    {
        ICollection<string>[] pending;
        lock (Sync)
        {
            if (Pending.Count == 0) return;
            pending = Pending.ToArray();
            Pending.Clear();
        }
        foreach (var lines in pending) WriteRecord(null, lines);
    }

    /// <summary>
    /// Levels are padded to five characters to line up with ERROR and STAGE.
    /// </summary>
    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    /// <summary>
    /// A null stage becomes "?". The upper-cased stage and the detail are joined by two spaces so
    /// Remember can split them again.
    /// </summary>
    public static void Stage(string stage, string detail) => Write("STAGE", (stage ?? "?").ToUpperInvariant() + "  " + detail);

    public static void Error(string message, System.Exception? exception = null)
    {
        var lines = new List<string> { Format("ERROR", message) };
        if (exception != null)
        {
            try
            {
                foreach (var raw in exception.ToString().Replace("\r\n", "\n").Split('\n'))
                    lines.Add("    " + Safe(raw));
            }
            catch
            {
                lines.Add("    (exception could not be formatted)");
            }
        }
        // The repeat key covers the message and the exception's type and message, but not its
        // stack trace.
        WriteRecord("ERROR|" + message + "|" + exception?.GetType().FullName + "|" + exception?.Message, lines);
    }

    /// <summary>
    /// With a title, the title becomes an INFO line and the lines are indented beneath it. If a
    /// lazy sequence throws while being enumerated, a single note line replaces the rest of the
    /// block.
    /// </summary>
    public static void Block(string? title, IEnumerable<string>? lines)
    {
        var output = new List<string>();
        if (title != null) output.Add(Format("INFO ", title));
        if (lines != null)
        {
            try
            {
                foreach (var line in lines) output.Add(title == null ? Safe(line) : "    " + Safe(line));
            }
            catch (System.Exception ex)
            {
                output.Add("    (block could not be built: " + ex.GetType().Name + ")");
            }
        }
        WriteRecord(null, output);
    }

    private static void Write(string level, string message) => WriteRecord(level + "|" + message, new[] { Format(level, message) });

    private static string Format(string level, string message) => "[" + Now() + "] " + level + "  " + Safe(message);

    private static void WriteRecord(string? key, ICollection<string> lines)
    {
        if (_logPath == null)
        {
            lock (Sync)
            {
                if (Pending.Count < MaxPending) Pending.Add(lines);
            }
            return;
        }
        // Lines appended before an exception stay in the file; the rest of the record is lost.
        try
        {
            lock (Sync)
            {
                if (key != null && key == _lastKey)
                {
                    _repeats++;
                    // Reports a running count at the 10th, 100th and every 1000th repeat. For
                    // example, 3,500 repeats give notices at 10, 100, 1000, 2000 and 3000.
                    if (_repeats == 10 || _repeats == 100 || _repeats % 1000 == 0)
                        Append("[" + Now() + "] WARN   (last message repeated " + _repeats + " times, still repeating)");
                    return;
                }
                // A different record ends the run, and the suppressed count is written as a
                // summary before the new lines.
                FlushRepeats();
                _lastKey = key;
                foreach (var line in lines) Append(line);
            }
        }
        catch { }
    }

    /// <summary>
    /// The total includes repeats already announced by the progress notices in WriteRecord.
    /// </summary>
    private static void FlushRepeats()
    {
        if (_repeats <= 0) return;
        var total = _repeats;
        _repeats = 0;
        Append("[" + Now() + "] INFO   (last message repeated " + total + " more times)");
    }

    /// <summary>
    /// The size cap is checked before writing, so a file can pass MaxBytes by one line. The line is
    /// remembered only after the file write succeeds.
    /// </summary>
    private static void Append(string line)
    {
        if (_written >= MaxBytes) Rotate();
        var text = line + System.Environment.NewLine;
        File.AppendAllText(_logPath!, text, Encoding.UTF8);
        Remember(line);
        // Counts UTF-8 bytes including the newline; "abc" plus "\r\n" adds 5.
        _written += Encoding.UTF8.GetByteCount(text);
    }

    /// <summary>
    /// Deletes both the current and the .1.log file. The byte count resets in finally even if a
    /// deletion fails.
    /// </summary>
    private static void Rotate()
    {
        try
        {
            if (_logPath != null && File.Exists(_logPath)) File.Delete(_logPath);
            var previous = PreviousLogPath;
            if (previous != null && File.Exists(previous)) File.Delete(previous);
        }
        catch { }
        finally
        {
            _written = 0;
        }
    }

    /// <summary>
    /// Any doubt (no file, no timestamp, an error) returns false, so it never causes a deletion.
    /// </summary>
    private static bool TooOld()
    {
        try
        {
            if (_logPath == null || !File.Exists(_logPath)) return false;
            var first = FirstTimestamp(_logPath);
            return first != null && System.DateTime.Now - first.Value > System.TimeSpan.FromDays(MaxDays);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads at most eight lines. The banner's timestamped line is third, after a blank line and a
    /// separator.
    /// </summary>
    private static System.DateTime? FirstTimestamp(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            for (var i = 0; i < 8; i++)
            {
                var line = reader.ReadLine();
                if (line == null) return null;
                var close = line.IndexOf(']');
                if (line.Length >= 2 && line[0] == '[' && close >= 2
                    && System.DateTime.TryParseExact(line.Substring(1, close - 1), TimeFormat,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    return parsed;
            }
        }
        catch { }
        return null;
    }

    private static string Now() => System.DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps each value on one physical line. CR and LF each become " | " ("a\r\nb" gives "a |  |
    /// b"), tabs become four spaces, and other control characters become "?".
    /// </summary>
    private static string Safe(string? message)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;
        var builder = new StringBuilder(message!.Length);
        foreach (var c in message)
        {
            if (c == '\r' || c == '\n') builder.Append(" | ");
            else if (c == '\t') builder.Append("    ");
            else if (char.IsControl(c)) builder.Append('?');
            else builder.Append(c);
        }
        return builder.ToString();
    }
}
