/*
 * Configures the process-wide Serilog logger through ApplicationLogging with a level switch and an
 * in-memory buffer. It then logs below and above the switch, lowers the switch at run time, and
 * checks what reached the buffer and the log file whose path Configure returns. The finally block
 * removes the temporary folder even if an assertion fails.
 */
using ImageSystem;
using ImageSystem.Services.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ImageSystem.Tests;

/// <summary>Runs apart from the parallel tests: the logger it configures is the process-wide one.</summary>
[Collection(nameof(OperationsDocumentTests))]
public class LoggingTests
{
    [Fact]
    public void EventsAboveTheSwitchReachTheBufferAndTheFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ImageSystemTests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
            var buffer = new ApplicationLogBuffer();
            var path = ApplicationLogging.Configure(folder, new AppSettings(), levelSwitch, buffer);
            // At the Information level this Debug event is dropped; the file check later confirms
            // that "Hidden" never reached the file.
            Log.Debug("Hidden {Value}", 1);
            Log.ForContext("Action", "Open").Warning("Opened {File}", "a.png");
            levelSwitch.MinimumLevel = LogEventLevel.Debug;
            Log.Debug("Shown after the switch");
            // CloseAndFlush writes out pending events before the file is read.
            Log.CloseAndFlush();

            var entries = buffer.GetNewestFirst();
            // Two entries are expected, the warning and the Debug event logged after the switch
            // was lowered.
            Assert.Equal(2, entries.Count);
            // The buffer's message renders the string property in quotes, while the file text
            // checked below has it without quotes.
            Assert.Contains(entries, entry => entry.Message == "Opened \"a.png\"" && entry.Action == "Open" && entry.Level == LogEventLevel.Warning);
            var text = File.ReadAllText(path);
            Assert.Contains("Opened a.png", text);
            Assert.Contains("Shown after the switch", text);
            Assert.DoesNotContain("Hidden", text);
            // Remove returns how many of the given entries it removed, here the single newest one.
            Assert.Equal(1, buffer.Remove([entries[0]]));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
