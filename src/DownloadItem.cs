/*
 * Holds the observable state of one download for data binding: status, byte counts, speed,
 * priority and whether a completed file still exists. Every property setter goes through SetField,
 * and some also raise change events for the text properties derived from them, so bound views
 * refresh together. The item also stores a single server validator, either a strong entity tag or
 * a last-modified date, which it applies as If-Range on resumed requests and checks against
 * responses. Speed comes from SampleSpeed, which is called repeatedly after ResetSpeedSample and
 * keeps an exponentially smoothed rate.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UDM.App;

public sealed class DownloadItem : INotifyPropertyChanged
{
    /// <summary>
    /// Statuses are plain strings that are compared literally elsewhere in this class, so
    /// "Pausing…" must keep its ellipsis character to match.
    /// </summary>
    private string _status = "Queued";
    private long _downloadedBytes;
    private long _totalBytes;
    private double _progressPercent;
    private long _speedBytesPerSecond;
    private DownloadPriority _priority = DownloadPriority.Normal;
    /// <summary>
    /// The baseline byte count and Stopwatch timestamp that the next speed sample is measured
    /// against.
    /// </summary>
    private long _lastSpeedSampleBytes;
    private long _lastSpeedSampleTimestamp;
    private bool _hasSpeedBaseline;
    /// <summary>
    /// Tells SampleSpeed whether the first sample after a baseline should be taken as-is instead of
    /// blended into SpeedBytesPerSecond.
    /// </summary>
    private bool _hasSmoothedSpeed;
    private bool _fileRemoved;
    /// <summary>
    /// SetValidator keeps at most one of _entityTag and _lastModified non-null.
    /// </summary>
    private string? _entityTag;
    private DateTimeOffset? _lastModified;

    public DownloadItem(string url, string filePath, int connectionsPerDownload)
    {
        Url = url;
        FilePath = filePath;
        ConnectionsPerDownload = connectionsPerDownload;
        // A fresh GUID makes each item's partial path unique, so two items targeting the same file
        // never share temporary data; segment paths are built from this path.
        PartialPath = filePath + ".udm-partial-" + Guid.NewGuid().ToString("N");
        FileName = Path.GetFileName(filePath);
        Category = GetCategory(Path.GetExtension(filePath));
        Id = Guid.NewGuid();
    }

    /// <summary>
    /// Restores an item from history with an empty URL and 4 connections; the numeric priority is
    /// applied only if it names a defined DownloadPriority, otherwise it stays Normal.
    /// </summary>
    internal DownloadItem(DownloadHistoryRecord record) : this("", record.FilePath, 4)
    {
        if (Enum.IsDefined(typeof(DownloadPriority), record.Priority))
            Priority = (DownloadPriority)record.Priority;
        DownloadedBytes = Math.Max(0, record.DownloadedBytes);
        TotalBytes = Math.Max(0, record.TotalBytes);
        ProgressPercent = double.IsFinite(record.ProgressPercent) ? Math.Clamp(record.ProgressPercent, 0, 100) : 0;
        var storedStatus = record.Status ?? "";
        // Only Completed, Cancelled and "Failed:…" survive a reload; any other stored status, such
        // as a download that was in progress, becomes Interrupted because nothing is transferring
        // anymore.
        Status = storedStatus is "Completed" or "Cancelled" || storedStatus.StartsWith("Failed:", StringComparison.Ordinal)
            ? storedStatus
            : "Interrupted";
        RefreshFileState();
    }

    public Guid Id { get; }
    public string Url { get; }
    public string FilePath { get; }
    public string PartialPath { get; }
    public int ConnectionsPerDownload { get; }
    public string FileName { get; }
    public string Category { get; }
    public string FileStateText => _fileRemoved ? "Removed" : "";
    public bool FileIsRemoved => _fileRemoved;
    /// <summary>
    /// D2 pads the index to two digits: index 3 gives ".segment-03", while index 100 gives
    /// ".segment-100".
    /// </summary>
    internal string GetSegmentPartialPath(int index) => $"{PartialPath}.segment-{index:D2}";
    public static IReadOnlyList<DownloadPriority> PriorityLevels { get; } = Enum.GetValues<DownloadPriority>();
    public DownloadPriority Priority { get => _priority; set => SetField(ref _priority, value); }
    public bool PauseRequested { get; set; }
    public bool CancelRequested { get; set; }
    public CancellationTokenSource? Cancellation { get; set; }

    public string Status
    {
        get => _status;
        set
        {
            // SetField returns false for an unchanged value, so the dependent notifications and
            // the file check run only on a real status change.
            if (!SetField(ref _status, value)) return;
            OnPropertyChanged(nameof(StatusShort));
            OnPropertyChanged(nameof(EtaText));
            OnPropertyChanged(nameof(SpeedText));
            RefreshFileState();
        }
    }

    public string StatusShort => Status.StartsWith("Failed:", StringComparison.Ordinal) ? "Failed" : Status;

    internal bool MatchesValidator(string? entityTag, DateTimeOffset? lastModified)
    {
        // A stored entity tag takes precedence and must match ordinally; otherwise the
        // last-modified dates must be equal, and with neither stored the result is false.
        if (!string.IsNullOrWhiteSpace(_entityTag))
            return string.Equals(_entityTag, entityTag, StringComparison.Ordinal);
        return _lastModified is not null && lastModified == _lastModified;
    }

    internal bool ResponseMatchesValidator(HttpResponseMessage response)
    {
        if (!string.IsNullOrWhiteSpace(_entityTag))
            return string.Equals(_entityTag, response.Headers.ETag?.ToString(), StringComparison.Ordinal);
        return _lastModified is not null && response.Content.Headers.LastModified == _lastModified;
    }

    internal void SetValidator(string? entityTag, DateTimeOffset? lastModified)
    {
        // Weak tags beginning with "W/" are dropped because If-Range only accepts strong entity
        // tags.
        _entityTag = string.IsNullOrWhiteSpace(entityTag) || entityTag.StartsWith("W/", StringComparison.OrdinalIgnoreCase)
            ? null : entityTag;
        // The date is kept only when no usable tag remains, which preserves the one-validator
        // rule.
        _lastModified = _entityTag is null ? lastModified : null;
    }

    internal void ApplyIfRange(HttpRequestMessage request)
    {
        // A stored tag that fails to parse adds no header, because _lastModified is always null
        // while a tag is stored.
        if (!string.IsNullOrWhiteSpace(_entityTag) &&
            EntityTagHeaderValue.TryParse(_entityTag, out var entityTag))
            request.Headers.IfRange = new RangeConditionHeaderValue(entityTag);
        else if (_lastModified is { } lastModified)
            request.Headers.IfRange = new RangeConditionHeaderValue(lastModified);
    }

    public long DownloadedBytes
    {
        get => _downloadedBytes;
        set { if (SetField(ref _downloadedBytes, value)) { OnPropertyChanged(nameof(ProgressText)); OnPropertyChanged(nameof(EtaText)); } }
    }

    public long TotalBytes
    {
        get => _totalBytes;
        set { if (SetField(ref _totalBytes, value)) { OnPropertyChanged(nameof(ProgressText)); OnPropertyChanged(nameof(EtaText)); } }
    }

    public double ProgressPercent { get => _progressPercent; set => SetField(ref _progressPercent, value); }
    public long SpeedBytesPerSecond
    {
        get => _speedBytesPerSecond;
        set { if (SetField(ref _speedBytesPerSecond, value)) { OnPropertyChanged(nameof(SpeedText)); OnPropertyChanged(nameof(EtaText)); } }
    }

    public string ProgressText => TotalBytes > 0
        ? $"{FormatBytes(DownloadedBytes)} / {FormatBytes(TotalBytes)}"
        : $"{FormatBytes(DownloadedBytes)} downloaded";

    public string SpeedText => Status == "Completed" ? "Completed" : $"{FormatBytes(SpeedBytesPerSecond)}/s";

    public string EtaText
    {
        get
        {
            if (Status == "Completed")
                return "ETA: done";
            if (Status is "Paused" or "Pausing…")
                return "ETA: paused";
            if (Status == "Queued")
                return "ETA: queued";
            if (Status is "Cancelled" or "Interrupted" || Status.StartsWith("Failed:", StringComparison.Ordinal))
                return "ETA: unavailable";
            if (TotalBytes <= 0)
                return "ETA: unknown";
            if (SpeedBytesPerSecond <= 0)
                return "ETA: calculating…";

            // Example: 10,000,000 total, 4,000,000 downloaded at 200,000 B/s leaves 30 seconds,
            // shown as "0:30"; 90,000 seconds would show "1d 01:00:00".
            var remaining = TimeSpan.FromSeconds(
                (double)Math.Max(0, TotalBytes - DownloadedBytes) / SpeedBytesPerSecond);
            var formatted = remaining.TotalDays >= 1
                ? $"{(int)remaining.TotalDays}d {remaining:hh\\:mm\\:ss}"
                : remaining.TotalHours >= 1
                    ? $"{remaining:h\\:mm\\:ss}"
                    : $"{remaining:m\\:ss}";

            return $"ETA: {formatted}";
        }
    }

    /// <summary>
    /// Starts a fresh measurement from the current byte count, so bytes received before this call
    /// never count toward the speed.
    /// </summary>
    public void ResetSpeedSample()
    {
        _lastSpeedSampleBytes = DownloadedBytes;
        _lastSpeedSampleTimestamp = Stopwatch.GetTimestamp();
        _hasSpeedBaseline = true;
        _hasSmoothedSpeed = false;
        SpeedBytesPerSecond = 0;
    }

    public void UpdateProgress(long downloadedBytes, long totalBytes)
    {
        DownloadedBytes = downloadedBytes;
        TotalBytes = totalBytes;
    }

    internal void RefreshFileState()
    {
        var removed = Status == "Completed" && !File.Exists(FilePath);
        if (_fileRemoved == removed) return;
        _fileRemoved = removed;
        OnPropertyChanged(nameof(FileStateText));
        OnPropertyChanged(nameof(FileIsRemoved));
    }

    public void SampleSpeed()
    {
        var now = Stopwatch.GetTimestamp();
        // The first call after construction only records a baseline, because a rate needs two
        // points in time.
        if (!_hasSpeedBaseline)
        {
            _lastSpeedSampleBytes = DownloadedBytes;
            _lastSpeedSampleTimestamp = now;
            _hasSpeedBaseline = true;
            return;
        }
        var elapsedSeconds = (double)(now - _lastSpeedSampleTimestamp) / Stopwatch.Frequency;
        // Calls less than 0.4 seconds apart leave both the speed and the baseline unchanged, so
        // short intervals do not produce noisy rates.
        if (elapsedSeconds >= 0.4)
        {
            var downloaded = DownloadedBytes;
            // Clamped at zero so a smaller byte count than the baseline never yields a negative
            // rate.
            var instantaneous = Math.Max(0, (downloaded - _lastSpeedSampleBytes) / elapsedSeconds);
            // Longer intervals weigh the new reading more: 0.5 seconds gives about 0.22 and 2
            // seconds about 0.63. With 1000 B/s smoothed and 2000 B/s measured over 0.5 seconds,
            // the result is about 1221 B/s.
            var weight = 1 - Math.Exp(-elapsedSeconds / 2);
            var smoothed = _hasSmoothedSpeed ? SpeedBytesPerSecond + (instantaneous - SpeedBytesPerSecond) * weight : instantaneous;
            // After at least 2 seconds with no new bytes, the speed drops straight to zero instead
            // of decaying slowly.
            SpeedBytesPerSecond = elapsedSeconds >= 2 && instantaneous == 0 ? 0 : Math.Max(0, (long)smoothed);
            _hasSmoothedSpeed = true;
            _lastSpeedSampleBytes = downloaded;
            _lastSpeedSampleTimestamp = now;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed, letting callers raise extra notifications only when it
    /// did.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Matching is case-insensitive, and the extension includes its leading dot; an empty extension
    /// falls to "Other".
    /// </summary>
    internal static string GetCategory(string extension) => extension.ToLowerInvariant() switch
    {
        ".pdf" or ".doc" or ".txt" or ".ppt" or ".xls" or ".docx" or ".xlsx" or ".pptx" => "Document",
        ".mp3" or ".wav" or ".m4a" or ".flac" or ".aac" => "Music",
        ".mp4" or ".mkv" or ".avi" or ".mov" or ".webm" => "Video",
        ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "Compressed",
        ".exe" or ".msi" or ".msix" or ".apk" => "Application",
        _ => "Other"
    };

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached: 1536 gives
    /// "1.5 KB", and anything beyond terabytes stays in "TB". Negative values are shown as "0 B".
    /// </summary>
    private static string FormatBytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double number = Math.Max(0, value);
        var unit = 0;
        while (number >= 1024 && unit < units.Length - 1)
        {
            number /= 1024;
            unit++;
        }

        return $"{number:0.#} {units[unit]}";
    }
}
