/*
 * View models for the detail windows and the sensor table, which turn engine status records into
 * display strings formatted with the Labels provider and use a dash for missing values. The group
 * and device models are refreshed by calling Update with the latest engine frame and a
 * LiveHistory. From that history each one looks up the rolling series keyed by its own Id and
 * turns it into a list of WPF points for a sparkline. Sensor rows keep a running minimum and
 * maximum between updates. SensorGroupViewModel only holds a title and a collection of such rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FanTray.App.Services;
using FanTray.Core.Engine;
using FanTray.Core.Hardware;
using FanTray.Core.Model;
using FanTray.Core.Monitoring;

namespace FanTray.App.ViewModels;

/// <summary>The temperature/speed detail window for one fan group, including a live history.</summary>
public sealed class GroupDetailViewModel : ObservableObject
{
    /// <summary>
    /// Backing fields start as empty strings, so bound text is never null before the first Update.
    /// </summary>
    private string _name = "", _temperature = "", _target = "", _duty = "";
    private string? _override;
    private IReadOnlyList<Point>? _spark;

    /// <summary>
    /// Id is fixed for the instance's lifetime and selects which history series Update reads.
    /// </summary>
    public GroupDetailViewModel(string id) => Id = id;

    public string Id { get; }

    public string Name { get => _name; private set => Set(ref _name, value); }
    public string TemperatureText { get => _temperature; private set => Set(ref _temperature, value); }
    public string TargetText { get => _target; private set => Set(ref _target, value); }
    public string DutyText { get => _duty; private set => Set(ref _duty, value); }
    public string? OverrideText { get => _override; private set => Set(ref _override, value); }
    public IReadOnlyList<Point>? Spark { get => _spark; private set => Set(ref _spark, value); }

    /// <summary>Refreshes the view from the freshest engine frame and its history.</summary>
    public void Update(GroupStatus g, EngineState e, LiveHistory history, string? overrideText)
    {
        Name = g.Name;
        TemperatureText = g.Temperature is { } t ? $"{t.ToString("F1", Labels.PtBr)} °C" : "—";
        TargetText = Labels.Pct(g.TargetDuty);
        // When ShownDuty.Of yields null, the text reads BIOS instead of a percentage, while the
        // target duty is still shown.
        DutyText = ShownDuty.Of(g, e) is { } d ? Labels.Pct(d) : "BIOS";
        OverrideText = overrideText;

        RollingSeries? series = history.Get(LiveHistory.GroupDuty(Id));
        // If the history has no series for this group, Spark becomes null rather than an empty
        // list; duty points are scaled against a fixed 0–100 range.
        Spark = series?.NormalisedRange(e.Timestamp, 0, 100)
                     .Select(p => new Point(p.X, p.Y))
                     .ToList();
    }
}

/// <summary>The speed detail window for one fan device, including a live history.</summary>
public sealed class DeviceDetailViewModel : ObservableObject
{
    private string _name = "", _header = "", _duty = "", _rpm = "", _expected = "", _limits = "";
    private IReadOnlyList<Point>? _spark;

    public DeviceDetailViewModel(string id) => Id = id;

    public string Id { get; }

    public string Name { get => _name; private set => Set(ref _name, value); }
    public string Header { get => _header; private set => Set(ref _header, value); }
    public string DutyText { get => _duty; private set => Set(ref _duty, value); }
    public string RpmText { get => _rpm; private set => Set(ref _rpm, value); }
    public string ExpectedText { get => _expected; private set => Set(ref _expected, value); }
    public string LimitsText { get => _limits; private set => Set(ref _limits, value); }
    public IReadOnlyList<Point>? Spark { get => _spark; private set => Set(ref _spark, value); }

    /// <summary>Refreshes the view from the engine frame, the device's config entry, and history.</summary>
    public void Update(DeviceStatus d, Device? device, AppConfig config, EngineState e, LiveHistory history)
    {
        Name = d.Name;
        // The configured header wins. Otherwise "fonte" appears only for a known device that is
        // not controllable. A missing entry gives a dash, because null compared with false is
        // false.
        Header = device?.Header ?? (device?.IsControllable == false ? "fonte" : "—");

        float? duty = ShownDuty.Of(d, e);
        // A null duty reads as BIOS only for a controllable device; an unknown or uncontrollable
        // device shows a dash.
        DutyText = duty is { } x ? Labels.Pct(x) : device?.IsControllable == true ? "BIOS" : "—";
        RpmText = d.Rpm is { } rpm ? rpm.ToString("F0", Labels.PtBr) : "—";

        // The expected speed needs both a config entry and a shown duty, and ExpectedRpm can
        // itself return null, giving a dash.
        ExpectedText = device is not null && duty is { } dq
            ? DeviceLimits.ExpectedRpm(device, dq) is { } exp ? exp.ToString("F0", Labels.PtBr) : "—"
            : "—";

        // The pump check comes before controllability, so a pump always shows its configured
        // minimum; other controllable devices show the minimum-spin and start duties as a pair.
        LimitsText = device is null ? "—"
            : device.Type == DeviceType.Pump ? $"mín. {Labels.Pct(config.Safety.PumpMinDuty)} (bomba)"
            : device.IsControllable
                ? $"{Labels.Pct(DeviceLimits.MinSpinDuty(device, config.Safety))} / {Labels.Pct(DeviceLimits.StartDuty(device, config.Safety))}"
                : "—";

        RollingSeries? series = history.Get(LiveHistory.DeviceRpm(Id));
        // The sparkline ceiling is at least 500 rpm plus 5% headroom: a peak of 1200 gives 1260,
        // while a missing series or a 300 peak gives 525.
        float max = System.MathF.Max(500, series?.Max ?? 0) * 1.05f;
        Spark = series?.NormalisedRange(e.Timestamp, 0, max)
                    .Select(p => new Point(p.X, p.Y))
                    .ToList();
    }
}

/// <summary>One live sensor value plus the lowest and highest seen this session.</summary>
public sealed class SensorRowViewModel : ObservableObject
{
    private string _value = "", _min = "", _max = "";
    /// <summary>
    /// These stay null until the first finite reading and persist across every later Update for the
    /// life of the row.
    /// </summary>
    private float? _lo, _hi;

    public SensorRowViewModel(string id, string name, SensorKind kind)
    {
        Id = id;
        Name = name;
        // Any kind other than Temperature or Fan is labelled as a control.
        KindText = kind switch { SensorKind.Temperature => "temp.", SensorKind.Fan => "rpm", _ => "controle" };
    }

    public string Id { get; }
    public string Name { get; }
    public string KindText { get; }
    public string ValueText { get => _value; private set => Set(ref _value, value); }
    public string MinText { get => _min; private set => Set(ref _min, value); }
    public string MaxText { get => _max; private set => Set(ref _max, value); }

    public void Update(float? v, SensorKind kind)
    {
        // Null and non-finite readings leave the extremes untouched; readings 40, null, 45, 38
        // give a minimum of 38 and a maximum of 45.
        if (v is { } f && float.IsFinite(f))
        {
            _lo = _lo is null ? f : MathF.Min(_lo.Value, f);
            _hi = _hi is null ? f : MathF.Max(_hi.Value, f);
        }

        ValueText = Fmt(v);
        MinText = Fmt(_lo);
        MaxText = Fmt(_hi);

        // Formatting follows the kind passed to Update, not the constructor's; anything other than
        // Temperature or Fan prints as a whole percent.
        string Fmt(float? x)
        {
            if (x is not { } y)
                return "—";
            return kind switch
            {
                SensorKind.Temperature => $"{y.ToString("F1", Labels.PtBr)} °C",
                SensorKind.Fan => $"{y.ToString("F0", Labels.PtBr)} rpm",
                _ => $"{y.ToString("F0", Labels.PtBr)} %",
            };
        }
    }
}

/// <summary>One controller's sensors (temperatures, fans, and speed controls) as a table.</summary>
public sealed class SensorGroupViewModel : ObservableObject
{
    public SensorGroupViewModel(string title)
    {
        Title = title;
        // The collection is created once and has no setter, so bindings keep the same instance
        // while callers add or remove rows.
        Rows = new System.Collections.ObjectModel.ObservableCollection<SensorRowViewModel>();
    }

    public string Title { get; }
    public System.Collections.ObjectModel.ObservableCollection<SensorRowViewModel> Rows { get; }
}
