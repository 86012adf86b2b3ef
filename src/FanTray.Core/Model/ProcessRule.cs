/*
 * Pairs a process-name pattern string with the Id of a mode.
 */
namespace FanTray.Core.Model;

public sealed record ProcessRule(string ProcessPattern, string ModeId);
