/*
 * Holds the whole application configuration as one mutable object, with every section starting as
 * a fresh default instance so that none of them begins as null. Modes, devices and groups live in
 * lists and are found by their string ids.
 */
using System.Collections.Generic;
using System.Linq;
using FanTray.Core.Monitoring;
using FanTray.Core.Updates;

namespace FanTray.Core.Model;

public sealed class AppConfig
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public CaseLayout Case { get; set; } = new();
    public List<Device> Devices { get; set; } = new();
    public List<Group> Groups { get; set; } = new();
    public List<Mode> Modes { get; set; } = new();
    public string ActiveModeId { get; set; } = "standard";
    public Automations Automations { get; set; } = new();
    public TrayIconPreferences TrayIcon { get; set; } = new();
    public PanelPreferences Panel { get; set; } = new();
    public NotificationPreferences Notifications { get; set; } = new();
    public SafetyLimits Safety { get; set; } = new();
    public SensorRoles Sensors { get; set; } = new();
    public UpdatePreferences Updates { get; set; } = new();
    public bool StartAppWithWindows { get; set; } = true;
    public string Language { get; set; } = "pt-BR";

    /// <summary>
    /// Each lookup scans its list and returns the first entry whose Id matches exactly, or null. If
    /// two entries share an id, the later ones are never returned.
    /// </summary>
    public Mode? FindMode(string id) => Modes.FirstOrDefault(m => m.Id == id);
    public Device? FindDevice(string id) => Devices.FirstOrDefault(d => d.Id == id);
    public Group? FindGroup(string id) => Groups.FirstOrDefault(g => g.Id == id);
}
