/*
 * Turns the process argument array into an immutable record of switches and option values. Parse
 * makes one pass to take option values and the client argument list. It then checks each boolean
 * switch on its own, case-insensitively, across the whole array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FanTray.Service;

public sealed record CommandLine(
    bool Simulated,
    bool Console,
    bool Diagnostics,
    bool Raw,
    bool DefaultConfig,
    bool AllowWrite,
    string? OutputPath,
    string? ConfigPath,
    IReadOnlyList<string> Client,
    bool SimulatedGpuLocked = false,
    bool SimulatedUnknownBoard = false,
    string? UpdateFeed = null)
{
    public static CommandLine Parse(string[] args)
    {
        string? outputPath = null;
        string? configPath = null;
        string? updateFeed = null;
        List<string>? client = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                // If a value option is last and has no value, it matches no case and is skipped;
                // if an option is repeated, the last value wins.
                case "--out" or "-o" when i + 1 < args.Length:
                    outputPath = args[++i];
                    break;
                case "--config" when i + 1 < args.Length:
                    configPath = args[++i];
                    break;
                case "--update-feed" when i + 1 < args.Length:
                    updateFeed = args[++i];
                    break;
                case "--client":
                    client = [];
                    // Collects the following arguments until one starts with "--", so "--client a
                    // b --raw" gives [a, b]; a later --client replaces the list.
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        client.Add(args[++i]);
                    break;
            }
        }

        // Client stays null when --client never appears.
        return new CommandLine(
            Has(args, "--simulated"),
            Has(args, "--console"),
            Has(args, "--diagnostics"),
            Has(args, "--raw"),
            Has(args, "--default-config"),
            Has(args, "--allow-write"),
            outputPath,
            configPath,
            client!,
            Has(args, "--sim-gpu-locked"),
            Has(args, "--sim-unknown-board"),
            updateFeed);

        // Matches anywhere in the array, so a switch that was taken as an option value still
        // counts as set.
        static bool Has(string[] values, string flag)
            => values.Any(value => string.Equals(value, flag, StringComparison.OrdinalIgnoreCase));
    }
}
