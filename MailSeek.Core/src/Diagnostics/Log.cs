namespace MailSeek.Core.Diagnostics;

/// <summary>Appends lines to the log file in the data folder; nothing goes to the console.</summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Messages below this level are dropped.</summary>
    public static LogLevel Level { get; set; } = LogLevel.Info;

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);

    static void Write(LogLevel level, string message)
    {
        if (level < Level) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} {message}{Environment.NewLine}";
        lock (Gate)
        {
            // Logging must never take the caller down with it.
            try
            {
                Directory.CreateDirectory(Settings.AppPaths.DataDir);
                File.AppendAllText(Settings.AppPaths.LogFile, line);
            }
            catch { }
        }
    }
}
