/*
 * Defines the shape of one saved download in the history file.
 */
namespace UDM.App;

internal sealed record DownloadHistoryRecord(
    string FilePath,
    int Priority,
    long DownloadedBytes,
    long TotalBytes,
    double ProgressPercent,
    string? Status);
