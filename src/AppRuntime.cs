/*
 * Starts the application: loads settings, sets the logging level, builds the dependency-injection
 * container, configures logging, resolves the main form and runs the Windows Forms message loop.
 * It returns 0 on normal exit and 1 when startup throws. Three global exception hooks route
 * UI-thread, application-domain and unobserved task exceptions to the main form, falling back to a
 * logged message box when that fails. The finally block disposes the container and both task
 * queues whether startup succeeds or not.
 */
using ImageSystem.AIProvider.Services;
using ImageSystem.Document.Common;
using ImageSystem.Document.Shared;
using ImageSystem.Services.JavaScript;
using ImageSystem.Services.Logging;
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ImageSystem;

internal static class AppRuntime
{
    /// <summary>
    /// Set once logging is configured; stays empty if startup fails before that point.
    /// </summary>
    public static string LogFilePath { get; private set; } = string.Empty;

    public static int Run()
    {
        var store = new AppDataStore();
        // Declared outside the try blocks so the finally block can dispose whatever was created
        // before a failure.
        AppSettings? settings = null;
        var levelSwitch = new LoggingLevelSwitch();
        var logBuffer = new ApplicationLogBuffer();
        BackgroundTaskQueue? taskQueue = null;
        AiTaskQueueService? aiTaskQueue = null;
        ServiceProvider? services = null;
        MainForm? mainForm = null;

        try
        {
            // Applies the Windows Forms application configuration before any form or message box
            // is created.
            ApplicationConfiguration.Initialize();

            try
            {
                settings = store.LoadSettings();
                string? startupWarning = null;
                // Falls back to Debug when the saved level does not parse, saves that choice and
                // passes a warning to the main form.
                if (!Enum.TryParse(settings.LogLevel, ignoreCase: true, out LogEventLevel savedLevel))
                {
                    savedLevel = LogEventLevel.Debug;
                    settings.LogLevel = savedLevel.ToString();
                    store.SaveSettings(settings);
                    startupWarning = "The saved log level was invalid. Debug logging was selected instead.";
                }
                levelSwitch.MinimumLevel = savedLevel;

                // Existing instances are registered for the store, settings, level switch, log
                // buffer and queues, so every consumer shares the objects created here. The
                // container does not dispose instances it was handed, which is why the two queues
                // are disposed separately in finally.
                services = new ServiceCollection()
                    .AddSingleton(store)
                    .AddSingleton(settings)
                    .AddSingleton(levelSwitch)
                    .AddSingleton(logBuffer)
                    .AddSingleton(taskQueue = new BackgroundTaskQueue(settings.LongRunningTaskPromptSeconds))
                    .AddSingleton(aiTaskQueue = new AiTaskQueueService())
                    .AddSingleton(new JavaScriptDocumentStore(store.JavaScriptDatabasePath))
                    .AddSingleton<WindowLayoutService>(provider => new WindowLayoutService(
                        Path.Combine(store.RootFolder, "window-layout.json")))
                    .AddSingleton<IDocumentFactory, LocalDocumentFactory>()
                    .AddSingleton(new TransformationCatalogStore(store.TransformationDatabasePath))
                    .AddSingleton<TransformationCatalogCompletionService>()
                    .AddSingleton<AiProviderVaultService>()
                    .AddSingleton<IAiProviderSettingsStore>(provider => provider.GetRequiredService<AiProviderVaultService>())
                    .AddSingleton<AiModelCatalogService>()
                    .AddSingleton<IAiImageProcessor, PngAiImageProcessor>()
                    .AddSingleton<IAiProviderRouter, AiOrchestratorService>()
                    .AddSingleton<ImageTransformationRunner>()
                    .AddTransient<MainForm>(provider => new MainForm(
                        store,
                        settings!,
                        levelSwitch,
                        logBuffer,
                        taskQueue!,
                        aiTaskQueue!,
                        provider.GetRequiredService<JavaScriptDocumentStore>(),
                        provider.GetRequiredService<IDocumentFactory>(),
                        provider.GetRequiredService<WindowLayoutService>(),
                        provider.GetRequiredService<TransformationCatalogStore>(),
                        provider.GetRequiredService<TransformationCatalogCompletionService>(),
                        provider.GetRequiredService<AiProviderVaultService>(),
                        provider.GetRequiredService<IAiProviderRouter>(),
                        provider.GetRequiredService<ImageTransformationRunner>(),
                        startupWarning))
                    .BuildServiceProvider();

                // Returns the log file path, kept for the startup log entry below.
                LogFilePath = ApplicationLogging.Configure(store.LogFolder, settings, levelSwitch, logBuffer);

                // Resolved once; the transient registration builds it from the captured locals,
                // which are all assigned by this point, so the null-forgiving operators hold.
                mainForm = services.GetRequiredService<MainForm>();
                // UI-thread exceptions go to the main form first; if handling throws, that failure
                // is logged and the original exception is shown in a dialog.
                Application.ThreadException += (_, args) =>
                {
                    try
                    {
                        mainForm.HandleUnhandledException(args.Exception);
                    }
                    catch (Exception fallbackException)
                    {
                        Log.Fatal(
                            fallbackException,
                            "Unable to open the application exception document");
                        ShowUnhandledExceptionDialog(args.Exception);
                    }
                };
                AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                {
                    var exception = args.ExceptionObject as Exception
                        ?? new Exception("Unhandled exception object: " + args.ExceptionObject);
                    Log.Fatal(
                        exception,
                        "An unhandled application-domain exception occurred; terminating: {IsTerminating}",
                        args.IsTerminating);

                    // When the runtime is terminating the process, the dialog is shown directly
                    // instead of routing through the main form.
                    if (args.IsTerminating)
                    {
                        ShowUnhandledExceptionDialog(exception);
                    }
                    else
                    {
                        try
                        {
                            mainForm.HandleUnhandledException(exception);
                        }
                        catch (Exception fallbackException)
                        {
                            Log.Fatal(
                                fallbackException,
                                "Unable to open the application exception document");
                            ShowUnhandledExceptionDialog(exception);
                        }
                    }
                };
                TaskScheduler.UnobservedTaskException += (_, args) =>
                {
                    Log.Error(args.Exception, "An unobserved task exception was reported");
                    // Marking the exception observed keeps the runtime from escalating it; it is
                    // still reported to the main form.
                    args.SetObserved();
                    try
                    {
                        mainForm.HandleUnhandledException(args.Exception);
                    }
                    catch (Exception fallbackException)
                    {
                        Log.Fatal(
                            fallbackException,
                            "Unable to open the application exception document");
                        ShowUnhandledExceptionDialog(args.Exception);
                    }
                };

                Log.Information("Starting ImageSystem. Logs: {LogFilePath}", LogFilePath);
                Application.Run(mainForm);
                // Reached after the main form closes and the message loop ends.
                return 0;
            }
            catch (Exception exception)
            {
                // Any startup failure, including invalid settings data, ends here with the full
                // exception text and exit code 1.
                MessageBox.Show(
                    exception.ToString(),
                    "ImageSystem - Startup exception",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }
        finally
        {
            // Container first, then the queues; each is null-checked because startup may fail
            // before it is created.
            services?.Dispose();
            aiTaskQueue?.Dispose();
            taskQueue?.Dispose();
        }
    }

    /// <summary>
    /// Last-resort display used by the exception hooks; if the dialog itself fails, the error is
    /// only logged so the hook does not throw again.
    /// </summary>
    private static void ShowUnhandledExceptionDialog(Exception exception)
    {
        try
        {
            MessageBox.Show(
                exception.ToString(),
                "ImageSystem - Application exception",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch (Exception dialogException)
        {
            Log.Error(dialogException, "Unable to display the application exception dialog");
        }
    }
}
