using FanTray.Core.Hardware;

namespace FanTray.Service;

/// <summary>
/// Decorator de somente-leitura: envelopa o backend real e recusa qualquer escrita de duty.
///
/// <para><b>Por que existe</b>: sem uma trava física, um bug em <c>ControlLoop</c> — por exemplo,
/// derrubar o duty da bomba — passaria para o hardware real como um comando legítimo. Esta classe
/// quebra o acoplamento entre a máquina de estados e a escrita: <see cref="SetDuty"/> vira no-op,
/// independente do chamador.</para>
///
/// <para>Leitura, restauração ao padrão, <see cref="IDiagnosticsProvider"/> e enumeração passam
/// ao backend interno. Só a escrita de duty é trancada.</para>
/// </summary>
public sealed class ReadOnlyBackend(IHardwareBackend inner) : IHardwareBackend, IDiagnosticsProvider
{
    /// <summary>Backend envelopado, exposto para diagnóstico.</summary>
    public IHardwareBackend Inner => inner;

    // ---- Leitura: delega intacta --------------------------------------------------------------

    public IReadOnlyList<SensorInfo> ListSensors() => inner.ListSensors();

    /// <summary>
    /// Reads pass through untouched, including a null for a missing reading, so monitoring behaves
    /// exactly as with the unwrapped backend.
    /// </summary>
    public float? ReadTemperature(string sensorId) => inner.ReadTemperature(sensorId);

    public float? ReadRpm(string sensorId) => inner.ReadRpm(sensorId);

    public float? ReadDuty(string controlId) => inner.ReadDuty(controlId);

    public SystemUsage ReadUsage() => inner.ReadUsage();

    public void Refresh() => inner.Refresh();

    // ---- Escrita: trancada ---------------------------------------------------------------------

    /// <summary>Sempre <see langword="false"/>: nenhum valor escreve. É o ponto da classe inteira.</summary>
    public bool WritesEnabled => false;

    /// <summary>No-op. Não chama o backend interno.</summary>
    public bool SetDuty(string controlId, float percent) => false;

    /// <summary>Delega: devolver o controle ao padrão da placa não é escrita de duty.</summary>
    public void RestoreDefault(string controlId) => inner.RestoreDefault(controlId);

    /// <summary>Delega: devolve todos os controles ao padrão da placa.</summary>
    public void RestoreAll() => inner.RestoreAll();

    // ---- Descarte e diagnóstico ----------------------------------------------------------------

    public void Dispose() => inner.Dispose();

    /// <summary>
    /// When the inner backend is not an IDiagnosticsProvider, the null description concatenates as
    /// empty, so only the read-only suffix is shown. The suffix keeps the lock visible in every
    /// report.
    /// </summary>
    public string BackendDescription => (inner as IDiagnosticsProvider)?.BackendDescription + " (forçado somente leitura)";

    /// <summary>
    /// Falls back to an empty list, so callers need no null check when the inner backend has no
    /// diagnostics.
    /// </summary>
    public IReadOnlyList<string> GetNotes() => (inner as IDiagnosticsProvider)?.GetNotes() ?? [];

    public string GetRawReport() => (inner as IDiagnosticsProvider)?.GetRawReport();
}
