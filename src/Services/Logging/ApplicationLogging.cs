using Serilog;
using Serilog.Core;

namespace ImageSystem.Services.Logging;

/// <summary>
/// Configures the application's Serilog logger: a daily log file under the log folder and the in-memory
/// buffer behind the Application log document, both filtered by the live level switch.
/// </summary>
internal static class ApplicationLogging
{
    /// <returns>The path of the log file written by this session.</returns>
    public static string Configure(string logFolder, AppSettings settings, LoggingLevelSwitch levelSwitch, ApplicationLogBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(logFolder);
        ArgumentNullException.ThrowIfNull(levelSwitch);
        ArgumentNullException.ThrowIfNull(buffer);
        Directory.CreateDirectory(logFolder);
        // The date is the local date when logging is configured. The path stays fixed for the
        // whole session, even past midnight.
        var logFilePath = Path.Combine(logFolder, $"ImageSystem-{DateTime.Now:yyyyMMdd}.log");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .Enrich.FromLogContext()
            .WriteTo.File(logFilePath, shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Sink(buffer)
            .CreateLogger();
        return logFilePath;
    }
}
