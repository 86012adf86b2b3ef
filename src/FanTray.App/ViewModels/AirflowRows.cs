/*
 * Row and label types for the airflow screen. Enum values become display text through
 * AirflowLabels, so every row shows the same wording. The three editable rows (slot assignment,
 * case fan spec, face filter) each take a `changed` callback from their owner and call it after an
 * edit they accept. CaseFanRow keeps the text exactly as typed and also writes the parsed value
 * straight into the Device it wraps, so the owner sees every edit at once and uses IsValid to tell
 * whether the values can be used.
 */
using System.Globalization;

using FanTray.App.Services;
using FanTray.Core.Airflow;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

public sealed record FlowRow(string Name, string Where, string Cfm, bool IsIntake);

// Everything below maps core enums onto display labels in one place so the views never
// invent English words on their own (the app's labels are Portuguese).
public static class AirflowLabels
{
    /// <summary>
    /// Slots missing from the switch fall back to the bare enum name.
    /// </summary>
    public static string Slot(CaseSlot s) => s switch
    {
        CaseSlot.Front1 => "Frente 1 (alto)", CaseSlot.Front2 => "Frente 2", CaseSlot.Front3 => "Frente 3 (baixo)",
        CaseSlot.Top1 => "Topo 1 (frente)", CaseSlot.Top2 => "Topo 2", CaseSlot.Top3 => "Topo 3 (trás)",
        CaseSlot.Rear1 => "Traseira",
        CaseSlot.Bottom1 => "Fundo 1 (frente)", CaseSlot.Bottom2 => "Fundo 2 (trás)",
        CaseSlot.Side1 => "Lateral 1", CaseSlot.Side2 => "Lateral 2",
        _ => s.ToString()
    };

    /// <summary>
    /// Any face other than the four listed, including values added later, reads as "Lateral".
    /// </summary>
    public static string Face(CaseFace f) => f switch
    {
        CaseFace.Front => "Frente",
        CaseFace.Top => "Topo",
        CaseFace.Rear => "Traseira",
        CaseFace.Bottom => "Fundo",
        _ => "Lateral"
    };

    /// <summary>
    /// Anything that is neither Positive nor Negative reads as neutral.
    /// </summary>
    public static string Pressure(PressureKind p) => p switch
    {
        PressureKind.Positive => "Pressão positiva",
        PressureKind.Negative => "Pressão negativa",
        _ => "Pressão neutra"
    };
}

public sealed class SlotRow : ObservableObject
{
    /// <summary>
    /// Supplied by the owner and called after each real change to DeviceId.
    /// </summary>
    private readonly Action changed;
    private string _deviceId;

    public SlotRow(CaseSlot slot, string deviceId, Action changed)
    {
        this.changed = changed;
        _deviceId = deviceId;
        Slot = slot;
        Label = AirflowLabels.Slot(slot);
    }

    public CaseSlot Slot { get; }
    public string Label { get; }

    public string DeviceId
    {
        get => _deviceId;
        // Null is stored as an empty string. The callback runs only when Set reports a change, so
        // assigning the current id again does nothing.
        set { if (Set(ref _deviceId, value ?? "")) changed(); }
    }
}

// One fan in the Case section: spec editing stays raw text while typing and is validated
// separately (blank = unknown).
public sealed class CaseFanRow : ObservableObject
{
    private readonly Device device;
    private readonly Action changed;

    private string _cfm, _rpmMax;

    public CaseFanRow(Device device, Action changed)
    {
        this.device = device;
        this.changed = changed;
        // Missing specs start as blank text, which means unknown. Known values are formatted with
        // Labels.PtBr and "0.#", so 60 shows as "60" and 62.5 as "62.5".
        _cfm = device.CfmMax?.ToString("0.#", Labels.PtBr) ?? "";
        _rpmMax = device.RpmMax?.ToString("0", Labels.PtBr) ?? "";
        Id = device.Id;
        Name = device.Name;
        // For example, FanCount 2 and SizeMm 120 give "2 × 120 mm", with the suffix added only
        // when the fan is not controllable.
        Subtitle = $"{device.FanCount} × {device.SizeMm} mm"
            + (device.IsControllable ? "" : " · ligada na fonte");
    }

    public string Id { get; }
    public string Name { get; }
    public string Subtitle { get; }

    public AirDirection Direction
    {
        get => device.Direction;
        // There is no backing field or Set here, so the change notification is raised by hand
        // after writing through to the device.
        set { if (device.Direction != value) { device.Direction = value; Raise(nameof(Direction)); changed(); } }
    }

    public string CfmMax
    {
        get => _cfm;
        // Every text change is parsed into the device at once. While the user types, the device
        // can hold NaN or out-of-range values until IsValid rejects them.
        set { if (Set(ref _cfm, value)) { device.CfmMax = Parse(value); changed(); } }
    }

    public string RpmMax
    {
        get => _rpmMax;
        set { if (Set(ref _rpmMax, value)) { device.RpmMax = Parse(value); changed(); } }
    }

    // blank is a valid answer (unknown); anything else must parse AND fall inside the accepted range
    internal bool IsValid =>
        (_cfm.Length == 0 || device.CfmMax is > 0 and < 500)
        && (_rpmMax.Length == 0 || device.RpmMax is > 0 and < 20000);

    /// <summary>
    /// Blank or whitespace gives null (unknown). Text that does not parse gives NaN, and every
    /// range comparison in IsValid is false for NaN. For example, "abc" becomes NaN and is invalid,
    /// and "600" as CFM parses but fails the below-500 limit.
    /// </summary>
    private static float? Parse(string text) =>
        string.IsNullOrWhiteSpace(text) ? null
            : float.TryParse(text, NumberStyles.Float, Labels.PtBr, out var v) ? v : float.NaN; // NaN fails IsValid
}

// One case face toggle on the filter bar.
public sealed class FilterOption : ObservableObject
{
    private readonly Action changed;
    private bool _isChecked;

    public FilterOption(CaseFace face, bool isChecked, Action changed)
    {
        this.changed = changed;
        _isChecked = isChecked;
        Face = face;
        Label = AirflowLabels.Face(face);
    }

    public CaseFace Face { get; }
    public string Label { get; }

    public bool IsChecked
    {
        get => _isChecked;
        // The owner is told only when the checked state actually flips.
        set { if (Set(ref _isChecked, value)) changed(); }
    }
}
