/*
 * Holds the settings the service host runs with: simulation, write permission, config path,
 * unknown-board simulation and update feed.
 */
using FanTray.Core;
using FanTray.Hardware;
using FanTray.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace FanTray.Service;

public sealed record ServiceOptions(
    bool Simulated,
    bool AllowWrite,
    string? ConfigPath,
    bool SimulateUnknownBoard = false,
    string? UpdateFeed = null);
