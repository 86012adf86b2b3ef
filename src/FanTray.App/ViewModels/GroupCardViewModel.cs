/*
 * Builds the live setup-screen card for one fan group from an engine frame and the app config.
 * Update finds the group's config entry by id, then uses its device list to average fan speeds and
 * inspect control modes. The temperature note is written in stages, and later steps overwrite
 * earlier ones. As a result, a control-mode note beats the disabled-control note, which beats the
 * curve note. Numbers use the pt-BR culture.
 */
using System.Globalization;
using System.Linq;
using FanTray.Core.Engine;
using FanTray.Core.Model;

namespace FanTray.App.ViewModels;

/// <summary>One card on the setup screen: live duty, speed and temperature.</summary>
public sealed class GroupCardViewModel : ObservableObject
{
    /// <summary>
    /// Looked up once and shared by all cards.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private string _name = "", _duty = "", _rpm = "", _temperature = "";
    private string? _override;
    private double _dutyValue;

    public GroupCardViewModel(string id) => Id = id;

    /// <summary>Stable group id (persisted in settings).</summary>
    public string Id { get; }

    public string Name { get => _name; private set => Set(ref _name, value); }
    public string DutyText { get => _duty; private set => Set(ref _duty, value); }
    public string RpmText { get => _rpm; private set => Set(ref _rpm, value); }
    public string TemperatureText { get => _temperature; private set => Set(ref _temperature, value); }
    public string? OverrideText { get => _override; private set => Set(ref _override, value); }

    /// <summary>Current duty 0–100 for the gauge arc.</summary>
    public double DutyValue { get => _dutyValue; private set => Set(ref _dutyValue, value); }

    public void Update(GroupStatus g, EngineState state, AppConfig config)
    {
        Name = g.Name;
        float? shown = ShownDuty.Of(g, state);
        // An unreported duty leaves the gauge at 0 while the text reads BIOS.
        DutyValue = shown ?? 0;
        DutyText = shown is { } d ? $"{d.ToString("F0", PtBr)} %" : "BIOS";

        // If no group matches, group is null and the device filters below match nothing, giving
        // "sem RPM" and no control note.
        Group? group = config.Groups.FirstOrDefault(x => x.Id == g.GroupId);
        var rpms = state.Devices
            .Where(d => group?.DeviceIds.Contains(d.DeviceId) == true && d.Rpm.HasValue)
            .Select(d => d.Rpm!.Value)
            .ToList();
        // Devices without a reading are excluded; two fans at 800 and 1000 rpm show "900 rpm
        // (média)".
        RpmText = rpms.Count switch
        {
            0 => "sem RPM",
            1 => $"{rpms[0].ToString("F0", PtBr)} rpm",
            _ => $"{rpms.Average().ToString("F0", PtBr)} rpm (média)",
        };

        if (g.Temperature is { } t)
            TemperatureText = $"curva a {t.ToString("F0", PtBr)} °C";
        else if (g.TargetDuty >= 100 && g.Override is null)
            TemperatureText = "fixo";
        else
            TemperatureText = "";

        // With control off, the engine's computed duty replaces the curve note.
        if (!state.ControlEnabled)
            TemperatureText = $"FanTray usaria {g.Duty.ToString("F0", PtBr)} %";

        // Replace the note when controls are non-interactive (read-only or BIOS/driver managed).
        var controls = state.Devices
            .Where(d => group?.DeviceIds.Contains(d.DeviceId) == true)
            .Select(d => d.Control)
            .ToList();
        // The count check matters because All is true on an empty list. All None means read-only;
        // only Driver or None means BIOS/driver; any other mode keeps the earlier note.
        if (controls.Count > 0 && controls.All(c => c == DeviceControl.None))
            TemperatureText = "só leitura: o driver não aceita controle";
        else if (controls.Count > 0 && controls.All(c =>
                c == DeviceControl.Driver ||
                c == DeviceControl.None))
            TemperatureText = "com a BIOS/driver";

        // Alert codes not listed fall back to the enum's name.
        OverrideText = g.Override switch
        {
            null => null,
            AlertCode.Emergency => "EMERGÊNCIA",
            AlertCode.PumpFailure => "FALHA NA BOMBA",
            AlertCode.SensorLost => "SEM SENSOR",
            AlertCode.ConfigProblem => "CONFIGURAÇÃO",
            _ => g.Override.ToString(),
        };
    }
}
