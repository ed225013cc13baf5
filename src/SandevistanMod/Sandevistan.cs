using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace SandevistanMod;

// One activation of the ability.
internal sealed class SandeState
{
    public int PlayerId;
    public SlimeController Slime;
    public InstantAbility Ability;
    public int Button;
    public Fix Elapsed;
    public Fix NextPulse;
    public bool Psycho;
    public bool MaxTac;
    public Fix MaxTacElapsed;
    public bool Ended;
    public bool LoadoutLogged;
    public bool Executed;
    public SandevistanLook Look;
}

/// <summary>
/// One forced input per player, alive for Remaining seconds. First stays true until the next
/// AdvancePulses.
/// </summary>
internal sealed class Pulse
{
    public bool Jump;             // jump instead of an ability slot
    public int Slot;              // list position (not the button); -1 for a jump
    public Fix Remaining;
    public bool First = true;
}

/// <summary>
/// Holds all active activations and drives them from the simulation tick.
/// </summary>
internal static class Sandevistan
{
    // private SlimeController fields, read by name
    private static readonly FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef
        = new("abilities");
    private static readonly FieldRef<SlimeController, Fix[]> timersRef
        = new("abilityCooldownTimers");
    private static readonly FieldRef<SlimeController, bool> inAbilityRef
        = new("isInAbility");

    private static readonly List<SandeState> states = new();
    private static readonly Dictionary<int, Pulse> pulses = new();    // per player, so psychosis ticks can overlap without interfering

    public static bool Any => states.Count > 0;

    public static SandeState Find(int playerId)
    {
        for (int i = 0; i < states.Count; i++)
            if (states[i].PlayerId == playerId) return states[i];
        return null;
    }

    public static bool IsOwner(int playerId) => Find(playerId) != null;

    // the active pulse of a player, if any
    public static bool TryGetPulse(int playerId, out Pulse pulse)
    {
        pulse = null;
        // Count is checked first, so the lookup is skipped when no pulse exists.
        return pulses.Count > 0 && pulses.TryGetValue(playerId, out pulse);
    }

    public static void Begin(SlimeController slime, InstantAbility ability, int button)
    {
        if (slime == null || slime.IsDestroyed) return;
        int id = slime.GetPlayerId();
        if (Find(id) != null) return;                      // one press cannot activate twice

        // the button stays locked while Sandevistan runs
        if (ability != null) ability.SetCoolDown(Tuning.LockedCooldown);

        var s = new SandeState { PlayerId = id, Slime = slime, Ability = ability, Button = button };
        states.Add(s);
        s.Look = SandevistanLook.Create(s);
        SandeAudio.Play(SandeAudio.Kind.Activate);
    }

    /// <summary>
    /// Returns One when nobody is active. Otherwise owners get OwnerSpeed and everyone else
    /// OthersSpeed: 1.7 and 0.12 by default. Two owners both get OwnerSpeed.
    /// </summary>
    public static Fix SpeedFactor(int playerId)
    {
        if (states.Count == 0) return Fix.One;
        return Find(playerId) != null ? Tuning.OwnerSpeed : Tuning.OthersSpeed;
    }

    public static void Tick(Fix dt)
    {
        // freeze frame: nothing advances, so neither the timers nor the state machine may move
        if (GameTime.IsTimeStopped()) return;

        // Pulses advance before states, so a pulse created below first decreases on the next tick
        // and keeps First for the tick it was created.
        AdvancePulses(dt);

        // Iterates backwards because entries are removed by index inside the loop.
        for (int i = states.Count - 1; i >= 0; i--)
        {
            var s = states[i];
            var ph = PlayerHandler.Get();
            var player = ph != null ? ph.GetPlayer(s.PlayerId) : null;
            // A player who is gone or dead leaves the ability without being killed.
            if (player == null || !player.IsAlive || s.Slime == null || s.Slime.IsDestroyed)
            {
                states.RemoveAt(i);
                pulses.Remove(s.PlayerId);
                Finish(s, crashed: false);
                continue;
            }

            s.Elapsed += dt;

            // Fires once per activation, when Elapsed first reaches Clean (15 s by default).
            if (!s.Psycho && s.Elapsed >= Tuning.Clean)
            {
                s.Psycho = true;
                SandeAudio.Play(SandeAudio.Kind.Psychosis);
                s.NextPulse = NextGap(s);
                if (s.Look != null) s.Look.OnPsychosis();
            }

            // MaxTac appears at MaxTacAt and lands MaxTacArrival seconds later
            if (Tuning.MaxTacEnabled && !s.MaxTac && s.Elapsed >= Tuning.MaxTacAt)
            { s.MaxTac = true; SandeAudio.Play(SandeAudio.Kind.Siren); if (s.Look != null) s.Look.OnMaxTac(); }

            // Counts from the tick MaxTac appears; with defaults the kill lands at about 30 + 3.2
            // = 33.2 s of Elapsed.
            if (s.MaxTac)
            {
                s.MaxTacElapsed += dt;
                if (s.MaxTacElapsed >= Tuning.MaxTacArrival)
                {
                    // Removed before Execute, so Find no longer returns this player while the kill
                    // runs.
                    states.RemoveAt(i);
                    pulses.Remove(s.PlayerId);
                    Execute(s);
                    continue;
                }
            }

            // Skipped on the tick of the kill because of the continue above.
            if (s.Psycho) PsychosisStep(s, dt);
        }

        // safety valve: a pulse from a dead/unloaded player would otherwise never be cleared
        if (states.Count == 0) pulses.Clear();
    }

