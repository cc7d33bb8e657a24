using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Core.Logging;

/// <summary>
/// Simple file logger that writes to a file with rotation support.
/// Thread-safe with background queue processing.
/// </summary>
public sealed class FileLogger : ILogger, IDisposable
{
    private readonly string _logDirectory;
    private readonly string _logFilePrefix;
    private readonly long _maxFileSizeBytes;
    private readonly int _maxFileCount;
    private readonly ConcurrentQueue<string> _logQueue = new();
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _writeTask;
    private string? _currentLogFilePath;
    private StreamWriter? _currentWriter;
    private long _currentFileSize;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;
    public FileLogger(string logDirectory, string logFilePrefix = "melnolia-agent", 
        int maxFileSizeMB = 10, int maxFileCount = 5, LogLevel minimumLevel = LogLevel.Information)
    {
        _logDirectory = logDirectory;
        _logFilePrefix = logFilePrefix;
        // Multiplied as long so large settings cannot overflow int: 10 MB → 10 × 1024 × 1024 =
        // 10,485,760 bytes.
        _maxFileSizeBytes = maxFileSizeMB * 1024L * 1024L;
        _maxFileCount = maxFileCount;
        MinimumLevel = minimumLevel;

        // Created before the background loop starts, so the first rotation can open a file.
        Directory.CreateDirectory(_logDirectory);

        // Process logs in background
        _writeTask = Task.Run(ProcessLogQueueAsync);
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

    public bool IsEnabled(LogLevel logLevel) => logLevel >= MinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, 
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // Pads to 11, the length of "INFORMATION", so messages line up across levels.
        var level = logLevel.ToString().ToUpperInvariant().PadRight(11);
        var message = formatter(state, exception);

        var logEntry = new System.Text.StringBuilder();
        logEntry.AppendLine($"[{timestamp}] [{level}] {message}");
        
        if (exception != null)
        {
            logEntry.AppendLine($"Exception: {exception.GetType().Name}: {exception.Message}");
            if (exception.StackTrace != null)
                logEntry.AppendLine(exception.StackTrace);
        }

        // Only enqueues; disk I/O runs on the background loop, so callers never wait on the file.
        _logQueue.Enqueue(logEntry.ToString());
    }

