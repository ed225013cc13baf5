// The rules, branches and error paths the features rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;
using Xunit;

namespace SandevistanMod.Tests;

/// <summary>
/// Each test builds its own Match in a using, so the plug-in's statics are reset before and after
/// it.
/// </summary>
public sealed class RuleTests
{
    private const float Tick = Match.Tick;

    [Fact]
    public void Classify_SortsHoldsEdgesAndReleasesAndSlotsStartAtZero()
    {
        using var m = new Match();
        foreach (var name in new[] { "abilityButton1_IS_DOWN", "isDown", "held" })
            Assert.Equal(InputForce.Kind.Hold, InputForce.Classify(name));
        foreach (var name in new[] { "jump_DOWN_THIS_FRAME", "is_down_this_frame", "abilityPressed", "touchBegan", "down2" })
            Assert.Equal(InputForce.Kind.Edge, InputForce.Classify(name));
        foreach (var name in new[] { "abilityReleased", "buttonUp", "ability_up_this_frame", "ability1" })
            Assert.Null(InputForce.Classify(name));
        // the stand-in's fields count from 1, so they are shifted down to list slots
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, InputForce.ProfileFields.Select(h => h.Slot));
    }

    [Fact]
    public void PatchAll_AClassThatFailsIsLoggedAndTheOthersStillApply()
    {
        // without the input scan the ability-button patch has no target and fails
        var harmony = new HarmonyLib.Harmony("tests.noscan");
        harmony.Patch(HarmonyLib.AccessTools.Method(typeof(InputForce), nameof(InputForce.Scan)),
            prefix: new HarmonyLib.HarmonyMethod(typeof(RuleTests), nameof(SkipScan)));
        try
        {
            using var m = new Match();
            Assert.Contains("Patch failed for Patch_Player_AbilityButton", Match.Log);
            // Counts the methods that carry a patch owned by the plug-in; nine still apply after
            // one class fails.
            Assert.Equal(9, HarmonyLib.Harmony.GetAllPatchedMethods().Count(x => HarmonyLib.Harmony.GetPatchInfo(x).Owners.Contains(Plugin.Guid)));
        }
        finally
        {
            // Runs even when an assertion fails, so later tests get a working scan again.
            harmony.UnpatchAll("tests.noscan");
        }
    }

    private static bool SkipScan() => false;

    [Fact]
    public void NextGap_ShrinksFromTheFullRangeToFortyPercentAtMaxTac()
    {
        using var m = new Match(psychosis: 15f, maxTac: 30f);
        var next = typeof(Sandevistan).GetMethod("NextGap", BindingFlags.NonPublic | BindingFlags.Static);
        double[] Gaps(double elapsed) => Enumerable.Range(0, 300)
            .Select(_ => (double)(Fix)next.Invoke(null, new object[] { new SandeState { Elapsed = (Fix)elapsed } })).ToArray();
        foreach (var (elapsed, factor) in new[] { (15.0, 1.0), (22.5, 0.7), (40.0, 0.4) })
        {
            var gaps = Gaps(elapsed);
            Assert.InRange(gaps.Min(), 0.6 * factor - 1e-4, 0.65 * factor);
            Assert.InRange(gaps.Max(), 1.75 * factor, 1.8 * factor + 1e-4);
        }
    }

    [Fact]
    public void PsychosisStep_JumpsAQuarterPrefersReadySlotsNeverItselfNorDuringAnAbility()
    {
        using var m = new Match();
        var step = typeof(Sandevistan).GetMethod("PsychosisStep", BindingFlags.NonPublic | BindingFlags.Static);
        var pulses = Match.Get<Dictionary<int, Pulse>>(typeof(Sandevistan), "pulses");
        // Button 1 is the Sandevistan's own slot, so the test can check that a pulse never picks
        // it.
        var s = new SandeState { PlayerId = 1, Slime = m.One, Ability = m.Sande(1), Button = 1, Elapsed = (Fix)1L };
        Pulse[] Draw(int n) => Enumerable.Range(0, n).Select(_ =>
        {
            // Emptying the pulses and zeroing NextPulse before each call makes every draw yield at
            // most one fresh pulse.
            pulses.Clear();
            s.NextPulse = Fix.Zero;
            step.Invoke(null, new object[] { s, Fix.Zero });
            return pulses.TryGetValue(1, out var p) ? p : null;
        }).ToArray();

        var all = Draw(400);
        // About a quarter of 400 draws should jump; 70 to 130 leaves room for chance.
        Assert.InRange(all.Count(p => p.Jump), 70, 130);
        Assert.Equal(new[] { 0, 2 }, all.Where(p => !p.Jump).Select(p => p.Slot).Distinct().OrderBy(x => x));
        // The timers count up from a use (see the walking test), so a zero marks slot 0 as just
        // used; only the ready slot 2 is then chosen.
        Match.Timers(m.One)[0] = Fix.Zero;
        Assert.Equal(new[] { 2 }, Draw(40).Where(p => !p.Jump).Select(p => p.Slot).Distinct());
        typeof(SlimeController).GetField("isInAbility", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m.One, true);
        // While the slime is inside an ability, no pulse is made and the next try is put 0.1 s
        // later.
        Assert.Null(Draw(1)[0]);
        Assert.Equal((Fix)(double)0.1f, s.NextPulse);
        typeof(SlimeController).GetField("isInAbility", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m.One, false);
        var abilities = m.One.GetComponentsInChildren<InstantAbility>();
        // With both other abilities gone, there is no slot to pick, so every pulse is a jump.
        UnityEngine.Object.DestroyImmediate(abilities[0]);
        UnityEngine.Object.DestroyImmediate(abilities[2]);
        Assert.All(Draw(20), p => Assert.True(p.Jump));
    }

    [Fact]
    public void Latch_APressOnASkippedTickIsReplayedOnceByTheNextTickThatRuns()
    {
        // A psychosis threshold of 100 s keeps psychosis out of the test.
        using var m = new Match(psychosis: 100f);
        m.Cast(1);
        m.Two.GetComponentsInChildren<InstantAbility>()[0].SetCoolDown(Fix.Zero);
        // Steps, at most 10 times, until the accumulated share owed to the slowed players plus one
        // more step stays below one. The next tick is then one they skip.
        for (int i = 0; i < 10 && Match.Get<Fix>(typeof(LogicSlow), "owed") + Tuning.OthersSpeed >= Fix.One; i++) Match.Run(Tick);
        var timers = Match.Timers(m.Two);
        var before = timers[0];
        m.Press(2, 0);
        Match.Run(Tick);
        // The press landed on a skipped tick, so nothing was cast yet.
        Assert.Equal(before, timers[0]);
        int casts = 0;
        for (int i = 0; i < 30; i++)
        {
            var t = timers[0];
            Match.Run(Tick);
            // A timer that drops means the ability was used, since a use restarts it.
            casts += timers[0] < t ? 1 : 0;
        }
        Assert.Equal(1, casts);
        // The latched edge is cleared after its one replay.
        Assert.False(m.P(2).Inputs.abilityButton1_DOWN_THIS_FRAME);
    }

    [Fact]
    public void TwoOwners_BothRunAtOwnerSpeedAndNeitherIsSlowed()
    {
        using var m = new Match(psychosis: 100f);
        m.Cast(1);
        Assert.NotNull(m.Cast(2));
        m.Walk(1, true);
        m.Walk(2, true);
        Match.Run(0.1f);
        var from = (m.One.transform.position.x, m.Two.transform.position.x, Match.Timers(m.Two)[2]);
        Match.Run(1f);
        Assert.Equal((10.2, 10.2), (Math.Round(m.One.transform.position.x - from.Item1, 1), Math.Round(m.Two.transform.position.x - from.Item2, 1)));
        Assert.Equal(1.0, Math.Round((double)(Match.Timers(m.Two)[2] - from.Item3), 2));
        Assert.False(PlayerSlow.IsSlowedPlayer(1) || PlayerSlow.IsSlowedPlayer(2));
    }

    [Fact]
    public void AbilityNotInTheList_ExcludesOnlyItsButtonAndLeavesTheTimers()
    {
        using var m = new Match(psychosis: 0.1f, maxTac: 0f);
        // A copy of the list's Sandevistan template is entered directly through button 2, so it
        // belongs to none of the slime's slots.
        var loose = UnityEngine.Object.Instantiate(m.List.sprites[3].associatedGameObject).GetComponent<InstantAbility>();
        loose.EnterAbility(new PlayerInfo { slimeController = m.One, AbilityButtonUsedIndex012 = 2 });
        Assert.Same(loose, Sandevistan.Find(1).Ability);
        Match.Run(3f);
        // The log must show that no own slot was found and that button 2 was excluded.
        Assert.Contains("own=-1 button=2 candidates=1", Match.Log);
        // Removing the player ends its state on the next tick.
        m.Handler.players.Remove(m.P(1));
        Match.Run(Tick);
        Assert.Null(Sandevistan.Find(1));
        Assert.Equal((Fix)0.5, loose.GetCooldown());
        // The copy keeps the configured 0.5 cooldown, and the slime's slot 1 timer keeps counting
        // past 3 s untouched.
        Assert.True(Match.Timers(m.One)[1] > (Fix)3L);
    }

    [Fact]
    public void DestroyedSlimeAtMaxTac_EndsWithoutAKillAndTroopersWithoutGroundStandAtItsHeight()
    {
        using var m = new Match(psychosis: 1f, maxTac: 2f);
        // Moving the ground 1000 units away leaves the troopers no ground, so each stands at the
        // player's height and logs that.
        m.Ground.transform.position = new Vector3(1000f, 0f, 0f);
        m.Cast(1);
        // 2.1 s is past the 2 s MaxTac threshold, so the four troopers have appeared, none
        // parented.
        Match.Run(2.1f);
        var troopers = Match.Named("MaxTacTrooper");
        Assert.Equal(4, troopers.Length);
        Assert.All(troopers, t => Assert.Null(t.transform.parent));
        Assert.Equal(4, Match.Log.Split('\n').Count(l => l.Contains("at the player's height")));
        // Destroying the slime must end the state without killing the player. It must also remove
        // the troopers, play no volley and throw no exception.
        UnityEngine.Object.Destroy(m.One.gameObject);
        Match.Run(0.1f);
        Assert.Null(Sandevistan.Find(1));
        Assert.True(m.P(1).IsAlive);
        Assert.Empty(Match.Named("MaxTacTrooper"));
        Assert.Equal(0, Match.Played("Volley"));
        Assert.Empty(EngineDriver.Exceptions);
    }

    [Fact]
    public void FailingBuild_IsLoggedOnceAndNeverRetried()
    {
        using var m = new Match(brokenTemplate: true);
        // Loading another scene and creating an ability grid give the plug-in more chances to
        // build. The log must still hold exactly one failure line, and the list must still lack
        // the entry.
        EngineDriver.LoadScene("Level 2");
        new GameObject("Grid").AddComponent<AbilityGrid>();
        Assert.Single(Match.Log.Split('\n'), l => l.Contains("'Sandevistan' build failed"));
        Assert.Equal(-1, m.List.IndexOf("Sandevistan"));
    }

    [Fact]
    public void Icon_AFileBesideTheDllWinsAndBadBytesGiveASolidPlaceholderOfTheTemplatesSize()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "icons", "Sandevistan.png");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        try
        {
            // The embedded image written beside the dll gives a 64 by 320 sprite; bytes that don't
            // decode give the template's 64 by 64 at 100 pixels per unit.
            File.WriteAllBytes(file, IconLoader.ReadEmbedded("sandy_spine.png"));
            using (var m = new Match())
                Assert.Equal((64, 320, 100f), (m.List.sprites[3].sprite.texture.width, m.List.sprites[3].sprite.texture.height, m.List.sprites[3].sprite.pixelsPerUnit));
            File.WriteAllText(file, "not a png");
            using (var m = new Match())
                Assert.Equal((64, 64, 100f), (m.List.sprites[3].sprite.texture.width, m.List.sprites[3].sprite.texture.height, m.List.sprites[3].sprite.pixelsPerUnit));
        }
        finally
        {
            // Deleting the folder makes later tests use the embedded icon again.
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
    }
}
