/*
 * Builds the app's starting configuration from hardware bindings, and patches existing
 * configurations in place. Create builds a fixed device and group list for one known board;
 * CreateGeneric builds empty groups and then adds one device per discovered fan through
 * AddNewFans. Both get the same built-in modes from Build. Build keys its curves by the group ids
 * "radiator", "pump", "case-intake", "case-exhaust" and "gpu", which are the ids both creators
 * give their groups. FillMissingSensorRoles, AddNewFans and AddMissingBuiltinModes update an
 * existing AppConfig and report whether, or how much, they changed.
 */
using FanTray.Core.Hardware;

namespace FanTray.Core.Model;

/// <summary>
/// Configuração padrão: dispositivos, grupos e os modos embutidos (Silencioso, Standard, Normal,
/// Turbo, Full, Personalizado). A bomba roda sempre em duty fixo de 100%.
/// </summary>
public static class DefaultConfig
{
    /// <summary>Preenche as bindings de sensor que ainda não têm sensor escolhido, com o que foi
    /// descoberto na máquina. Devolve se algo mudou.</summary>
    public static bool FillMissingSensorRoles(AppConfig config, HardwareBindings hw)
    {
        // Only null roles are filled, so a sensor the user already picked is kept even when
        // discovery finds a different one. MotherboardTemperatureId is included here even though
        // Create leaves it unset.
        SensorRoles s = config.Sensors;
        bool changed = false;
        // The local function sets the captured changed flag only when it actually replaces a null.
        // Example: current null and known "x" returns "x" and sets changed; current "y" returns
        // "y" whatever known is.
        string? Fill(string? current, string? known)
        {
            if (current != null || known == null)
            {
                return current;
            }
            changed = true;
            return known;
        }
        s.CpuTemperatureId = Fill(s.CpuTemperatureId, hw.CpuTemperatureId);
        s.GpuTemperatureId = Fill(s.GpuTemperatureId, hw.GpuTemperatureId);
        s.GpuHotSpotId = Fill(s.GpuHotSpotId, hw.GpuHotSpotId);
        s.LiquidTemperatureId = Fill(s.LiquidTemperatureId, hw.LiquidTemperatureId);
        s.MotherboardTemperatureId = Fill(s.MotherboardTemperatureId, hw.MotherboardTemperatureId);
        return changed;
    }

