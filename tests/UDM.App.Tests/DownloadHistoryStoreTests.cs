/*
 * Saves items of several statuses through the store, deletes one completed file, loads them back
 * and checks the statuses, file states and priority it restores.
 */
namespace UDM.App.Tests;

public sealed class DownloadHistoryStoreTests
{
    [Fact]
    public void SaveThenLoad_RestoresStatusesAndPriorities()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new DownloadHistoryStore(Path.Combine(folder, "UDM", "history.json"));
        // No file exists yet, so Load returns an empty list.
        Assert.Empty(store.Load());
        DownloadItem Item(string name, string status, DownloadPriority priority = DownloadPriority.Normal) =>
            new("http://127.0.0.1/" + name, Path.Combine(folder, name), 4) { Status = status, Priority = priority };
        var completed = Item("done.pdf", "Completed");
        File.WriteAllText(completed.FilePath, "pdf");
        store.Save([Item("running.bin", "Downloading"), completed, Item("broken.bin", "Failed: 404"), Item("urgent.bin", "Paused", DownloadPriority.High)]);
        // Deleting the file after saving makes the completed item report "Removed".
        File.Delete(completed.FilePath);

        var restored = store.Load();

        // Items saved while downloading or paused come back as "Interrupted"; other statuses are
        // kept.
        Assert.Equal(["Interrupted", "Completed", "Failed: 404", "Interrupted"], restored.Select(item => item.Status));
        Assert.Equal(["", "Removed", "", ""], restored.Select(item => item.FileStateText));
        Assert.Equal(DownloadPriority.High, restored[3].Priority);
    }
}
