/*
 * Wraps LibreHardwareMonitor's Computer behind the core hardware interface. It opens the Computer
 * once with CPU, motherboard, GPU and controller monitoring, then indexes temperature, fan and
 * control sensors by identifier string. The constructor refreshes every device, builds the sensor
 * index and list, picks the usage-summary sensors by name, and records diagnostic notes, in that
 * order; the index and lists are not changed afterwards. Reads, duty writes, restores, refreshes
 * and disposal all take one lock around the Computer. Writes are accepted only when the backend
 * was built with writes allowed, and every written control is remembered so it can be set back to
 * its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using FanTray.Core.Hardware;
using LibreHardwareMonitor.Hardware;

namespace FanTray.Hardware;

/// <summary>Backend de hardware usando LibreHardwareMonitorLib.</summary>
/// <remarks>
/// Fronteira: toda a superfície de LHM fica aqui. A troca de biblioteca é trocar
/// este arquivo; o Core enxerga só <see cref="IHardwareBackend"/>.
///
/// Chip de placa-mãe: o LHM precisa de um driver para acessar os SuperIO
/// (PawnIO). Sem ele, a placa-mãe inteira vira um silêncio total —
/// daí o diagnóstico exibido antes de qualquer promessa.
/// </remarks>
public sealed class LhmBackend : IHardwareBackend, IDiagnosticsProvider
{
    private readonly Computer _computer;
    private readonly object _gate = new();

    /// <summary>
    /// Maps identifier text to the library sensor. Only Collect fills it, so any id that
    /// ListSensors does not list is unknown to both reads and writes.
    /// </summary>
    private readonly Dictionary<string, ISensor> _byId = new(StringComparer.Ordinal);
    private readonly List<SensorInfo> _sensors = new();
    private readonly List<string> _notes = new();
    /// <summary>
    /// Ids of controls that were given a software value and not yet restored. RestoreAll and
    /// Dispose walk this set.
    /// </summary>
    private readonly HashSet<string> _touched = new(StringComparer.Ordinal);
    private readonly bool _allowWrites;
    private bool _disposed;

    // Resumo de uso: sensores por componente, descobertos por nome.
    private ISensor? _cpuLoad, _cpuPower, _gpuLoad, _gpuPower, _vramUsed, _vramTotal;

    public LhmBackend(bool allowWrites = false)
    {
        _allowWrites = allowWrites;
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsMotherboardEnabled = true,
            IsGpuEnabled = true,
            IsControllerEnabled = true,
            // Escopo restrito de propósito: a superfície do driver em uso
            // (LHM, PawnIO) só se justifica pelo que ela precisa ler.
            IsMemoryEnabled = false,
            IsStorageEnabled = false,
            IsNetworkEnabled = false,
            IsPsuEnabled = false,
            IsBatteryEnabled = false,
        };
        _computer.Open();
        // Readings are refreshed before indexing so the first reads after construction already
        // have values. BuildNotes runs last because it inspects the sensor list that Index builds.
        UpdateAll();
        Index();
        IndexUsage();
        BuildNotes();
    }

    public static bool IsElevated
    {
        get
        {
            // Outside Windows the check falls back to the runtime's privileged-process flag
            // instead of the Administrator role.
            if (!OperatingSystem.IsWindows()) return Environment.IsPrivilegedProcess;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public string BackendDescription =>
        $"LibreHardwareMonitor {typeof(Computer).Assembly.GetName().Version} — " +
        $"{(_allowWrites ? "CONTROLE ATIVO (escrita permitida)" : "SOMENTE LEITURA")}";
    public IReadOnlyList<string> GetNotes() => _notes;

    /// <summary>Texto cru do LHM — aba diagnóstico, para quando as sugestões automáticas erram.</summary>
    public string GetRawReport()
    {
        lock (_gate) return _computer.GetReport();
    }

    /// <summary>Árvore de hardware como texto identado (uma linha por dispositivo).</summary>
    public IReadOnlyList<string> GetHardwareTree()
    {
        var lines = new List<string>();
        void Walk(IHardware hw, int depth)
        {
            // Indent is two spaces per depth, so a SuperIO chip nested under the motherboard
            // prints with two leading spaces.
            lines.Add($"{new string(' ', depth * 2)}{hw.HardwareType}: {hw.Name}  ({hw.Identifier})");
            foreach (var sub in hw.SubHardware) Walk(sub, depth + 1);
        }
        lock (_gate)
        {
            foreach (var hw in _computer.Hardware) Walk(hw, 0);
        }
        return lines;
    }
    public IReadOnlyList<SensorInfo> ListSensors() => _sensors;

    public float? ReadTemperature(string sensorId) => Plausibility.Temperature(Read(sensorId, SensorType.Temperature));
    public float? ReadRpm(string sensorId) => Plausibility.Rpm(Read(sensorId, SensorType.Fan));
    public float? ReadDuty(string controlId) => Plausibility.Duty(Read(controlId, SensorType.Control));

    public bool WritesEnabled => _allowWrites;

    /// <summary>
    /// Uso da máquina. Os valores saem já saneados: uso tem teto em 100,
    /// potência só abaixo de 2000 W, memória de vídeo nunca negativa.
    /// </summary>
    public SystemUsage ReadUsage()
    {
        // The memory reading is taken before entering the lock; a null result leaves both RAM
        // fields of the usage null.
        var mem = SystemMemory.Read();
        lock (_gate)
        {
            return new SystemUsage(
                ValidPercent(_cpuLoad), ValidPower(_cpuPower), mem?.usedRam, mem?.totalRam,
                ValidPercent(_gpuLoad), ValidPower(_gpuPower), NonNegative(_vramUsed), NonNegative(_vramTotal));
        }
    }

    /// <summary>Acha os 6 sensores de resumo: CPU (pacote + carga) e GPU (core + power + VRAM).</summary>
    private void IndexUsage()
    {
        // Flattens a device's sensors with those of all its nested sub-hardware, at any depth.
        static IEnumerable<ISensor> All(IHardware hw) => hw.Sensors.Concat(hw.SubHardware.SelectMany(All));

        foreach (var root in _computer.Hardware)
        {
            var all = root.Sensors.Concat(root.SubHardware.SelectMany(All)).ToList();
            // A later CPU or GPU root is searched only while that kind's load field is still null,
            // so the first root that has a matching load sensor keeps its picks.
            if (root.HardwareType == HardwareType.Cpu && _cpuLoad is null)
            {
                _cpuLoad = FindSensor(all, SensorType.Load, "CPU Total");
                _cpuPower = FindSensor(all, SensorType.Power, "Package", "CPU Package");
            }
            else if ((root.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd)
                     && _gpuLoad is null)
            {
                _gpuLoad = FindSensor(all, SensorType.Load, "GPU Core");
                // If no power sensor carries one of the known names, any power sensor of that GPU
                // is used instead.
                _gpuPower = FindSensor(all, SensorType.Power, "GPU Package", "GPU Power", "GPU Board Power")
                            ?? all.FirstOrDefault(s => s.SensorType == SensorType.Power);
                _vramUsed = FindSensor(all, SensorType.SmallData, "GPU Memory Used", "D3D Dedicated Memory Used");
                _vramTotal = FindSensor(all, SensorType.SmallData, "GPU Memory Total");
            }
        }
    }

    /// <summary>Nome da placa-mãe (identifica o fornecedor do chip controlador).</summary>
    public string? MotherboardName
    {
        get
        {
            lock (_gate) return _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard)?.Name;
        }
    }

    public bool SetDuty(string controlId, float percent)
    {
        // NaN and infinities are rejected before the lock is taken, as are all writes on a
        // read-only backend.
        if (!_allowWrites || !float.IsFinite(percent)) return false;
        lock (_gate)
        {
            if (_disposed || !_byId.TryGetValue(controlId, out var sensor) || sensor.Control is not { } control)
                return false;
            // The request is limited to the intersection of 0..100 and the control's software
            // range. With a range of 20..100, a request of 10 becomes 20 and a request of 120
            // becomes 100.
            var clamped = Math.Clamp(percent, Math.Max(0f, control.MinSoftwareValue), Math.Min(100f, control.MaxSoftwareValue));
            try
            {
                // The id is marked before the write, so a write that throws partway through is
                // still set back to default by RestoreAll or Dispose.
                _touched.Add(controlId);
                control.SetSoftware(clamped);
                return true;
            }
            catch (Exception)
            {
                return false; // o dispositivo recusou
            }
        }
    }

    public void RestoreDefault(string controlId)
    {
        lock (_gate) Restore(controlId);
    }

    public void RestoreAll()
    {
        lock (_gate)
        {
            // A copy is iterated because Restore removes ids from the set during the loop.
            foreach (var id in _touched.ToList()) Restore(id);
        }
    }

    public void Refresh()
    {
        lock (_gate) UpdateAll();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose does nothing. Controls are restored while the Computer is still
            // open, and after disposal SetDuty returns false.
            if (_disposed) return;
            foreach (var id in _touched.ToList()) Restore(id);
            _disposed = true;
            _computer.Close();
        }
    }

    private void Restore(string controlId)
    {
        // Only ids this backend has written are reset; any other id is ignored.
        if (!_touched.Contains(controlId)) return;
        try
        {
            if (_byId.TryGetValue(controlId, out var sensor))
                sensor.Control?.SetDefault();
            _touched.Remove(controlId);
        }
        catch (Exception)
        {
            // melhor esforço: se o restore falhar, o controle continua marcado como tocado
        }
    }

    private float? Read(string id, SensorType type)
    {
        lock (_gate)
        {
            // Both id and type must match. Passing a fan id to ReadTemperature yields null rather
            // than an RPM value.
            return _byId.TryGetValue(id, out var s) && s.SensorType == type ? s.Value : null;
        }
    }

    private void UpdateAll()
    {
        foreach (var hw in _computer.Hardware) UpdateTree(hw);
    }

    private void Index()
    {
        // Every sensor under a root, including those on its sub-hardware, takes the source of that
        // root.
        foreach (var hw in _computer.Hardware) Collect(hw, SourceOf(hw.HardwareType));
    }

    private static SensorSource SourceOf(HardwareType type) => type switch
    {
        HardwareType.Cpu => SensorSource.Cpu,
        HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController => SensorSource.Motherboard,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => SensorSource.Gpu,
        _ => SensorSource.Other,
    };

    private void BuildNotes()
    {
        if (!IsElevated)
            _notes.Add("Não está rodando como administrador: o chip da placa-mãe (SuperIO) e algumas temperaturas da CPU não ficam acessíveis. Rode o diagnóstico em um terminal elevado.");

        // Only SuperIO chips nested under a motherboard count. A SuperIO listed anywhere else does
        // not suppress the note.
        bool hasSuperIo = _computer.Hardware.Any(h => h.HardwareType == HardwareType.Motherboard
                                                      && h.SubHardware.Any(s => s.HardwareType == HardwareType.SuperIO));
        if (!hasSuperIo)
            _notes.Add("Nenhum chip SuperIO encontrado: as fans da placa-mãe não aparecem. Causas comuns: falta de privilégio de administrador, driver PawnIO não instalado/bloqueado, ou chip não suportado.");

        bool gpu = _sensors.Any(s => s.Source == SensorSource.Gpu);
        if (!gpu)
            _notes.Add("Nenhum sensor de placa de vídeo encontrado.");
        else if (!_sensors.Any(s => s.Source == SensorSource.Gpu && s.Kind == SensorKind.Control && s.CanWrite))
            _notes.Add("A placa de vídeo não expõe controle de fan pelo LibreHardwareMonitor (somente leitura).");
    }

    /// <summary>Uso 0..100 + sanidade: nunca estoura o teto do mostrador.</summary>
    internal static float? ValidPercent(ISensor? s)
    {
        // A reading of 100.3 is returned as 100. A reading of 101, a negative value, or NaN (which
        // fails both comparisons) yields null.
        if (s?.Value is not { } v || !(v >= 0 && v <= 100.5f)) return null; // >100.5 = leitura corrompida, não clamp mentiroso
        return Math.Min(v, 100f);
    }

    /// <summary>Watts: só entrega o que o hardware plausivelmente produz.</summary>
    internal static float? ValidPower(ISensor? s)
    {
        // A reading of 1999.9 passes; 2000, negative values and NaN give null.
        return s?.Value is { } v && v >= 0 && v < 2000 ? v : null;
    }

    /// <summary>Valor do sensor, só se não for negativo.</summary>
    internal static float? NonNegative(ISensor? s) => s?.Value is { } v && v >= 0 ? v : null;

    internal static ISensor? FindSensor(List<ISensor> sensors, SensorType type, params string[] names)
    {
        foreach (var name in names)
        {
            // Names are tried in the order given, and matching ignores case. If a list holds both
            // "CPU Package" and "Package", the sensor named "Package" wins even when it appears
            // later in the list.
            var found = sensors.FirstOrDefault(s => s.SensorType == type
                                                    && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found is not null) return found;
        }
        return null;
    }

    internal static void UpdateTree(IHardware hw)
    {
        hw.Update();
        foreach (var sub in hw.SubHardware) UpdateTree(sub);
    }

    private void Collect(IHardware hw, SensorSource source)
    {
        foreach (var sensor in hw.Sensors)
        {
            SensorKind? kind = sensor.SensorType switch
            {
                SensorType.Temperature => SensorKind.Temperature,
                SensorType.Fan => SensorKind.Fan,
                SensorType.Control => SensorKind.Control,
                _ => null,
            };
            if (kind is null) continue;
            var id = sensor.Identifier.ToString();
            // The second occurrence is skipped entirely, so it appears neither in the index nor in
            // the listed sensors.
            if (!_byId.TryAdd(id, sensor)) continue; // mesmo id aparecendo duas vezes: fica o primeiro
            // A control is reported writable only if the library exposes a Control object for it;
            // whether writes are allowed is checked separately in SetDuty.
            bool canWrite = kind == SensorKind.Control && sensor.Control is not null;
            _sensors.Add(new SensorInfo(id, sensor.Name, kind.Value, source, canWrite, hw.Name));
        }
        foreach (var sub in hw.SubHardware) Collect(sub, source);
    }
}
