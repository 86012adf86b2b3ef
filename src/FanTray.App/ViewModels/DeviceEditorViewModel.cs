using System.Globalization;
using System.Windows;
using FanTray.Core.Engine;
using FanTray.Core.Model;

namespace FanTray.App.ViewModels;

/// <summary>A aba de editar um dispositivo: uma cópia editável do dispositivo,
/// que só entra no perfil quando o usuário salva.</summary>
public sealed class DeviceEditorViewModel : ObservableObject
{
    public string Id { get; }
    public bool NeedsIdentification { get; }

    /// <summary>O controle e o sensor de quando a aba abriu:
    /// <see cref="HardwareChanged"/> compara com isso.</summary>
    public string? OriginalControlId { get; }
    public string? OriginalRpmSensorId { get; }

    /// <summary>
    /// Takes a snapshot of the device into editable fields; the device itself is only changed by
    /// ApplyTo.
    /// </summary>
    public DeviceEditorViewModel(Device device)
    {
        Id = device.Id;
        NeedsIdentification = device.NeedsIdentification;
        // The original ids are captured once here. Later picker changes move only
        // ControlId/RpmSensorId, which is what HardwareChanged compares.
        OriginalControlId = _controlId = device.ControlId;
        OriginalRpmSensorId = _rpmSensorId = device.RpmSensorId;
        _name = device.Name;
        _type = device.Type;
        _header = device.Header ?? "";
        // Numbers become Labels.PtBr text so they can be edited freely; ApplyTo parses them back
        // with the same culture.
        _fanCount = device.FanCount.ToString(Labels.PtBr);
        _sizeMm = device.SizeMm;
        // A null limit becomes "", which ApplyTo reads back as null.
        _rpmMax = device.RpmMax?.ToString("0", Labels.PtBr) ?? "";
        _cfmMax = device.CfmMax?.ToString("0.#", Labels.PtBr) ?? "";
        _headerMode = device.HeaderMode;
        _controlled = device.Controlled;

        // A tabela medida, como na janela de calibração: duty no X, RPM pelo maior medido no Y.
        var c = device.Calibration;
        // Sorted by duty so the plot and the text go from low to high duty.
        var table = c.DutyRpmTable.OrderBy(p => p.Duty).ToList();
        static string Pct(float? v) => v is { } x ? Labels.Pct(x) : "—";
        HasCalibration = table.Count > 0;
        CalibrationSummary = HasCalibration
            ? $"Gira a partir de {Pct(c.MinSpinDuty)} · parte com {Pct(c.StartDuty)} · máx. {c.MeasuredMaxRpm?.ToString("F0", Labels.PtBr) ?? "—"} rpm"
            : "Sem calibração.";
        // Y is divided by the highest measured rpm, with a floor of 1 so an empty or all-zero
        // table never divides by zero. With a 1800 rpm max, a 900 rpm point plots at 0.5, and 40 %
        // duty plots at X 0.4.
        var top = Math.Max(1f, table.Count > 0 ? table.Max(p => p.Rpm) : 1f);
        CalibrationPoints = table.Select(p => new Point(p.Duty / 100.0, p.Rpm / top)).ToList();
        TableText = string.Join("\n", table.Select(p => $"{Labels.Pct(p.Duty)} → {p.Rpm.ToString("F0", Labels.PtBr)} rpm"));
    }

    public bool IsDirty { get => _dirty; private set => Set(ref _dirty, value); }
    private bool _dirty;

    public string Name { get => _name; set => Edit(ref _name, value); }
    private string _name;

    public DeviceType Type { get => _type; set => Edit(ref _type, value); }
    private DeviceType _type;

    public string? ControlId { get => _controlId; set => Edit(ref _controlId, value); }
    private string? _controlId;

    public string? RpmSensorId { get => _rpmSensorId; set => Edit(ref _rpmSensorId, value); }
    private string? _rpmSensorId;

    // Nos combos, "" quer dizer nenhum; o próprio símbolo é avisado com `Raise`
    // depois de gravar.
    public string ControlChoice { get => ControlId ?? ""; set { ControlId = value == "" ? null : value; Raise(nameof(ControlChoice)); } }
    public string RpmChoice { get => RpmSensorId ?? ""; set { RpmSensorId = value == "" ? null : value; Raise(nameof(RpmChoice)); } }

