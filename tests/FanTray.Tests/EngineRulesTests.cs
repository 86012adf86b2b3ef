/*
 * Drives FanEngine and AutomationRules with the default config for the simulated bindings. One
 * test steps the CPU temperature through an emergency and its release; the other checks which
 * automation rule chooses the mode. SetCpu wraps SimulatedBackend and forwards every member except
 * the CPU package temperature, which comes from the CpuC field the test sets before each Tick.
 */
using FanTray.Core.Automation;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Hardware;

namespace FanTray.Tests;

public class EngineRulesTests
{
    /// <summary>O simulador, com a temperatura da CPU que o teste define.</summary>
    private sealed class SetCpu(SimulatedBackend sim) : IHardwareBackend
    {
        /// <summary>
        /// Set by the test before each engine.Tick and returned as the CPU package reading.
        /// </summary>
        public float CpuC;
        public IReadOnlyList<SensorInfo> ListSensors() => sim.ListSensors();
        public float? ReadTemperature(string id) => id == SimulatedBackend.CpuPackageId ? CpuC : sim.ReadTemperature(id);
        public float? ReadRpm(string id) => sim.ReadRpm(id);
        public float? ReadDuty(string id) => sim.ReadDuty(id);
        public bool SetDuty(string id, float percent) => sim.SetDuty(id, percent);
        public void RestoreDefault(string id) => sim.RestoreDefault(id);
        public void RestoreAll() => sim.RestoreAll();
        public void Refresh() => sim.Refresh();
        /// <summary>
        /// Reports writes as enabled whatever the wrapped simulator says.
        /// </summary>
        public bool WritesEnabled => true;
        public void Dispose() => sim.Dispose();
    }

    [Fact]
    public void Emergency_puts_every_group_at_100_until_the_cpu_falls_the_release_margin()
    {
        // Disposing hw also disposes the wrapped simulator.
        using var hw = new SetCpu(new SimulatedBackend());
        using var engine = new FanEngine(hw, DefaultConfig.Create(KnownBindings.Simulated));

        // Limite 90 °C, liberação 10 °C abaixo: 81 °C ainda segura, 79 °C solta.
        foreach (var (cpu, emergency) in new[] { (50f, false), (90f, true), (81f, true), (79f, false) })
        {
            hw.CpuC = cpu;
            // The order of the tuples matters: 81 °C counts as an emergency only because the 90 °C
            // tick before it raised one.
            var state = engine.Tick();

            Assert.Equal(emergency, state.EmergencyActive);
            Assert.Equal(emergency, state.Alerts.Any(a => a.Code == AlertCode.Emergency));
            // During the emergency every group must be at Duty 100 with the Emergency override;
            // otherwise not all groups may be in that state.
            Assert.Equal(emergency, state.Groups.All(g => g is { Duty: 100, Override: AlertCode.Emergency }));
        }
    }

    [Fact]
    public void Automation_prefers_idle_then_program_then_schedule_and_skips_missing_modes()
    {
        var config = DefaultConfig.Create(KnownBindings.Simulated);
        var a = config.Automations;
        a.Idle = new IdleRule { Enabled = true, Minutes = 10, ModeId = "silent" };
        // The first rule names a mode that does not exist, so its match must be skipped and the
        // second rule supplies turbo. "jogo*.exe" matching "JogoX.exe" shows the match ignores
        // case.
        a.ProcessRules.AddRange([new ProcessRule("jogo*", "naoExiste"), new ProcessRule("jogo*.exe", "turbo")]);
        // An overnight 22:00 to 06:00 window listed only for Friday.
        a.ScheduleRules.Add(new ScheduleRule(new TimeOnly(22, 0), new TimeOnly(6, 0), [DayOfWeek.Friday], "normal"));
        var saturdayNight = new DateTime(2026, 12, 12, 2, 0, 0); // sábado 2h: janela que começou na sexta
        string? Mode(DateTime now, string[] processes, int idleMinutes) =>
            AutomationRules.Find(config, new AutomationInputs(now, processes, TimeSpan.FromMinutes(idleMinutes)))?.ModeId;

        // With 15 idle minutes, at least the rule's 10, the idle rule wins over the matching
        // process rule.
        Assert.Equal("silent", Mode(saturdayNight, ["JogoX.exe"], 15));
        // Five idle minutes is under 10, so the process rule decides and gives turbo.
        Assert.Equal("turbo", Mode(saturdayNight, ["JogoX.exe"], 5));
        // No process rule matches, so the Friday night window covering Saturday 02:00 gives
        // normal.
        Assert.Equal("normal", Mode(saturdayNight, ["notepad"], 5));
        // Five hours later is 07:00, past the 06:00 end, so no rule applies.
        Assert.Null(Mode(saturdayNight.AddHours(5), ["notepad"], 5));
        Assert.Null(Mode(saturdayNight.AddDays(1), ["notepad"], 5)); // domingo 2h: sábado não está na regra
    }
}
