namespace FanTray.Core.Model;

public enum DeviceType
{
    Fan,
    Pump,
    GpuFan
}

/// <summary>Duty mode of a motherboard header.</summary>
public enum HeaderMode
{
    /// <summary>
    /// Unknown is the zero value, so an unset field reads as Unknown.
    /// </summary>
    Unknown,
    Pwm,
    Dc
}

public enum AirDirection
{
    /// <summary>
    /// Unknown is the zero value, so an unset field reads as Unknown.
    /// </summary>
    Unknown,
    Intake,
    Exhaust
}

/// <summary>Fan positions in the case, front to back: front from the top, top from the front.</summary>
public enum CaseSlot
{
    Front1,
    Front2,
    Front3,
    Top1,
    Top2,
    Top3,
    Rear1,
    Bottom1,
    Bottom2,
    Side1,
    Side2
}

public enum CaseFace
{
    Front,
    Top,
    Rear,
    Bottom,
    Side
}

public enum GpuCoolerType
{
    OpenAir,
    Blower
}

public enum RadiatorPosition
{
    Front,
    Top,
    Rear
}

public enum RadiatorConfiguration
{
    Push,
    PushPull
}

/// <summary>How a curve with several sources combines their temperatures.</summary>
public enum TemperatureCombination
{
    /// <summary>
    /// Max is the zero value, so an unset combination takes the hottest source.
    /// </summary>
    Max,
    Average
}

public enum TrayIconStyle
{
    Temperature,
    ModeColor
}

public enum TrayIconSource
{
    Cpu,
    Gpu,
    Liquid,
    AlternateCpuGpu
}

public enum SensorRole
{
    Cpu,
    Gpu,
    GpuHotSpot,
    Liquid,
    Motherboard
}
