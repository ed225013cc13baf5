// The plug-in's features, each started through the loader and driven frame by frame as the game would,
// then the rules the features rest on.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace Sandevistan.Tests
{
    /// <summary>
    /// Each test builds a Game, presses the activation key V (or B for the enhanced mode), advances
    /// frames through EngineDriver, and then checks the player, monsters, projectiles, camera,
    /// audio, HUD text and log. The expected numbers rest on the defaults these tests show: a base
    /// move speed of 7, a solo multiplier of 1.15, an enemy time scale of 0.1, an enemy projectile
    /// scale of 0.25, and a view widened from 60 to 72 degrees, which is a factor of 1.2. Every
    /// Game sits in a using block because Dispose resets the static state that the next test
    /// depends on.
    /// </summary>
    public sealed class PluginTests
    {
        private const float Frame = 1f / 60f;

        [Fact]
        public void Load_BindsTheConfigClampsTheScalesAndPatches()
        {
            using (new Game("[General]\nActivationKey = G\n[World]\nEnemyTimeScale = 0.01\nEnemyProjectileTimeScale = 3\n"))
            {
                string file = File.ReadAllText(Game.ConfigPath);
                // BepInEx writes one "# Setting type" line per bound entry, so sixteen such lines
                // means sixteen settings were bound.
                Assert.Equal(16, file.Split('\n').Count(l => l.StartsWith("# Setting type")));
                // The 0.01 and 3 in the file come back as 0.1 and 1. Load clamps the two scales
                // (0.1 is the lower limit, 1 the upper) and saves the clamped values back to the
                // file.
                Assert.Contains("EnemyTimeScale = 0.1\n", file.Replace("\r", ""));
                Assert.Contains("EnemyProjectileTimeScale = 1\n", file.Replace("\r", ""));
                // Seven distinct methods carry a patch owned by the plug-in's id.
                Assert.Equal(7, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Game.Guid)));
                Assert.DoesNotContain("Error", Game.Log);
                // The log line carries G, showing the key was read from the config rather than
                // taken from the default V.
                Assert.Contains("Клавиша активации: G", Game.Log);
            }
        }

        [Fact]
        public void Activation_BoostsThePlayerMasksTheWorldAndWidensTheView()
        {
            using (var game = new Game())
            {
                // Three frames in, the view lies strictly between 60 and 72, so it eases toward
                // the target rather than jumping. After a further 0.3 s it reaches 72, which is 60
                // × 1.2.
                Game.Press(KeyCode.V, Frame * 3);
                Assert.InRange(game.Cam.fieldOfView, 60.5f, 71.5f);
                EngineDriver.Run(0.3f);
                Assert.Equal(72f, game.Cam.fieldOfView, 3);
                // The player's base values of 7 move speed, 1 attack speed and 80 acceleration are
                // each multiplied by the solo default of 1.15.
                Assert.Equal(7f * 1.15f, game.Player.moveSpeed, 4);
                Assert.Equal(1.15f, game.Player.attackSpeed, 4);
                Assert.Equal(80f * 1.15f, game.Player.acceleration, 3);

                // The player's skinned part moves to layer 31. The main camera stops drawing that
                // layer, but its post-process layer still includes it. The colour-grading volume
                // sits on that layer, and an extra camera draws only that layer.
                int hero = game.Player.GetComponentInChildren<SkinnedMeshRenderer>().gameObject.layer;
                Assert.Equal(31, hero);
                Assert.Equal(0, game.Cam.cullingMask & (1 << hero));
                Assert.NotEqual(0, game.Cam.GetComponent<PostProcessLayer>().volumeLayer.value & (1 << hero));
                PostProcessVolume volume = Object.FindObjectOfType<PostProcessVolume>();
                Assert.Equal(hero, volume.gameObject.layer);
                Assert.Contains(volume.sharedProfile.settings, s => s is ColorGrading);
                Assert.Contains(Object.FindObjectsOfType<Camera>(), c => c.cullingMask == 1 << hero);
                Assert.Contains("Сандвистан активирован", Game.Log);
            }
        }

        [Theory]
        [InlineData(1, 1.3f)]
        [InlineData(2, 1.5f)]
        public void Activation_UsesTheSoloOrCoopMultiplier(int users, float expected)
        {
            // One user selects the Singleplayer multiplier (7 × 1.3 = 9.1); two users select the
            // Coop multiplier (7 × 1.5 = 10.5).
            using (var game = new Game("[Singleplayer]\nPlayerSpeedMultiplier = 1.3\n[Coop]\nLocalStatMultiplier = 1.5\n", users))
            {
                Game.Press(KeyCode.V);
                Assert.Equal(7f * expected, game.Player.moveSpeed, 4);
            }
        }

        [Fact]
        public void EnhancedActivation_DividesTheScalesByThreeWithAFloor()
        {
            using (var game = new Game())
            {
                // A value set at run time skips the load clamp, so only the floor holds it.
                game.Plugin.Config.TryGetEntry("World", "EnemyTimeScale", out ConfigEntry<float> enemy);
                enemy.Value = 0.003f;
                var shot = Game.Shot<ProjectileSimple>(TeamIndex.Monster, new Vector3(0f, 0f, 50f), Vector3.forward);
                Game.Press(KeyCode.B);
                // Dividing 0.003 by three gives 0.001, but the monster's animator reads 0.01. That
                // value is the floor applied after the enhanced divide.
                Assert.Equal(0.01f, game.Monster.GetComponentInChildren<Animator>().speed, 4);
                // The shot's default speed of 20, times the projectile scale of 0.25, divided by
                // three, gives about 1.667; this stays above the floor and is not raised.
                Assert.Equal(20f * 0.25f / 3f, shot.GetComponent<Rigidbody>().velocity.magnitude, 3);
                Assert.StartsWith("САНДВИСТАН x3", Game.Hud);
            }
        }

        [Fact]
        public void WhileActive_SlowsMonstersSpeedsSkillsChangesAudioAndSpawnsAfterimages()
        {
            using (var game = new Game())
            {
                // A filter that already exists must be enabled while the effect is active and then
                // returned exactly as it was, disabled, at 3000 Hz and Q 2. The source without a
                // filter gets one at 1400 Hz, which is removed afterwards.
                AudioLowPassFilter own = game.Audio.gameObject.AddComponent<AudioLowPassFilter>();
                own.enabled = false;
                own.cutoffFrequency = 3000f;
                own.lowpassResonanceQ = 2f;
                var other = new GameObject("Other").AddComponent<AudioSource>();
                // With stock at 0 the skill recharges. After one second of activation its
                // stopwatch reads about 2, so it recharges at twice the normal rate.
                game.Skill.stock = 0;
                Animator animator = game.Monster.GetComponentInChildren<Animator>();

                Game.Press(KeyCode.V, 1f);
                // The monster's base speed of 7 × 0.1 gives 0.7, and both the base and the current
                // speed show it.
                Assert.Equal(0.7f, game.Monster.baseMoveSpeed, 4);
                Assert.Equal(0.7f, game.Monster.moveSpeed, 4);
                Assert.Equal(0.1f, animator.speed, 4);
                Assert.InRange(game.Skill.rechargeStopwatch, 1.9f, 2.1f);
                // The plug-in's own source drops to pitch 0.82 and the listener to volume 0.7,
                // while the other source's volume stays at 1.
                Assert.Equal(0.82f, game.Audio.pitch, 4);
                Assert.Equal(1f, other.volume, 4);
                Assert.Equal(0.7f, AudioListener.volume, 4);
                Assert.True(own.enabled);
                Assert.Equal(1400f, other.GetComponent<AudioLowPassFilter>().cutoffFrequency);

                // The oldest afterimage has run from orange through purple and blue toward green.
                Material first() => Object.FindObjectsOfType<MeshRenderer>().First(r => r.name == "SandevistanAfterimage").sharedMaterials[0];
                // The oldest and newest afterimages are taken as the first and last results of
                // FindObjectsOfType.
                Material newest = Object.FindObjectsOfType<MeshRenderer>().Last(r => r.name == "SandevistanAfterimage").sharedMaterials[0];
                Assert.True(newest.color.r > newest.color.b && newest.color.r > newest.color.g);
                Color old = first().color;
                Assert.True(old.b > old.r && old.b > old.g);
                EngineDriver.Run(0.2f);
                Assert.True(first().color.g > first().color.r);
                Assert.InRange(Game.Afterimages, 20, 32);

                // At six seconds in total the activation is over, and every change above has been
                // undone.
                EngineDriver.Run(5f);
                Assert.Equal(7f, game.Monster.moveSpeed, 4);
                Assert.Equal(1f, animator.speed);
                Assert.Equal(1f, game.Audio.pitch);
                Assert.Equal(1f, other.volume);
                Assert.Equal(1f, AudioListener.volume);
                Assert.Null(other.GetComponent<AudioLowPassFilter>());
                Assert.True(own && !own.enabled && own.cutoffFrequency == 3000f && own.lowpassResonanceQ == 2f);
                Assert.Equal(0, Game.Afterimages);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Parry_TurnsNearbyEnemyProjectilesAtTheNearestLivingMonster(bool monsterAlive)
        {
            using (var game = new Game())
            {
                // The monster at z = 10 is the target when alive. When it is dead, the near shot
                // flying back (−z) is reversed, so both cases finish flying along +z.
                game.Monster.healthComponent.health = monsterAlive ? 100f : 0f;
                var near = Game.Shot<ProjectileSimple>(TeamIndex.Monster, new Vector3(0f, 0f, 3f), Vector3.back);
                var far = Game.Shot<ProjectileSimple>(TeamIndex.Monster, new Vector3(0f, 0f, -8f), Vector3.forward);
                Game.Press(KeyCode.V, 0.1f);
                // Firing the skill during the activation parries. The shot 3 units away turns,
                // while the one 8 away keeps its team, so the reach lies between those two
                // distances.
                Assert.True(game.Skill.ExecuteIfReady());
                EngineDriver.Run(0.1f);

                Assert.Equal(TeamIndex.Player, near.GetComponent<TeamFilter>().teamIndex);
                Assert.Equal(game.Player.gameObject, near.GetComponent<ProjectileController>().owner);
                Vector3 velocity = near.GetComponent<Rigidbody>().velocity;
                // The parried shot keeps its full speed of 20. As a player projectile it no longer
                // gets the 0.25 slow.
                Assert.Equal(20f, velocity.magnitude, 3);
                // Toward the monster at +z, or sent back the way it came (also +z) when none lives.
                Assert.True(velocity.z > 19.9f);
                Assert.Equal(TeamIndex.Monster, far.GetComponent<TeamFilter>().teamIndex);
            }
        }

        [Fact]
        public void Parry_WithNoLivingMonsterSendsAnUnmovedProjectileBackAlongItsFacing()
        {
            using (var game = new Game())
            {
                game.Monster.healthComponent.health = 0f;
                // This projectile has no ProjectileSimple and is at rest, facing +x at x = 1. With
                // no living monster, one frame later it moves at 10 units per second along −x.
                var mine = Game.Shot<ProjectileImpactExplosion>(TeamIndex.Monster, new Vector3(1f, 0f, 0f), Vector3.right);
                Game.Press(KeyCode.V, 0.1f);
                game.Skill.ExecuteIfReady();
                EngineDriver.Step(Frame);
                Assert.Equal(-10f, mine.GetComponent<Rigidbody>().velocity.x, 3);
                Assert.Equal(TeamIndex.Player, mine.GetComponent<TeamFilter>().teamIndex);
            }
        }

        [Fact]
        public void WorldPatches_SlowMonsterStatesProjectilesMissilesAndTheTeleporterOnly()
        {
            using (var game = new Game())
            {
                var enemyShot = Game.Shot<ProjectileSimple>(TeamIndex.Monster, new Vector3(0f, 0f, 50f), Vector3.forward);
                var ownShot = Game.Shot<ProjectileSimple>(TeamIndex.Player, new Vector3(0f, 0f, 60f), Vector3.forward);
                var missile = Game.Shot<MissileController>(TeamIndex.Monster, new Vector3(0f, 0f, 70f), Vector3.forward);
                var bomb = Game.Shot<ProjectileImpactExplosion>(TeamIndex.Monster, new Vector3(0f, 0f, 80f), Vector3.forward);
                var teleporter = new GameObject("Teleporter");
                HoldoutZoneController zone = teleporter.AddComponent<HoldoutZoneController>();
                teleporter.AddComponent<TeleporterInteraction>();
                HoldoutZoneController otherZone = new GameObject("Zone").AddComponent<HoldoutZoneController>();
                EntityStateMachine monsterState = game.Monster.GetComponent<EntityStateMachine>();
                EntityStateMachine playerState = game.Player.GetComponent<EntityStateMachine>();
                Game.Press(KeyCode.V, Frame);
                // The timers are sampled after one active frame, so each difference below covers
                // one second of activation only.
                float[] before = { monsterState.stateAge, playerState.stateAge, zone.charge, otherZone.charge, Game.Private(enemyShot, "stopwatch"), Game.Private(missile, "timer"), Game.Private(bomb, "stopwatch") };

                EngineDriver.Run(1f);
                // The monster's state ages 0.1 in a second against 1 for the player. The zone on
                // the teleporter object charges 0.65 of the 1/90 per second that the plain zone
                // gets.
                Assert.Equal(0.1f, monsterState.stateAge - before[0], 2);
                Assert.Equal(1f, playerState.stateAge - before[1], 2);
                Assert.Equal(0.65f / 90f, zone.charge - before[2], 4);
                Assert.Equal(1f / 90f, otherZone.charge - before[3], 4);
                // The enemy projectile, missile and bomb timers advance 0.25 per second. The enemy
                // shot slows from 20 to 5 and the missile from 25 to 6.25, while the missile's
                // stored maxVelocity stays 25 and the player's own shot keeps 20.
                Assert.Equal(0.25f, Game.Private(enemyShot, "stopwatch") - before[4], 2);
                Assert.Equal(0.25f, Game.Private(missile, "timer") - before[5], 2);
                Assert.Equal(0.25f, Game.Private(bomb, "stopwatch") - before[6], 2);
                Assert.Equal(5f, enemyShot.GetComponent<Rigidbody>().velocity.magnitude, 3);
                Assert.Equal(20f, ownShot.GetComponent<Rigidbody>().velocity.magnitude, 3);
                Assert.Equal(25f * 0.25f, missile.GetComponent<Rigidbody>().velocity.magnitude, 3);
                Assert.Equal(25f, Game.Private(missile, "maxVelocity"));
            }
        }

        [Theory]
        [InlineData("timeout")]
        [InlineData("death")]
        [InlineData("body change")]
        public void End_RestoresEverythingAndStartsTheCooldown(string cause)
        {
            using (var game = new Game())
            {
                Game.Press(KeyCode.V);
                if (cause == "death")
                {
                    game.Player.healthComponent.health = 0f;
                }
                else if (cause == "body change")
                {
                    LocalUserManager.GetFirstLocalUser().cachedBody = Game.Body("NewPlayer", TeamIndex.Player, Vector3.zero);
                }
                // The timeout case runs 0.5 + 5.6 = 6.1 s, past the six-second activation. Death
                // or a change of body ends it within one frame.
                EngineDriver.Run(cause == "timeout" ? 5.6f : Frame);
                Assert.Equal(7f, game.Player.moveSpeed, 4);
                Assert.Equal(1f, game.Monster.GetComponentInChildren<Animator>().speed);
                // Ending destroys the extra camera, puts the player's part back on layer 0 and
                // sets the main camera's mask to −1, which is every layer.
                Assert.Single(Object.FindObjectsOfType<Camera>());
                Assert.Equal(0, game.Player.GetComponentInChildren<SkinnedMeshRenderer>().gameObject.layer);
                Assert.Equal(-1, game.Cam.cullingMask);
                // The view eases back and reaches 60 after another 0.3 s.
                Assert.InRange(game.Cam.fieldOfView, 60.5f, 72f);
                EngineDriver.Run(0.3f);
                Assert.Equal(60f, game.Cam.fieldOfView);
                // The HUD shows a cooldown in the fours. The next press falls inside it and leaves
                // the speed at 7.
                Assert.StartsWith("Сандвистан: 4.", Game.Hud);
                Game.Press(KeyCode.V);
                Assert.Equal(7f, game.Player.moveSpeed, 4);
            }
        }

        [Fact]
        public void End_LeavingTheRunEndsAtOnceAndClearsTheCooldownAndDestroyingThePluginUnpatches()
        {
            using (var game = new Game())
            {
                Game.Press(KeyCode.V);
                // Destroying the Run ends the activation within two frames. A new Run then lets V
                // work straight away, so leaving the run also cleared the cooldown.
                Object.Destroy(Object.FindObjectOfType<Run>().gameObject);
                EngineDriver.Run(Frame * 2);
                Assert.Equal(7f, game.Player.moveSpeed, 4);
                Assert.Equal(60f, game.Cam.fieldOfView);
                new GameObject("Run").AddComponent<Run>();
                Game.Press(KeyCode.V);
                Assert.Equal(7f * 1.15f, game.Player.moveSpeed, 4);

                // Destroying the plug-in component undoes an active boost within one frame and
                // removes every patch it owned.
                Object.Destroy(game.Plugin);
                EngineDriver.Step(Frame);
                Assert.Equal(7f, game.Player.moveSpeed, 4);
                Assert.Equal(60f, game.Cam.fieldOfView);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Game.Guid));
            }
        }

        [Fact]
        public void Hud_ShowsReadyActiveAndCooldownOnlyDuringARun()
        {
            using (new Game())
            {
                Assert.Equal("Сандвистан", Game.Hud);
                Game.Press(KeyCode.V, 1f);
                // One second after the press the HUD reads 5.0, so an activation lasts six
                // seconds. At seven seconds it reads 4.0, which fits a five-second cooldown
                // starting at the end.
                Assert.Equal("САНДВИСТАН  5.0с", Game.Hud);
                EngineDriver.Run(6f);
                Assert.Equal("Сандвистан: 4.0с", Game.Hud);
                Object.Destroy(Object.FindObjectOfType<Run>().gameObject);
                EngineDriver.Run(Frame * 2);
                // With no Run, nothing is drawn at all.
                Assert.Null(Game.Hud);
            }
        }

        [Fact]
        public void Rules_RestoreByDeltaKeepsGameChangesAndTheViewFollowsAGameFieldOfView()
        {
            using (var game = new Game())
            {
                Game.Press(KeyCode.V);
                // The game changes base speed and view during the activation. On the next frame
                // the view is 90 × 1.2 = 108. The end takes back only the plug-in's own change:
                // base speed returns to 7 + 2 = 9, not to 7, and the view returns to 90.
                game.Player.baseMoveSpeed += 2f;
                game.Cam.fieldOfView = 90f;
                EngineDriver.Step(Frame);
                Assert.Equal(108f, game.Cam.fieldOfView, 3);
                EngineDriver.Run(6f);
                Assert.Equal(9f, game.Player.baseMoveSpeed, 4);
                Assert.Equal(90f, game.Cam.fieldOfView);
            }
        }

        [Fact]
        public void Rules_AfterimagesAreCappedAt160()
        {
            // An interval of 0 and a 10-second lifetime, over two parts and two seconds, would
            // otherwise keep adding images; the count stops at exactly 160.
            using (new Game("[Visuals]\nAfterimageIntervalSeconds = 0\nAfterimageLifetimeSeconds = 10\n", skinnedParts: 2))
            {
                Game.Press(KeyCode.V, 2f);
                Assert.Equal(160, Game.Afterimages);
            }
        }
    }
}
