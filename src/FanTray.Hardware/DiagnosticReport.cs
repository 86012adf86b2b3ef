/*
 * Builds a plain-text diagnostic report in Portuguese from a hardware backend and a list of
 * detected conflicts, calling only the backend's read methods. Generate writes a header, the
 * conflicts, any backend notes and, for an LhmBackend, its hardware tree, then one Section per
 * sensor kind. Each Section groups sensors by source and hardware name and formats values through
 * Format. For controls, PairedFan derives the matching RPM sensor id from the control id.
 */
using FanTray.Core.Diagnostics;
using FanTray.Core.Hardware;

namespace FanTray.Hardware;

/// <summary>
/// Turns what a backend saw into a text report.
/// </summary>
/// <remarks>
/// Units are always attached, and "not readable" is spelled out rather than
/// shown as 0.
/// </remarks>
public static partial class DiagnosticReport
{
    /// <summary>
    /// The ids are <c>{prefix}/control/{index}</c>; the matching reading is at
    /// <c>{prefix}/fan/{index}</c> — same index, whatever the vendor namespace.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?<prefix>.+)/control/(?<index>\d+|[^/]+)$")]
    private static partial System.Text.RegularExpressions.Regex ControlIdRegex();

    /// <summary>
    /// One fixed culture for dates and numbers, so the report always uses dd/MM/yyyy and a decimal
    /// comma, whatever the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// A non-null now replaces the clock on the date line. Raw output is appended only when
    /// includeRaw is true and the backend returns a non-empty raw report.
    /// </summary>
    public static string Generate(IHardwareBackend backend,
        IReadOnlyList<KnownConflict> conflicts,
        bool includeRaw = false,
        DateTimeOffset? now = null)
    {
        var sb = new System.Text.StringBuilder();
        // Backends without IDiagnosticsProvider still get a report: the type name stands in for
        // the description, and notes and the raw report are skipped.
        var diag = backend as IDiagnosticsProvider;
        var sensors = backend.ListSensors();

        sb.AppendLine("FanTray — Relatório de diagnóstico");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine($"Data:        {(now ?? DateTimeOffset.Now).ToString("dd/MM/yyyy HH:mm:ss", PtBr)}");
        sb.AppendLine($"Backend:     {diag?.BackendDescription ?? backend.GetType().Name}");
        sb.AppendLine($"Windows:     {Environment.OSVersion.VersionString}");
        sb.AppendLine($"Máquina:     {Environment.MachineName}");
        sb.AppendLine();

        sb.AppendLine("Programas conflitantes em execução:");
        if (conflicts.Count == 0) sb.AppendLine("  nenhum");
        foreach (var conflict in conflicts)
        {
            sb.AppendLine($"  ! {conflict.DisplayName} — {conflict.Reason}. Feche-o antes de usar o FanTray.");
        }
        sb.AppendLine();

        IReadOnlyList<string> notes = diag?.GetNotes() ?? Array.Empty<string>();
        if (notes.Count > 0)
        {
            sb.AppendLine("Observações:");
            foreach (var note in notes) sb.AppendLine($"  * {note}");
            sb.AppendLine();
        }

        if (backend is LhmBackend lhm)
        {
            sb.AppendLine("Hardware detectado:");
            foreach (var line in lhm.GetHardwareTree()) sb.AppendLine("  " + line);
            sb.AppendLine();
        }

        Section(sb, "Temperaturas", sensors.Where(s => s.Kind == SensorKind.Temperature),
            s => Format(backend.ReadTemperature(s.Id), "°C"));

        Section(sb, "Fans (RPM)", sensors.Where(s => s.Kind == SensorKind.Fan),
            s => Format(backend.ReadRpm(s.Id), "rpm", decimals: 0));

        // Materialized because the controls are walked by Section and then counted twice in the
        // summary.
        var controls = sensors.Where(s => s.Kind == SensorKind.Control).ToList();
        Section(sb, "Controles de fan", controls,
            s => Format(backend.ReadDuty(s.Id), "%", decimals: 0) + $"   escrita: {(s.CanWrite ? "SIM" : "não")}",
            extra: s =>
            {
                // "fan N" and "fan control N" are the same header: match on the
                // shared index, not the string.
                var paired = PairedFan(s, sensors);
                // Returning null tells Section to print no extra line for this control.
                return paired != null
                    ? $"provável RPM: {paired.Name} = {Format(backend.ReadRpm(paired.Id), "rpm", decimals: 0)}"
                    : null;
            });

        sb.AppendLine("Resumo:");
        sb.AppendLine($"  {sensors.Count(s => s.Kind == SensorKind.Temperature)} temperaturas, " +
                      $"{sensors.Count(s => s.Kind == SensorKind.Fan)} sensores de RPM, " +
                      $"{controls.Count} controles ({controls.Count(c => c.CanWrite)} aceitam escrita).");
        sb.AppendLine("  Nenhuma velocidade foi alterada para gerar este relatório.");

        if (includeRaw)
        {
            var report = diag?.GetRawReport();
            if (!string.IsNullOrEmpty(report))
            {
                sb.AppendLine();
                sb.AppendLine(new string('=', 60));
                sb.AppendLine("Relatório bruto do LibreHardwareMonitor:");
                sb.AppendLine(report);
            }
        }

        return sb.ToString();
    }

