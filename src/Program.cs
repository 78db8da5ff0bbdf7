/*
 * Runs a console download manager. It picks the speed cap from the release check, restores saved
 * items and reads commands until "quit" or end of input. Items are addressed by their 1-based list
 * number, and the list is saved only after the loop ends.
 */
using UDM.App;

const string help = "Commands: add <url> [file] | list | priority <n> <Low|Normal|High> | pause <n> | resume <n> | cancel <n> | quit";

var policy = ReleasePolicy.Load();
var check = await policy.CheckAsync();
if (check.Limited)
    Console.WriteLine(check.Message);
var scheduler = new PriorityDownloadScheduler(3);
// When the check is not limited the engine gets a null cap, so it never throttles.
var engine = new DownloadEngine(scheduler, check.Limited ? policy.LimitedMaximumSpeedBytesPerSecond : null);
var history = new DownloadHistoryStore(DownloadHistoryStore.DefaultPath);
var items = history.Load();
foreach (var item in items)
    Watch(item);
List();
// Fires every 500 ms. It locks the list because the add command changes the list under the same
// lock.
using var speedTimer = new Timer(_ =>
{
    lock (items)
        foreach (var item in items)
            item.SampleSpeed();
}, null, 0, 500);
Console.WriteLine(help);

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words)
    {
        case ["add", var url, ..] when Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (words.Length > 2 ? words[2] : Path.GetFileName(uri.LocalPath)) is { Length: > 0 } file:
            var added = new DownloadItem(url, Path.GetFullPath(file), 4);
            lock (items)
                items.Add(added);
            Watch(added);
            // Not awaited; progress reaches the console through the Status handler set up by
            // Watch.
            _ = engine.StartAsync(added);
            break;
        case ["list"]:
            List();
            break;
        // Enum.TryParse ignores case and also accepts numerals, so the PriorityLevels check limits
        // which values are taken.
        case ["priority", var number, var level] when Find(number) is { } item
            && Enum.TryParse<DownloadPriority>(level, true, out var priority) && DownloadItem.PriorityLevels.Contains(priority):
            item.Priority = priority;
            // Lets waiting items be reordered under their new priority.
            scheduler.PriorityChanged();
            break;
        case ["pause", var number] when Find(number) is { } item:
            engine.Pause(item);
            break;
        case ["resume", var number] when Find(number) is { } item:
            // StartAsync returns at once for an item that is completed or still running.
            _ = engine.StartAsync(item);
            break;
        case ["cancel", var number] when Find(number) is { } item:
            engine.Cancel(item);
            break;
        default:
            Console.WriteLine(help);
            break;
    }
}
// Saving happens only on a normal exit from the loop.
history.Save(items);

DownloadItem? Find(string number) =>
    int.TryParse(number, out var index) && index >= 1 && index <= items.Count ? items[index - 1] : null;

void Watch(DownloadItem item)
{
    // The number is fixed when Watch is called, so Watch must run after the item is in the list.
    var number = items.IndexOf(item) + 1;
    item.PropertyChanged += (_, change) =>
    {
        if (change.PropertyName == nameof(DownloadItem.Status))
            Console.WriteLine($"{number} {item.FileName}: {item.Status}");
    };
}

void List()
{
    for (var index = 0; index < items.Count; index++)
    {
        var item = items[index];
        item.RefreshFileState();
        Console.WriteLine($"{index + 1} {item.FileName} {item.Category} {item.Priority} {item.StatusShort} " +
            $"{item.ProgressPercent:0.#}% {item.ProgressText} {item.SpeedText} {item.EtaText} {item.FileStateText}");
    }
}
