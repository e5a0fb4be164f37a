/*
 * Presents a paged, keyboard-driven console checklist of download manifests and returns the file
 * names the user ticks. The constructor marks preselected names and sets a running count of bytes
 * still to download, which is checked against free space on the output drive. Select polls keys
 * and hands them to select, down and up. These move the page and row cursor and redraw only the
 * lines that changed, unless the page itself changes. Rows 0 to 2 hold the header and two stats
 * lines, so options start at console row 3 and each page holds the window height less three.
 */
namespace Ozeki
{
    internal class OzHfFileSelector
    {
        public OzHfFileSelector(IEnumerable<OzHfDownloadManifest> manifests, IEnumerable<string> selected, long space)
        {
            // Free space is read from the root of the last manifest's output path, so every
            // manifest is measured against that one drive.
            string outputFolder = "";
            foreach (var manifest in manifests)
            {
                _options.Add(new Option(manifest.FileName) { Manifest = manifest });
                outputFolder = manifest.OutputPath;
            }

            _avalaibleSpace = new DriveInfo(Directory.GetDirectoryRoot(outputFolder)).AvailableFreeSpace;

            // Each preselected name is matched to an option by its manifest file name.
            foreach (var select in selected)
            {
                _options.Find(x => x.Manifest.FileName == select).Selected = true;
            }

            // The running total is bytes left to fetch: each selected size less whatever length
            // its output file already has, e.g. a 10 GB file with 4 GB on disk counts 6 GB.
            _selectedSpace = _options.Where(x => x.Selected).Sum(x => x.Manifest.Size);
            _selectedSpace -= _options.Where(x => x.Selected).Sum(x => File.Exists(x.Manifest.OutputPath) ? new FileInfo(x.Manifest.OutputPath).Length : 0);
        }
        protected class Option
        {
            public bool Selected { get; set; }
            public string Text { get; set; }
            public OzHfDownloadManifest Manifest { get; set; }
            public Option(string text)
            {
                Selected = false;
                Text = text;
            }

            public override string ToString()
            {
                return $"[{(Selected ? '*' : ' ')}] {Text} {OzHfDownloadDetails.FileSizeToString(Manifest.Size)}";
            }
        }
        private List<Option> _options = new();

        /// <summary>
        /// Draws the header and stats, then one line per option on the current page, placed by
        /// renderLine from row 3 onward.
        /// </summary>
        private void renderPage()
        {
            renderHead();
            renderStats();
            
            var options = _options
                .Skip(calculateAbsoluteIndex(0))
                .Take(_windowHeight)
                .ToList();
            if (_currentPage == maxPage)
            {
                options = _options.Skip(calculateAbsoluteIndex(0)).ToList();
            }
            for (int i = 0; i < options.Count; i++)
            {
                renderLine(i);
            }
        }

        int _currentPage = 0;
        int _currentSelection = 0;
        /// <summary>
        /// Three rows are reserved for the header and the two stats lines drawn by renderHead and
        /// renderStats.
        /// </summary>
        int _windowHeight = Console.WindowHeight - 3;

        /// <summary>
        /// Maps a row on the current page to an index in _options, e.g. page 2, row 4 and height 10
        /// give 24.
        /// </summary>
        private int calculateAbsoluteIndex(int index)
        {
            return _currentPage * _windowHeight + index;
        }

        long _avalaibleSpace;
        long _selectedSpace;

        /// <summary>
        /// This is the zero-based last page: with 25 options and height 10 it is 2, and
        /// lastPageCount is 25 - 20 = 5.
        /// </summary>
        int maxPage => (_options.Count - 1) / _windowHeight;
        int lastPageCount => _options.Count - _windowHeight * maxPage;

