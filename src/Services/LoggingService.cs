/*
 * Appends timestamped lines to a daily log file in the app's log folder. One static lock serialises
 * writes from every thread and every instance, and IO failures are swallowed so logging never
 * throws.
 */
using System;
using System.IO;

namespace ADHelpdeskExplorer.Services;

public sealed class LoggingService
{
    private static readonly object WriteLock = new();
    private readonly string _logDirectory = new AppPathService().LogDirectory.DirectoryPath;

    public void Info(string message) => Write("INFO", message, null);

    public void Warning(string message) => Write("WARNING", message, null);

    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            if (exception != null)
            {
                line += exception + Environment.NewLine;
            }

            lock (WriteLock)
            {
                Directory.CreateDirectory(_logDirectory);
                File.AppendAllText(Path.Combine(_logDirectory, $"ADHelpdeskExplorer-{now:yyyyMMdd}.log"), line);
            }
        }
        catch
        {
            // Logging must never break the app, so write failures are ignored.
        }
    }
}