    /// <summary>
    /// Expired ids are collected and removed after the loop, since a Dictionary cannot change while
    /// it is being enumerated.
    /// </summary>
    private static void AdvancePulses(Fix dt)
    {
        if (pulses.Count == 0) return;
        List<int> done = null;
        foreach (var kv in pulses)
        {
            kv.Value.First = false;
            kv.Value.Remaining -= dt;
            if (kv.Value.Remaining <= Fix.Zero) (done ??= new List<int>()).Add(kv.Key);
        }
        if (done != null)
            foreach (var id in done) pulses.Remove(id);
    }

    /// <summary>
    /// Gaps shrink as psychosis goes on. With defaults the span is 30 - 15 = 15; at Elapsed 22.5
    /// progress is 0.5 and the factor is 0.7, so 0.6..1.8 becomes 0.42..1.26. At full progress the
    /// factor is 0.4. The span is at least 1, and 20 s without MaxTac.
    /// </summary>
    private static Fix NextGap(SandeState s)
    {
        Fix span = Tuning.MaxTacEnabled ? Tuning.MaxTacAt - Tuning.Clean : Tuning.F(20f);
        Fix progress = Fix.Min(Fix.One, Fix.Max(Fix.Zero,
            (s.Elapsed - Tuning.Clean) / Fix.Max(Tuning.F(1f), span)));
        Fix min = Tuning.F(Plugin.PulseGapMin.Value);
        Fix max = Tuning.F(Plugin.PulseGapMax.Value);
        return Updater.RandomFix(min, max) * (Fix.One - Tuning.F(0.6f) * progress);
    }

    // psychosis: after a random gap, force either a jump or a press of another random ability slot
    private static void PsychosisStep(SandeState s, Fix dt)
    {
        if (pulses.ContainsKey(s.PlayerId)) return;       // a previous one is still in flight
        s.NextPulse -= dt;
        if (s.NextPulse > Fix.Zero) return;

        // Retries 0.1 s later instead of drawing a new gap.
        if (inAbilityRef.Invoke(s.Slime))                 // do not interrupt the owner's own ability
        { s.NextPulse = Tuning.F(0.1f); return; }

        var timers = timersRef.Invoke(s.Slime);
        var abilities = abilitiesRef.Invoke(s.Slime);
        // -1 when the ability is not in the list; then only the button index is excluded.
        int own = abilities != null ? abilities.IndexOf(s.Ability) : -1;

        // abilities that are off cooldown are preferred; otherwise any other slot is picked
        var candidates = new List<int>();
        var ready = new List<int>();
        if (abilities != null)
            for (int i = 0; i < abilities.Count; i++)
            {
                var a = abilities[i];
                // Skips both the ability's own list position and the index equal to its button.
                if (i == own || i == s.Button) continue;
                if (a == null || a.IsDestroyed) continue;
                if (a.GetComponent<SandevistanMark>() != null) continue;    // never press ourselves: no nested pulse
                candidates.Add(i);
                // Ready means the slot's timer has reached its cooldown.
                if (timers != null && i < timers.Length && timers[i] >= a.GetCooldown()) ready.Add(i);
            }

        // The next gap is drawn before this pulse is chosen.
        s.NextPulse = NextGap(s);

        if (!s.LoadoutLogged)
        {
            s.LoadoutLogged = true;
            Plugin.Log.LogInfo($"[psychosis] slots={(abilities != null ? abilities.Count : -1)} own={own} " +
                               $"button={s.Button} candidates={candidates.Count} ready={ready.Count} " +
                               $"timers={(timers != null ? timers.Length : -1)} " +
                               $"| hooks: Player methods={InputForce.PlayerMethods.Count}, " +
                               $"InputProfile fields={InputForce.ProfileFields.Count}");
        }

        var roll = Updater.RandomFix(Fix.Zero, Fix.One);
        // A 25% chance of a jump, and always a jump when there is no other slot.
        bool jumpPulse = candidates.Count == 0 || roll < Tuning.F(0.25f);
        SandeAudio.Play(SandeAudio.Kind.Glitch, 0.9f,
            0.7f + 0.6f * UnityEngine.Random.value);

        if (jumpPulse)
        {
            pulses[s.PlayerId] = new Pulse
            {
                Jump = true,
                Slot = -1,
                Remaining = Updater.RandomFix(Tuning.F(0.12f), Tuning.F(0.5f)),
            };
        }
        else
        {
            var list = ready.Count > 0 ? ready : candidates;
            // The truncated draw can reach Count: with 3 slots a draw of 3 is clamped to 2.
            int pick = (int)(long)Updater.RandomFix(Fix.Zero, (Fix)(long)list.Count);
            if (pick >= list.Count) pick = list.Count - 1;
            if (pick < 0) pick = 0;
            pulses[s.PlayerId] = new Pulse
            {
                Slot = list[pick],
                Remaining = Updater.RandomFix(Tuning.F(0.1f), Tuning.F(0.45f)),
            };
        }
    }

