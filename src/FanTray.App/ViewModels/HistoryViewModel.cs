using System.IO;
using System.Text.Json;
using System.Windows.Media;
using FanTray.App.Services;
using FanTray.App.Views;
using FanTray.Core.Monitoring;
using FanTray.Ipc;

namespace FanTray.App.ViewModels;

/// <summary>
/// Aba Histórico: a última hora gravada pelo serviço (<c>getHistory</c>), uma linha por
/// temperatura com papel (CPU, GPU, líquido, placa-mãe), para o <see cref="HistoryChart"/>.
/// Só consulta enquanto a aba está à vista (<see cref="IsActive"/>): ao abrir e depois a cada
/// <see cref="RefreshTicks"/> status.
/// </summary>
public sealed class HistoryViewModel(ServiceConnection connection) : ObservableObject
{
    private const int Minutes = 60;
    private const int RefreshTicks = 30;

    private bool _active, _connected, _loading;
    private int _ticks;
    private IReadOnlyList<DateTimeOffset> _times = [];
    private IReadOnlyList<ChartLine> _lines = [];
    private string _message = "";

    public IReadOnlyList<DateTimeOffset> Times { get => _times; private set => Set(ref _times, value); }
    public IReadOnlyList<ChartLine> Lines { get => _lines; private set => Set(ref _lines, value); }
    public string Unit => "°C";
    public string Message { get => _message; private set => Set(ref _message, value); }

    public bool IsActive
    {
        get => _active;
        // Loads only when the value actually changes to true. Setting true again does nothing.
        set { if (Set(ref _active, value) && value) _ = LoadAsync(); }
    }

    public void SetConnected(bool connected)
    {
        _connected = connected;
        if (connected && _active) _ = LoadAsync();
    }

    /// <summary>Um quadro de status chegou.</summary>
    public void Tick()
    {
        // Counts only while the tab is visible. LoadAsync resets the counter, so the next load
        // comes 30 frames later. While disconnected the reset is skipped, so every tick retries.
        if (_active && ++_ticks >= RefreshTicks) _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // _loading drops a request that arrives while one is still in flight. Nothing loads until
        // the connection has a config.
        if (!_connected || _loading || connection.Config is not { } config) return;
        _loading = true;
        _ticks = 0;
        try
        {
            var slice = IpcProtocol.FromNode<HistorySlice>(
                await connection.RequestAsync(IpcCommands.GetHistory, new HistoryArgs(Minutes)));
            // Fixed order and colour per role. A role with no sensor id or no matching series gets
            // no line.
            var roles = new (string Label, string? Id, Color Color)[]
            {
                ("CPU", config.Sensors.CpuTemperatureId, Color.FromRgb(0x38, 0xbd, 0xf8)),
                ("GPU", config.Sensors.GpuTemperatureId, Color.FromRgb(0xa3, 0xe6, 0x35)),
                ("Líquido", config.Sensors.LiquidTemperatureId, Color.FromRgb(0xa7, 0x8b, 0xfa)),
                ("Placa-mãe", config.Sensors.MotherboardTemperatureId, Color.FromRgb(0xa1, 0xa1, 0xaa)),
            };
            var lines = roles
                .Select(r => (r, series: slice?.Series.FirstOrDefault(s => r.Id is not null && s.Key == HistoryKeys.Temperature(r.Id))))
                .Where(x => x.series is not null)
                .Select(x => new ChartLine(x.r.Label, x.r.Color, x.series!.Values))
                .ToList();
            Times = slice?.Times ?? [];
            Lines = lines;
            // Shown when either the time axis or the line list is empty.
            Message = Times.Count == 0 || lines.Count == 0 ? "Ainda não há histórico gravado: o serviço grava uma média por minuto." : "";
        }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException or JsonException)
        {
            // On failure the previous Times and Lines stay, and only the message changes.
            Message = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }
}
