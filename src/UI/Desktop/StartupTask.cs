using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace UI.Desktop;

/// <summary>
/// Keeps this app starting when its user signs in, as a scheduled logon task in the user's own
/// logon token rather than a registry Run key or a Startup-folder shortcut. A second trigger
/// while one instance is already running is ignored.
/// </summary>
public static class StartupTask
{
    public const string TaskName = "TetherNode";

    /// <summary>Lets the app tell a launch by the sign-in task apart from one the user started.</summary>
    public const string StartupArgument = "--startup";

    /// <summary>
    /// Whether the task is installed — asked of schtasks rather than remembered, so a setting
    /// changed outside the app comes back as read instead of contradicting it.
    /// </summary>
    public static bool IsEnabled() => RunSchtasks($"/Query /TN \"{TaskName}\"", out _) == 0;

    /// <summary>
    /// Installs the task, replacing one already there. Null on success; Windows' own message
    /// otherwise.
    /// </summary>
    public static string? Enable()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
        {
            return "Couldn't find TetherNode's own program file.";
        }

        // Escaped because the account name and the path both go inside XML elements, where a
        // character such as & would break the definition.
        var user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
        // HighestAvailable runs the task with an administrator's full token and no consent prompt.
        // PT0S lifts the run-time limit, and the battery settings let it start and keep running on
        // battery.
        var definition = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>Starts TetherNode when you sign in to Windows.</Description></RegistrationInfo>
              <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{user}</UserId></LogonTrigger></Triggers>
              <Principals>
                <Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
              </Settings>
              <Actions Context="Author">
                <Exec><Command>{SecurityElement.Escape(executable)}</Command><Arguments>{StartupArgument}</Arguments></Exec>
              </Actions>
            </Task>
            """;

        // schtasks /Create /XML reads a UTF-16 file only with BOM agreement — the encoding
        // and the declaration above say the same thing, and both have to.
        var path = Path.Combine(Path.GetTempPath(), $"tethernode-task-{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(path, definition, Encoding.Unicode);
            // /F replaces an existing task of the same name instead of failing.
            return RunSchtasks($"/Create /TN \"{TaskName}\" /XML \"{path}\" /F", out var output) == 0
                ? null
                : $"Windows didn't create the startup task. {output}".Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Couldn't write the startup task ({ex.GetType().Name}).";
        }
        finally
        {
            // The temp file is removed whether or not schtasks succeeded. A failed delete doesn't
            // change the result.
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Removes the task; a task that isn't there already counts as removed.</summary>
    public static string? Disable()
    {
        // Checked first so that a missing task returns null rather than schtasks' not-found
        // message.
        if (!IsEnabled())
        {
            return null;
        }

        return RunSchtasks($"/Delete /TN \"{TaskName}\" /F", out var output) == 0
            ? null
            : $"Windows didn't remove the startup task. {output}".Trim();
    }

    private static int RunSchtasks(string arguments, out string output)
    {
        output = string.Empty;
        try
        {
            // Started by full path in the system directory rather than found through PATH.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return -1;
            }

            // Both pipes are drained asynchronously before the wait, so a full pipe buffer can't
            // stall schtasks until the timeout.
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEndAsync();
            // After ten seconds a hung schtasks is killed and reported as -1, the same as a
            // failure to start.
            if (!process.WaitForExit(10000))
            {
                process.Kill();
                return -1;
            }

            output = (stderr.Result + stdout.Result).Trim();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Raised when schtasks couldn't be started at all.
            return -1;
        }
    }
}