    /// <summary>Flush pending log entries to disk.</summary>
    public void Flush()
    {
        // Spin-wait until the queue is drained (with a timeout)
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(2);
        // Waits at most two seconds; anything still queued after that stays queued.
        while (!_logQueue.IsEmpty && DateTime.UtcNow < deadline)
            Thread.Sleep(10);

        // Taken like a write, so the flush neither races a rotation nor returns mid-write.
        _writeSemaphore.Wait();
        try
        {
            _currentWriter?.Flush();
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    private async Task ProcessLogQueueAsync()
    {
        // Takes one entry per pass and sleeps 100 ms only when the queue is empty. After Dispose
        // cancels, the loop goes on until the queue is drained.
        while (!_cts.IsCancellationRequested || !_logQueue.IsEmpty)
        {
            try
            {
                // An entry leaves the queue only once written, so an empty queue means Flush has
                // nothing left to wait for.
                if (_logQueue.TryPeek(out var logEntry))
                {
                    try
                    {
                        await WriteLogEntryAsync(logEntry);
                    }
                    finally
                    {
                        _logQueue.TryDequeue(out _);
                    }
                }
                else
                {
                    await Task.Delay(100, _cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the Task.Delay with OperationCanceledException;
                // the loop condition then drains what is still queued.
                continue;
            }
            catch (Exception ex)
            {
                // Log to stderr if file logging fails
                Console.Error.WriteLine($"FileLogger error: {ex.Message}");
            }
        }
    }

    private async Task WriteLogEntryAsync(string logEntry)
    {
        // Serialises writing with rotation so the writer is never swapped mid-write.
        await _writeSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Check if we need a new file (first write or size exceeded)
            if (_currentWriter is null || _currentFileSize >= _maxFileSizeBytes)
            {
                // The size check happens before the write, so a file can pass the limit by one
                // entry: at 10,485,700 bytes, a 200-byte entry ends it at 10,485,900 and the next
                // entry rotates.
                await RotateLogFileAsync().ConfigureAwait(false);
            }

            if (_currentWriter is not null)
            {
                await _currentWriter.WriteAsync(logEntry).ConfigureAwait(false);
                // Counted as UTF-8 bytes to match the writer's encoding; the count restarts at 0
                // for each file.
                _currentFileSize += System.Text.Encoding.UTF8.GetByteCount(logEntry);
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    private async Task RotateLogFileAsync()
    {
        if (_currentWriter is not null)
        {
            await _currentWriter.FlushAsync().ConfigureAwait(false);
            _currentWriter.Dispose();
            _currentWriter = null;
        }

        // Create new log file
        var dateTime = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        _currentLogFilePath = Path.Combine(_logDirectory, $"{_logFilePrefix}-{dateTime}.log");
        // Names have one-second resolution, so two rotations within a second reuse one file;
        // append keeps its earlier content. AutoFlush sends each entry to disk without an explicit
        // flush.
        _currentWriter = new StreamWriter(_currentLogFilePath, append: true, System.Text.Encoding.UTF8)
        {
            AutoFlush = true
        };
        _currentFileSize = 0;

        // Clean up old log files
        CleanupOldLogFiles();
    }

    private void CleanupOldLogFiles()
    {
        try
        {
            // Runs after the new file exists, so it counts toward the limit. Newest first by
            // creation time: with a limit of 5 and 7 files, the two oldest are deleted.
            var logFiles = Directory.GetFiles(_logDirectory, $"{_logFilePrefix}-*.log")
                .OrderByDescending(f => new FileInfo(f).CreationTimeUtc)
                .ToList();

            // Keep only the most recent files
            for (int i = _maxFileCount; i < logFiles.Count; i++)
            {
                try
                {
                    // A file that cannot be deleted now is tried again at the next rotation.
                    File.Delete(logFiles[i]);
                }
                catch
                {
                    // Ignore deletion errors
                }
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    public void Dispose()
    {
        // Cancels first so the loop drains the queue and exits, then waits up to five seconds for
        // it; a timeout returns false rather than throwing.
        _cts.Cancel();
        
        // Wait for pending log writes to complete
        try
        {
            _writeTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Ignore timeout
        }

        // The writer is closed only after the loop has been given the chance to stop, since the
        // loop may still write or rotate.
        _currentWriter?.Flush();
        _currentWriter?.Dispose();
        _writeSemaphore.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// Scopes are accepted but not recorded.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}

/// <summary>
/// Logger provider that creates FileLogger instances.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Every category writes through this one logger, sharing one queue and one set of files.
    /// </summary>
    private readonly FileLogger _shared;
    private readonly ConcurrentDictionary<string, ILogger> _loggers = new();

    public FileLoggerProvider(FileLogger shared) => _shared = shared;

    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, name => new CategoryLogger(name, _shared));

    /// <summary>
    /// Disposing the provider also disposes the shared logger.
    /// </summary>
    public void Dispose() => _shared.Dispose();

    private sealed class CategoryLogger : ILogger
    {
        private readonly string _category;
        private readonly FileLogger _inner;

        public CategoryLogger(string category, FileLogger inner)
        {
            _category  = category;
            _inner     = inner;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull =>
            _inner.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Checked here so the message is not formatted when the level is disabled.
            if (!IsEnabled(logLevel)) return;
            var msg = $"[{_category}] " + formatter(state, exception);
            // The category is folded into the message, which is passed on as plain string state;
            // the exception is passed separately so the inner logger appends its details.
            _inner.Log(logLevel, eventId, msg, exception, static (s, _) => s);
        }
    }
}
