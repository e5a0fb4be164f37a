/*
 * Holds one file's progress state and renders it as a console status line, with a 25-cell text bar
 * when an estimation is present.
 */
namespace Ozeki
{
    internal record ProgressBar(
        string Filename, 
        OzHfDownloadProgressStatus Action, 
        OzHfIOPerformanceEstimation Estimation)
    {
        readonly char[] progressChars = ['\x20', '\x2D', '\x2B', '\x23'];

        private string drawProgressBar()
        {
            string result = string.Empty;
            int barSize = 0;
            if (Estimation != null)
            {
                barSize = Estimation.ProgressPercentage;
            }
            // Each cell stands for four percent and uses the last character while over three
            // percent remains, e.g. 50 gives 12 filled cells, then 13 blank ones.
            for (int i = 0; i < 25; i++)
            {
                    if (barSize > progressChars.Length - 1)
                    {
                        result += progressChars[progressChars.Length - 1];
                        barSize-= progressChars.Length;
                    }
                    else
                    {
                        result += progressChars[0];
                        barSize = 0;
                    }
            }

            return result;
        }

        public override string ToString()
        {
            // Without an estimation, only the action and file name are shown.
            if (Estimation == null)
            {
                return $"{Action} {Filename}";
            }
            return $"{Action} [{drawProgressBar()}] {Estimation.ProgressPercentage}%  {Estimation.DownloadSpeedToString(0)} ETA:{Estimation.ETAToString()} {Filename}";

        }
    }
}
