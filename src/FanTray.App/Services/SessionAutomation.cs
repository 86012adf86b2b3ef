using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using FanTray.Core.Automation;
using FanTray.Core.Model;
using FanTray.Ipc;

namespace FanTray.App.Services;

/// <summary>
/// O que só a sessão do usuário sabe fazer pela automação: os atalhos globais de
/// <see cref="Automations.Hotkeys"/> (RegisterHotKey numa janela só de mensagens) e o tempo sem
/// uso (GetLastInputInfo), informado ao serviço por <c>reportIdle</c> a cada
/// <see cref="IdlePeriod"/> — o serviço descarta relatos com mais de 30 s. As regras de programa e
/// de horário o próprio serviço avalia.
/// </summary>
public sealed class SessionAutomation : IDisposable
{
    private static readonly TimeSpan IdlePeriod = TimeSpan.FromSeconds(10);
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;

    private readonly ServiceConnection _connection;
    private readonly Func<string, Task> _selectMode;
    private readonly HwndSource _window;
    private readonly DispatcherTimer _idleTimer;
    private readonly Dictionary<int, string> _registered = new();   // id do atalho → modo

    public SessionAutomation(ServiceConnection connection, Func<string, Task> selectMode)
    {
        _connection = connection;
        _selectMode = selectMode;
        // HWND_MESSAGE (-3): janela invisível que só recebe mensagens, como o WM_HOTKEY.
        _window = new HwndSource(new HwndSourceParameters("FanTray.Hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(WndProc);
        _idleTimer = new DispatcherTimer(IdlePeriod, DispatcherPriority.Background,
            async (_, _) => await ReportIdleAsync(), Dispatcher.CurrentDispatcher);
        _idleTimer.Start();
    }

    /// <summary>Os atalhos (no texto de <see cref="Hotkey.ToString"/>) que o Windows recusou —
    /// outro programa já os registrou.</summary>
    public IReadOnlyList<string> FailedHotkeys { get; private set; } = [];

    public event Action? HotkeysChanged;

    /// <summary>Registra de novo os atalhos da config.</summary>
    public void Apply(AppConfig config)
    {
        Unregister();
        var failed = new List<string>();
        var id = 1;
        foreach (var (modeId, text) in config.Automations.Hotkeys)
        {
            if (!Hotkey.TryParse(text, out var hotkey) || !TryVirtualKey(hotkey.Key, out var vk)) continue;
            if (RegisterHotKey(_window.Handle, id, (uint)hotkey.Modifiers | ModNoRepeat, vk))
                _registered[id++] = modeId;
            else
                failed.Add(hotkey.ToString());
        }
        FailedHotkeys = failed;
        HotkeysChanged?.Invoke();
    }

    /// <summary>O código de tecla virtual de um nome de tecla do .NET ("D1", "F12", "PageUp").</summary>
    public static bool TryVirtualKey(string key, out uint vk)
    {
        vk = Enum.TryParse<Key>(key, true, out var k) && Enum.IsDefined(k) && k != Key.None
            ? (uint)KeyInterop.VirtualKeyFromKey(k) : 0;
        return vk != 0;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _registered.TryGetValue(wParam.ToInt32(), out var modeId))
        {
            handled = true;
            _ = _selectMode(modeId);
        }
        return IntPtr.Zero;
    }

    private async Task ReportIdleAsync()
    {
        if (!_connection.IsConnected) return;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return;
        var idleMs = unchecked((uint)Environment.TickCount - info.Time);
        try { await _connection.RequestAsync(IpcCommands.ReportIdle, new IdleArgs(idleMs / 1000.0)); }
        catch (Exception ex) when (ex is IpcCommandException or InvalidOperationException or IOException or TimeoutException)
        {
            // o próximo tique tenta de novo
        }
    }

    private void Unregister()
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(_window.Handle, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        _idleTimer.Stop();
        Unregister();
        _window.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);
}
