/*
 * Shows download progress in the console and asks the user to confirm a download before it begins.
 * AcceptDownloadDetails prints a size summary and reads an answer. When the user accepts, it picks
 * the manifests to fetch and calls Start, which launches a background thread that calls Render
 * every 100 ms until Stop. HandleProgress and HandleEvent receive updates and share two
 * collections with Render, each guarded by its own lock, so updating and drawing can run on
 * different threads. Render draws file progress bars at the top and the ten newest events below
 * them.
 */
namespace Ozeki;
    
internal class DownloadUI : IOzHfProgressReport
{
    /// <summary>
    /// Progress of each file still in flight, keyed by file name; HandleProgress writes it and
    /// Render reads it, both under _progressLock.
    /// </summary>
    Dictionary<string, OzHfDownloadProgress> _progressDict = new();
    /// <summary>
    /// Every event received, oldest first; Render draws only the last ten.
    /// </summary>
    List<OzHfDownloadEvent> _events = new();
    /// <summary>
    /// Newest event drawn by the previous frame, compared by reference, so the events block is
    /// redrawn only when something new arrives or the bar list changes size.
    /// </summary>
    private OzHfDownloadEvent _lastEvent = null;
    
    /// <summary>
    /// _progressLock guards _progressDict and _numberOfThreads; _eventLock guards _events and
    /// _lastEvent. Render takes them one after the other, never both at once.
    /// </summary>
    readonly private object _progressLock = new();
    readonly private object _eventLock = new();

    private Thread _renderProgressThread;

    /// <summary>
    /// Number of bars drawn in the last frame; when it changes, the events block moves and must be
    /// redrawn.
    /// </summary>
    int _numberOfThreads = 0;
    
    bool _running = false;

    public DownloadUI()
    {
        // The thread is created here but started only by Start; a Thread cannot be restarted, so
        // Start may run once per instance.
        _renderProgressThread = new Thread(() =>
        {
            // Stop clears _running, which ends the loop after the current frame.
            while (_running)
            {
                Render();
                Thread.Sleep(100);
            }
        });
    }

    public void Start()
    {
        Console.Clear();
        Console.CursorVisible = false;
        // Set before the thread starts so the loop's first check passes.
        _running = true;
        _renderProgressThread.Start();
    }
    
    /// <summary>
    /// Draws in place without clearing the screen, so each row is padded with spaces to the window
    /// width to erase longer text left from the previous frame.
    /// </summary>
    public void Render()
    {
        bool redrawEvents = false;
        
        var width = Console.WindowWidth;
        var height = Console.WindowHeight;

        int processListLength = 0;
        
        lock (_progressLock)
        {
            // Bars are listed in reverse of the dictionary's enumeration order and numbered from 1
            // on rows 1 onward, below the header on row 0.
            List<ProgressBar> progressBars = _progressDict.Select(x => new ProgressBar(x.Key, x.Value.Status, x.Value.Estimation)).Reverse().ToList();
            
            // If the bar count changed, the events block now starts on a different row, so it is
            // forced to redraw even without a new event.
            if (_numberOfThreads != progressBars.Count)
            {
                _numberOfThreads = progressBars.Count;
                redrawEvents = true;
            }
            
            Console.SetCursorPosition(0, 0);
            
            Console.WriteLine("Processes:");
            
            for (var threadId = 0; threadId < progressBars.Count; threadId++)
            {
                var current = $"{threadId+1} {progressBars[threadId]}";
                Console.SetCursorPosition(0, threadId + 1);
                Console.Write(current);
                
                for (int i = current.Length-1; i < width - 1; i++)
                {
                    Console.Write(" ");
                }
            }
            
            // A blank run after the last bar wipes a row left behind when the list shrinks.
            for (var i = 0; i < width-1; i++)
            {
                Console.Write(" ");
            }
            
            processListLength = progressBars.Count;
        }

        lock (_eventLock)
        {
            if (_events.Count < 1)
            {
                return;
            }

            // Skips drawing when the newest event is the one already shown and the layout has not
            // moved.
            if (_lastEvent == _events.Last() && !redrawEvents)
            {
                return;
            }

            _lastEvent = _events.Last();
            
            // Newest first, so the most recent event sits right under the header; with 3 bars the
            // header goes on row 5 and the events on rows 6 to 15.
            var lastEvents = _events.TakeLast(10).Reverse().ToList();

            Console.SetCursorPosition(0, 2+processListLength);
            
            Console.Write("Events:");
            
            for (var i = "Events:".Length-1; i < width - 1; i++)
            {
                Console.Write(" ");
            }

            for (var index = 0; index < lastEvents.Count; index++)
            {
                Console.SetCursorPosition(0, index + 3+processListLength);
                var value = lastEvents[index].At.ToString("yyyy.MM.dd HH:mm:ss")
                          + ": " + lastEvents[index].Message;
                
                // Errors are red and successes green; the colour is reset to white after each
                // message so the padding and later rows stay white.
                ConsoleColor color = lastEvents[index].EventType switch
                {
                    OzHfDownloadEventType.ERROR => ConsoleColor.Red,
                    OzHfDownloadEventType.SUCCESS => ConsoleColor.Green,
                    _ => ConsoleColor.White
                };

                Console.ForegroundColor = color;
                Console.Write(value);
                Console.ForegroundColor = ConsoleColor.White;

                for (int i = value.Length-1; i < width - 1; i++)
                {
                    Console.Write(" ");
                }
            }
        }
    }

