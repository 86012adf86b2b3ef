using System;
using System.Collections.Generic;
using System.Linq;

namespace FanTray.Core.Engine;

/// <summary>
/// Détecte un autre logiciel qui pilote le même contrôle PWM : on écrit une valeur,
/// on la relit, et si plusieurs cycles d'affilée le retour s'écarte de la valeur
/// stable observée, c'est qu'un concurrent réécrit derrière nous.
/// <para>
/// On n'attend pas un retour *strictement* égal à la consigne : le BIOS quantifie et
/// borne (sur une carte Gigabyte, <c>pwm1 = 200</c> revient un peu différent). On retient
/// d'abord la valeur sur laquelle le retour se stabilise, puis on mesure l'écart à
/// celle-ci avec <see cref="Tolerance"/>.
/// </para>
/// </summary>
public sealed class ExternalControlGuard
{
    /// <summary>Écart toléré entre la valeur stable et le retour.</summary>
    public const float Tolerance = 5f;
    /// <summary>Cycles d'affilée hors tolérance pour soupçonner un contrôle concurrent.</summary>
    public const int ConfirmCycles = 2;
    /// <summary>Événements dans la fenêtre avant d'alerter.</summary>
    public const int EventsToWarn = 2;
    /// <summary>Fenêtre d'observation des événements.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    private sealed class ControlState
    {
        public float Written;
        public float? Settled;   // dernière valeur prouvée stable
        public float? Previous;  // retour du cycle d'avant
        public int Suspect;      // cycles d'affilée hors tolérance
        public readonly List<DateTimeOffset> Events = new();
    }

    private readonly Dictionary<string, ControlState> _controls = new(StringComparer.Ordinal);

    /// <summary>À appeler juste après avoir écrit <paramref name="duty"/> sur un contrôle.</summary>
    public void OnWritten(string controlId, float duty)
    {
        var s = StateOf(controlId);
        s.Written = duty;
        // Every write restarts the learning of the stable value, so the next reads are compared
        // with the new setpoint.
        s.Settled = s.Previous = null;
        s.Suspect = 0;
    }

    /// <returns><c>true</c> quand cet appel vient d'enregistrer un écart confirmé.</returns>
    public bool Check(string controlId, float? readBack, DateTimeOffset now)
    {
        // A null read-back, or a control never passed to OnWritten, is ignored without any state
        // change.
        if (readBack is not float got || !_controls.TryGetValue(controlId, out var s))
            return false;

        // Pas encore de valeur stable : on la retient dès que le retour colle à la
        // consigne ou au retour du cycle d'avant.
        if (s.Settled is not float reference)
        {
            // With 200 written, reads of 196 and then 196.5 settle on 196.5 at the second cycle.
            if (Math.Abs(got - s.Written) <= 1f
                || (s.Previous is float p && Math.Abs(got - p) <= 1f))
                s.Settled = got;
            s.Previous = got;
            return false;
        }

        // One read within tolerance breaks the streak, so the out-of-tolerance cycles must be
        // consecutive.
        if (Math.Abs(got - reference) <= Tolerance)
        {
            s.Suspect = 0;
            return false;
        }

        // With a reference of 196, two reads of 203 in a row record one event.
        if (++s.Suspect < ConfirmCycles)
            return false;

        // Resetting the counter means each further event needs another full run of ConfirmCycles.
        s.Suspect = 0;
        s.Events.Add(now);
        // Pruning keeps the list bounded; IsContested still filters by the same window.
        s.Events.RemoveAll(t => now - t > Window);
        return true;
    }

    /// <returns><c>true</c> si assez d'événements récents (dans la fenêtre) ont été relevés.</returns>
    public bool IsContested(string controlId, DateTimeOffset now)
        => _controls.TryGetValue(controlId, out var s)
           && s.Events.Count(t => now - t <= Window) >= EventsToWarn;

    /// <summary>Oublie un contrôle qui disparaît (ventilateur débranché, etc.).</summary>
    public void Forget(string controlId) => _controls.Remove(controlId);

    /// <summary>Réinitialise tout.</summary>
    public void Clear() => _controls.Clear();

    private ControlState StateOf(string id) =>
        _controls.TryGetValue(id, out var s) ? s : _controls[id] = new ControlState();
}
