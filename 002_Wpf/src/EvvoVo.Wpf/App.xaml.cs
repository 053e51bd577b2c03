/*
 * Sets up process-wide behaviour: the constructor sets the QuestPDF license setting and routes
 * unhandled exceptions from the UI dispatcher and the AppDomain into Log, which appends them to a
 * log file in the temp folder. UI-thread exceptions are marked handled, so the program keeps
 * running, and a message box points the user at the log. At startup the license check must pass
 * before MainWindow is created; otherwise the application shuts down.
 */
using System;
using System.Windows;

namespace EvvoVo.Wpf;
using Licensing = EvvoVo.Licensing.LicenseController;

public partial class App : Application
{
    /// <summary>
    /// Read once, when the type is first used; true only when the variable is exactly "1", so an
    /// absent variable or any other value means false.
    /// </summary>
    public static readonly bool TestMode =
        Environment.GetEnvironmentVariable("NSCANT_TEST") == "1";

    public static string LogPath => System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "EvvoVo.log");

    public static string VersionText
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version;
            return v is null ? "" : $"v{v.ToString(3)}";
        }
    }

    public App()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException +=
            (s, e) => Log("AppDomain unhandled", e.ExceptionObject as Exception);
    }

    private void OnDispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log("UI thread unhandled", e.Exception);
        // Marking the exception handled stops WPF from ending the process.
        e.Handled = true;
        try
        {
            MessageBox.Show(
                "Something went wrong and the action was stopped.\n\n" +
                $"{e.Exception.GetType().Name}: {e.Exception.Message}\n\n" +
                $"Full details have been written to:\n{LogPath}\n\n" +
                "The program is still running. If this keeps happening, send that log file.",
                "EvvoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { }
    }

    public static void Log(string context, Exception? ex)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  {context} ===");
            // Walks the chain from the outermost exception inward, putting "--- inner ---" between
            // levels.
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine($"{e.GetType().FullName}: {e.Message}");
                sb.AppendLine(e.StackTrace);
                if (e.InnerException != null) sb.AppendLine("--- inner ---");
            }
            System.IO.File.AppendAllText(LogPath, sb.ToString());
        }
        catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Returning before base.OnStartup means no window is ever shown when the check fails.
        if (!Licensing.ControlLicense()) { Shutdown(); return; }
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
