using System.Text.Json;

namespace UDM.App;

/// <summary>
/// Keeps the download list as a JSON array of history records. Records hold no URL, so restored
/// items come back with an empty one.
/// </summary>
internal sealed class DownloadHistoryStore(string path)
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UDM", "history.json");

    public List<DownloadItem> Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<DownloadHistoryRecord[]>(File.ReadAllText(path))!.Select(record => new DownloadItem(record)).ToList()
        : [];

    public void Save(IEnumerable<DownloadItem> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(items.Select(item => new DownloadHistoryRecord(
            item.FilePath, (int)item.Priority, item.DownloadedBytes, item.TotalBytes, item.ProgressPercent, item.Status))));
    }
}
