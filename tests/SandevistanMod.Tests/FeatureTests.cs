// The plug-in's features, each started through the loader and driven tick by tick as the game would.
using System;
using System.IO;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SandevistanMod.Tests;

/// <summary>
/// Each test builds a Match, casts Sandevistan for a player slot and runs the simulation in fixed
/// ticks. It then checks slime and body positions, ability cooldown timers, named scene objects,
/// played sounds and the log. The numbers rest on the values these tests show: the owner moves at
/// 1.7 times speed, other players and world bodies at 0.12, and the ability sits on
/// Tuning.LockedCooldown while active and drops to 0.5 afterwards. Psychosis and MaxTac delays are
/// passed to Match in seconds. Fix values are fixed-point, so they are cast, rounded or compared as
/// Fix.
/// </summary>
public sealed class FeatureTests
{
    private const float Tick = Match.Tick;

    [Fact]
    public void Load_BindsScansPatchesAndRegistersOnEverySceneLoad()
    {
        using var m = new Match();
        // Eight settings were bound.
        Assert.Equal(8, File.ReadAllLines(Match.ConfigPath).Count(l => l.StartsWith("# Setting type")));
        // The input scan logs how it maps each source: the button-down method as an edge, and the
        // held field as a hold on slot 2.
        Assert.Contains("[input-scan] Player.AbilityButtonDownThisFrame(int) -> Edge", Match.Log);
        Assert.Contains("[input-scan] InputProfile.abilityButton3_IS_DOWN -> slot 2 Hold", Match.Log);
        Assert.True(AbilityRegistry.IsOurs("sandevistan"));
        // The names are sorted ordinally, so the comparison below does not depend on the order
        // Harmony returns them in.
        var patched = Harmony.GetAllPatchedMethods().Where(x => Harmony.GetPatchInfo(x).Owners.Contains(Plugin.Guid))
            .Select(x => x.DeclaringType.Name + "." + x.Name).OrderBy(x => x, StringComparer.Ordinal);
        Assert.Equal(new[] { "AbilityGrid.Awake", "BoplBody.UpdateSim", "InstantAbility.EnterAbility", "InstantAbility.IsCastable",
            "LocalizationTable.GetText", "Player.AbilityButtonDownThisFrame", "SlimeController.OldUpdate", "SteamManager.Awake",
            "Updater.PreLevelLoad", "Updater.TickSimulation" }, patched);
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Updater), "TickSimulation")).Prefixes, p => p.PatchMethod.DeclaringType == typeof(LogicSlow));
        Assert.DoesNotContain("failed", Match.Log);
        // A list created before the next scene loads gets Sandevistan at index 3 when that scene
        // loads, so registration runs again on every scene load.
        var late = m.NewList("Level2Abilities");
        EngineDriver.LoadScene("Level 2");
        Assert.Equal(3, late.IndexOf("Sandevistan"));
    }

    [Fact]
    public void Build_ClonesTheTemplateOnceIntoEachListHoldingItAndRetriesOnWake()
    {
        using var m = new Match();
        // The prefab is a modified copy of the template. Invisibility is removed, a
        // SandevistanMark is added, it stays inactive, it has no enter effect or cast sound, and
        // its cooldown is 0.5. Calling its enter action does not reach the template's counter.
        var prefab = m.List.sprites.Single(s => s.name == "Sandevistan").associatedGameObject;
        var a = prefab.GetComponent<InstantAbility>();
        Assert.Null(prefab.GetComponent<Invisibility>());
        Assert.NotNull(prefab.GetComponent<SandevistanMark>());
        Assert.False(prefab.activeInHierarchy);
        Assert.True((a.EffectOnEnter, a.AudioOnCast, a.isInvisibilty) == (null, "", false));
        Assert.Equal((Fix)0.5, a.GetCooldown());
        a.funcOnEnter.Invoke();
        Assert.Equal(0, m.TemplateEntered);
        // the embedded 128-px icon against the 64-px template keeps the template's screen size
        var icon = m.List.sprites[3].sprite;
        Assert.Equal((128, 200f), (icon.texture.width, icon.pixelsPerUnit));

        // A list named AbilityIconsDemo and a list that Match never registered both stay without
        // the ability. The main list still holds a single entry after reloading, so the copy is
        // not added twice.
        var demo = m.NewList("AbilityIconsDemo");
        var other = ScriptableObject.CreateInstance<NamedSpriteList>();
        other.sprites.Add(new NamedSprite("Dash", m.Icon, m.Prefabs["Dash"], false));
        EngineDriver.LoadScene("Level 2");
        Assert.True(prefab);
        Assert.Single(m.List.sprites, s => s.name == "Sandevistan");
        Assert.Equal(-1, demo.IndexOf("Sandevistan"));
        Assert.Equal(-1, other.IndexOf("Sandevistan"));

        var table = ScriptableObject.CreateInstance<LocalizationTable>();
        // GetText returns "Sandevistan" unchanged, while "Dash" still gets its table text.
        Assert.Equal("Sandevistan", table.GetText("Sandevistan", Language.DE));
        Assert.NotEqual("Dash", table.GetText("Dash", Language.DE));

        // These lists appear after the scene has loaded. They get the ability at index 3 only when
        // AbilityGrid or SteamManager wakes.
        var grid = m.NewList("GridAbilities");
        new GameObject("Grid").AddComponent<AbilityGrid>();
        var steam = m.NewList("SteamAbilities");
        new GameObject("Steam").AddComponent<SteamManager>();
        Assert.Equal((3, 3), (grid.IndexOf("Sandevistan"), steam.IndexOf("Sandevistan")));
    }

    [Fact]
    public void Cast_BeginsSandevistanWithItsEquipSceneAndRefusesASecondCast()
    {
        using var m = new Match();
        var s = m.Cast(1);
        // The activation records button 1, and the ability sits on the locked cooldown.
        Assert.Equal((1, Tuning.LockedCooldown), (s.Button, m.Sande(1).GetCooldown()));
        Assert.Equal(1, Match.Played("Activate"));
        var equip = Match.Named("SandevistanEquip").Single();
        Assert.Equal(new[] { "Spine", "ChipHalo", "Chip", "Flash", "Ring1", "Ring2", "Nerve0", "Nerve1", "Nerve2", "Nerve3" },
            equip.GetComponentsInChildren<SpriteRenderer>().Select(r => r.name));
        // The Dock sound plays within 0.6 s, and the equip scene is gone by 1.8 s.
        Match.Run(0.6f);
        Assert.Equal(1, Match.Played("Dock"));
        Match.Run(1.2f);
        Assert.False(equip);

        // ready again by its timer, it is still refused while it runs; other abilities cast as before
        Match.Timers(m.One)[1] = (Fix)20000L;
        Assert.False(m.Sande(1).IsCastable(m.P(1)));
        m.Press(1, 1);
        m.Press(1, 0);
        Match.Run(Tick);
        Assert.Same(s, Sandevistan.Find(1));
        Assert.True(Match.Timers(m.One)[1] > (Fix)20000L);
        Assert.True(Match.Timers(m.One)[0] < (Fix)0.1);
    }

    [Fact]
    public void Dilation_OwnerFastOthersAndTheWorldSlowNothingInAFreeze()
    {
        using (var m = new Match(psychosis: 100f))
        {
            m.Walk(1, true);
            m.Walk(2, true);
            var shots = new[] { Match.Body(1, 50f, 10f, 8f, 0f), Match.Body(2, 50f, 12f, 8f, 0f), Match.Body(0, 50f, 14f, 0f, 1f) };
            // Without the activation, one second moves each walking slime 6 and each flying shot
            // 8, and the falling crate covers 15.3.
            var x = Move(m, shots, 1f);
            Assert.Equal(new[] { 6.0, 6.0, 8.0, 8.0, 15.3 }, x.Select(v => Math.Round(v, 1)));
            m.Cast(1);
            x = Move(m, shots, 1f);
            // owner 6 x 1.7; player two 6 x 0.12; the owner's shot as normal, the others' at 0.12: the falling crate covers 0.12 of its 30/s plus 0.12² of its gravity
            Assert.Equal(new[] { 10.2, 0.72, 8.0, 0.96, 3.83 }, x.Select(v => Math.Round(v, 2)));
            // While slowed, player two's slot-2 timer advances only five to six ticks' worth over
            // a full second.
            var t = Match.Timers(m.Two)[2];
            Match.Run(1f);
            Assert.InRange((double)(Match.Timers(m.Two)[2] - t) / Tick, 5, 6);

            // With game time stopped, nothing moves, and neither the activation's Elapsed nor
            // LogicSlow's owed value changes.
            GameTime.timeStopped = true;
            var elapsed = Sandevistan.Find(1).Elapsed;
            var owed = Match.Get<Fix>(typeof(LogicSlow), "owed");
            Assert.All(Move(m, shots, 0.5f), v => Assert.Equal(0.0, v));
            Assert.Equal((elapsed, owed), (Sandevistan.Find(1).Elapsed, Match.Get<Fix>(typeof(LogicSlow), "owed")));
        }
        // With the world slow turned off, player two and the shot move at full speed (6 and 8),
        // yet player two's ability timer still runs at the slowed rate.
        using (var m = new Match(psychosis: 100f, slowWorld: false))
        {
            m.Walk(2, true);
            var shot = Match.Body(2, 0f, 12f, 8f, 0f);
            m.Cast(1);
            var t = Match.Timers(m.Two)[2];
            var x = Move(m, new[] { shot }, 1f);
            Assert.Equal(new[] { 0.0, 6.0, 8.0 }, x.Select(v => Math.Round(v, 1)));
            Assert.InRange((double)(Match.Timers(m.Two)[2] - t) / Tick, 5, 6);
        }
    }

    // distance each slime and body covers in the given seconds
    private static double[] Move(Match m, BoplBody[] bodies, float seconds)
    {
        // The slimes come first and the bodies after, matching the order of the expected arrays.
        var all = new Component[] { m.One, m.Two }.Concat(bodies).ToArray();
        var from = all.Select(c => c.transform.position).ToArray();
        Match.Run(seconds);
        return all.Select((c, i) => (double)(c.transform.position - from[i]).magnitude).ToArray();
    }

    [Fact]
    public void Ghosts_TrailTheMovingOwnerInItsColoursThenFadeAndFreeTheirMaterials()
    {
        using var m = new Match(psychosis: 1.5f, maxTac: 0f);
        int materials = UnityEngine.Object.FindObjectsOfType<Material>().Length;
        m.Cast(1);
        // An owner standing still leaves no ghosts; only movement spawns them.
        Match.Run(0.3f);
        Assert.Empty(Match.Named("SandevistanGhost"));
        m.Walk(1, true);
        Match.Run(0.3f);
        var ghosts = Match.Named("SandevistanGhost");
        // In 0.3 s of walking, seven to nine ghosts appear, each with a halo and its own material.
        // After dividing the colour by 1.25, each hue lies in 0.46–0.81.
        Assert.InRange(ghosts.Length, 7, 9);
        Assert.Equal(ghosts.Length, Match.Named("SandevistanHalo").Length);
        Assert.All(ghosts, g =>
        {
            var mat = g.GetComponent<SpriteRenderer>().sharedMaterial;
            Assert.NotSame(m.One.GetPlayerMaterial(), mat);
            Color.RGBToHSV(mat.GetColor("_MainColor") / 1.25f, out float h, out _, out _);
            Assert.InRange(h, 0.46f, 0.81f);
        });
        Assert.True(ghosts[0].transform.localScale.x < 1f);
        // By 2.1 s, past the 1.5 s psychosis delay, every ghost's colour is one of the four below.
        Match.Run(1.5f);
        var red = new Color(1f, 0.05f, 0.25f, 1f);
        var colours = Match.Named("SandevistanGhost").Select(g => g.GetComponent<SpriteRenderer>().sharedMaterial.GetColor("_MainColor") / 1.25f).ToArray();
        Assert.NotEmpty(colours);
        Assert.All(colours, c => Assert.Contains(new Color(c.r, c.g, c.b, 1f), new[] { red, new Color(1f, 0.15f, 0.9f, 1f), Color.white, Color.cyan }));
        m.Walk(1, false);
        m.P(1).Inputs.left_IS_DOWN = false;
        Match.Run(0.6f);
        Assert.Empty(Match.Named("SandevistanGhost"));
        Assert.Empty(Match.Named("SandevistanHalo"));
        // Once the ghosts fade, the number of materials is back to what it was, so each ghost's
        // material was destroyed.
        Assert.Equal(materials, UnityEngine.Object.FindObjectsOfType<Material>().Length);
    }

    [Fact]
    public void Psychosis_ForcesJumpsAndPressesOfTheOtherSlotsWithGlitchSounds()
    {
        using var m = new Match(psychosis: 1f, maxTac: 0f);
        m.Cast(1);
        Match.Run(0.95f);
        Assert.Equal(0, Match.Played("Psychosis"));
        int casts = 0, jumps = 0;
        var body = m.One.GetComponent<BoplBody>();
        // Over 400 ticks, a drop in slot 0's or slot 2's timer counts as a forced cast, and an
        // upward velocity after being grounded counts as a jump. Slot 1's timer must rise on every
        // tick.
        for (int i = 0; i < 400; i++)
        {
            var before = (Fix[])Match.Timers(m.One).Clone();
            bool grounded = body.grounded;
            Match.Run(Tick);
            var now = Match.Timers(m.One);
            casts += (now[0] < before[0] ? 1 : 0) + (now[2] < before[2] ? 1 : 0);
            jumps += grounded && body.velocity.y > Fix.Zero ? 1 : 0;
            Assert.True(now[1] > before[1]);
        }
        Assert.Equal(1, Match.Played("Psychosis"));
        // Each forced cast or jump plays at least one Glitch sound, and the Psychosis sound plays
        // only once.
        Assert.True(casts > 2 && jumps > 0 && casts + jumps <= Match.Played("Glitch"), $"{casts} {jumps} {Match.Played("Glitch")}");
        Assert.Single(new[] { Sandevistan.Find(1) });
    }

    [Fact]
    public void MaxTac_TroopersLandOnTheGroundThenTheKillAndTheCooldown()
    {
        using var m = new Match(psychosis: 1f, maxTac: 2f);
        m.Cast(1);
        // The siren sounds between 1.9 and 2.1 s. Four troopers appear under the ground object,
        // starting above y = 5, and land at 0.5–0.6 by 5.1 s. The kill follows by 5.4 s, leaving a
        // 0.5 cooldown and slot 1's timer at zero.
        Match.Run(1.9f);
        Assert.Equal(0, Match.Played("Siren"));
        Match.Run(0.2f);
        Assert.Equal(1, Match.Played("Siren"));
        var troopers = Match.Named("MaxTacTrooper");
        Assert.Equal(4, troopers.Length);
        Assert.All(troopers, t => Assert.Same(m.Ground.transform, t.transform.parent));
        Assert.All(troopers, t => Assert.True(t.transform.position.y > 5f));
        var timers = Match.Timers(m.One);
        var sande = m.Sande(1);
        Match.Run(3.0f);
        Assert.True(m.P(1).IsAlive);
        Assert.All(troopers, t => Assert.InRange(t.transform.position.y, 0.5f, 0.6f));
        Match.Run(0.3f);
        Assert.False(m.P(1).IsAlive);
        Assert.False(m.One);
        Assert.Equal(1, Match.Played("Volley"));
        Assert.Equal(((Fix)0.5, Fix.Zero), (sande.GetCooldown(), timers[1]));
        Assert.Empty(Match.Named("MaxTacTrooper"));
    }

    [Fact]
    public void Ending_LeavingEndsWithoutAKillAndLevelExitClearsEverything()
    {
        using var m = new Match(psychosis: 0.2f, maxTac: 0f);
        m.Cast(1);
        Match.Run(0.3f);
        var player = m.P(1);
        // Removing the player from the handler ends the activation with the 0.5 cooldown and
        // without killing the slime.
        m.Handler.players.Remove(player);
        Match.Run(0.1f);
        Assert.Null(Sandevistan.Find(1));
        Assert.Equal((Fix)0.5, m.Sande(1).GetCooldown());
        Assert.Empty(Match.Named("SandevistanLook"));
        Assert.True(m.One && player.IsAlive);

        // level exit with an activation, a pulse and a latched press in flight
        m.Handler.players.Add(player);
        Match.Run(0.6f);
        m.Cast(1);
        // These loops wait until a pulse exists and until LogicSlow's owed value plus OthersSpeed
        // drops below one. The latched press of player two then lands on a tick that LogicSlow
        // skips.
        for (int i = 0; i < 100 && !Sandevistan.TryGetPulse(1, out _); i++) Match.Run(Tick);
        for (int i = 0; i < 10 && Match.Get<Fix>(typeof(LogicSlow), "owed") + Tuning.OthersSpeed >= Fix.One; i++) Match.Run(Tick);
        m.Press(2, 0);
        Match.Run(Tick);
        Assert.False(LogicSlow.TickRuns());
        Updater.PreLevelLoad();
        // PreLevelLoad clears the activation, the pulse, the replayed press, the slowed player and
        // both logging flags together.
        Assert.False(Sandevistan.Any || Sandevistan.TryGetPulse(1, out _));
        Assert.Null(InputForce.Replay(2));
        Assert.False(PlayerSlow.IsSlowedPlayer(2));
        Assert.False(Match.Get<bool>(typeof(WorldSlow), "logged"));
        Assert.Empty(Match.Get<System.Collections.Generic.HashSet<int>>(typeof(PlayerSlow), "logged"));
        Match.Run(0.1f);
        Assert.Empty(Match.Named("SandevistanLook"));
    }
}
