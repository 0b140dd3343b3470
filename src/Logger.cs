/*
 * Keeps one process-wide, in-memory log, where the most recently constructed Logger becomes the
 * static instance. Log prefixes each line with a second-resolution timestamp, a per-second counter
 * and the thread id. GetLog and GetShortLog join queued lines with CRLF. Before any instance
 * exists, Log does nothing and the getters return a placeholder.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace IxreLix
{
    class Logger
    {
        private static Logger Instance = null;
        private int timestampCount = 1;
        private string priorTimestamp = "";

        private ConcurrentQueue<string> _log = new ConcurrentQueue<string>();

        public Logger()
        {
            Instance = this;
        }

        public static void Log(string text)
        {
            if (Instance != null)
                Instance._Log(text);
        }

        public static string GetLog()
        {
            if (Instance != null)
                return Instance._GetLog();
            else
                return "Logger unavailable.";
        }

        public static string GetShortLog()
        {
            if (Instance != null)
                return Instance._GetShortLog();
            else
                return "Logger unavailable.";
        }

        private void _Log(string text)
        {
            // Once the queue passes 10000 entries, one oldest entry is dropped per call, so the
            // queue holds at most 10001 entries.
            if (Instance._log.Count > 10000)
            {
                Instance._log.TryDequeue(out string ignored);
            }

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd:HH:mm:ss");
            // Three lines logged within the same second get (1), (2) and (3), and a new second
            // restarts at 1.
            timestampCount = timestamp == priorTimestamp ? timestampCount + 1 : 1;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            Instance._log.Enqueue(string.Format("{0}({1}) [{2}]: {3}", timestamp, timestampCount, threadId, text));
            priorTimestamp = timestamp;
        }

        private string _GetLog()
        {
            return string.Join("\r\n", _log.ToArray());
        }

        private string _GetShortLog()
        {
            string[] log = _log.ToArray();
            // Takes only the last 500 lines. With 120 lines it starts at index 0 and takes all
            // 120.
            int nextLines = Math.Min(500, log.Length);
            return string.Join("\r\n", log, log.Length - nextLines, nextLines);
        }
    }
}
