/*
 * Collects the automation settings: a string-to-string hotkey map, process and schedule rule
 * lists, and one idle rule.
 */
using System.Collections.Generic;

namespace FanTray.Core.Model;

public sealed class Automations
{
    public Dictionary<string, string> Hotkeys { get; set; } = new();
    public List<ProcessRule> ProcessRules { get; set; } = new();
    public List<ScheduleRule> ScheduleRules { get; set; } = new();
    public IdleRule Idle { get; set; } = new();
}
