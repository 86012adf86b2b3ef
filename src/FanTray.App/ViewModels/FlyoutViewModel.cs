using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using FanTray.App.Services;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>
/// O flyout da bandeja: as temperaturas com sparkline, o duty de cada grupo, os modos para trocar
/// com um clique e o atalho para o painel.
/// </summary>
public sealed class FlyoutViewModel : ObservableObject
{
    /// <summary>
    /// Only tells the view whether the commands may run. It is not a bindable property, so the
    /// commands re-check it only after CommandManager.InvalidateRequerySuggested.
    /// </summary>
    private bool _connected;
    private string _statusText = "";

    public FlyoutViewModel(Func<string, Task> selectMode, Action openPanel)
    {
        // CanExecute also needs _connected. SetDisconnected and Update call
        // InvalidateRequerySuggested so the mode buttons follow the connection.
        SelectModeCommand = new RelayCommand(async p => await selectMode((string)p!), p => p is string && _connected);
        OpenPanelCommand = new RelayCommand(_ => openPanel());
    }

    public ObservableCollection<ModeItem> Modes { get; } = [];
    public ObservableCollection<GroupCardViewModel> Groups { get; } = [];
    public TemperatureCardViewModel Cpu { get; } = new("CPU");
    public TemperatureCardViewModel Gpu { get; } = new("GPU");
    public TemperatureCardViewModel Liquid { get; } = new("Líquido");

    /// <summary>CommandParameter = id do modo.</summary>
    public ICommand SelectModeCommand { get; }
    public ICommand OpenPanelCommand { get; }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public void SetDisconnected()
    {
        _connected = false;
        StatusText = "O serviço FanTray não está rodando. Tentando reconectar…";
        Cpu.Clear();
        Gpu.Clear();
        Liquid.Clear();
        foreach (var mode in Modes) mode.IsActive = false;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Modos e grupos da config nova.</summary>
    public void SetConfig(AppConfig config)
    {
        Modes.Clear();
        foreach (var mode in config.Modes)
        {
            Color color;
            // A colour string that can't be parsed falls back to gray instead of aborting the
            // whole mode list.
            try { color = (Color)ColorConverter.ConvertFromString(mode.Color); }
            catch (FormatException) { color = Colors.Gray; }
            // The badge is the first letter of the name. Math.Min makes an empty name give ""
            // instead of throwing.
            Modes.Add(new ModeItem(mode.Id, mode.Name, mode.Name[..Math.Min(1, mode.Name.Length)], color));
        }
        Groups.Clear();
        foreach (var group in config.Groups) Groups.Add(new GroupCardViewModel(group.Id));
    }

    public void Update(ServiceStatus status, AppConfig? config, LiveHistory history)
    {
        // Only the first frame after a disconnect flips the flag and triggers a requery, not every
        // frame.
        if (!_connected)
        {
            _connected = true;
            CommandManager.InvalidateRequerySuggested();
        }
        var engine = status.Engine;
        // The flag is set before this return, so the commands become usable even while the engine
        // or config is still missing.
        if (engine is null || config is null) return;

        StatusText = (status.Simulated ? "SIMULADO · " : "") + "Modo " + (config.FindMode(engine.ActiveModeId)?.Name ?? engine.ActiveModeId);
        Cpu.Update(config.Sensors.CpuTemperatureId, engine, history, config.TrayIcon);
        Gpu.Update(config.Sensors.GpuTemperatureId, engine, history, config.TrayIcon);
        Liquid.Update(config.Sensors.LiquidTemperatureId, engine, history, config.TrayIcon);
        foreach (var mode in Modes) mode.IsActive = mode.Id == engine.ActiveModeId;
        foreach (var card in Groups)
            if (engine.Groups.FirstOrDefault(g => g.GroupId == card.Id) is { } g) card.Update(g, engine, config);
    }
}
