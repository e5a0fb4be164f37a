using System;
using System.Collections.Generic;
using System.Linq;

namespace Ozeki
{
    /// <summary>
    /// Handles IO performance estimation
    /// Estimates  the average speed since the first update. Needs to be updated with every byte read
    /// </summary>
    internal class OzHfIOPerformanceEstimator
    {
        /// <summary>
        /// Bytes read since the last update
        /// </summary>
        private long _currentBytes;
        /// <summary>
        /// Bytes read during the update. Used to calculate the speed during the update
        /// </summary>
        private long _lastUpdateBytes;
        /// <summary>
        /// Timestamp when the last speed update was ran
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Timestamp when the last ETA update was ran
        /// </summary>
        private DateTime _etaStartTime;
        /// <summary>
        /// buffer to calculate the average of previous readings
        /// </summary>
        private Queue<double> _speedHistory = new Queue<double>();
        /// <summary>
        /// buffer to calculate the average of previous readings
        /// </summary>
        private Queue<Int64> _etaHistory = new Queue<Int64>();
        /// <summary>
        /// Average speed. Unit is bytes per seconds
        /// </summary>
        private long _averageSpeed;
        /// <summary>
        /// Size of the stream being read in byte
        /// </summary>
        private long _totalSize;
        /// <summary>
        /// Last esimated ETA
        /// </summary>
        private TimeSpan _eta = TimeSpan.Zero;
        /// <summary>
        /// Initialize the Estimator by providing the size of the stream
        /// </summary>
        /// <param name="size">Size of the stream. (How many bytes are expected to be read)</param>
        public OzHfIOPerformanceEstimator(long size, long start = 0)
        {
            // start counts bytes that were already present, so the progress percentage includes
            // them, and the first speed sample does not.
            _totalSize = size;
            _currentBytes = start;
            _lastUpdateBytes = start;
            _startTime = DateTime.UtcNow;
            _etaStartTime = DateTime.UtcNow;
        }
        /// <summary>
        /// Estimate the progress, speed and ETA with the number of bytes read during the previous update cycle
        /// </summary>
        /// <param name="bytesRead">The number of bytes read while reading the given stream</param>
        /// <returns>A PerformanceEstimation record</returns>
        public OzHfIOPerformanceEstimation CalculateEstimation(long bytesRead)
        {
            DateTime currentTime = DateTime.UtcNow;
            _currentBytes += bytesRead;
            TimeSpan elapsedTime = currentTime - _startTime;
            TimeSpan elapsedTimeForEta = currentTime - _etaStartTime;
            // An empty stream is complete.
            decimal progressPercentage = _totalSize == 0 ? 100 : (decimal)_currentBytes / _totalSize * 100;
            // The speed sample covers bytes read since the last sample, divided by the time
            // passed. It is taken only after 100 ms, to avoid noisy short intervals.
            if (elapsedTime.TotalMilliseconds > 100)
            {
                double speed = (_currentBytes - _lastUpdateBytes) / elapsedTime.TotalMilliseconds; // bytes per millisecond
                _lastUpdateBytes = _currentBytes;
                if (speed < 0)
                {
                    speed = 0;
                }
                _speedHistory.Enqueue(speed);
                if (_speedHistory.Count > 5)
                {
                    _speedHistory.Dequeue();
                }
                // Average of the last 5 samples, in bytes per ms, truncated to a whole number.
                // Rates under about 0.5 bytes per ms are rounded to 0.
                _averageSpeed = Convert.ToInt64(_speedHistory.Average());
                if (_averageSpeed < 0)
                {
                    _averageSpeed = 0;
                }
                _startTime = DateTime.UtcNow;
            }
            if (elapsedTimeForEta.TotalMilliseconds > 1000) // Estimate ETA in every 1000 ms
            {
                if (bytesRead > 0 && bytesRead < _totalSize)
                {
                    long speedPerSecond = _averageSpeed * 1000;
                    // For example, 500 bytes per ms gives 500,000 bytes per second. With
                    // 10,000,000 bytes left, that is 20 s.
                    long secondsRemaining = speedPerSecond > 0 ? (_totalSize - _currentBytes) / speedPerSecond : 0;
                    // A zero estimate is never queued, so the last ETA is kept at the end and
                    // while the speed is 0.
                    if (secondsRemaining > 0)
                    {
                        _etaHistory.Enqueue(secondsRemaining);
                        if (_etaHistory.Count > 5)
                        {
                            _etaHistory.Dequeue();
                        }
                        Int64 averageRemainingSecond = _etaHistory.Count > 0 ? Convert.ToInt64(_etaHistory.Average()) : secondsRemaining;
                        _eta = TimeSpan.FromSeconds(averageRemainingSecond);
                    }


                }
                _etaStartTime = DateTime.UtcNow;
            }
            // The speed is reported in bytes per second. Progress is floored, so it reads 100 only
            // once every byte has arrived.
            return new OzHfIOPerformanceEstimation((int)Math.Floor(progressPercentage), _averageSpeed * 1000, _eta);
        }
    }
}