    /// <summary>The RPM sensor on the same controller as a writable control.</summary>
    public static SensorInfo? PairedFan(SensorInfo control, IReadOnlyList<SensorInfo> all)
    {
        // Example: "/lpc/nct6798d/0/control/1" gives prefix "/lpc/nct6798d/0" and index "1", so
        // the lookup is "/lpc/nct6798d/0/fan/1". Ids that don't end in /control/<segment> yield
        // null.
        var match = ControlIdRegex().Match(control.Id);
        if (!match.Success) return null;
        // Build the reading's id from the control's own namespace and index.
        var fanId = $"{match.Groups["prefix"].Value}/fan/{match.Groups["index"].Value}";
        // Only Fan-kind sensors can match; the first exact id wins.
        return all.FirstOrDefault(s => s.Kind == SensorKind.Fan && s.Id == fanId);
    }

    private static void Section(System.Text.StringBuilder sb, string title,
        IEnumerable<SensorInfo> items,
        Func<SensorInfo, string> value,
        Func<SensorInfo, string?>? extra = null)
    {
        var list = items.ToList();
        sb.AppendLine($"{title} ({list.Count}):");
        if (list.Count == 0) sb.AppendLine("  nenhum");
        // Groups keep first-appearance order, so hardware headers follow the backend's sensor
        // order.
        foreach (var group in list.GroupBy(s => (s.Source, s.HardwareName)))
        {
            sb.AppendLine($"  [{SourceName(group.Key.Source)}] {group.Key.HardwareName}");
            foreach (var sensor in group)
            {
                // Fixed left-aligned widths of 28 and 26 keep the ids in a column; longer text
                // pushes the id right.
                sb.AppendLine($"    {sensor.Name,-28} {value(sensor),-26} id={sensor.Id}");
                var more = extra?.Invoke(sensor);
                if (more != null) sb.AppendLine($"    {"",-28} ↳ {more}");
            }
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Any source other than Cpu, Motherboard or Gpu is labelled "Outro".
    /// </summary>
    private static string SourceName(SensorSource source) => source switch
    {
        SensorSource.Cpu => "CPU",
        SensorSource.Motherboard => "Placa-mãe",
        SensorSource.Gpu => "GPU",
        _ => "Outro",
    };

    private static string Format(float? value, string unit, int decimals = 1)
    {
        // Null and NaN both print as no reading. Otherwise 45.27 with the default one decimal and
        // "°C" becomes "45,3 °C".
        if (value is not { } v || float.IsNaN(v)) return "sem leitura";
        return v.ToString("F" + decimals, PtBr) + " " + unit;
    }
}
