using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;

namespace LiveAgent;

/// <summary>
/// Boot-time diagnostic log — every major startup step, including whether we started
/// elevated. It writes to C:\ProgramData\AlteNor\LiveAgent\.
/// </summary>
internal static class LaunchTracker
{
    public static readonly bool IsAdmin;
    private static readonly string TrackingPath;
    private static readonly Stopwatch _sw;

    static LaunchTracker()
    {
        _sw = Stopwatch.StartNew();

        // Check if we are running with elevated/administrator privileges
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // If the check throws, IsAdmin stays false and the standard-user file name is used.
            IsAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { }

        // Separate file names keep elevated and standard launches from truncating each other's log
        // in Init.
        if (IsAdmin)
        {
            TrackingPath = @"C:\ProgramData\AlteNor\LiveAgent\root-Launch-Tracking.txt";
        }
        else
        {
            TrackingPath = @"C:\ProgramData\AlteNor\LiveAgent\Launch-Tracking.txt";
        }
    }

    /// <summary>Lets Everyone read, create and write files in the folder so every account can
    /// share it, but not delete, rename or re-permission what is there: with full control a
    /// standard user could swap a file the elevated agent writes, or the folder, for a link.
    /// It replaces Everyone's grant, so one that an earlier agent left is narrowed too.
    /// Only an elevated process can grant it, so otherwise this does nothing.</summary>
    public static void EnsureCommonAccess(string dir)
    {
        if (!IsAdmin) return;
        try
        {
            var info = new DirectoryInfo(dir);
            var acl = info.GetAccessControl();
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // SetAccessRule replaces Everyone's existing allow entry instead of adding a second
            // one. The inherit flags pass the grant on to files and folders created later.
            acl.SetAccessRule(new FileSystemAccessRule(
                everyone, FileSystemRights.ReadAndExecute | FileSystemRights.Write,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch { }
    }

    /// <summary>Create/clear the tracking file at the very start of Main().</summary>
    public static void Init()
    {
        try
        {
            var dir = Path.GetDirectoryName(TrackingPath)!;
            Directory.CreateDirectory(dir);
            EnsureCommonAccess(dir);
            // WriteAllText truncates, so each launch starts a fresh log.
            File.WriteAllText(TrackingPath,
                $"LiveAgent Launch Tracking — {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\r\n" +
                $"Machine: {Environment.MachineName}\r\n" +
                $"OS: {Environment.OSVersion}\r\n" +
                $"64-bit OS: {Environment.Is64BitOperatingSystem}, 64-bit Process: {Environment.Is64BitProcess}\r\n" +
                $".NET: {Environment.Version}\r\n" +
                $"Working Dir: {Environment.CurrentDirectory}\r\n" +
                $"Exe: {Environment.ProcessPath}\r\n" +
                $"---\r\n");
        }
        catch { /* tracking must never break the app */ }
    }

    /// <summary>Append one timestamped step (elapsed ms).</summary>
    public static void Step(string message)
    {
        try
        {
            File.AppendAllText(TrackingPath,
                $"[{_sw.ElapsedMilliseconds,6}ms] {message}\r\n");
        }
        catch { /* tracking must never break the app */ }
    }
}
