/*
 * Lists, starts and stops processes and Windows services through Process and ServiceController,
 * returning text or JSON instead of letting exceptions escape. The list methods filter without
 * regard to case, drop entries whose properties can't be read, then sort and cap the result.
 * Starting and stopping a service both go through ChangeService, which checks the current status,
 * sends the command and waits up to 15 seconds. IsAccessDenied turns Win32 access errors into an
 * elevation hint, and other failures are logged through Fail.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace QuareVo.ChatUI.WindowsTools.Tools;

/// <summary>
/// Process and Windows-service tools. Many service-control calls need administrator rights —
/// when Windows refuses with an access error, these say so plainly.
/// </summary>
public sealed class SystemManagementTools(ILogger<SystemManagementTools> logger)
{
    [Description("List running processes (name, PID, memory in MB), highest memory first.")]
    public Task<string> ListProcessesAsync(
        [Description("Optional case-insensitive name filter; empty for all.")] string nameFilter = "")
    {
        try
        {
            // Working set bytes divided by 1048576 gives whole mebibytes, e.g. 157286400 → 150. A
            // process that exits mid-listing makes its property reads throw, so it becomes null
            // and is removed. Take(200) after sorting keeps the 200 largest.
            var procs = Process.GetProcesses()
                .Where(p => string.IsNullOrWhiteSpace(nameFilter) || p.ProcessName.Contains(nameFilter, StringComparison.OrdinalIgnoreCase))
                .Select(p => { try { return new { name = p.ProcessName, pid = p.Id, memory_mb = p.WorkingSet64 / 1048576L }; } catch { return null; } })
                .Where(x => x is not null)
                .OrderByDescending(x => x!.memory_mb)
                .Take(200)
                .ToList();
            // count is the number returned after the cap, not the total number of matches.
            return Task.FromResult(JsonSerializer.Serialize(new { ok = true, count = procs.Count, processes = procs }));
        }
        catch (Exception ex) { return Task.FromResult(Fail("list processes", ex)); }
    }

    [Description("Start a program by path or name, optionally with arguments. Returns the new process id.")]
    public Task<string> StartProcessAsync(
        [Description("Executable path or name (e.g. 'notepad' or a full .exe path).")] string path,
        [Description("Command-line arguments; empty for none.")] string arguments = "")
    {
        try
        {
            // Shell execution lets bare names such as 'notepad' and non-executable files resolve
            // like the Run dialog does.
            var psi = new ProcessStartInfo(path, arguments) { UseShellExecute = true };
            // Start can return null when the shell hands the request to an already running
            // process, so the PID is optional in the reply.
            using var p = Process.Start(psi);
            return Task.FromResult($"Started '{path}'" + (p is null ? "." : $" (PID {p.Id})."));
        }
        catch (Exception ex) { return Task.FromResult(Fail("start process", ex)); }
    }

    [Description("Force-stop a process by its numeric PID or by exact process name (stops all matching). Irreversible.")]
    public Task<string> KillProcessAsync(
        [Description("A numeric PID, or a process name like 'notepad'.")] string pidOrName)
    {
        try
        {
            // Any text that parses as an integer is treated as a PID, never as a name.
            if (int.TryParse(pidOrName, out var pid))
            {
                // An unknown PID throws ArgumentException here, reported through Fail.
                using var p = Process.GetProcessById(pid);
                var name = p.ProcessName;
                p.Kill();
                return Task.FromResult($"Stopped process {pid} ({name}).");
            }
            // GetProcessesByName expects the name without extension, so "notepad.exe" becomes
            // "notepad".
            var baseName = pidOrName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? pidOrName[..^4] : pidOrName;
            var procs = Process.GetProcessesByName(baseName);
            if (procs.Length == 0) return Task.FromResult($"No running process named '{pidOrName}'.");
            var killed = 0;
            // A failure on one process is swallowed so the rest are still tried; killed counts
            // only successes and can be 0 even though matches were found.
            foreach (var p in procs)
            {
                try { p.Kill(); killed++; }
                catch { /* access denied on this one — keep going */ }
                p.Dispose();
            }
            return Task.FromResult($"Stopped {killed} process(es) named '{baseName}'.");
        }
        catch (Exception ex) { return Task.FromResult(Fail("stop process", ex)); }
    }

    [Description("List Windows services (display name, service name, status). Optionally filter by name.")]
    public Task<string> ListServicesAsync(
        [Description("Optional case-insensitive filter on service or display name; empty for all.")] string filter = "")
    {
        try
        {
            // Each controller is disposed in finally once its fields are copied. Services whose
            // properties throw are dropped, and Take(300) applies after sorting by display name.
            var services = ServiceController.GetServices()
                .Where(s => string.IsNullOrWhiteSpace(filter) ||
                            s.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                            s.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(s => { try { return new { name = s.ServiceName, display = s.DisplayName, status = s.Status.ToString() }; } catch { return null; } finally { s.Dispose(); } })
                .Where(x => x is not null)
                .OrderBy(x => x!.display)
                .Take(300)
                .ToList();
            return Task.FromResult(JsonSerializer.Serialize(new { ok = true, count = services.Count, services }));
        }
        catch (Exception ex) { return Task.FromResult(Fail("list services", ex)); }
    }

    [Description("Get the status (Running/Stopped/…) of a Windows service by its service name.")]
    public Task<string> GetServiceStatusAsync(
        [Description("The service name (not the display name), e.g. 'Spooler'.")] string name)
    {
        try
        {
            // The constructor does not check that the service exists; reading its properties
            // throws InvalidOperationException for an unknown name, which Fail reports.
            using var sc = new ServiceController(name);
            return Task.FromResult($"{sc.ServiceName} ({sc.DisplayName}): {sc.Status}.");
        }
        catch (Exception ex) { return Task.FromResult(Fail("read service status", ex)); }
    }

    [Description("Start a Windows service by name. Many services require administrator rights.")]
    public Task<string> StartServiceAsync([Description("The service name, e.g. 'Spooler'.")] string name)
        => Task.FromResult(ChangeService(name, start: true));

    [Description("Stop a Windows service by name. Many services require administrator rights.")]
    public Task<string> StopServiceAsync([Description("The service name, e.g. 'Spooler'.")] string name)
        => Task.FromResult(ChangeService(name, start: false));

    private string ChangeService(string name, bool start)
    {
        try
        {
            using var sc = new ServiceController(name);
            if (start)
            {
                // A pending state counts as already done, so nothing is sent and there is no wait.
                if (sc.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
                    return $"{name} is already running.";
                sc.Start();
                // If the status isn't reached within 15 seconds WaitForStatus throws a timeout
                // exception, reported through Fail even though the start request may still
                // complete.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
            else
            {
                if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
                    return $"{name} is already stopped.";
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }
            // The status is read after the wait, so it normally shows Running or Stopped.
            return $"{name} is now {sc.Status}.";
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            return $"Access denied changing service '{name}' — this needs QuareVo to be run as administrator.";
        }
        catch (Exception ex) { return Fail((start ? "start" : "stop") + " service", ex); }
    }

    /// <summary>
    /// Error code 5 is checked on the exception and on its inner exception, because
    /// ServiceController reports Start and Stop failures as InvalidOperationException wrapping a
    /// Win32Exception.
    /// </summary>
    private static bool IsAccessDenied(Exception ex)
        => ex is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == 5   // Win32 ERROR_ACCESS_DENIED
           || ex.InnerException is System.ComponentModel.Win32Exception innerWin32 && innerWin32.NativeErrorCode == 5;

    /// <summary>
    /// Logs the full exception as a warning and returns only its message to the caller.
    /// </summary>
    private string Fail(string what, Exception ex)
    {
        logger.LogWarning(ex, "SystemManagement tool failed to {What}", what);
        return $"Couldn't {what}: {ex.Message}";
    }
}
