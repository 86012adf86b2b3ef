using Microsoft.Win32;

namespace FanTray.Hardware;

/// <summary>
/// Lists installed programs by their ARP (Add/Remove Programs) display names,
/// from the HKLM + HKCU "Uninstall" keys in both registry views.
///
/// This is *presence* evidence, and it is deliberately weaker than process
/// detection: installing iCUE does not mean it is currently running, and
/// absence from this list does not mean a controller is absent (a program
/// may be installed under a name that does not appear here, or may be a
/// portable/standalone app). Callers must treat the result accordingly.
/// </summary>
public static class InstalledPrograms
{
    public static IReadOnlyList<string> DisplayNames()
    {
        // There is no registry off Windows, so the answer is an empty list rather than an error.
        if (!OperatingSystem.IsWindows()) return [];
        var names = new List<string>();
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            // 32-bit installers register under the 32-bit view, so reading only the 64-bit view
            // would miss them.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // A hive or view without an Uninstall key is skipped, and the loop moves on to
                    // the next view.
                    if (uninstall is null) continue;
                    foreach (var subName in uninstall.GetSubKeyNames())
                    {
                        using var sub = uninstall.OpenSubKey(subName);
                        // Entries with no DisplayName, or one that is not a string, are left out.
                        var display = sub?.GetValue("DisplayName") as string;
                        if (!string.IsNullOrEmpty(display)) names.Add(display);
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException
                                              or UnauthorizedAccessException
                                              or System.IO.IOException)
                {
                    // One hive/view being unreadable must not lose the rest.
                }
            }
        }
        // One program registered in several hives or views is listed once. Names are compared
        // ignoring case, and the first spelling seen is kept.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
