/*
 * Checks the player side of the plug-in in a level driven frame by frame. LevelTest gives each
 * test a fresh temporary config root and clears the engine, loader, patches and settings registry
 * around it. It loads the dll and offers Press, page settings and config entries. FeatureTests
 * follow the toggle and energy reserve, the player's clock and velocity scaling against the slowed
 * world, jump and rocket behaviour, the other time mods, config and page syncing, and the camera
 * filter. RuleTests call each transpiler directly and compare its output and counters, then check
 * force scaling, cleanup after a thrown read, key syncing and the clamping of invalid scales.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Module = ThornClient.Core.Module;
using ThornClient.Core.ConfigurableElements;
using UltrakillSandevistan;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltrakillSandevistan.Tests
{
    /// <summary>
    /// Starts the plug-in through the loader stand-in in a fresh level and drives frames as the game does.
    /// </summary>
    public abstract class LevelTest : IDisposable
    {
        protected const float Frame = 1f / 60f;
        /// <summary>
        /// One folder per test instance, deleted in Dispose.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "UkSandeTests-" + Guid.NewGuid().ToString("N"));
        protected SandevistanPlugin Plugin;

        protected LevelTest()
        {
            // Clears whatever a previous test left before this test's root is set.
            Reset();
            Paths.SetRoot(root);
        }

        public void Dispose()
        {
            Reset();
            // This other mod's static flag is not touched by Reset, and one test sets it by
            // stopping time.
            The_Timestopper.Timestopper.TimeStopped = false;
            Directory.Delete(root, true);
        }

        private static void Reset()
        {
            // Destroying the plug-in unpatches it and clears its statics; the unpatch here covers a failed start.
            EngineDriver.Reset();
            Chainloader.Reset();
            // UnpatchAll removes only patches owned by the plug-in's id; the "tests" id of this
            // instance does not matter.
            new Harmony("tests").UnpatchAll(SandevistanPlugin.PluginGuid);
            // The settings page registers itself here; clearing it lets PageSetting's Single find
            // exactly one page.
            Module.All.Clear();
        }

        protected SandevistanPlugin Load()
        {
            // The dll must yield exactly one plug-in. One frame lets its start-up run before the
            // test goes on.
            Plugin = (SandevistanPlugin)Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "UltrakillSandevistan.dll")).Single();
            EngineDriver.Step(Frame);
            return Plugin;
        }

        protected static NewMovement Player()
        {
            var go = new GameObject("Player");
            go.AddComponent<Rigidbody>();
            go.AddComponent<CustomGravity>();
            NewMovement player = go.AddComponent<NewMovement>();
            player.platformer = go.AddComponent<PlatformerMovement>();
            return player;
        }

        protected static void Press(KeyCode key = KeyCode.Y)
        {
            // The frame after the key press is the one in which the toggle key is read.
            EngineDriver.PressKey(key);
            EngineDriver.Step(Frame);
        }

        /// <summary>
        /// Real seconds until the condition holds, in frames.
        /// </summary>
        protected static float RealSecondsUntil(Func<bool> done)
        {
            float start = Time.unscaledTime;
            // The cap of 100000 frames, about 1667 s, ends the loop if the condition never holds.
            for (int i = 0; i < 100000 && !done(); i++) EngineDriver.Step(Frame);
            return Time.unscaledTime - start;
        }

        /// <summary>
        /// Single throws if the page or key is missing or appears twice.
        /// </summary>
        protected Setting PageSetting(string key) => Module.All.Single(m => m.Name == "Sandevistan").Settings.Single(s => s.Key == key);

        /// <summary>
        /// The key is matched without regard to its config section.
        /// </summary>
        protected ConfigEntryBase Entry(string key) => Plugin.Config[Plugin.Config.Keys.Single(k => k.Key == key)];
    }

    public sealed class FeatureTests : LevelTest
    {
        [Fact]
        public void LoaderStartsThePluginWithConfigPageHooksFilterAndLoadLine()
        {
            // The camera exists before loading, so the plug-in can attach its filter to it.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            Load();

            Assert.Equal(KeyCode.Y, Entry("ToggleKey").BoxedValue);
            Assert.Equal("#14AEEBFF", Entry("TemporalFilterColor").BoxedValue);
            Assert.Equal(0.25f, Entry("EnemySpawnChance").BoxedValue);
            Assert.Equal(1f, Entry("GravityScale").BoxedValue);
            // 39 + 6 config keys in all.
            Assert.Equal(39 + 6, Plugin.Config.Keys.Count);
            Assert.Equal(0.95f, PageSetting("PlayerSpeedRatio").BoxedValue);
            Assert.Contains(SandevistanPlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(NewMovement), "FixedUpdate")).Owners);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Speedometer), "FixedUpdate")));
            Assert.NotNull(camera.GetComponent<TemporalCameraFilter>());
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Sandevistan 1.0.0 loaded:") && l.Contains("hooks"));
            Assert.Empty(EngineDriver.Exceptions);
        }

        [Fact]
        public void YTogglesTheClocksAndAnEmptyReserveDeactivatesAndLocksUntilRefilled()
        {
            Load();
            Press();
            Assert.True(SandevistanPlugin.IsActive);
            Assert.Equal(0.01f, Time.timeScale);
            EngineDriver.Step(0.1f);
            Assert.Equal(0.001f, Time.deltaTime, 6);
            Assert.Equal(0.095f, SandevistanPlugin.PlayerDeltaTime, 6);
            Assert.Equal(95f, SandevistanPlugin.PlayerToWorldSpeedFactor, 3);
            Press();
            Assert.False(SandevistanPlugin.IsActive);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(Time.deltaTime, SandevistanPlugin.PlayerDeltaTime);

            PageSetting("CapacitySeconds").SetValue(1f);
            Press();
            EngineDriver.Run(1.1f);
            Assert.False(SandevistanPlugin.IsActive);
            Assert.True(SandevistanPlugin.Energy < 0.02f);
            EngineDriver.Run(4f);
            Press();
            Assert.False(SandevistanPlugin.IsActive);
            EngineDriver.Run(4.1f);
            Press();
            Assert.True(SandevistanPlugin.IsActive);
        }

        [Fact]
        public void PlayerCodeTimesWaitsAndInvokesOnThePlayerClockAndTheAntiHpOnWorldTime()
        {
            NewMovement player = Player();
            Revolver revolver = player.gameObject.AddComponent<Revolver>();
            Punch punch = player.gameObject.AddComponent<Punch>();
            HookArm hook = player.gameObject.AddComponent<HookArm>();
            hook.player = player;
            Load();
            player.Dodge();
            Assert.Equal(0.5f, RealSecondsUntil(() => !player.dodging), 1);

            Press();
            player.Dodge();
            Assert.Equal(0.5f / 0.95f, RealSecondsUntil(() => !player.dodging), 1);
            punch.PunchStart();
            Assert.Equal(0.25f / 0.95f, RealSecondsUntil(() => !punch.punching), 1);
            revolver.Shoot();
            Assert.Equal(SandevistanPlugin.PlayerWeaponTime, Traverse.Create(revolver).Field("sinceShot").GetValue<TimeSince>().time);
            Assert.True(SandevistanPlugin.PlayerWeaponTime > Time.time + 0.5f);
            Assert.Equal(0.5f / 0.95f, RealSecondsUntil(() => revolver.gunReady), 1);
            revolver.Shoot();
            EngineDriver.Run(0.3f);
            revolver.Reload();
            Assert.Equal(0.5f / 0.95f, RealSecondsUntil(() => revolver.gunReady), 1);

            float platformer = player.platformer.clock;
            EngineDriver.Step(0.1f);
            // A 0.1 s frame adds the player's 0.095 to the platformer clock, and a direct Tick
            // then adds 0.001, which is that frame's world delta.
            Assert.Equal(0.095f, player.platformer.clock - platformer, 5);
            player.platformer.Tick();
            Assert.Equal(0.096f, player.platformer.clock - platformer, 5);

            hook.hooked = true;
            EngineDriver.Step(2f);
            // Over a 2 s step, the hook pull gains 2 × 0.95 on the player weapon clock. The
            // anti-HP gains 10 per world second over 2 × 0.01 = 0.02 world seconds.
            Assert.Equal(1.9f, hook.pullTime, 3);
            Assert.Equal(10f * 0.02f, player.antiHp, 4);
        }

        [Fact]
        public void APlayerTimeSinceKeepsItsElapsedTimeWhenDeactivated()
        {
            Revolver revolver = Player().gameObject.AddComponent<Revolver>();
            Load();
            Press();
            revolver.Shoot();
            EngineDriver.Run(1f);
            // The elapsed time is read on the player clock; after deactivation the field must keep
            // it to within one frame.
            float elapsed = Patches.PlayerTimeSinceElapsed(Traverse.Create(revolver).Field("sinceShot").GetValue<TimeSince>());
            Press();
            Assert.InRange<float>(Traverse.Create(revolver).Field("sinceShot").GetValue<TimeSince>(), elapsed, elapsed + Frame);
            // The gun must be ready again, so holding fire gives the second shot.
            revolver.shootHeld = true;
            EngineDriver.Step(Frame);
            Assert.Equal(2, revolver.shots);
        }

        [Fact]
        public void PlayerVelocityIsInPlayerUnitsInPlayerCodeAndMovesAtThePlayerRate()
        {
            NewMovement player = Player();
            player.movementDirection = Vector3.right;
            Speedometer speedometer = new GameObject("Speedometer").AddComponent<Speedometer>();
            Load();
            Press();
            float x = player.transform.position.x, fixedTime = Time.fixedTime;
            EngineDriver.Step(2f);
            Assert.True(Time.fixedTime > fixedTime);
            Assert.Equal(950f, player.rb.velocity.x, 2);
            Assert.Equal(950f * (Time.fixedTime - fixedTime), player.transform.position.x - x, 1);
            Assert.Equal(10f, speedometer.speed, 3);

            // The jump's velocity change is one factor, the player's custom gravity the factor squared.
            player.Jump();
            EngineDriver.Step(2f);
            Assert.Equal(20f * 95f - 40f * 95f * 95f * 0.02f, player.rb.velocity.y, 1);
            Press();
            Assert.Equal(10f, player.rb.velocity.x, 3);
        }

        [Fact]
        public void AJumpWhileActivePeaksAtTheInactiveHeightAndOtherGravityStaysWorldGravity()
        {
            NewMovement player = Player();
            var prop = new GameObject("Enemy");
            prop.AddComponent<Rigidbody>();
            prop.AddComponent<CustomGravity>();
            Load();
            (float height, float seconds) Jump()
            {
                EngineDriver.Run(1f);
                player.Jump();
                float start = Time.unscaledTime, peak = 0f, at = 0f;
                while (Time.unscaledTime - start < 3f)
                {
                    EngineDriver.Step(Frame);
                    if (player.transform.position.y > peak) (peak, at) = (player.transform.position.y, Time.unscaledTime - start);
                }
                return (peak, at);
            }
            (float height, float seconds) inactive = Jump();
            PageSetting("EnemyWorldRatio").SetValue(0.25f);
            PageSetting("PlayerSpeedRatio").SetValue(0.5f);
            Press();
            (float height, float seconds) active = Jump();
            Assert.Equal(inactive.height, active.height, 20f * 0.04f);
            Assert.Equal(inactive.seconds / 0.5f, active.seconds, 0.08f);
            float fixedTime = Time.fixedTime, fall = prop.GetComponent<Rigidbody>().velocity.y;
            EngineDriver.Run(1f);
            Assert.Equal(-40f * (Time.fixedTime - fixedTime), prop.GetComponent<Rigidbody>().velocity.y - fall, 3);
        }

        [Fact]
        public void JumpWallJumpAndGravityFollowTheirEntriesAndArePutBack()
        {
            NewMovement player = Player();
            CustomGravity gravity = player.GetComponent<CustomGravity>();
            Load();
            Entry("JumpPowerScale").BoxedValue = 1.5f;
            Entry("WallJumpPowerScale").BoxedValue = 2f;
            Entry("GravityScale").BoxedValue = 0.5f;
            player.Jump();
            EngineDriver.Step(0.02f);
            Assert.Equal(30f - 20f * 0.02f, player.rb.velocity.y, 3);
            player.WallJump();
            EngineDriver.Step(0.02f);
            Assert.Equal(30f - 20f * 0.02f, player.rb.velocity.y, 3);
            Assert.Equal(20f, player.jumpPower);
            Assert.Equal(15f, player.wallJumpPower);
            Assert.Equal(new Vector3(0f, -40f, 0f), Traverse.Create(gravity).Field("_gravity").GetValue<Vector3>());
        }

        [Fact]
        public void TheRiddenRocketFliesAtThePlayerPaceAndOthersAtTheWorldPace()
        {
            Grenade Rocket(bool riding)
            {
                var go = new GameObject("Rocket");
                go.AddComponent<Rigidbody>().useGravity = false;
                Grenade g = go.AddComponent<Grenade>();
                g.playerRiding = riding;
                return g;
            }
            Grenade ridden = Rocket(true), other = Rocket(false);
            Load();
            Press();
            float riddenZ = ridden.transform.position.z, otherZ = other.transform.position.z, riddenFuel = ridden.fuel, otherFuel = other.fuel;
            EngineDriver.Step(2f);
            Assert.Equal(100f * 95f * 0.02f, ridden.transform.position.z - riddenZ, 1);
            Assert.Equal(100f * 0.02f, other.transform.position.z - otherZ, 3);
            Assert.Equal(1.9f, riddenFuel - ridden.fuel, 3);
            Assert.Equal(0.02f, otherFuel - other.fuel, 4);
            Assert.Equal(100f, ridden.rocketSpeed);
        }

        [Fact]
        public void GameTimeWritesAreReassertedAndTheOtherModsYieldToOrFollowSandevistan()
        {
            // Touching the assembly makes sure the Timestopper mod is loaded before the plug-in.
            Assert.NotNull(typeof(The_Timestopper.Timestopper).Assembly);
            TimeController controller = new GameObject("TimeController").AddComponent<TimeController>();
            SourceBhop bhop = new GameObject("Bhop").AddComponent<SourceBhop>();
            Load();
            Press();
            // A slow-down asked for while active leaves the time scale at 0.01. It is applied as
            // 0.5 once Sandevistan turns off. The bhop mod gets no updates meanwhile, and
            // Timestopper's player values mirror Sandevistan's.
            controller.SlowDown(0.5f);
            Assert.Equal(0.01f, Time.timeScale);
            int updates = bhop.updates;
            EngineDriver.Step(Frame);
            Assert.Equal(updates, bhop.updates);
            Assert.Equal(SandevistanPlugin.PlayerDeltaTime, The_Timestopper.Timestopper.playerDeltaTime);
            Assert.Equal(0.95f, The_Timestopper.Timestopper.playerTimeScale);
            Press();
            Assert.Equal(0.5f, Time.timeScale);
            Assert.True(bhop.updates > updates);

            Press();
            // A time stop from the other mod switches Sandevistan off and keeps its zero time
            // scale.
            The_Timestopper.Timestopper.StopTime();
            Assert.False(SandevistanPlugin.IsActive);
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("deactivated (external time stop)"));
        }

        [Fact]
        public void TheSettingsPageAndTheConfigFollowEachOther()
        {
            Load();
            PageSetting("ToggleKey").SetValue(KeyCode.U);
            Assert.Equal(KeyCode.U, Entry("ToggleKey").BoxedValue);
            Assert.Contains("ToggleKey = U", File.ReadAllText(Plugin.Config.ConfigFilePath));
            Press(KeyCode.Y);
            Assert.False(SandevistanPlugin.IsActive);
            Press(KeyCode.U);
            Assert.True(SandevistanPlugin.IsActive);
            PageSetting("EnemyWorldRatio").SetValue("0.05");
            EngineDriver.Step(Frame);
            Assert.Equal(0.05f, Time.timeScale);
            Assert.Equal(19f, SandevistanPlugin.PlayerToWorldSpeedFactor, 3);
            PageSetting("EnemyWorldRatio").SetValue(0f);
            EngineDriver.Step(Frame);
            Assert.Equal(0.01f, Time.timeScale);
            Assert.Equal(0.01f, Entry("EnemyWorldRatio").BoxedValue);
            PageSetting("TemporalFilterColor").SetValue(Color.red);
            Assert.Equal("#FF0000FF", Entry("TemporalFilterColor").BoxedValue);

            Entry("TemporalFilterStrength").BoxedValue = 0.1f;
            Assert.Equal(0.1f, PageSetting("TemporalFilterStrength").BoxedValue);
            Entry("TemporalFilterColor").BoxedValue = "no colour";
            ColorUtility.TryParseHtmlString("#14AEEB", out Color fallback);
            Assert.Equal(fallback, PageSetting("TemporalFilterColor").BoxedValue);
        }

        [Fact]
        public void TheFilterTintsTheMainCameraWhileActiveWithTheIntroBoost()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            Load();
            GameObject overlay = camera.transform.GetChild(0).gameObject;
            Material material = overlay.GetComponent<MeshRenderer>().sharedMaterial;
            PageSetting("TemporalFilterStrength").SetValue(0.4f);
            PageSetting("TemporalFilterColor").SetValue(Color.red);
            Assert.False(overlay.activeSelf);
            Press();
            Assert.True(overlay.activeSelf);
            Color early = material.GetColor("_Color");
            Assert.Equal(new Color(1f, 0f, 0f, early.a), early);
            Assert.True(early.a > 0.4f);
            EngineDriver.Run(2f);
            Assert.True(material.GetColor("_Color").a <= 0.401f);

            PageSetting("VisualsEnabled").SetValue(false);
            EngineDriver.Step(Frame);
            Assert.False(overlay.activeSelf);
            PageSetting("VisualsEnabled").SetValue(true);
            PageSetting("TemporalFilterEnabled").SetValue(false);
            EngineDriver.Step(Frame);
            Assert.False(overlay.activeSelf);
            PageSetting("TemporalFilterEnabled").SetValue(true);
            EngineDriver.Step(Frame);
            Assert.True(overlay.activeSelf);
            Press();
            Assert.False(overlay.activeSelf);
        }
    }

    public sealed class RuleTests : LevelTest
    {
        /// <summary>
        /// Each row gives the type, method and transpiler, the "Type.Method" calls the result must
        /// hold, and how many time calls, force calls and preserved anti-HP reads the rewrite adds
        /// to the counters.
        /// </summary>
        public static IEnumerable<object[]> Rewrites => new[]
        {
            new object[] { typeof(NewMovement), "Update", "ReplacePlayerTimeReads", new[] { "SandevistanPlugin.get_PlayerDeltaTime" }, 1, 0, 0 },
            new object[] { typeof(NewMovement), "DodgeRoutine", "ReplacePlayerTimeReads", new[] { "PlayerWaitForSeconds..ctor" }, 1, 0, 0 },
            new object[] { typeof(NewMovement), "Jump", "ReplacePlayerRigidbodyCalls", new[] { "SandevistanPlayerVelocityScaler.ApplyAddForce" }, 0, 1, 0 },
            new object[] { typeof(Revolver), "Shoot", "ReplacePlayerWeaponTimeReads", new[] { "Patches.InvokePlayer", "Patches.get_PlayerAbsoluteTime", "Patches.PlayerTimeSinceFromSeconds" }, 1, 0, 0 },
            new object[] { typeof(Revolver), "Update", "ReplacePlayerWeaponTimeReads", new[] { "SandevistanPlugin.get_PlayerDeltaTime", "Patches.PlayerTimeSinceElapsed" }, 2, 0, 0 },
            new object[] { typeof(Punch), "PunchStart", "ReplacePlayerArmamentTimeReads", new[] { "Patches.InvokePlayerArmament" }, 0, 0, 0 },
            new object[] { typeof(Punch), "Update", "ReplacePlayerArmamentTimeReads", new[] { "SandevistanPlugin.get_PlayerWeaponDeltaTime" }, 1, 0, 0 },
            new object[] { typeof(PlatformerMovement), "Tick", "ReplacePlatformerTimeReads", new[] { "Patches.get_PlatformerDeltaTime" }, 1, 0, 0 },
            new object[] { typeof(Grenade), "FixedUpdate", "ReplaceRiddenRocketTimeReads", new[] { "Patches.RocketFixedDeltaTime" }, 0, 0, 0 },
            new object[] { typeof(HookArm), "FixedUpdate", "ReplaceHookArmFixedUpdateTimeReads", new[] { "Time.get_fixedDeltaTime", "SandevistanPlugin.get_PlayerWeaponFixedDeltaTime" }, 2, 0, 1 },
        };

        [Theory]
        [MemberData(nameof(Rewrites))]
        public void EachTranspilerRewritesItsCallsAndCountsThem(Type type, string methodName, string transpiler, string[] expected, int timeCalls, int forceCalls, int preserved)
        {
            MethodInfo method = AccessTools.Method(type, methodName);
            // For an iterator method, the instructions live in its state machine's MoveNext, so
            // that is what gets rewritten.
            MethodBase target = typeof(IEnumerator).IsAssignableFrom(method.ReturnType) ? AccessTools.EnumeratorMoveNext(method) : method;
            List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(target);
            // The counters are static and only grow, so the test compares the values after the
            // call with the values before.
            int time = Patches.RewrittenTimeCalls, force = Patches.RewrittenForceCalls, kept = Patches.PreservedHookArmAntiHpReads;

            // The transpiler is called directly on the original instructions; nothing is patched.
            var result = ((IEnumerable<CodeInstruction>)typeof(Patches).GetMethod(transpiler).Invoke(null, new object[] { original })).ToList();
            List<string> calls = result.Select(i => i.operand as MethodBase).Where(m => m != null).Select(m => m.DeclaringType.Name + "." + m.Name).ToList();

            Assert.All(expected, e => Assert.Contains(e, calls));
            // Any Time, Rigidbody.Add or WaitForSeconds call left in the output must be one the
            // row expects, like the fixedDeltaTime read kept in HookArm.
            Assert.DoesNotContain(calls, c => (c.StartsWith("Time.") || c.StartsWith("Rigidbody.Add") || c.StartsWith("WaitForSeconds.")) && !expected.Contains(c));
            Assert.Equal(timeCalls, Patches.RewrittenTimeCalls - time);
            Assert.Equal(forceCalls, Patches.RewrittenForceCalls - force);
            Assert.Equal(preserved, Patches.PreservedHookArmAntiHpReads - kept);
            if (transpiler == "ReplaceRiddenRocketTimeReads")
                Assert.Equal(OpCodes.Ldarg_0, result[result.FindIndex(i => i.operand is MethodBase m && m.Name == "RocketFixedDeltaTime") - 1].opcode);
        }

        [Fact]
        public void TheRocketRewriteMovesABranchTargetsLabelsToTheLoadItAdds()
        {
            var read = new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime)));
            read.labels.Add(default(Label));
            List<CodeInstruction> result = Patches.ReplaceRiddenRocketTimeReads(new[] { read }).ToList();
            Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Call }, result.Select(i => i.opcode));
            Assert.Equal(new[] { 1, 0 }, result.Select(i => i.labels.Count));
        }

        [Fact]
        public void PlayerForcesScaleOnceForImpulsesAndSquaredForForces()
        {
            Load();
            Press();
            Rigidbody impulse = new GameObject("A").AddComponent<Rigidbody>(), force = new GameObject("B").AddComponent<Rigidbody>();
            impulse.useGravity = force.useGravity = false;
            SandevistanPlayerVelocityScaler.ApplyAddForce(impulse, Vector3.right, ForceMode.Impulse);
            SandevistanPlayerVelocityScaler.ApplyAddForce(force, Vector3.right);
            EngineDriver.Step(2f);
            Assert.Equal(95f, impulse.velocity.x, 3);
            Assert.Equal(95f * 95f * 0.02f, force.velocity.x, 2);
        }

        [Fact]
        public void TheSpeedometerReadIsPutBackWhenItThrows()
        {
            NewMovement player = Player();
            player.movementDirection = Vector3.right;
            Speedometer speedometer = new GameObject("Speedometer").AddComponent<Speedometer>();
            Load();
            // A player object without a body makes the speedometer's read throw.
            Traverse.Create(speedometer).Field("player").SetValue(new GameObject("Broken").AddComponent<NewMovement>());
            Press();
            EngineDriver.Step(2f);
            Assert.Contains(EngineDriver.Exceptions, e => e is NullReferenceException && e.StackTrace.Contains("Speedometer"));
            Assert.Equal(950f, player.rb.velocity.x, 2);
            Assert.False(SandevistanPlayerVelocityScaler.HasPlayerCodeScope);
        }

        [Fact]
        public void TheKeySyncThrowsOnAnUnknownKeyAndThePluginSyncsPageKeysOnly()
        {
            Load();
            Assert.Throws<ArgumentOutOfRangeException>(() => SandevistanSettingsModule.SyncFromBepInEx("NoSuchSetting", 1f));
            Entry("EnemySpawnChance").BoxedValue = 1f;
            Assert.Equal(1f, SandevistanPlugin.EnemySpawnChance);
        }

        [Fact]
        public void ConfigureTurnsInvalidScalesIntoOne()
        {
            // NaN, infinity, negative values and zero all become 1; 1.5 and 0.5 are kept.
            NewMovementPatch.Configure(float.NaN, float.PositiveInfinity, -2f);
            Assert.Equal(new[] { 1f, 1f, 1f }, new[] { NewMovementPatch.JumpPowerScale, NewMovementPatch.WallJumpPowerScale, NewMovementPatch.GravityScale });
            NewMovementPatch.Configure(1.5f, 0f, 0.5f);
            Assert.Equal(new[] { 1.5f, 1f, 0.5f }, new[] { NewMovementPatch.JumpPowerScale, NewMovementPatch.WallJumpPowerScale, NewMovementPatch.GravityScale });
        }
    }
}
