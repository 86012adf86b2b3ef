/*
 * Tests HardwareDiscovery on the simulator's sensor list, how the simulator follows written duties
 * over simulated time, and LhmBackend on a machine without supported hardware. ManualClock
 * replaces wall time: its timestamp frequency is TimeSpan.TicksPerSecond, so each Run iteration
 * adds exactly one simulated second before calling Refresh. This makes fan spin-up and spin-down
 * deterministic.
 */
using FanTray.Core.Hardware;
using FanTray.Hardware;

namespace FanTray.Tests;

public class HardwareTests
{
    /// <summary>Relógio parado que só anda quando o teste manda.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// Raw timestamp. It starts at zero and only Run advances it.
        /// </summary>
        public long Ticks;
        public override long GetTimestamp() => Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }

    private static void Run(SimulatedBackend sim, ManualClock clock, int seconds)
    {
        for (int i = 0; i < seconds; i++)
        {
            clock.Ticks += TimeSpan.TicksPerSecond;
            sim.Refresh();
        }
    }

    [Fact]
    public void Discovery_finds_the_simulators_temperatures_and_fans()
    {
        var found = HardwareDiscovery.Discover(new SimulatedBackend().ListSensors());

        Assert.Equal(SimulatedBackend.CpuPackageId, found.CpuTemperatureId);
        Assert.Equal(SimulatedBackend.GpuCoreId, found.GpuTemperatureId);
        Assert.Equal(SimulatedBackend.GpuHotSpotId, found.GpuHotSpotId);
        Assert.Equal(SimulatedBackend.LiquidId, found.LiquidTemperatureId);
        Assert.Equal(SimulatedBackend.MotherboardId, found.MotherboardTemperatureId);
        // Assert.Equal on sequences compares element by element, so the discovery order is checked
        // as well.
        Assert.Equal(["CPU_FAN", "CPU_OPT", "CHA_FAN1", "CHA_FAN2"], found.MotherboardFans.Select(f => f.Name));
        Assert.Equal(["GPU Fan 1", "GPU Fan 2"], found.GpuFans.Select(f => f.Name));

        // A descoberta e as ligações conhecidas do simulador apontam para os mesmos sensores.
        var pump = found.Fans.Single(f => f.Name == "CPU_OPT");
        Assert.Equal(KnownBindings.Simulated.Pump.ControlId, pump.ControlId);
        Assert.Equal(KnownBindings.Simulated.Pump.RpmSensorId, pump.RpmSensorId);
        Assert.Equal(KnownBindings.Simulated.GpuFans.Select(b => b.RpmSensorId), found.GpuFans.Select(f => f.RpmSensorId));
    }

    [Fact]
    public void Locked_gpu_keeps_its_temperatures_but_not_its_fans()
    {
        // When the GPU cannot be controlled, its temperatures are still found, but its fans are
        // dropped from discovery and SetDuty on its control returns false.
        var sim = new SimulatedBackend(gpuControllable: false);
        var found = HardwareDiscovery.Discover(sim.ListSensors());

        Assert.Equal(SimulatedBackend.GpuCoreId, found.GpuTemperatureId);
        Assert.Equal(SimulatedBackend.GpuHotSpotId, found.GpuHotSpotId);
        Assert.Empty(found.GpuFans);
        // The four motherboard fans stay, the same ones listed in the first test.
        Assert.Equal(4, found.MotherboardFans.Count());
        Assert.False(sim.SetDuty(KnownBindings.Simulated.GpuFans[0].ControlId, 80));
    }

    [Fact]
    public void Simulated_fans_follow_the_written_duty_until_RestoreAll()
    {
        var clock = new ManualClock();
        using var sim = new SimulatedBackend(clock);
        var radiator = KnownBindings.Simulated.RadiatorFans;

        // After twenty simulated seconds at duty 0, the test expects both duty and RPM to read
        // exactly 0.
        Assert.True(sim.SetDuty(radiator.ControlId, 0));
        Run(sim, clock, 20);
        Assert.Equal(0, sim.ReadDuty(radiator.ControlId));
        Assert.Equal(0, sim.ReadRpm(radiator.RpmSensorId!));

        Assert.True(sim.SetDuty(radiator.ControlId, 100));
        Run(sim, clock, 20);
        Assert.InRange(sim.ReadRpm(radiator.RpmSensorId!)!.Value, 2000, 2100); // máximo do CPU_FAN: 2050

        // Writing 0 just before RestoreAll shows the restore overrides the last written duty
        // instead of leaving the fan stopped.
        sim.SetDuty(radiator.ControlId, 0);
        sim.RestoreAll();
        Run(sim, clock, 20);
        Assert.InRange(sim.ReadDuty(radiator.ControlId)!.Value, 35, 100); // curva própria do simulador
        Assert.True(sim.ReadRpm(radiator.RpmSensorId!) > 0);
    }

    [Fact]
    public void Lhm_backend_without_a_supported_chip_lists_nothing_and_says_why()
    {
        // This runs on whatever machine executes the tests; the assertions expect no SuperIO chip
        // and no video card sensors there.
        using var lhm = new LhmBackend();

        Assert.Empty(lhm.ListSensors());
        Assert.Contains(lhm.GetNotes(), n => n.StartsWith("Nenhum chip SuperIO"));
        Assert.Contains("Nenhum sensor de placa de vídeo encontrado.", lhm.GetNotes());
    }
}
