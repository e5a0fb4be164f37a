/*
 * Lets the user pick files from a list of manifests through a paged console checklist. The
 * constructor turns each manifest into an option, ticks those whose file names were passed in and
 * sums their size. Select then draws the first page and polls the keyboard: arrows move the
 * highlight across pages, Space toggles the highlighted option within the space limit, and Enter
 * returns the file names of the ticked options. Rows 0 and 1 hold a header and running totals, and
 * the rows below show one page of _windowHeight options at a time.
 */
namespace Ozeki;

class FileSelector
{
    public FileSelector(IEnumerable<OzHfDownloadManifest> manifests, IEnumerable<string> selected, long space)
    {
        _avalaibleSpace = space;
        
        foreach (var manifest in manifests)
        {
            Option option = new Option(manifest.FileName);
            option.Manifest = manifest;
            
            _options.Add(option);
        }

        foreach (var select in selected)
        {
            // Preselected names are matched to options by manifest file name.
            _options.Find(x => x.Manifest.FileName == select).Selected = true;
        }

        // _selectedSpace holds the ticked size for the space check in select; renderStats
        // recomputes its figures from the options instead.
        _selectedSpace = _options.Where(x=>x.Selected).Sum(x=>x.Manifest.Size);
    }
    
    protected class Option
    {
        public bool Selected  { get; set; }
        public string Text  { get; set; }
        
        public OzHfDownloadManifest Manifest  { get; set; }
        
        public Option(string text)
        {
            Selected = false;
            Text = text;
        }

        public override string ToString()
        {
            return $"[{(Selected?'*':' ')}] {Text} {OzHfDownloadDetails.FileSizeToString(Manifest.Size)}";
        }
    }
    
    List<Option> _options = new List<Option>();

    private int _currentPage = 0;
    
    private int _currentSelection = 0;

    /// <summary>
    /// Page size: the window height at construction minus the two rows for header and stats; later
    /// resizes are not picked up.
    /// </summary>
    private int _windowHeight = Console.WindowHeight-2;

    private long _avalaibleSpace;
    private long _selectedSpace =0; 

    private void renderPage()
    {
        renderHead();
        renderStats();
        // Only the slice's count is used, as the number of rows to draw; on the last page it holds
        // the remainder, so 25 options at 10 per page leave 5 on page 3.
        var slice = _options.Skip(calculateAbsoluteIndex(0)).Take(_windowHeight).ToList();
                
        if (_currentPage == maxPage)
        {
            slice = _options.Skip(calculateAbsoluteIndex(0)).ToList();
        }
                
        for (var i = 0; i < slice.Count; i++)
        {
            renderLine(i);
        }
    }
    
    private int calculateAbsoluteIndex(int index)
    {
        return _currentPage * _windowHeight + index;
    }

    private int maxPage
    {
        // Zero-based index of the last page: with 25 options and 10 per page, (25-1)/10 gives 2;
        // an empty list gives (0-1)/10, which integer division makes 0, so there is one empty
        // page.
        get => (_options.Count - 1) / _windowHeight;
    }

    private int lastPageCount
    {
        // Options on the last page: 25 - 10*2 = 5 in that example, and 0 for an empty list.
        get => _options.Count-_windowHeight*maxPage;
    }

    public IEnumerable<string> Select()
    {
        bool running=true;
        
        renderPage();
        
        while (running)
        {
            // Keys are polled; when none is waiting, 0 matches no case and the loop checks again
            // at once.
            switch (Console.KeyAvailable? Console.ReadKey(true).Key : 0)
            {
                case ConsoleKey.Enter:
                    return _options.Where(x => x.Selected).Select(x => x.Text);
                case ConsoleKey.Spacebar:
                    select();
                    break;
                case ConsoleKey.DownArrow:
                    down();
                    break;
                case ConsoleKey.UpArrow:
                    up();
                    break;
            }
        }

        return [];
    }

    /// <summary>
    /// The space check runs before the toggle and only when selecting, so a selected file can
    /// always be unselected. An empty list has nothing to select.
    /// </summary>
    private void select()
    {
        var option = calculateAbsoluteIndex(_currentSelection);
        
        if (option >= _options.Count)
        {
            return;
        }
        
        // With 10 GB free, 8 GB ticked and a 3 GB option, 10 - (3 + 8) is -1, so the tick is
        // refused and the message is printed after that row.
        if (!_options[option].Selected && _avalaibleSpace - (_options[option].Manifest.Size+_selectedSpace) < 0)
        {
            renderLine(_currentSelection,"Not enough space remaining to select.");
            return;
        }
        
        if (_options[option].Selected)
        {
            _selectedSpace -= _options[option].Manifest.Size;
        }
        else
        {
            _selectedSpace += _options[option].Manifest.Size;
        }
        
        _options[option].Selected = !_options[option].Selected;
        
        renderStats();
        renderLine(_currentSelection);
    }
    
    private void down()
    {
        // Three cases: on the last page the highlight stops at its last option; on any other page
        // it moves down to the bottom row; from that bottom row it goes to the top of the next
        // page. The old and new rows are redrawn so only the new one is blue.
        if (_currentPage==maxPage && _currentSelection < lastPageCount-1)
        {
            _currentSelection++;
            renderLine(_currentSelection-1);
            renderLine(_currentSelection);
        }else
        if (_currentSelection+1 != _windowHeight && _currentPage != maxPage)
        {
            _currentSelection++;
            renderLine(_currentSelection-1);
            renderLine(_currentSelection);
        }else
        if (_currentSelection+1 == _windowHeight && _currentPage != maxPage)
        {
            _currentPage++;
            Console.Clear();
            _currentSelection = 0;
            renderPage();
        }
    }

    private void renderHead()
    {
        Console.SetCursorPosition(0, 0);
        Console.WriteLine($"Page: {_currentPage + 1}/{maxPage + 1} Arrows: navigate between items; Space: select item; Enter: finish selection");
    }
    
    private void renderStats()
    {

        var selected = _options.Where(x => x.Selected);
        
        Console.SetCursorPosition(0, 1);
        var totalSelected = selected.Count();
        var totalSize = selected.Sum(x => x.Manifest.Size);

        var remainingSpace = _avalaibleSpace - totalSize;
        
        Console.WriteLine($"Files selected: {totalSelected} Total download size: {OzHfDownloadDetails.FileSizeToString(totalSize)} Space remaining after download: {OzHfDownloadDetails.FileSizeToString(remainingSpace)}");
    }
    
    private void renderLine(int index, string? message = null)
    {
        // Only the highlighted row is drawn blue; each row sits two below its index on the page,
        // under the header and stats.
        if (index == _currentSelection)
        {
            Console.ForegroundColor = ConsoleColor.Blue;
        }
        Console.SetCursorPosition(0, index + 2);
        
        Console.Write(_options[calculateAbsoluteIndex(index)]);

        Console.ForegroundColor = ConsoleColor.White;
        
        if (message != null)
        {
            Console.Write(message);
        }
    }

    private void up()
    {
        if (_currentSelection != 0)
        {
            _currentSelection--;
            renderLine(_currentSelection+1);
            renderLine(_currentSelection);
        }else
        if (_currentSelection == 0 && _currentPage != 0)
        {
            // Pages before the last are always full, so the bottom row of the previous page holds
            // an option.
            _currentSelection = _windowHeight-1;
            _currentPage--;
            Console.Clear();
            renderPage();
        }
    }
}
