using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using FanTray.Core.Hardware;
using FanTray.Hardware;

namespace FanTray.Service;

/// <summary>
/// Sonda de campo: o header CPU_OPT segue o programado no CPU_FAN?
///
/// <para><b>Por que existe</b>: se o CPU_OPT (bomba) seguir o CPU_FAN (radiador), não se pode
/// reduzir o CPU_FAN sem reduzir a bomba. Esta sonda mede isso no hardware real em vez de
/// presumir.</para>
///
/// <para><b>Contrato de segurança</b>: dura ~20 s, move SÓ o CPU_FAN, mede antes, durante e
/// depois por 4 s cada e devolve o CPU_FAN à BIOS. O CPU_OPT — a bomba — nunca é comandado:
/// leitura apenas. A temperatura da CPU é conferida antes e o teste cancela se ela já estiver
/// alta.</para>
/// </summary>
public static class PumpLinkProbe
{
    /// <summary>Teto de CPU em que o teste roda. Acima disso o resultado seria enganoso (e o risco real).</summary>
    private const float MaxCpuTemperatureC = 70f;

    /// <summary>
    /// Roda o teste e devolve o código de saída.
    ///
    /// <para><c>simulated</c> usa o backend sintético, exercitando a própria máquina de estados da
    /// sonda sem hardware.</para>
    /// </summary>
    public static int Run(bool simulated)
    {
        var hw = simulated ? KnownBindings.Simulated : KnownBindings.AsusTufB550mPlus;
        var radiator = hw.RadiatorFans.ControlId;        // CPU_FAN
        var radiatorRpm = hw.RadiatorFans.RpmSensorId; // rotação do CPU_FAN
        var pump = hw.Pump.RpmSensorId;                  // CPU_OPT

        // Writes are enabled here, but the board check below runs before any duty is set.
        IHardwareBackend backend = simulated
            ? new SimulatedBackend(null, 42, gpuControllable: true)
            : new LhmBackend(allowWrites: true);

        try
        {
            if (!simulated)
            {
                // The cast holds because only the simulated path builds a SimulatedBackend.
                var detected = KnownBindings.ForMotherboard(((LhmBackend)backend).MotherboardName);
                if (detected is null)
                {
                    // Sonda escreve PWM: sem confirmar a placa, a escrita poderia cair em outro header.
                    Console.Error.WriteLine("Placa-mãe diferente da esperada (TUF GAMING B550M-PLUS). Teste cancelado."); return 6;
                }
            }

            try
            {
                backend.Refresh();

                // Confere a CPU antes de decidir o teste.
                var cpu = backend.ReadTemperature(hw.CpuTemperatureId);
                // A missing reading also cancels, because the temperature cannot be confirmed
                // below the limit.
                if (cpu is null || cpu > MaxCpuTemperatureC)
                {
                    Console.Error.WriteLine($"CPU a {Fmt(cpu, "°C")}: o teste só roda com a CPU abaixo de {MaxCpuTemperatureC} °C. Cancelado.");
                    return 7;
                }

                Console.WriteLine($"CPU {Fmt(cpu, "°C")}. Medindo por {Seconds} s sem alterar nada...");
                // The whole run is about 18 s: 4 s baseline, 4 s settle, 4 s under load, 2 s after
                // restore and 4 s of recovery.
                var (baseRad, basePump) = Sample(backend, radiatorRpm, pump, Seconds);

                // Duty atual do CPU_FAN para poder devolver; e alvo: se ele já roda alto,
                // leva a um nível intermediário para o teste ser baixo o bastante.
                var original = backend.ReadDuty(radiator) ?? 100f;
                // The target always differs from the current duty. For example, 55 % goes to 100 %
                // and 85 % goes to 40 %.
                var target = original < 70f ? 100f : 40f;

                Console.WriteLine($"Colocando SOMENTE o CPU_FAN (radiador) em {target} % (estava em {original:F0} %) por 8 s. A bomba não é tocada.");
                if (!backend.SetDuty(radiator, target))
                {
                    Console.Error.WriteLine("O controle do CPU_FAN recusou a escrita. Nada foi alterado.");
                    // The early return still passes through the finally blocks below, so
                    // RestoreAll and Dispose run.
                    return 8;
                }

                // 4 s of settling plus four 1 s samples gives the 8 s announced above.
                Thread.Sleep(EffectSettleMs);
                var (runRad, runPump) = Sample(backend, radiatorRpm, pump, Seconds);

                backend.RestoreAll();
                Console.WriteLine("CPU_FAN devolvido à BIOS. Medindo a recuperação por 4 s...");
                Thread.Sleep(RestoreSettleMs);
                var (redRad, redPump) = Sample(backend, radiatorRpm, pump, Seconds);

                Console.WriteLine();
                Console.WriteLine($"                 antes      com CPU_FAN a {target} %   depois");
                Console.WriteLine($"Radiador (CPU_FAN) {Fmt(baseRad, "rpm"),10} {Fmt(runRad, "rpm"),14} {Fmt(redRad, "rpm"),12}");
                Console.WriteLine($"Bomba (CPU_OPT)    {Fmt(basePump, "rpm"),10} {Fmt(runPump, "rpm"),14} {Fmt(redPump, "rpm"),12}");
                Console.WriteLine();

                // Menor delta relativo: a bomba só pode "seguir" se a resposta for comparável ao
                // que o radiador mudou. Exigir isso impede que um radiador parado seja lido como
                // vínculo.
                var deltaRad = Change(baseRad, runRad);
                var deltaPump = Change(basePump, runPump);
                // Example: a radiator going from 1000 to 1800 rpm is +0.80, and a pump going from
                // 2400 to 2450 rpm is about +0.02, so the result is INDEPENDENTE. A pump change of
                // +0.20 in the same direction would give VINCULADO.
                if (Math.Abs(deltaRad) < MovedThreshold)
                {
                    Console.WriteLine("INCONCLUSIVO: o radiador quase não mudou de velocidade (a escrita pode não ter efeito neste header).");
                }
                else if (Math.Abs(deltaPump) > MovedThreshold && Math.Sign(deltaPump) == Math.Sign(deltaRad))
                {
                    Console.WriteLine($"VINCULADO: a bomba mudou {Pct(deltaPump)} junto com o radiador ({Pct(deltaRad)}). " +
                        "O CPU_OPT segue o CPU_FAN — o radiador NÃO pode ser reduzido sem reduzir a bomba. " +
                        "Ajuste na BIOS ou mude a bomba de header.");
                }
                else
                {
                    Console.WriteLine($"INDEPENDENTE: o radiador mudou {Pct(deltaRad)} e a bomba ficou estável ({Pct(deltaPump)}). " +
                        "Seguro controlar separado.");
                }
                return 0;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so the CPU_FAN never
                // stays at the test duty.
                backend.RestoreAll();
            }
        }
        finally
        {
            backend.Dispose();
        }
    }

