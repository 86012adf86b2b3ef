using System.Diagnostics;

namespace FanTray.Hardware;

/// <summary>Lists the names of the processes currently running.</summary>
public static class RunningProcesses
{
    public static IReadOnlyList<string> Names()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            try { names.Add(process.ProcessName); }
            catch (InvalidOperationException) { /* process exited mid-enumeration */ }
            finally { process.Dispose(); }
        }

        // Case-insensitive, so several instances of one program yield a single name.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
