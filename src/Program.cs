/*
 * Main records boot steps in the tracking file and in a separate startup log, registers crash
 * handlers, then uses a session-scoped named mutex to decide its path. The first instance runs the
 * agent form, and a later one only tries to bring the running copy's window forward.
 * LaunchTracker.Init must run before any Step, because Init creates or clears the file that Step
 * appends to.
 */
using System.Threading;

namespace LiveAgent;

/// <summary>
/// Programa principal del agente Live, con una Mutex con nombre para permitir
/// una sola instancia.
/// </summary>
internal static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Win32 ShowWindow command that restores a minimized window to its normal size and position.
    /// </summary>
    private const int SW_RESTORE = 9;

    [STAThread]
    static void Main()
    {
        // Diagnostic tracking: boot-time breadcrumbs so "it didn't start" has evidence.
        LaunchTracker.Init();
        LaunchTracker.Step("Main() entered");

        // Write a quick startup log to the ProgramData root regardless of permissions
        string rootLog = LaunchTracker.IsAdmin
            ? @"C:\ProgramData\AlteNor\LiveAgent\root-startup.txt"
            : @"C:\ProgramData\AlteNor\LiveAgent\startup.txt";
        // The root- name when elevated keeps an elevated run and a standard run from overwriting
        // each other's log; any IO failure is ignored, so logging can't stop startup.
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\AlteNor\LiveAgent");
            // Only acts when elevated, so a standard-user first run leaves the folder's default
            // permissions in place.
            LaunchTracker.EnsureCommonAccess(@"C:\ProgramData\AlteNor\LiveAgent");
            File.WriteAllText(rootLog, $"Starting at {DateTime.Now}...");
        }
        catch { }
        LaunchTracker.Step("ProgramData directory created");

        // Both handlers log before the form exists, so a crash while constructing frmAgent is
        // still written to crash.log.
        Application.ThreadException += (sender, e) =>
        {
            LaunchTracker.Step($"UNHANDLED UI EXCEPTION: {e.Exception.GetType().Name}: {e.Exception.Message}");
            LogCrash("UI Thread", e.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            LaunchTracker.Step($"UNHANDLED DOMAIN EXCEPTION: {ex?.GetType().Name}: {ex?.Message}");
            LogCrash("Domain", ex);
        };
        LaunchTracker.Step("Exception handlers registered");

        LaunchTracker.Step("Acquiring single-instance mutex...");
        // Local\ scopes the mutex to the logon session, so each session can run its own agent. The
        // using declaration keeps it held until Main returns, so it stays held through
        // Application.Run.
        using var mutex = new Mutex(true, @"Local\LiveAgent_SingleInstance_Mutex", out bool createdNew);
        try { File.AppendAllText(rootLog, $"\nMutex createdNew: {createdNew}"); } catch { }
        LaunchTracker.Step($"Mutex acquired - createdNew={createdNew}");

        if (createdNew)
        {
            LaunchTracker.Step("ApplicationConfiguration.Initialize()...");
            ApplicationConfiguration.Initialize();
            LaunchTracker.Step("ApplicationConfiguration.Initialize() complete");
            LaunchTracker.Step("Creating frmAgent...");
            var mainForm = new frmAgent();
            LaunchTracker.Step("frmAgent created — entering Application.Run()");
            Application.Run(mainForm);
            LaunchTracker.Step("Application.Run() exited — shutting down");
        }
        else
        {
            LaunchTracker.Step("Another instance is already running — bringing to front");
            var current = System.Diagnostics.Process.GetCurrentProcess();
            // Only the first other process with the same name is tried, because of the break
            // below.
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                if (proc.Id != current.Id)
                {
                    // A zero handle means that process has no main window to restore, so nothing
                    // is shown.
                    var hWnd = proc.MainWindowHandle;
                    if (hWnd != IntPtr.Zero)
                    {
                        ShowWindow(hWnd, SW_RESTORE);
                        SetForegroundWindow(hWnd);
                        LaunchTracker.Step("Existing instance restored to foreground");
                    }
                    break;
                }
            }
        }
        LaunchTracker.Step("Main() exiting");
    }

    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            var dir = @"C:\ProgramData\AlteNor\LiveAgent";
            Directory.CreateDirectory(dir);
            LaunchTracker.EnsureCommonAccess(dir);
            var path = System.IO.Path.Combine(dir, "crash.log");
            // ex is null when ExceptionObject isn't an Exception, and then the type, message and
            // stack fields are empty.
            var msg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {ex?.GetType().Name}: {ex?.Message}\r\n{ex?.StackTrace}\r\n---\r\n";
            File.AppendAllText(path, msg);
        }
        catch { }
    }
}