    /// <summary>Média de <paramref name="seconds"/> leituras de radiador e bomba.</summary>
    private static (float? radiator, float? pump) Sample(IHardwareBackend hw, string radiator, string pump, int seconds)
    {
        var r = new List<float>();
        var b = new List<float>();
        for (var i = 0; i < seconds; i++)
        {
            Thread.Sleep(1000);
            hw.Refresh();
            if (hw.ReadRpm(radiator) is { } rr) r.Add(rr);
            if (hw.ReadRpm(pump) is { } bb) b.Add(bb);
        }
        // Only the successful reads are averaged. The result is null when no read succeeded.
        return (r.Count > 0 ? r.Average() : null, b.Count > 0 ? b.Average() : null);
    }

    /// <summary>Mudança relativa do antes→durante; 0 quando não há base para comparar.</summary>
    private static double Change(float? before, float? during) =>
        before is { } b && b > 0 && during is { } d ? (d - b) / b : 0d;

    private static string Pct(double change)
    {
        var p = Math.Round(change * 100);
        if (p == 0) p = 0;   // -0,0: 0 % da mudança não é "queda" de -0 %
        return (p > 0 ? "+" : "") + p.ToString("F0", PtBr) + " %";
    }

    private static string Fmt(float? v, string unit) => v is { } x ? x.ToString("F0", PtBr) + " " + unit : "—";

    private const int Seconds = 4;
    private const int EffectSettleMs = 4000;
    private const int RestoreSettleMs = 2000;
    /// <summary>Mudança relativa abaixo disso é indistinguível do ruído do RPM na tela.</summary>
    private const double MovedThreshold = 0.15;
    /// <summary>
    /// A fixed culture makes the output use a decimal comma whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
