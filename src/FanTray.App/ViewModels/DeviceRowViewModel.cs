/*
 * Holds one row of the devices tab. Load copies the name, a subtitle, the calibration state and
 * the pending-identification flag from a profile device. LiveText is not filled by Load.
 */
namespace FanTray.App.ViewModels;

/// <summary>Uma linha da aba Dispositivos: nome, leituras e estado da
/// calibração.</summary>
public sealed class DeviceRowViewModel : ObservableObject
{
    public DeviceRowViewModel(string id)
    {
        Id = id;
    }

    public string Id { get; }

    /// <summary>Preenche a linha a partir do dispositivo do perfil.</summary>
    public void Load(FanTray.Core.Model.Device device)
    {
        Name = device.Name;
        // Example: a pump on header CPU_FAN that is not controllable reads "Bomba · CPU_FAN ·
        // ligada na fonte".
        Subtitle = Labels.Of(device.Type) + (device.Header is { } header ? " · " + header : "")
            + (device.IsControllable ? "" : " · ligada na fonte");
        Calibrated = device.Calibration.DutyRpmTable.Count > 0;
        // Calibration takes precedence, and a device that is neither calibrated nor controllable
        // gets an empty text.
        CalibrationText = Calibrated ? "calibrada" : device.IsControllable ? "sem calibração" : "";
        Pending = device.NeedsIdentification;
    }

    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }

    private string _subtitle = "";
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }

    private string _live = "";
    public string LiveText { get => _live; set => Set(ref _live, value); }

    private string _calibration = "";
    public string CalibrationText { get => _calibration; set => Set(ref _calibration, value); }

    private bool _calibrated;
    public bool Calibrated { get => _calibrated; set => Set(ref _calibrated, value); }

    private bool _pending;
    public bool Pending { get => _pending; set => Set(ref _pending, value); }
}
