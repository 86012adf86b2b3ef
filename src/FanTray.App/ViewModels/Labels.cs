/*
 * Gathers the pt-BR culture and the fixed option lists and texts that view models use to show
 * numbers, device types, header modes, fan sizes and control status. Option pairs a value with its
 * display text.
 */
using System.Globalization;
using FanTray.Core.Engine;
using FanTray.Core.Model;

namespace FanTray.App.ViewModels;

public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Returning the label lets a list or combo show the text without a template.
    /// </summary>
    public override string ToString() => Label;
}

public static class Labels
{
    /// <summary>
    /// This culture uses a comma as the decimal separator, so "1,5" parses as 1.5.
    /// </summary>
    public static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static IReadOnlyList<Option<DeviceType>> DeviceTypes { get; } =
    [
        new(DeviceType.Fan, "Fan"),
        new(DeviceType.Pump, "Bomba"),
        new(DeviceType.GpuFan, "Fan da GPU")
    ];

    public static IReadOnlyList<Option<HeaderMode>> HeaderModes { get; } =
    [
        new(HeaderMode.Unknown, "Não sei"),
        new(HeaderMode.Pwm, "PWM (4 pinos)"),
        new(HeaderMode.Dc, "DC (3 pinos)")
    ];

    /// <summary>
    /// Fan sizes in millimetres offered by the editor's size choice.
    /// </summary>
    public static IReadOnlyList<int> Sizes { get; } = [80, 92, 120, 140, 200];

    /// <summary>
    /// First throws if a DeviceType value has no entry in DeviceTypes.
    /// </summary>
    public static string Of(DeviceType t) => DeviceTypes.First(o => o.Value == t).Label;

    /// <summary>
    /// F0 rounds to a whole number, so 45.6 becomes "46 %".
    /// </summary>
    public static string Pct(float v) => v.ToString("F0", PtBr) + " %";

    /// <summary>Uma linha que diz quem controla o dispositivo e por quê.</summary>
    public static string Control(DeviceControl c, DeviceType type) => c switch
    {
        DeviceControl.FanTray => "Controle: FanTray (segue a curva do modo ativo).",
        DeviceControl.None => "Sem controle de velocidade: ligada direto na fonte.",
        DeviceControl.Driver => type == DeviceType.GpuFan
            ? "Controle: driver da placa de vídeo (curva automática dele). Marque \"Controlado pelo FanTray\" para usar as curvas do FanTray."
            : "Controle: BIOS. Marque \"Controlado pelo FanTray\" para usar as curvas do FanTray.",
        DeviceControl.NotSupported => type == DeviceType.GpuFan
            ? "Só leitura: o driver desta placa de vídeo não aceita controle das fans por software. Elas seguem a curva automática do driver."
            : "Só leitura: a placa-mãe não aceita controle por software neste header.",
        DeviceControl.ReadOnly => "Só leitura: o serviço foi instalado sem controle (sem -AllowWrite).",
        _ => ""
    };
}
