using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.ViewModels;

public class DebugViewModel : ObservableObject
{
    private readonly DispatcherTimer _timer;
    private long _lastSeen;
    private long _clearedBefore;
    private const int MinSearch = 2;

    // Match cache: the rows the current search hits, in display order. Rebuilt only when the rows or
    // _search change.
    private List<int> _matches;
    private string _matchesFor;

    private readonly DateTime _startedAt = DateTime.Now;
    private readonly List<Logger.LogEntry> _all = new();

    public DebugViewModel()
    {
        Rows.CollectionChanged += (_, _) => _matches = null;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Pull();
        _timer.Start();

        Pull();
    }

    public DebugRows Rows { get; } = new();

    private string _filter = "all";
    public string Filter
    {
        get => _filter;
        set
        {
            if (!Set(ref _filter, value)) return;
            OnPropertyChanged(nameof(IsAll));
            OnPropertyChanged(nameof(IsDownload));
            OnPropertyChanged(nameof(IsInstall));
            OnPropertyChanged(nameof(IsPatch));
            OnPropertyChanged(nameof(IsErrors));
            Rebuild();
        }
    }

    public bool IsAll => _filter == "all";
    public bool IsDownload => _filter == "download";
    public bool IsInstall => _filter == "install";
    public bool IsPatch => _filter == "patch";
    public bool IsErrors => _filter == "errors";

    public RelayCommand ShowAllCommand => new(_ => Filter = "all");
    public RelayCommand ShowDownloadCommand => new(_ => Filter = "download");
    public RelayCommand ShowInstallCommand => new(_ => Filter = "install");
    public RelayCommand ShowPatchCommand => new(_ => Filter = "patch");
    public RelayCommand ShowErrorsCommand => new(_ => Filter = "errors");

    private string _search = string.Empty;
    public string Search
    {
        get => _search;
        set
        {
            var previous = _search ?? string.Empty;
            if (!Set(ref _search, value)) return;

            // Clearing a non-trivial search tells the view to reset.
            if (previous.Length >= MinSearch && _search.Length == 0) Cleared?.Invoke();

            RestartMatches();
        }
    }

    // Every row whose raw text contains the search, in the list's display order. Only searches of at
    // least two characters match anything. Cached until the query or the rows change.
    private List<int> MatchRows()
    {
        if (_matches != null && _matchesFor == _search) return _matches;

        var found = new List<int>();
        if (_search.Length >= MinSearch)
            for (var row = 0; row < Rows.Count; row++)
                if (Rows[row].Raw.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(row);

        _matches = found;
        _matchesFor = _search;
        return found;
    }

    public int MatchCount => MatchRows().Count;
    public bool HasMatches => MatchCount > 0;

    // The "2 / 14" readout, or "no matches" when nothing is found.
    public bool HasSearch => _search.Length >= MinSearch;
    public string MatchLabel
    {
        get
        {
            if (_search.Length < MinSearch) return string.Empty;
            var count = MatchCount;
            return count == 0 ? Loc("Debug.NoMatches", "no matches") : $"{_matchIndex + 1} / {count}";
        }
    }

    public RelayCommand NextMatchCommand => new(_ => Step(1));
    public RelayCommand PreviousMatchCommand => new(_ => Step(-1));

    private int _matchIndex = -1;

    private void Step(int direction)
    {
        var count = MatchCount;
        if (count == 0) return;

        _matchIndex = ((_matchIndex + direction) % count + count) % count;
        AnnounceMatches();
        RequestJump();
    }

    private void AnnounceMatches()
    {
        OnPropertyChanged(nameof(MatchCount));
        OnPropertyChanged(nameof(HasMatches));
        OnPropertyChanged(nameof(HasSearch));
        OnPropertyChanged(nameof(MatchLabel));
    }

    /// <summary>Raised with the row index to scroll into view; the view makes it visible.</summary>
    public event Action<int>? JumpRequested;

    /// <summary>Raised when a search is cleared.</summary>
    public event Action? Cleared;

    /// <summary>The row index the window is currently showing as a single match; -1 for none.</summary>
    public int ShownRow { get; private set; } = -1;

    private void RequestJump()
    {
        var matches = MatchRows();
        if (matches.Count == 0 || _matchIndex < 0 || _matchIndex >= matches.Count)
        {
            ShownRow = -1;
            return;
        }

        ShownRow = matches[_matchIndex];
        JumpRequested?.Invoke(ShownRow);
    }

    private int _errorCount;

    /// <summary>
    /// When on (a normal open), the log jumps back to the bottom; a jump asks for turned-off so
    /// the scroll target survives the rebuild.
    /// </summary>
    public bool ResetScrollOnRebuild { get; set; } = true;

    public int ErrorCount
    {
        get => _errorCount;
        private set { if (Set(ref _errorCount, value)) OnPropertyChanged(nameof(HasErrors)); }
    }

    public bool HasErrors => _errorCount > 0;

    private string _summary = string.Empty;

    /// <summary>One muted line: how long this session ran and how much it downloaded.</summary>
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public RelayCommand ClearCommand => new(_ => Clear());
    public RelayCommand CopyCommand => new(_ => Copy());

    private void Pull()
    {
        var fresh = Logger.Snapshot().Where(entry => entry.Sequence > _lastSeen).ToArray();
        if (fresh.Length > 0)
        {
            _lastSeen = fresh[fresh.Length - 1].Sequence;
            _all.AddRange(fresh);

            Rows.AddRange(fresh.Where(Matches).Select(entry => new DebugRow(entry)).ToList());
            Trim();

            if (_search.Length > 0) AnnounceMatches();
        }

        ErrorCount = _all.Count(entry => entry.Sequence > _clearedBefore && IsError(entry));
        UpdateSummary();
    }

    internal static bool IsError(Logger.LogEntry entry)
        => entry.Level == "ERROR" || entry.Stage is "FAIL" or "PATCHFAIL" or "PATCHGATE";

    // Stage names that belong to each filter, where the log's own words differ from its meaning.
    // "install" carries the whole mod pipeline down to VERIFY, plus the CLIENT and WGC pings about
    // the game client. The patch bucket names every PATCH* stage explicitly.
    private static readonly Dictionary<string, string[]> Buckets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["download"] = ["DOWNLOAD", "CACHE"],
        ["install"] = ["BEGIN", "PLAN", "PREFLIGHT", "EXTRACT", "WRITE", "VERIFY", "OK",
                       "RESTORE", "IMPORT", "CLIENT", "WGC"],
        ["patch"] = ["PATCH", "PATCHBASE", "PATCHPLAN", "PATCHDIFF", "PATCHSKIP", "PATCHWARN", "ACTION"],
    };

