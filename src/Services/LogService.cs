/*
 * Appends timestamped, level-tagged lines to a per-day file, ensuring folders exist before each
 * write; errors add the exception's full text on a new line.
 */
using System.IO;

namespace DordeTix.Services;

public class LogService
{
    private string CurrentLogPath => Path.Combine(AppFolders.LogsDir, $"{DateTime.Now:yyyyMMdd}.log");

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message, Exception? ex = null) => Write("ERROR", ex == null ? message : $"{message}\r\n{ex}");

    private void Write(string level, string message)
    {
        AppFolders.EnsureAll();
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
        File.AppendAllText(CurrentLogPath, line);
    }
}
