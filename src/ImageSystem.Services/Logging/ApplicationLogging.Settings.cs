using Serilog.Core;

namespace ImageSystem.Services.Logging;

internal static partial class ApplicationLogging
{
    /// <summary>Configures logging at startup; the level switch already holds the settings' log level.</summary>
    /// <returns>The path of the log file written by this session.</returns>
    public static string Configure(string logFolder, AppSettings settings, LoggingLevelSwitch levelSwitch, ApplicationLogBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Configure(logFolder, levelSwitch, buffer);
    }
}
