using System;
using System.Collections.Generic;
using System.Linq;

namespace FanTray.Core.Hardware;

/// <summary>
/// Given the full sensor inventory, picks one main temperature sensor per zone and
/// the actuable fans (those with a writable control). Independent of LibreHardwareMonitor:
/// it works on plain DTOs, so it is testable without real hardware.
/// </summary>
public static class HardwareDiscovery
{
    // Name priority within each zone. Matching is by exact name, not "first
    // sensor of the hardware", which caused false CPU readings.
    private static readonly string[] CpuNames =
    {
        "Core (Tctl/Tdie)", "Tctl/Tdie", "Tdie", "CPU Package", "Package", "Tctl",
        "Core Max", "Core Average", "CPU Cores", "CPU",
    };
    /// <summary>
    /// Each list is tried in order: "GPU Core" wins over "GPU" when a card reports both.
    /// </summary>
    private static readonly string[] GpuNames = { "GPU Core", "GPU", "GPU Edge", "Edge" };
    private static readonly string[] HotSpotNames = { "GPU Hot Spot", "Hot Spot", "GPU Junction", "Junction" };

    /// <summary>
    /// Words that mark a water or coolant temperature sensor.
    /// </summary>
    private static readonly string[] LiquidWords = { "liquid", "coolant", "water", "líquido" };
    private static readonly string[] BoardNames = { "Motherboard", "System", "Mainboard", "Systemboard", "System Board" };

    public static DiscoveredHardware Discover(IReadOnlyList<SensorInfo> sensors)
    {
        var temps = sensors.Where(s => s.Kind == SensorKind.Temperature).ToList();
        var cpuTemps = temps.Where(s => s.Source == SensorSource.Cpu).ToList();
        var boardTemps = temps.Where(s => s.Source == SensorSource.Motherboard).ToList();

        // Prefer a GPU with a writable control, and a non-Intel one over Intel. Without
        // that, a machine with several GPUs would read whichever happens to come first
        // in LibreHardwareMonitor's list.
        var gpuTemps = sensors
            .Where(s => s.Source == SensorSource.Gpu)
            .Select(s => s.HardwareName)
            .Distinct()
            .OrderBy(h => !sensors.Any(s => s.HardwareName == h && s.Kind == SensorKind.Control && s.CanWrite) ? 1 : 0)
            .ThenBy(h => h.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .Select(h => temps.Where(s => s.Source == SensorSource.Gpu && s.HardwareName == h).ToList())
            .FirstOrDefault(list => list.Count > 0) ?? new List<SensorInfo>();

        // gpuTemps holds one GPU's temperatures only: the first card, in the order above, that
        // reports any. Cards with no temperature are skipped, and with none at all the list is
        // empty. With no named CPU match, the first CPU temperature is taken; with no CPU
        // temperatures the role stays null.
        var cpuTemp = ByName(cpuTemps, CpuNames) ?? cpuTemps.FirstOrDefault();
        // Prefer the core temperature and fall back to any other reading that is neither
        // the hot spot nor memory when the card does not report a regular one.
        var gpuTemp = ByName(gpuTemps, GpuNames)
            ?? gpuTemps.FirstOrDefault(s => !Matches(s, HotSpotNames) && !IsMemory(s));
        // The hot spot has no fallback: a card without one of these exact names leaves the role
        // null.
        var gpuHotSpot = ByName(gpuTemps, HotSpotNames);
        // The liquid temperature is found by an explicit word in the name, among all
        // temperature sensors.
        var liquidTemp = temps.FirstOrDefault(s =>
            LiquidWords.Any(w => s.Name.Contains(w, StringComparison.OrdinalIgnoreCase)));
        // Unlike the liquid search, which takes the first name containing a word from any source,
        // the board role needs an exact name from a motherboard sensor and has no fallback.
        var boardTemp = ByName(boardTemps, BoardNames);
        // Fans are gathered from every source, so a control pairs with an RPM sensor only through
        // the exact ID RpmIdFor builds.
        var allFans = sensors.Where(s => s.Kind == SensorKind.Fan).ToList();

        // Actuable fans: any component (CPU, motherboard, GPU) with a writable control.
        var fans = new List<DiscoveredFan>();
        // Read-only controls and controls from SensorSource.Other are never offered as fans. Fans
        // keep the order of the sensor list.
        foreach (var control in sensors.Where(s =>
                     s.Kind == SensorKind.Control && s.CanWrite
                     && s.Source is SensorSource.Cpu or SensorSource.Motherboard or SensorSource.Gpu))
        {
            // Each control is paired with the fan whose ID follows from it; without one,
            // the name comes from the control itself.
            var rpm = allFans.FirstOrDefault(f => f.Id == RpmIdFor(control.Id));
            // Without a paired RPM sensor the control's own name is used, e.g. "Fan #2 Control"
            // becomes "Fan #2".
            string name = rpm?.Name ?? StripSuffix(control.Name);
            fans.Add(new DiscoveredFan(
                ControlId: control.Id,
                RpmSensorId: rpm?.Id,
                Name: name,
                HardwareName: control.HardwareName,
                IsGpu: control.Source == SensorSource.Gpu));
        }

        return new DiscoveredHardware(
            cpuTemp?.Id, gpuTemp?.Id, gpuHotSpot?.Id, liquidTemp?.Id, boardTemp?.Id, fans);
    }

    /// <summary>
    /// Example: "/hw/0/control/3" becomes "/hw/0/fan/3"; everything after the segment is kept as
    /// is.
    /// </summary>
    public static string RpmIdFor(string controlId)
    {
        // Identifiers ending in /control/N are paired to the fan /fan/N of the same
        // hardware; any other identifier is returned unchanged.
        const string controlSegment = "/control/";
        // LastIndexOf, so only the final /control/ segment is rewritten and any earlier occurrence
        // stays.
        int i = controlId.LastIndexOf(controlSegment, StringComparison.Ordinal);
        if (i >= 0) return controlId[..i] + "/fan/" + controlId[(i + controlSegment.Length)..];
        return controlId;
    }

    private static string StripSuffix(string name)
    {
        // The comparison ignores case, so "Fan CONTROL" is trimmed too; a name that is exactly "
        // Control" becomes empty.
        const string suffix = " Control";
        return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^suffix.Length]
            : name;
    }

    /// <summary>
    /// The best candidate for the first matching name in the priority list:
    /// an exact match, without regex interpretation.
    /// </summary>
    private static SensorInfo? ByName(List<SensorInfo> candidates, string[] names)
    {
        // Names set the priority: every candidate is tried against the first name before the
        // second, so candidate order only breaks ties on the same name.
        foreach (var name in names)
        {
            var match = candidates.FirstOrDefault(s =>
                s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>Whether the sensor is one of an exact name list, not one that contains it.</summary>
    private static bool Matches(SensorInfo s, string[] names) =>
        Array.Exists(names, n => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether the sensor is a memory temperature, among the GPU temperatures.
    /// </summary>
    private static bool IsMemory(SensorInfo s) =>
        s.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase);
}
