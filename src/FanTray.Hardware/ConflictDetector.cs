/*
 * Collects the name of each running process and passes the list, duplicates included, to
 * ConflictRules.Match. Its result is returned unchanged; processes that exit mid-enumeration are
 * skipped.
 */
using System.Diagnostics;
using FanTray.Core.Diagnostics;

namespace FanTray.Hardware;

/// <summary>Detects running third-party fan-control software.</summary>
public static class ConflictDetector
{
    public static IReadOnlyList<KnownConflict> DetectRunning()
    {
        var running = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            try { running.Add(process.ProcessName); }
            catch (InvalidOperationException) { /* process exited mid-enumeration */ }
            finally { process.Dispose(); }
        }

        return ConflictRules.Match(running);
    }
}
