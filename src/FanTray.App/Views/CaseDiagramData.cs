using System.Windows;
using System.Windows.Controls;
using FanTray.App.Themes;
using FanTray.Core.Model;

namespace FanTray.App.Views;

/// <summary>
/// Um soquete da imagem. As chaves do dicionário são <see cref="CaseSlot"/>.
/// </summary>
public sealed record CaseDiagramSlot(string Label, AirDirection Direction, float Speed);

/// <summary>
/// O que o diagrama desenha.
/// </summary>
public sealed record CaseDiagramData(
    IReadOnlyDictionary<CaseSlot, CaseDiagramSlot> Slots,
    RadiatorPosition? Radiator,
    IReadOnlyList<CaseFace> DustFilters);
