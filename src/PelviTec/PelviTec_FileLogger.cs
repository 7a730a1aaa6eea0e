/*
 * Writes log lines to one file from a background thread, with a static bitmask deciding which
 * message categories are kept. InitFileLogger sets the mask, builds a timestamped file name and
 * starts the writer thread; Log formats each accepted message, queues it and signals an event;
 * ProcessLogQueue drains the queue to disk until StopLogging clears the running flag and the queue
 * is empty. BBT_StopwatchScope times a block and logs on dispose, and LoggerScope ties
 * InitFileLogger and StopLogging to a using block. All state is static, so one file serves the
 * whole process.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace PelviTec
{
    /// <summary>
    /// Simple asynchronous File Logger for PelviTec
    /// 
    /// Example usage: 
    ///
    /// 	using(var fileLogger = new LoggerScope("[set some logfile dest]", LOGTYPE.DEBUG_LEVEL_1 | LOGTYPE.ERROR)) {
    /// }
    /// 
    /// </summary>
    public static class BBT_FileLogger {
        /// <summary>
        /// Bit flags combined with |; the values start at 2, and ALL covers every category except
        /// QTest.
        /// </summary>
        [Flags]
        public enum LOGTYPE {
            NONE=0,
            ERROR=2,
            INFO=4,
            DEBUG_LEVEL_1=8,
            DEBUG_LEVEL_2=16,
            DEBUG_LEVEL_3=32,
            QTest=64,
            DEBUG_LEVEL_TMP=128,
            SQL_EXECUTE=256,
            STOPWATCH=512,
            STOPWATCH_LEVEL2=1024,
            DEBUG_ALL = (DEBUG_LEVEL_1 | DEBUG_LEVEL_2 | DEBUG_LEVEL_3),
            ALL=(ERROR | INFO | DEBUG_LEVEL_1 | DEBUG_LEVEL_2 | DEBUG_LEVEL_3 | DEBUG_LEVEL_TMP | SQL_EXECUTE | STOPWATCH | STOPWATCH_LEVEL2)
        };
        /// <summary>
        /// Enabled categories as an int, tested with bitwise AND in Log: mask ERROR|DEBUG_LEVEL_1
        /// is 10, so INFO (4) gives 10 &amp; 4 = 0 and is dropped.
        /// </summary>
        public static int _logTypeMask;
        private static ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        public static string _logFilePath = "";
        /// <summary>
        /// While false, Log discards messages and the writer thread stops waiting once the queue is
        /// empty.
        /// </summary>
        public static bool _isLogging = false;//process queue
        private static bool _isInit;
        /// <summary>
        /// Signalled by Log and StopLogging to wake the writer early; several Sets before one wait
        /// collapse into a single wake-up, which suffices because the writer drains the whole queue
        /// each time.
        /// </summary>
        private static AutoResetEvent _logEvent = new AutoResetEvent(false);
        private static Thread? _loggerThread;
        private static DateTime? _lastLogNow = null;
        private static readonly object _lastLogLock = new object();

        //set log type for specific log file and start logging thread
        public static void InitFileLogger(string logFilePath, LOGTYPE logTypeMask) {
            // Later calls keep the first path and mask.
            if(_isInit)
                return;

            _logTypeMask = (int)logTypeMask;
            // Appends "_", a 17-digit local timestamp down to milliseconds and ".log", so each
            // start writes a new file.
            _logFilePath = logFilePath + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".log";
            _isLogging = true;
            // A background thread does not keep the process alive; the lambda reads the path just
            // set above.
            _loggerThread = new Thread(() => ProcessLogQueue(_logFilePath)) {
                IsBackground = true,
                Name = "BBT_FileLogger"
            };
            _loggerThread.Start();
            _isInit = true;
        }

        public static void Log(string message, LOGTYPE logType) {
            // Messages sent before InitFileLogger or after StopLogging return here without being
            // queued.
            if(!_isLogging)
                return;
            if(!_isInit)
                InitFileLogger("default", LOGTYPE.ALL);
            if((_logTypeMask & (int)logType) != 0) { // Check if the log type is enabled
                DateTime now;
                double timeFromLastLog;
                // The gap is measured from the previous accepted message on any thread. The first
                // shows +0ms, and two messages 250 ms apart show +0ms then +250ms. The lock keeps
                // concurrent callers from reading or writing _lastLogNow halfway.
                lock(_lastLogLock) {
                    now = DateTime.Now;
                    timeFromLastLog = _lastLogNow.HasValue ? (now - _lastLogNow.Value).TotalMilliseconds : 0;
                    _lastLogNow = now;
                }
                var nowS = now.ToString("yyyyMMddHHmmssfff");
                // A line holds the category name, timestamp, rounded gap and message; a combined
                // flag value prints as its comma-separated names.
                _logQueue.Enqueue(logType.ToString() + " " + nowS + " +" + Math.Round(timeFromLastLog) + "ms :" + message); // Add to queue
                
                _logEvent.Set();
            }
        }

        public static BBT_StopwatchScope StartStopwatch(string name, string? details = null, long minElapsedMs = 0) {
            return new BBT_StopwatchScope(name, details, minElapsedMs, LOGTYPE.STOPWATCH);
        }

        public static BBT_StopwatchScope StartStopwatchLevel2(string name, string? details = null, long minElapsedMs = 0) {
            return new BBT_StopwatchScope(name, details, minElapsedMs, LOGTYPE.STOPWATCH_LEVEL2);
        }

        public sealed class BBT_StopwatchScope : IDisposable {
            private readonly string _name;
            private readonly Stopwatch _stopwatch;
            private readonly string? _details;
            private readonly long _minElapsedMs;
            private readonly LOGTYPE _logType;
            private bool _disposed;

            public BBT_StopwatchScope(string name, string? details = null, long minElapsedMs = 0, LOGTYPE logType = LOGTYPE.STOPWATCH) {
                _name = name ?? string.Empty;
                _details = details;
                // Negative thresholds clamp to 0, so every dispose logs.
                _minElapsedMs = Math.Max(0, minElapsedMs);
                _logType = logType;
                _stopwatch = Stopwatch.StartNew();
            }

            /// <summary>
            /// Only the first Dispose stops the clock and may log; later calls return at once.
            /// </summary>
            public void Dispose() {
                if(_disposed)
                    return;
                _disposed = true;

                _stopwatch.Stop();
                // Short runs are not logged: with minElapsedMs 50, a 30 ms block writes nothing.
                if(_stopwatch.ElapsedMilliseconds < _minElapsedMs)
                    return;

                string suffix = string.IsNullOrWhiteSpace(_details) ? string.Empty : " :: " + _details;
                string prefix = _logType == LOGTYPE.STOPWATCH_LEVEL2 ? "[STOPWATCH_LEVEL2]" : "[STOPWATCH]";
                // Goes through Log, so nothing appears unless the matching STOPWATCH or
                // STOPWATCH_LEVEL2 bit is in the mask.
                Log($"{prefix} {_name} took {_stopwatch.ElapsedMilliseconds}ms{suffix}", _logType);
            }
        }

        // this is started as separate thread
        private static void ProcessLogQueue(string logFilePath) {
            try {
                var normalizedPath = Path.GetFullPath(logFilePath);
                var logDirectory = Path.GetDirectoryName(normalizedPath) ?? Environment.CurrentDirectory;
                if(!Directory.Exists(logDirectory)) {
                    Directory.CreateDirectory(logDirectory);
                }

                // FileMode.Create truncates any existing file of that name.
                using var fileStream = new FileStream(logFilePath, FileMode.Create, FileAccess.Write);
                using var writer = new StreamWriter(fileStream);
                writer.AutoFlush = true;

                // Write initial log entry
                writer.WriteLine($"Logger started at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");

                // Keeps running after StopLogging until the queue is empty, so lines queued before
                // the stop are still written.
                while(_isLogging || !_logQueue.IsEmpty) {
                    while(_logQueue.TryDequeue(out var logMessage)) {
                        writer.WriteLine(logMessage); // Write to file
                    }

                    if(_isLogging) {
                        // The one-second timeout caps how long a queued message waits if a signal
                        // is consumed before it is enqueued.
                        _logEvent.WaitOne(1000); // Wait for new log messages
                    }
                }

                // Write final log entry
                writer.WriteLine($"Logger stopped at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            } catch(Exception ex) {
                // Any failure creating or writing the file ends logging for the run, and the
                // exception text is appended to a fixed file in the temp directory instead.
                try {
                    var fallbackPath = Path.Combine(Path.GetTempPath(), "BBT_FileLogger_FATAL.log");
                    var payload = $"LOGGER_FATAL {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} :: {ex}{Environment.NewLine}";
                    File.AppendAllText(fallbackPath, payload, System.Text.Encoding.UTF8);
                } catch {
                    // Completely swallow any fallback failure to prevent process crash.
                }
            }
        }

        public static void StopLogging() {
            _isLogging = false;
            _logEvent.Set(); // Wake up the logging thread
            // Waits at most two seconds for the writer; a longer drain continues on the background
            // thread and is cut off if the process exits.
            _loggerThread?.Join(2000);
        }

        public static LoggerScope CreateScope(string logFilePath, LOGTYPE logTypeMask) {
            return new LoggerScope(logFilePath, logTypeMask);
        }
    }

    /// <summary>
    /// IDisposable scope wrapper for BBT_FileLogger.
    /// </summary>
    public sealed class LoggerScope : IDisposable {
        private bool _disposed = false;
        /// <summary>
        /// Only the first initialization in a process sets the path and mask; disposing any scope
        /// stops logging for the whole process.
        /// </summary>
        public LoggerScope(string logFilePath, BBT_FileLogger.LOGTYPE logTypeMask) {
            BBT_FileLogger.InitFileLogger(logFilePath, logTypeMask);
        }
        public void Dispose() {
            if(!_disposed) {
                BBT_FileLogger.StopLogging();
                _disposed = true;
            }
        }
    }
}
