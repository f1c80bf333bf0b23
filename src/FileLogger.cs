/*
 * Writes log lines to one append-only file, trims the file to its most recent quarter once it
 * grows past a size limit, and shortens repeated exceptions after a set number of occurrences.
 * FileLoggerProvider hands the same FileLogger to every category, so all categories share one
 * writer, and AddFile registers that provider with the logging builder. Each Log call takes a
 * lock, checks for duplicates, then writes through WriteLogEntry, which opens the stream lazily
 * and trims the file first when it is over the limit.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;

namespace SyreVo
{
    public class FileLogger : ILogger, IDisposable
    {
        private readonly string _filePath;
        private readonly LogLevel _minimumLevel;
        private readonly long _fileSizeLimitBytes;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private StreamWriter? _streamWriter;
        private readonly object _lock = new();
        /// <summary>
        /// Keyed by exception message only, so different exceptions with the same message share one
        /// count. Entries are never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _exceptionCounts = new();
        private readonly int _maxDuplicateExceptions;

        public FileLogger(string filePath, LogLevel minimumLevel, long fileSizeLimitBytes, int maxDuplicateExceptions = 5)
        {
            _filePath = filePath;
            _minimumLevel = minimumLevel;
            _fileSizeLimitBytes = fileSizeLimitBytes;
            _maxDuplicateExceptions = maxDuplicateExceptions;

            // Check file size and trim if necessary
            TrimLogFileIfNeeded();
        }

        /// <summary>
        /// Scopes are not supported, and returning null tells callers there is nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Levels are ordered, so a minimum of Information admits Warning, Error and Critical and
        /// drops Trace and Debug.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _minimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            // The lock serializes counting, opening the stream, trimming and writing across
            // threads.
            lock (_lock)
            {
                // Check if this is a duplicate exception that should be limited
                if (exception != null)
                {
                    string exceptionKey = exception.Message;
                    // Returns the updated count. With the default limit of 5, occurrences one to
                    // five log the full entry and the sixth logs the short line reporting 6 times.
                    int count = _exceptionCounts.AddOrUpdate(exceptionKey, 1, (_, c) => c + 1);

                    // If we've seen this exception too many times, log a count but not the full stack trace
                    if (count > _maxDuplicateExceptions)
                    {
                        // The short line keeps only the exception message and drops both the
                        // formatted log message and the stack trace.
                        var message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] Exception: {exception.Message} (occurred {count} times, stack trace truncated)";
                        WriteLogEntry(message);
                        return;
                    }
                }

                var standardMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {formatter(state, exception)}";
                if (exception != null)
                {
                    // Appends the exception's ToString on a new line, which carries its type,
                    // message and stack trace.
                    standardMessage += $"\n{exception}";
                }

                WriteLogEntry(standardMessage);
            }
        }

        /// <summary>
        /// Errors go to standard error and are swallowed, so a logging failure never reaches the
        /// caller.
        /// </summary>
        private void WriteLogEntry(string message)
        {
            try
            {
                EnsureStreamWriter();
                
                // A limit of 0 or less turns off the size check on each write.
                if (_fileSizeLimitBytes > 0)
                {
                    var fileInfo = new FileInfo(_filePath);
                    if (fileInfo.Exists && fileInfo.Length > _fileSizeLimitBytes)
                    {
                        // Trimming closes the writer, so it has to be reopened before the write.
                        TrimLogFileIfNeeded();
                        EnsureStreamWriter();
                    }
                }

                _streamWriter?.WriteLine(message);
                _streamWriter?.Flush();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error writing to log file: {ex.Message}");
            }
        }

        /// <summary>
        /// FileMode.Append creates the file if it is missing. FileShare.Read lets others read while
        /// this writer holds the file but blocks other writers, which is why the provider shares
        /// one logger.
        /// </summary>
        private void EnsureStreamWriter()
        {
            if (_streamWriter == null)
            {
                FileStream fileStream = new(
                    _filePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read
                );
                
                _streamWriter = new StreamWriter(fileStream);
                _streamWriter.AutoFlush = true;
            }
        }

        /// <summary>
        /// Called from the constructor and before writes. It closes the writer first because the
        /// file gets rewritten.
        /// </summary>
        private void TrimLogFileIfNeeded()
        {
            try
            {
                var fileInfo = new FileInfo(_filePath);
                if (!fileInfo.Exists || fileInfo.Length <= _fileSizeLimitBytes)
                    return;

                _streamWriter?.Flush();
                _streamWriter?.Close();
                _streamWriter = null;

                // Keep only the last 25% of the file to prevent frequent trimming
                var content = File.ReadAllText(_filePath);
                // The file's size in bytes is compared to the limit, but the amount kept is
                // counted in characters. With the default limit of 10,485,760 bytes, the last
                // 2,621,440 characters are kept.
                var keepChars = (int)(_fileSizeLimitBytes * 0.25);
                
                if (content.Length > keepChars)
                {
                    // Rewrites the whole file from memory, and the next write reopens it in append
                    // mode.
                    File.WriteAllText(_filePath, content[^keepChars..]);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error trimming log file: {ex.Message}");
            }
        }

        /// <summary>
        /// Flush and close run under the lock so a concurrent Log call cannot write to a stream
        /// that is closing.
        /// </summary>
        public void Dispose()
        {
            _semaphore.Dispose();
            lock (_lock)
            {
                _streamWriter?.Flush();
                _streamWriter?.Close();
                _streamWriter?.Dispose();
                _streamWriter = null;
            }
        }
    }

    /// <summary>
    /// Creates the logger lazily on the first CreateLogger, so the constructor-time trim runs then
    /// and not at registration.
    /// </summary>
    public class FileLoggerProvider : ILoggerProvider, IDisposable
    {
        private readonly string _filePath;
        private readonly LogLevel _minimumLevel;
        private readonly long _fileSizeLimitBytes;
        private readonly int _maxDuplicateExceptions;
        private FileLogger? _logger;

        public FileLoggerProvider(string filePath, LogLevel minimumLevel, long fileSizeLimitBytes, int maxDuplicateExceptions = 5)
        {
            _filePath = filePath;
            _minimumLevel = minimumLevel;
            _fileSizeLimitBytes = fileSizeLimitBytes;
            _maxDuplicateExceptions = maxDuplicateExceptions;
        }

        /// <summary>
        /// Ignores the category name, so every call after the first returns the same instance.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => _logger ??= new FileLogger(_filePath, _minimumLevel, _fileSizeLimitBytes, _maxDuplicateExceptions);

        /// <summary>
        /// After disposal, a later CreateLogger builds a fresh logger.
        /// </summary>
        public void Dispose()
        {
            if (_logger != null)
            {
                _logger.Dispose();
                _logger = null;
            }
        }
    }

    public static class FileLoggerExtensions
    {
        /// <summary>
        /// Builds the provider right away and registers that instance as a singleton
        /// ILoggerProvider. The default limit of 10 * 1024 * 1024 is 10,485,760 bytes.
        /// </summary>
        public static ILoggingBuilder AddFile(
            this ILoggingBuilder builder,
            string filePath,
            LogLevel minimumLevel = LogLevel.Information,
            long fileSizeLimitBytes = 10 * 1024 * 1024,
            int maxDuplicateExceptions = 5)
        {
            builder.Services.AddSingleton<ILoggerProvider>(
                new FileLoggerProvider(filePath, minimumLevel, fileSizeLimitBytes, maxDuplicateExceptions));
            return builder;
        }
    }
}