    private bool Matches(Logger.LogEntry entry)
    {
        if (entry.Sequence <= _clearedBefore) return false;

        if (_filter == "errors") return IsError(entry);
        if (_filter == "all") return true;
        return Buckets.TryGetValue(_filter, out var stages) && stages.Contains(entry.Stage, StringComparer.OrdinalIgnoreCase);
    }

    // Re-derive the rows from the retained history for the current filter.
    private void Rebuild()
    {
        var rows = _all.Where(Matches).Select(entry => new DebugRow(entry)).ToList();
        if (rows.Count > MaxRows) rows.RemoveRange(0, rows.Count - MaxRows);
        Rows.ReplaceAll(rows);
        RestartMatches();
    }

    // A new search, or rows replaced under it: start again from the newest match.
    private void RestartMatches()
    {
        _matchIndex = MatchCount - 1;   // newest match, i.e. the last row containing it
        AnnounceMatches();
        RequestJump();
    }

    // Cap what one window keeps in the collection (the file log keeps everything anyway).
    private const int MaxRows = 15000;
    private const int TrimBlock = 1000;

    private void Trim()
    {
        if (Rows.Count <= MaxRows + TrimBlock) return;
        Rows.ReplaceAll(Rows.Skip(Rows.Count - MaxRows).ToList());
    }

    private void UpdateSummary()
    {
        var elapsed = DateTime.Now - _startedAt;
        var time = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes:00}m"
            : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds:00}s";

        var total = _all.Count(entry => entry.Sequence > _clearedBefore);
        var matching = _all.Count(Matches);

        var parts = new List<string>
        {
            Loc("Debug.SummarySession", "session {0}").Replace("{0}", time),
            Loc("Debug.SummaryDownloaded", "downloaded {0}").Replace("{0}", Downloader.FormatSize(Downloader.SessionBytes)),
        };

        parts.Add(Rows.Count < matching
            ? Loc("Debug.SummaryTrimmed", "showing the last {0} of {1} entries")
                .Replace("{0}", Rows.Count.ToString()).Replace("{1}", matching.ToString())
            : Loc("Debug.SummaryEntries", "{0} entries").Replace("{0}", total.ToString()));
        if (ErrorCount > 0) parts.Add(Loc("Debug.SummaryErrors", "{0} error(s)").Replace("{0}", ErrorCount.ToString()));

        Summary = string.Join("     ", parts);
    }

    private void Clear()
    {
        _clearedBefore = _lastSeen;
        Rows.Clear();
        RestartMatches();
        ErrorCount = 0;
        UpdateSummary();
    }

    // Everything currently shown, plain text, for a report: the same shape as the log files.
    private void Copy()
    {
        try
        {
            var lines = new System.Text.StringBuilder();
            foreach (var row in Rows) lines.AppendLine(row.Raw);
            if (lines.Length == 0) return;

            Clipboard.SetText(lines.ToString());
        }
        catch (Exception ex)
        {
            Logger.Error("Copying the debug log failed", ex);
        }
    }

    private static string Loc(string key, string fallback)
    {
        try { return Application.Current?.TryFindResource(key) is string text ? text : fallback; }
        catch { return fallback; }
    }
}

public class DebugRows : System.Collections.ObjectModel.ObservableCollection<DebugRow>
{
    // One refresh per pull instead of one CollectionChanged (and one full re-measure) per row.
    public void ReplaceAll(IEnumerable<DebugRow> rows)
    {
        Items.Clear();
        foreach (var row in rows) Items.Add(row);
        Announce(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    public void AddRange(IList<DebugRow> rows)
    {
        if (rows == null || rows.Count == 0) return;

        var first = Items.Count;
        foreach (var row in rows) Items.Add(row);
        Announce(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Add, (System.Collections.IList)rows, first));
    }

    private void Announce(System.Collections.Specialized.NotifyCollectionChangedEventArgs change)
    {
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(change);
    }
}

/// <summary>One line of the debug log view: the log entry's text with the kind that colours it.</summary>
public sealed class DebugRow
{
    public DebugRow(Logger.LogEntry entry)
    {
        Raw = entry.Raw ?? string.Empty;
        Time = entry.Time ?? string.Empty;
        Text = (string.IsNullOrEmpty(entry.Stage) ? "" : entry.Stage + "  ") + (entry.Text ?? string.Empty);
        Kind = DebugViewModel.IsError(entry) ? "error"
            : entry.Level == "WARN" || entry.Stage == "PATCHWARN" ? "warn"
            : entry.Stage == "OK" ? "done"
            : entry.Level == "STAGE" ? "step"
            : "info";
    }

    public string Raw { get; }
    public string Time { get; }
    public string Text { get; }
    public string Kind { get; }
}