    /// <summary>
    /// Board-specific layout: five fixed devices mapped to named motherboard headers, plus one
    /// device per GPU fan in hw.GpuFans.
    /// </summary>
    public static AppConfig Create(HardwareBindings hw)
    {
        var devices = new List<Device>
        {
            new() { Id = "radiator", Name = "Radiador – 2 fans (Rise Mode)", Header = "CPU_FAN",
                ControlId = hw.RadiatorFans.ControlId, RpmSensorId = hw.RadiatorFans.RpmSensorId,
                FanCount = 2, Slots = [CaseSlot.Front1, CaseSlot.Front2], Direction = AirDirection.Intake },
            new() { Id = "pump", Name = "Bomba (Rise Mode)", Type = DeviceType.Pump, Header = "CPU_OPT",
                ControlId = hw.Pump.ControlId, RpmSensorId = hw.Pump.RpmSensorId },
            new() { Id = "rear", Name = "Traseira – exaustão", Header = "CHA_FAN1",
                ControlId = hw.RearExhaust.ControlId, RpmSensorId = hw.RearExhaust.RpmSensorId,
                Slots = [CaseSlot.Rear1], Direction = AirDirection.Exhaust },
            new() { Id = "front", Name = "Frente – entrada (abaixo do radiador)", Header = "CHA_FAN2",
                ControlId = hw.FrontIntake.ControlId, RpmSensorId = hw.FrontIntake.RpmSensorId,
                Slots = [CaseSlot.Front3], Direction = AirDirection.Intake },
            new() { Id = "top", Name = "Topo – 2 fans (ligadas na fonte)", FanCount = 2,
                Slots = [CaseSlot.Top1, CaseSlot.Top2], Direction = AirDirection.Exhaust },
        };
        // The GPU number comes from devices.Count - 4, read before each Add. The list starts with
        // five entries, so the first GPU fan gets "gpu1" (5 - 4) and the second gets "gpu2" (6 -
        // 4).
        foreach (var fan in hw.GpuFans)
        {
            devices.Add(new Device
            {
                Id = $"gpu{devices.Count - 4}", Name = $"Placa de vídeo – fan {devices.Count - 4}", Type = DeviceType.GpuFan,
                ControlId = fan.ControlId, RpmSensorId = fan.RpmSensorId, SizeMm = 90,
            });
        }
        // The "gpu" group is built after the loop so that it lists every GPU fan just added. The
        // "top" device, which has no ControlId, is placed in no group.
        var groups = new List<Group>
        {
            new() { Id = "radiator", Name = "Radiador", DeviceIds = ["radiator"] },
            new() { Id = "pump", Name = "Bomba", DeviceIds = ["pump"] },
            new() { Id = "case-intake", Name = "Gabinete – entrada", DeviceIds = ["front"] },
            new() { Id = "case-exhaust", Name = "Gabinete – saída", DeviceIds = ["rear"] },
            new() { Id = "gpu", Name = "GPU", DeviceIds = devices.Where(d => d.Type == DeviceType.GpuFan).Select(d => d.Id).ToList() },
        };

        // Standard is built once so that "custom" starts as a clone of its curves under its own
        // id, name and color.
        Mode standard = BuildStandard(hw);
        var modes = new List<Mode>
        {
            BuildSilent(hw),
            standard,
            BuildNormal(hw),
            BuildTurbo(hw),
            BuildFull(hw),
            standard.Clone("custom", "Personalizado", "#A855F7"),
        };

        // Sensors here omits MotherboardTemperatureId. Hotkeys pair each id in DefaultModes.All
        // with its position, so the third id gets "Ctrl+Alt+3".
        return new AppConfig
        {
            Devices = devices,
            Groups = groups,
            Modes = modes,
            ActiveModeId = "standard",
            Sensors = new SensorRoles
            {
                CpuTemperatureId = hw.CpuTemperatureId,
                GpuTemperatureId = hw.GpuTemperatureId,
                GpuHotSpotId = hw.GpuHotSpotId,
                LiquidTemperatureId = hw.LiquidTemperatureId,
            },
            // Topologia inicial: radiador fazendo a função de entrada na frente, GPU com cooler
            // aberto. O usuário ajusta no configurador.
            Case = new CaseLayout
            {
                Radiator = new RadiatorInfo { Position = RadiatorPosition.Front, SizeMm = 240, DeviceId = "radiator" },
                GpuCooler = GpuCoolerType.OpenAir,
            },
            Automations = new Automations
            {
                Hotkeys = DefaultModes.All.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => $"Ctrl+Alt+{x.i + 1}"),
            },
        };
    }

    /// <summary>
    /// Config genérica para máquina sem a placa-mãe conhecida: grupos vazios, os modos embutidos
    /// e um dispositivo para cada fan descoberto. O usuário nomeia os fans no configurador.
    /// </summary>
    public static AppConfig CreateGeneric(DiscoveredHardware found)
    {
        // Bindings derived from the discovery result feed only the mode builders, for choosing
        // curve temperature sources.
        HardwareBindings hw = found.ToBindings();
        var config = new AppConfig
        {
            Devices = [],
            Groups =
            [
                new Group { Id = "radiator", Name = "Radiador / cooler da CPU" },
                new Group { Id = "pump", Name = "Bomba" },
                new Group { Id = "case-intake", Name = "Gabinete – entrada" },
                new Group { Id = "case-exhaust", Name = "Gabinete – saída" },
                new Group { Id = "gpu", Name = "GPU" },
            ],
            ActiveModeId = "standard",
            Sensors = new SensorRoles
            {
                CpuTemperatureId = found.CpuTemperatureId,
                GpuTemperatureId = found.GpuTemperatureId,
                GpuHotSpotId = found.GpuHotSpotId,
                LiquidTemperatureId = found.LiquidTemperatureId,
                MotherboardTemperatureId = found.MotherboardTemperatureId,
            },
            Case = new CaseLayout { GpuCooler = GpuCoolerType.OpenAir },
            Automations = new Automations
            {
                Hotkeys = DefaultModes.All.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => $"Ctrl+Alt+{x.i + 1}"),
            },
        };
        // Same mode list as Create, so both config kinds expose identical built-in mode ids.
        Mode standard = BuildStandard(hw);
        config.Modes =
        [
            BuildSilent(hw),
            standard,
            BuildNormal(hw),
            BuildTurbo(hw),
            BuildFull(hw),
            standard.Clone("custom", "Personalizado", "#A855F7"),
        ];
        // Devices is empty at this point, so every discovered fan becomes a device. GPU fans join
        // the "gpu" group; the rest join no group.
        AddNewFans(config, found);
        return config;
    }

    /// <summary>
    /// Cria um dispositivo para cada fan descoberto que ainda não está no config (fan nova,
    /// expansor de fans). GPU vira fan de GPU na curva dela; o resto cai como não identificado,
    /// com a leitura de RPM já montada para o usuário nomear no configurador.
    /// </summary>
    public static int AddNewFans(AppConfig config, DiscoveredHardware found)
    {
        // A fan counts as known when some device already has its ControlId, compared ordinally.
        // Devices with a null ControlId are dropped by OfType and never match.
        HashSet<string> used = config.Devices.Select(d => d.ControlId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var fresh = found.Fans.Where(f => !used.Contains(f.ControlId)).ToList();
        foreach (DiscoveredFan fan in fresh)
        {
            if (fan.IsGpu)
            {
                // Numbering continues from the existing GPU fans: with two present, the next one
                // wants "gpu3". UniqueId resolves any clash with an existing id.
                int n = config.Devices.Count(d => d.Type == DeviceType.GpuFan) + 1;
                var device = new Device
                {
                    Id = UniqueId(config, $"gpu{n}"), Name = $"Placa de vídeo – fan {n}", Type = DeviceType.GpuFan,
                    ControlId = fan.ControlId, RpmSensorId = fan.RpmSensorId, Header = fan.Name, SizeMm = 90,
                };
                config.Devices.Add(device);
                // If the config has no "gpu" group, the null-conditional skips this step and the
                // device stays ungrouped.
                config.FindGroup("gpu")?.DeviceIds.Add(device.Id);
            }
            else
            {
                // The number counts every non-GPU device. After Create's five fixed devices, the
                // first unknown fan wants "fan6".
                int n = config.Devices.Count(d => d.Type != DeviceType.GpuFan) + 1;
                // Unidentified fans are added with Controlled false and NeedsIdentification true,
                // keeping the header name so the user can recognize them.
                config.Devices.Add(new Device
                {
                    Id = UniqueId(config, $"fan{n}"), Name = "Fan não identificada – " + fan.Name,
                    ControlId = fan.ControlId, RpmSensorId = fan.RpmSensorId, Header = fan.Name,
                    Controlled = false, NeedsIdentification = true,
                });
            }
        }
        // The return value is the number of devices added; 0 means the config was not modified.
        return fresh.Count;
    }

    private static string UniqueId(AppConfig config, string wanted)
    {
        string id = wanted;
        // Tries the wanted id first, then appends -2, -3 and so on until no device has that id.
        // Example: "gpu3" taken gives "gpu3-2".
        for (int n = 2; config.FindDevice(id) != null; n++)
        {
            id = $"{wanted}-{n}";
        }
        return id;
    }

    /// <summary>
    /// Rebuilds one built-in mode from scratch. "custom" is regenerated as a clone of a fresh
    /// standard; any other unlisted id throws ArgumentOutOfRangeException.
    /// </summary>
    public static Mode CreateMode(string modeId, HardwareBindings hw) => modeId switch
    {
        "silent" => BuildSilent(hw),
        "standard" => BuildStandard(hw),
        "normal" => BuildNormal(hw),
        "turbo" => BuildTurbo(hw),
        "custom" => BuildStandard(hw).Clone("custom", "Personalizado", "#A855F7"),
        "full" => BuildFull(hw),
        _ => throw new ArgumentOutOfRangeException(nameof(modeId), modeId, "modo desconhecido"),
    };

    /// <summary>
    /// Curve points are (temperature °C, duty %) pairs. Silent has the lowest duties and the
    /// slowest rise and fall rates, and lets GPU fans stop.
    /// </summary>
    private static Mode BuildSilent(HardwareBindings hw) => Build(hw, "silent", "Silencioso", "#3B82F6",
        radiator: [(30, 25), (50, 30), (65, 45), (75, 70), (85, 100)],
        caseFans: [(30, 20), (50, 25), (65, 40), (75, 65), (85, 100)],
        gpu: [(50, 30), (65, 40), (75, 60), (85, 100)],
        hysteresis: new Hysteresis { RisePerSecond = 5, FallPerSecond = 1, DeadbandC = 3 },
        gpuZeroRpm: true);

    private static Mode BuildStandard(HardwareBindings hw) => Build(hw, "standard", "Standard", "#22C55E",
        radiator: [(30, 30), (50, 40), (65, 55), (75, 75), (85, 100)],
        caseFans: [(30, 25), (50, 35), (65, 50), (75, 70), (85, 100)],
        gpu: [(50, 30), (60, 40), (70, 55), (80, 80), (87, 100)],
        hysteresis: new Hysteresis { RisePerSecond = 10, FallPerSecond = 2, DeadbandC = 2 },
        gpuZeroRpm: true);

    private static Mode BuildNormal(HardwareBindings hw) => Build(hw, "normal", "Normal", "#E4E4E7",
        radiator: [(30, 35), (50, 50), (65, 65), (75, 85), (82, 100)],
        caseFans: [(30, 30), (50, 45), (65, 60), (75, 80), (82, 100)],
        gpu: [(45, 35), (60, 50), (70, 65), (80, 90), (85, 100)],
        hysteresis: new Hysteresis { RisePerSecond = 10, FallPerSecond = 3, DeadbandC = 2 },
        gpuZeroRpm: true);

    /// <summary>
    /// Turbo passes no gpuZeroRpm, so its GPU curve has AllowZeroRpm false. Its radiator and case
    /// curves reach 100% at 75 °C.
    /// </summary>
    private static Mode BuildTurbo(HardwareBindings hw) => Build(hw, "turbo", "Turbo", "#F97316",
        radiator: [(30, 60), (50, 70), (65, 85), (75, 100)],
        caseFans: [(30, 55), (50, 65), (65, 80), (75, 100)],
        gpu: [(30, 45), (60, 65), (70, 85), (78, 100)],
        hysteresis: new Hysteresis { RisePerSecond = 20, FallPerSecond = 5, DeadbandC = 1 });

    /// <summary>
    /// Modo Full: toda a refrigeração no máximo, o tempo todo. Mesma montagem do Turbo, mas com
    /// <see cref="Curve.FixedDuty"/> em 100 (as curvas de temperatura viram uma reta em 100) e fans
    /// girando sempre – a GPU roda mesmo com a placa em repouso.
    /// </summary>
    private static Mode BuildFull(HardwareBindings hw)
    {
        // Full reuses Turbo's curve set and sources, then overrides every curve, pump included, to
        // a flat 100% from 20 to 100 °C with zero-RPM disabled.
        Mode mode = BuildTurbo(hw).Clone("full", "Full", "#EF4444");
        foreach (Curve curve in mode.Curves.Values)
        {
            curve.FixedDuty = 100;
            curve.Points = [new CurvePoint(20, 100), new CurvePoint(100, 100)];
            curve.AllowZeroRpm = false;
        }
        return mode;
    }

    /// <summary>
    /// Adiciona os modos embutidos que faltam num config antigo (modo Full veio depois dos outros).
    /// Se o modo já existe no config, nada muda – o que o usuário editou fica. Devolve se
    /// mudou algo.
    /// </summary>
    public static bool AddMissingBuiltinModes(AppConfig config, HardwareBindings hw)
    {
        // The only test is whether a mode with id "full" exists. If it does, nothing is touched
        // and false is returned.
        if (config.FindMode("full") != null)
        {
            return false;
        }
        Mode full = BuildFull(hw);
        // Drops curves for groups this config lacks, for example groups the user deleted. ToList
        // materializes the keys first, so the dictionary is not modified while being enumerated.
        IEnumerable<string> toRemove = full.Curves.Keys.Where(k => config.FindGroup(k) == null).ToList();
        foreach (string k in toRemove)
        {
            full.Curves.Remove(k);
        }
        // Groups the user created get a flat 100% curve fed by the CPU sources, so Full covers
        // every group in the config.
        foreach (Group group in config.Groups.Where(g => !full.Curves.ContainsKey(g.Id)))
        {
            full.Curves[group.Id] = new Curve
            {
                Points = [new CurvePoint(20, 100), new CurvePoint(100, 100)],
                Sources = [.. hw.CpuSources()],
                FixedDuty = 100,
            };
        }
        // Full is placed right after Turbo when Turbo exists, otherwise at the end of the list.
        int turbo = config.Modes.FindIndex(m => m.Id == "turbo");
        config.Modes.Insert(turbo >= 0 ? turbo + 1 : config.Modes.Count, full);
        // Ctrl+Alt+6 goes to "full" only when no mode already uses that combination.
        if (!config.Automations.Hotkeys.ContainsValue("Ctrl+Alt+6"))
        {
            config.Automations.Hotkeys["full"] = "Ctrl+Alt+6";
        }
        return true;
    }

    private static Mode Build(HardwareBindings hw, string id, string name, string color,
        (float, float)[] radiator, (float, float)[] caseFans, (float, float)[] gpu, Hysteresis hysteresis, bool gpuZeroRpm = false)
    {
        // The default source list holds the CPU and GPU temperature ids, with nulls removed and
        // duplicates collapsed. Curve combines sources with Max, so radiator and case fans follow
        // whichever is hotter.
        List<string> cpu = [.. new[] { hw.CpuTemperatureId, hw.GpuTemperatureId }
            .OfType<string>().Distinct()];
        // With neither id known, the list falls back to hw.CpuSources().
        if (cpu.Count == 0)
        {
            cpu = [.. hw.CpuSources()];
        }
        // The GPU curve reads only the GPU temperature when it is known; otherwise it shares the
        // cpu list.
        List<string> gpuSources = hw.GpuTemperatureId is { } gpuId ? [gpuId] : cpu;
        // Each curve receives hysteresis.Clone() rather than the shared instance. The pump curve
        // is fixed at 100% with flat points and ignores the mode's duty table.
        return new Mode
        {
            Id = id,
            Name = name,
            Color = color,
            Curves = new Dictionary<string, Curve>
            {
                ["radiator"] = Curve(radiator, cpu, hysteresis),
                ["pump"] = new Curve
                {
                    Points = [new CurvePoint(20, 100), new CurvePoint(100, 100)],
                    Sources = [.. hw.CpuSources()],
                    FixedDuty = 100,
                    Hysteresis = hysteresis.Clone(),
                },
                ["case-intake"] = Curve(caseFans, cpu, hysteresis),
                ["case-exhaust"] = Curve(caseFans, cpu, hysteresis),
                ["gpu"] = Curve(gpu, gpuSources, hysteresis, gpuZeroRpm),
            },
        };
    }

    /// <summary>zeroRpm: fan de placa de vídeo que pode parar abaixo de 50 °C.</summary>
    private static Curve Curve((float T, float D)[] points, List<string> sources, Hysteresis hysteresis, bool zeroRpm = false) => new()
    {
        Points = points.Select(p => new CurvePoint(p.T, p.D)).ToList(),
        Sources = [.. sources],
        Combination = TemperatureCombination.Max,
        Hysteresis = hysteresis.Clone(),
        AllowZeroRpm = zeroRpm,
        ZeroRpmBelowC = 50,
    };
}
