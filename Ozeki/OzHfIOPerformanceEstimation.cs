using System;
namespace Ozeki
{
    /// <summary>
    /// Record for storing Performance Estimation results.
    /// </summary>
    /// <param name="ProgressPercentage">The current progress in %</param>
    /// <param name="AverageSpeed">The average speed in bytes per seconds</param>
    /// <param name="ETA">Estimated remaining time</param>
    public record OzHfIOPerformanceEstimation
    (
        int ProgressPercentage,
        long AverageSpeed,
        TimeSpan ETA
    )
    {
        /// <summary>
        /// Convert the average speed to a human-readable string like 10Kb/s or 100Mb/s
        /// </summary>
        /// <param name="decimalPlaces"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public string DownloadSpeedToString(int decimalPlaces = 0)
        {
            var value = AverageSpeed;
            if (decimalPlaces < 0) { throw new ArgumentOutOfRangeException("decimalPlaces"); }
            if (value == 0)
            {
                return string.Format("{0:n" + decimalPlaces.ToString() + "} bytes", 0);
            }
            // Bytes are multiplied by 8 to get bits. The magnitude and the divisor use powers of
            // 1000. For example, 8,000,000 b gives mag 2 and 8 "Mb/s".
            value = value * 8;
            var mag = (int)Math.Log(value, 1000);
            if (mag < 0) { mag = 0; }
            var adjustedSize = value / (decimal)Math.Pow(1000, mag);
            var SizeSuffixes = new[] { "b/s", "Kb/s", "Mb/s", "Gb/s", "Tb/s", "Pb/s", "Eb/s", "Zb/s", "Yb/s" };
            return string.Format("{0:n" + decimalPlaces.ToString() + "} {1}", adjustedSize, SizeSuffixes[mag]);
        }
        /// <summary>
        /// Pretty print the ETA into hh:mm:ss format
        /// </summary>
        /// <returns>String in HH:MM:SS format</returns>
        public string ETAToString()
        {
            // Total hours, so an ETA of a day or more keeps its days.
            return $"{(int)ETA.TotalHours:D2}:{ETA.Minutes:D2}:{ETA.Seconds:D2}";
        }


    }
}
