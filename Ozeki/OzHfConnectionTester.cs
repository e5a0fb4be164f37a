using System;
using System.Linq;
using System.Threading;

namespace Ozeki
{
    /// <summary>
    /// The testing flag and the result are static, so every tester instance shares the same "test
    /// running" state, and a caller that waits on another instance's test gets its result.
    /// </summary>
    internal class OzHfConnectionTester
    {
        private static readonly object _instanceLock = new object();
        private static bool _testingInProgress = false;
        private static bool _testSuccessful = false;
        private int _maxRetry;
        private IOzHfProgressReport _report;
        public OzHfConnectionTester(int maxRetry, IOzHfProgressReport report)
        {
            _maxRetry = maxRetry;
            _report = report;
        }

        private void testConnection()
        {
            int sleepTime = 5; // seconds
            int it = 0;
            bool reached;
            while (!(reached = OzHfNetworkOperation.IsHuggingFaceReachable()) && it < _maxRetry)
            {
                _report.HandleEvent(OzHfDownloadEvent.Error($"Huggingface.co can't be reached. Waiting for: {sleepTime} seconds till retry"));
                Thread.Sleep(sleepTime * 1000);
                // The wait doubles from 5 s up to a cap of 300 s: 5, 10, 20, ... 300.
                sleepTime = sleepTime * 2 >= 300 ? 300 : sleepTime * 2; // Max wait 5 minutes between request
                it++;

            }
            // The host is checked once more after the last wait, so a host back by then passes.
            _testSuccessful = reached;
            _testingInProgress = false;
        }
        public void TestConnection()
        {
            Thread testThread = new Thread(() => { testConnection(); });
            // Double-checked under the lock, so only one caller starts the test thread. All other
            // callers wait on the flag.
            if (!_testingInProgress)
            {
                lock (_instanceLock) // Ensure thread safety
                {
                    if (!_testingInProgress)
                    {
                        _testingInProgress = true;
                        _report.HandleEvent(OzHfDownloadEvent.Info("Testing connection"));
                        testThread.Start();
                    }
                }
            }
            // Spinlock waiting for the test to finish
            while (_testingInProgress) ;

            if (!_testSuccessful)
            {
                throw new OzHfConnectionTestException();
            }
            // Only the caller that started the thread can Join it. Joining an unstarted thread
            // would throw.
            if (testThread.ThreadState != ThreadState.Unstarted)
            {


                testThread.Join();
            }
        }

    }
    public class OzHfConnectionTestException : System.Exception
    {
        public OzHfConnectionTestException() : base($"Can't connect to HuggingFace.co") { }
    }
}