        public IEnumerable<string> Select()
        {
            bool selecting = true;
            renderPage();
            while (selecting)
            {
                // With no key waiting, Home is used, which matches no case, so the loop simply
                // polls again.
                var key = Console.KeyAvailable ? Console.ReadKey(true).Key : ConsoleKey.Home;

                switch (key)
                {
                    case ConsoleKey.Enter:
                        // Text holds each manifest's file name, so the result uses the same names
                        // the constructor accepts as preselected.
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

            return Array.Empty<string>();
        }

        private void select()
        {
            int index = calculateAbsoluteIndex(_currentSelection);
            var outputFile = _options[index].Manifest.OutputPath;

            var existingFileSize = 0L;
            if (File.Exists(outputFile))
            {
                existingFileSize = new FileInfo(outputFile).Length;
            }
            // Only selecting is checked: the option's size less its bytes on disk is added to the
            // current total.
            if (!_options[index].Selected && (_avalaibleSpace - (_options[index].Manifest.Size - existingFileSize + _selectedSpace)) < 0)
            {
                // The refusal is printed after the option text on the same row, and the option's
                // state is left unchanged.
                renderLine(_currentSelection, "Not enough space remaining to select.");
                return;
            }

            // Deselecting subtracts the same remaining-bytes amount that selecting adds, using the
            // file length read just above.
            if (_options[index].Selected)
                _selectedSpace -= _options[index].Manifest.Size - existingFileSize;
            else
                _selectedSpace += _options[index].Manifest.Size - existingFileSize;

            _options[index].Selected = !_options[index].Selected;
            renderStats();
            renderLine(_currentSelection);
        }

        private void down()
        {
            // On the last page the cursor stops at its final option, which may sit above the
            // bottom row.
            if (_currentPage == maxPage)
            {
                if (_currentSelection == lastPageCount - 1)
                {
                    return;
                }
                else
                {
                    _currentSelection++;
                    renderLine(_currentSelection - 1);
                    renderLine(_currentSelection);
                }
            }
            else if (_currentSelection + 1 != _windowHeight)
            {
                _currentSelection++;
                renderLine(_currentSelection - 1);
                renderLine(_currentSelection);
            }
            else if (_currentSelection + 1 == _windowHeight && _currentPage != maxPage)
            {
                _currentPage++;
                Console.Clear();
                _currentSelection = 0;
                renderPage();
            }
        }

        private void up()
        {
            if (_currentSelection != 0)
            {
                _currentSelection--;
                renderLine(_currentSelection + 1);
                renderLine(_currentSelection);
            }
            else if (_currentSelection == 0 && _currentPage != 0)
            {
                // Moving back lands on the bottom row of the previous page, which is full because
                // only the last page can be shorter than the window.
                _currentSelection = _windowHeight - 1;
                _currentPage--;
                Console.Clear();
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
            // The download size counts full manifest sizes, while the remaining-space figure uses
            // the running total that deducts bytes already on disk.
            var options = _options.Where(x => x.Selected);
            Console.SetCursorPosition(0, 1);

            var selected = options.Count();
            var downloadSize = options.Sum(x => x.Manifest.Size);
            var line = $"Files selected: {selected} Total download size: {OzHfDownloadDetails.FileSizeToString(downloadSize)}";
            Console.Write(line);
            // Trailing spaces pad the line to the window width so that a shorter redraw covers any
            // longer text left from before.
            for (int i = line.Length - 1; i < Console.WindowWidth - 1; i++)
            {
                Console.Write(" ");
            }

            Console.WriteLine();

            line = "Space remaining after download: " + OzHfDownloadDetails.FileSizeToString(_avalaibleSpace - _selectedSpace);
            Console.Write(line);
            for (int i = line.Length - 1; i < Console.WindowWidth - 1; i++)
            {
                Console.Write(" ");
            }
        }

        private void renderLine(int index, string? message = null)
        {
            // The current row is drawn in blue, and the colour is reset to white after the option,
            // so any message appears in white.
            if (index == _currentSelection)
            {
                Console.ForegroundColor = ConsoleColor.Blue;
            }
            Console.SetCursorPosition(0, index + 3);
            Console.Write(_options[calculateAbsoluteIndex(index)]);

            Console.ForegroundColor = ConsoleColor.White;
            if (message != null)
                Console.Write(message);
        }
    }
}
