using System.Linq;
using System.Windows.Media;
using FanTray.Core.Model;

namespace FanTray.App.ViewModels;

public sealed partial class CurvesViewModel
{
    /// <summary>Põe a curva do modo e do grupo escolhidos nos campos do editor. Sob o
    /// <c>_loading</c>, os setters só avisam a tela e não marcam a curva como editada.</summary>
    private void LoadCurve()
    {
        var curve = Curve;
        var group = Group;
        // Ids with no matching device drop out in OfType. The list is empty without a group or
        // draft.
        var members = group is null || _draft is null ? [] : group.DeviceIds.Select(_draft.FindDevice).OfType<Device>().ToList();
        // Every setter below checks this flag, so filling the fields never marks the curve dirty.
        // The finally always clears it.
        _loading = true;
        try
        {
            Points = curve?.Points.ToList();
            // Point indices from the previous curve do not apply to this one.
            SelectedIndex = -1;
            IsFixed = curve?.FixedDuty is not null;
            FixedDuty = curve?.FixedDuty?.ToString("0.##", PtBr) ?? "";
            Combination = curve?.Combination ?? TemperatureCombination.Max;
            RisePerSecond = curve?.Hysteresis.RisePerSecond.ToString("0.##", PtBr) ?? "";
            FallPerSecond = curve?.Hysteresis.FallPerSecond.ToString("0.##", PtBr) ?? "";
            DeadbandC = curve?.Hysteresis.DeadbandC.ToString("0.##", PtBr) ?? "";
            AllowZeroRpm = curve?.AllowZeroRpm ?? false;
            ZeroRpmBelowC = curve?.ZeroRpmBelowC.ToString("0.##", PtBr) ?? "";
            if (curve is not null) BuildSources(curve);
            else Sources.Clear();

            IsPump = members.Any(d => d.Type == DeviceType.Pump);
            CanZeroRpm = curve is not null && !IsPump;
            MinimumDuty = group is not null && _draft is not null ? CurveEditing.MinimumBand(group, _draft) : 0;
            var color = _draft?.FindMode(_modeId ?? "")?.Color;
            // A null colour uses the default hex, and an unparsable one falls back to the same
            // blue.
            try { LineBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color ?? "#1E90FF")); }
            catch (FormatException) { LineBrush = Brushes.DodgerBlue; }
            GroupNote = group is null ? ""
                : members.Count == 0 ? "Grupo sem dispositivos."
                : "Neste grupo: " + string.Join(", ", members.Select(d => d.Name))
                  + (IsPump ? $" · bomba: nunca abaixo de {Labels.Pct(_draft!.Safety.PumpMinDuty)} e sem 0 RPM" : "");
        }
        finally { _loading = false; }

        ShowSelectedPoint();
        Raise(nameof(ZeroRpmBelowCValue));
        Raise(nameof(HasCurve));
        Validate();
        UpdateDirtyText();
        // Refresh the preview from the last known status instead of waiting for the next event.
        if (_connection.LastStatus is { } status) Update(status);
    }
}
