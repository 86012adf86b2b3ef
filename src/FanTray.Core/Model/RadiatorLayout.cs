/*
 * Records case geometry: fan size per slot, one radiator's placement, filtered faces and the
 * fractional airflow losses set for radiators and dust filters.
 */
namespace FanTray.Core.Model;

public sealed class RadiatorInfo
{
    public RadiatorPosition Position { get; set; }
    public int SizeMm { get; set; } = 240;
    public RadiatorConfiguration Configuration { get; set; }
    public string? DeviceId { get; set; }
    public bool TubesUp { get; set; }
    public bool BelowPump { get; set; }
}

public sealed class CaseLayout
{
    /// <summary>
    /// Starts with one entry per CaseSlot value, each set to 120.
    /// </summary>
    public Dictionary<CaseSlot, int> SlotSizes { get; set; } = Enum.GetValues<CaseSlot>().ToDictionary(s => s, _ => 120);
    public RadiatorInfo Radiator { get; set; } = new();
    public List<CaseFace> DustFilters { get; set; } = [];
    public float RadiatorLossFraction { get; set; } = 0.3f;
    public float DustFilterLossFraction { get; set; } = 0.15f;
    public GpuCoolerType GpuCooler { get; set; }
}