    // --- finish ---

    private static void Execute(SandeState s)
    {
        // Set before Finish so the state already reads as executed when Finish runs.
        s.Executed = true;
        SandeAudio.Play(SandeAudio.Kind.Volley);
        Finish(s, crashed: false);
        // Finish has already restored the cooldown; a destroyed slime only skips the kill.
        if (s.Slime == null || s.Slime.IsDestroyed) return;

        // kill through the active player collision, like a normal death
        var pc = s.Slime.GetActivePlayerCollision();
        if (pc != null && !pc.IsDestroyed)
            pc.killPlayer(s.PlayerId, false, true, CauseOfDeath.None);
    }

    private static void Finish(SandeState s, bool crashed)
    {
        s.Ended = true;
        if (crashed)
            SandeAudio.Play(SandeAudio.Kind.Crash);
        if (s.Look != null) s.Look.End(crashed);

        if (s.Ability == null || s.Ability.IsDestroyed) return;
        // Replaces the lock set in Begin.
        s.Ability.SetCoolDown(Tuning.Cooldown);

        // start the visible bar from 0 too, instead of from the (meaningless, now huge) lock value
        if (s.Slime != null && !s.Slime.IsDestroyed)
        {
            var timers = timersRef.Invoke(s.Slime);
            var abilities = abilitiesRef.Invoke(s.Slime);
            int idx = abilities != null ? abilities.IndexOf(s.Ability) : -1;
            if (timers != null && idx >= 0 && idx < timers.Length) timers[idx] = Fix.Zero;
        }
    }

    /// <summary>
    /// Clears every activation, pulse and related latch at level exit.
    /// </summary>
    public static void ResetAll()
    {
        // a scene change can leave states behind when neither a death nor the MaxTac path lands;
        // keeping them would continue psychosis pulses on an unloaded scene
        foreach (var s in states)
        {
            s.Ended = true;
            try { if (s.Look != null) s.Look.End(crashed: false); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Cleanup on level change: " + e.Message); }
        }
        states.Clear();
        pulses.Clear();
        InputForce.ClearLatches();
        WorldSlow.ResetLog();
        PlayerSlow.Reset();
    }
}

// advances all active states once per simulation tick
[HarmonyPatch(typeof(Updater), nameof(Updater.TickSimulation))]
internal static class Patch_Updater_TickSimulation_Sandevistan
{
    private static void Postfix(Fix deltaTime)
    {
        if (Sandevistan.Any) Sandevistan.Tick(deltaTime);
    }
}

// level exit: the states may not survive into the next scene
[HarmonyPatch(typeof(Updater), nameof(Updater.PreLevelLoad))]
internal static class Patch_Updater_PreLevelLoad_Sandevistan
{
    private static void Postfix() => Sandevistan.ResetAll();
}
