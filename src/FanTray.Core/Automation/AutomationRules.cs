using System.Text.RegularExpressions;
using FanTray.Core.Model;

namespace FanTray.Core.Automation;

public sealed record AutomationDecision(RuleMatch? Rule, string? PausedReason);

public static class AutomationRules
{
    /// <summary>Padrão de processo com '*' e '?'; case-insensitive; aceita com ou sem ".exe".</summary>
    public static bool MatchesProcess(string pattern, string processName)
    {
        // Both sides are trimmed and lose a trailing ".exe" in any case, so "Game.EXE" and "game"
        // compare equal.
        static string Strip(string s) => s.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? s.Trim()[..^4] : s.Trim();

        var p = Strip(pattern);
        // A blank pattern or a bare ".exe" never matches anything.
        if (p.Length == 0) return false;
        // Escaping first makes every other regex character literal. Only the escaped '*' and '?'
        // become wildcards, and the anchors force a whole-name match.
        var regex = "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(Strip(processName), regex,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Suporta janela que vira a meia-noite; End == Start = o dia todo.</summary>
    public static bool InSchedule(ScheduleRule rule, DateTime now)
    {
        // An empty Days list means every day.
        bool Day(DayOfWeek d) => rule.Days.Count == 0 || rule.Days.Contains(d);
        var t = TimeOnly.FromDateTime(now);
        if (rule.Start == rule.End) return Day(now.DayOfWeek);
        if (rule.Start < rule.End) return t >= rule.Start && t < rule.End && Day(now.DayOfWeek);
        // janela que vira a meia-noite
        if (t >= rule.Start) return Day(now.DayOfWeek);
        // Past midnight, the time belongs to the window that opened the day before. With
        // 22:00–02:00 on Friday only, Saturday 01:00 matches.
        if (t < rule.End) return Day(now.AddDays(-1).DayOfWeek);
        return false;
    }

    /// <summary>
    /// Prioridade: ociosidade > programa > horário; dentro de uma categoria, a regra
    /// mais ao topo da lista ganha. Regras cujo modo não existe são puladas.
    /// </summary>
    public static RuleMatch? Find(AppConfig config, AutomationInputs inputs)
    {
        RuleMatch? Need(string modeId, string key, string why) =>
            config.FindMode(modeId) != null ? new RuleMatch(modeId, key, why) : null;

        var a = config.Automations;

        // Minutes at 0 or below, or a null Idle, skips the idle rule entirely.
        if (a.Idle.Enabled && a.Idle.Minutes > 0 && inputs.Idle is { } idle
            && idle.TotalMinutes >= a.Idle.Minutes)
            if (Need(a.Idle.ModeId, "idle", $"PC ocioso há {(int)idle.TotalMinutes} min") is { } m)
                return m;

        for (var i = 0; i < a.ProcessRules.Count; i++)
        {
            var rule = a.ProcessRules[i];
            // A rule whose mode is missing falls through to later rules instead of ending the
            // search.
            if (config.FindMode(rule.ModeId) == null) continue;
            var hit = inputs.Processes.FirstOrDefault(p => MatchesProcess(rule.ProcessPattern, p));
            if (hit != null)
                return new RuleMatch(rule.ModeId, $"process:{i}:{rule.ProcessPattern}",
                    $"programa \"{hit}\" aberto");
        }

        for (var i = 0; i < a.ScheduleRules.Count; i++)
        {
            var rule = a.ScheduleRules[i];
            if (config.FindMode(rule.ModeId) == null) continue;
            if (InSchedule(rule, inputs.LocalNow))
                return new RuleMatch(rule.ModeId, $"schedule:{i}",
                    $"horário {rule.Start:HH:mm}–{rule.End:HH:mm}");
        }

        return null;
    }
}

/// <summary>
/// "O usuário escolheu manualmente" vira pausa automática: enquanto a
/// MESMA regra continuar válida, a automação não troca de volta. Assim que a situação
/// muda de fato (o PC sair do ocioso, o programa fechar), pausa cai e a regra volta.
/// </summary>
public sealed class AutomationController
{
    private string? _pausedKey;
    public RuleMatch? Current { get; private set; }

    public AutomationDecision Evaluate(AppConfig config, AutomationInputs inputs)
    {
        Current = AutomationRules.Find(config, inputs);
        // The pause clears as soon as the winning key differs, including when no rule matches. The
        // same rule can then apply again later.
        if (_pausedKey != null && Current?.Key != _pausedKey) _pausedKey = null; // mudou de verdade → libera
        if (Current != null && Current.Key == _pausedKey)
            return new AutomationDecision(null, Current.Reason + " — pausada porque você escolheu o modo; volta a valer da próxima vez");
        return new AutomationDecision(Current, null);
    }

    /// <summary>
    /// With no current rule, a manual selection pauses nothing.
    /// </summary>
    public void OnManualSelection() { if (Current != null) _pausedKey = Current.Key; }
}