    public void Stop()
    {
        if (_running)
        {
            _running = false;
            // Join waits for the render loop to finish its current frame, so no frame is drawn
            // after the screen is cleared.
            _renderProgressThread.Join();
            Console.Clear();
            Console.CursorVisible = true;
        }
    }

    public void HandleEvent(OzHfDownloadEvent downloadEvent)
    {
        // Events only accumulate here; Render picks the newest ones on its next pass.
        lock (_eventLock)
        {
            _events.Add(downloadEvent);
        }
    }

    /// <summary>
    /// An OK update removes the file's bar. An update with no Estimation is dropped, so a file
    /// shows no bar until an estimate exists.
    /// </summary>
    public void HandleProgress(OzHfDownloadProgress value)
    {
        lock (_progressLock)
        {
            if (value.Status == OzHfDownloadProgressStatus.OK)
            {
                _progressDict.Remove(value.Filename);
                return;
            }

            if (value.Estimation == null)
            {
                return;
            }

            _progressDict[value.Filename] = value;
        }
    }
    
    /// <summary>
    /// Returns false when the user declines or gives an unrecognised answer; every accepting path
    /// calls Start, so rendering begins only after the prompt is done. filteredManifests defaults
    /// to the selected manifests.
    /// </summary>
    public bool AcceptDownloadDetails(OzHfDownloadDetails downloadDetails, out IEnumerable<OzHfDownloadManifest> filteredManifests)
    {
        int numberOfFiles = downloadDetails.numberOfFiles;
        string totalSpace = OzHfDownloadDetails.FileSizeToString(downloadDetails.TotalDownload);
        string avalaibleSpace = OzHfDownloadDetails.FileSizeToString(downloadDetails.AvalaibleSpace);
        // Adds the already downloaded bytes back: with 100 GB available, 40 GB to download and 10
        // GB already present, it shows 70 GB.
        string remainingSpace = OzHfDownloadDetails.FileSizeToString(downloadDetails.AvalaibleSpace - downloadDetails.TotalDownload + downloadDetails.AlreadyDownloadedSpace);
        string alreadyDownloaded = OzHfDownloadDetails.FileSizeToString(downloadDetails.AlreadyDownloadedSpace);
        IEnumerable<OzHfDownloadManifest> parts = [];
        
        Console.WriteLine($"Number of files to download: {numberOfFiles}, Total space required: {totalSpace}, Avalaible space: {avalaibleSpace}, {(downloadDetails.AlreadyDownloadedSpace == 0 ? "" : "Already downloaded: " + alreadyDownloaded + ", ")}Remaining space after download: {remainingSpace}");

        // When exactly one file is selected and its last path segment holds '-of-', every manifest
        // in the same folder whose name also holds '-of-' is offered as a set of parts; for
        // a/b/m-00001-of-00003.x the folder is a/b.
        if (downloadDetails.SelectedManifests.Count() == 1)
        {
            var split = downloadDetails.SelectedManifests.First().FileName.Split("/");
            string location = string.Join('/', split[..^1]);

            if (split[^1].Contains("-of-"))
            {
                parts = downloadDetails.DownloadManifests.Where(x => string.Join('/', x.FileName.Split("/")[..^1]) == location && x.FileName.Contains("-of-"));
                var totalSizeOfParts = parts.Sum(x => x.Size);
                // Free space minus the size of all parts together.
                var remainingSpaceWithParts = downloadDetails.AvalaibleSpace - totalSizeOfParts;
                
                Console.WriteLine($"Other parts of the selected file can be found. Type 'Parts' to download all other parts");
                Console.WriteLine($"Number of parts: {parts.Count()} Total size of file parts: {OzHfDownloadDetails.FileSizeToString(totalSizeOfParts)} Remaining space after download: {OzHfDownloadDetails.FileSizeToString(remainingSpaceWithParts)}");
            }
        }
        
        bool containsParts = parts is not null && parts.Any();

        Console.WriteLine("Do you wish to proceed: [Y]es/[N]o/[S]elect files" + (containsParts ? "/[P]arts" : "") + "?");

        string? answer = Console.ReadLine()?.ToLower();

        filteredManifests = downloadDetails.SelectedManifests;
        
        // An empty answer, or the null ReadLine returns at end of input, counts as yes.
        if (answer == null||answer=="")
        {
            Start();
            return true;
        }

        if (answer.StartsWith('n'))
        {
            return false;
        }
        
        // The parts choice is honoured only when parts were offered; otherwise 'p' matches no
        // later branch and ends in a refusal.
        if (answer.StartsWith('p') && containsParts && parts != null)
        {
            Start();
            filteredManifests = parts;
            return true;
        }
        
        if (answer.StartsWith('y'))
        {
            Start();
            return true;
        }
        
        if (answer.StartsWith('s'))
        {
            Console.Clear();
            // The selector gets every manifest, the names of the preselected ones and the free
            // space; the names it returns are mapped back to manifests by file name.
            OzHfFileSelector selector = new OzHfFileSelector(downloadDetails.DownloadManifests, downloadDetails.SelectedManifests.Select(x => x.FileName), downloadDetails.AvalaibleSpace);
            var result = selector.Select();
            filteredManifests = downloadDetails.DownloadManifests.Where(x => result.Contains(x.FileName));
            Console.Clear();

            Start();
            return true;
        }
        
        // Any other answer declines the download.
        return false;
    }

    internal void Initialize()
    {
        Console.WriteLine("Collecting download details...");
    }
}