    /// <summary>Os campos digitados como texto: validados em
    /// <see cref="ApplyTo"/>.</summary>
    public string Header { get => _header; set => Edit(ref _header, value); }
    private string _header;

    public string FanCount { get => _fanCount; set => Edit(ref _fanCount, value); }
    private string _fanCount;

    public int SizeMm { get => _sizeMm; set => Edit(ref _sizeMm, value); }
    private int _sizeMm;

    public string RpmMax { get => _rpmMax; set => Edit(ref _rpmMax, value); }
    private string _rpmMax;

    public string CfmMax { get => _cfmMax; set => Edit(ref _cfmMax, value); }
    private string _cfmMax;

    public HeaderMode HeaderMode { get => _headerMode; set => Edit(ref _headerMode, value); }
    private HeaderMode _headerMode;

    public bool Controlled { get => _controlled; set => Edit(ref _controlled, value); }
    private bool _controlled;

    public bool HasCalibration { get; }
    public string CalibrationSummary { get; }

    /// <summary>Pontos prontos pro gráfico, normalizados.</summary>
    public IReadOnlyList<Point> CalibrationPoints { get; }

    /// <summary>A tabela duty→rpm em texto.</summary>
    public string TableText { get; }

    public IReadOnlyList<Option<DeviceType>> Types => Labels.DeviceTypes;
    public IReadOnlyList<Option<HeaderMode>> HeaderModes => Labels.HeaderModes;
    public IReadOnlyList<int> SizeOptions => Labels.Sizes;

    /// <summary>Se mudar o controle ou o sensor, a calibração antiga (que mapeou o
    /// RPM) deixa de valer e é zerada ao aplicar; nomes, tipo e limites continuam.</summary>
    public bool HardwareChanged =>
        ControlId != OriginalControlId || RpmSensorId != OriginalRpmSensorId;

    /// <summary>Copia os campos do editor no dispositivo do perfil. Devolve uma
    /// mensagem de erro ou, no sucesso, null.</summary>
    public string? ApplyTo(Device d)
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Dê um nome ao dispositivo.";
        // The fan count must parse as an integer from 1 to 10.
        if (!int.TryParse(FanCount, NumberStyles.Integer, Labels.PtBr, out var fanCount) || fanCount is < 1 or > 10)
            return "Quantidade de fans: use um número de 1 a 10.";
        // A blank field gives null, which matches neither range pattern and so passes. A number
        // must be above 0 and at most 20000.
        if (!TryOptional(RpmMax, out var rpm) || rpm is <= 0 or > 20000) return "RPM máximo inválido.";
        // Same rule for CFM: blank passes, otherwise above 0 and at most 500.
        if (!TryOptional(CfmMax, out var cfm) || cfm is <= 0 or > 500) return "CFM máximo inválido.";

        // Every check runs before any field is written, so a rejected form leaves the device
        // untouched.
        d.Name = Name.Trim();
        d.Type = Type;
        d.ControlId = ControlId;
        d.Controlled = Controlled;
        // Marking the device as controlled clears NeedsIdentification; this line never sets it
        // back to true.
        d.NeedsIdentification &= !Controlled;
        d.RpmSensorId = RpmSensorId;
        // A blank header is stored as null, not as an empty string.
        d.Header = string.IsNullOrWhiteSpace(Header) ? null : Header.Trim();
        d.FanCount = fanCount;
        d.SizeMm = SizeMm;
        d.RpmMax = rpm;
        d.CfmMax = cfm;
        d.HeaderMode = HeaderMode;
        // The calibration is reset after the new ids are written, comparing against the ids from
        // when the editor opened.
        if (HardwareChanged) d.Calibration = new Calibration();
        return null;
    }

    private static bool TryOptional(string text, out float? value)
    {
        value = null;
        // Blank means "not set" and counts as valid.
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!float.TryParse(text.Trim(), NumberStyles.Float, Labels.PtBr, out var v)) return false;
        value = v;
        return true;
    }

    private void Edit<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Nothing here sets IsDirty back to false; getting a clean state takes a new editor.
        if (Set(ref field, value, name)) IsDirty = true;
    }
}
