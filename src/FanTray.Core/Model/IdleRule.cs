/*
 * Disabled-by-default idle rule naming a minute count and a target mode id.
 */
namespace FanTray.Core.Model;

public sealed class IdleRule
{
    public bool Enabled { get; set; }
    public int Minutes { get; set; } = 10;
    public string ModeId { get; set; } = "silent";
}
