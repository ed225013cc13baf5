/*
 * Checks how the plug-in speeds up chosen enemies while its slow motion is on. EnemyLevelTest
 * loads the plug-in, sets the world and player ratios on its settings page, and spawns capsule
 * enemies with the components the boost works on. Press then toggles the slow motion, and frames
 * are stepped to watch the result. The feature tests cover designation, the scaled agent and
 * animator, each enemy's own clock for times, invokes and waits, and projectiles inheriting the
 * boost. The rule tests cover the factor formula, pausing, extra gravity, TimeSince rebasing,
 * cancelled invokes, nested scopes and the 12-unit range for stray projectiles.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace UltrakillSandevistan.Tests
{
    /// <summary>
    /// Enemies spawned in the level as the game does; ratios give a boosted enemy factor 2 (player 1, world 0.5).
    /// </summary>
    public abstract class EnemyLevelTest : LevelTest
    {
        /// <summary>
        /// Both ratios are set through the settings page after loading, the same way a user changes
        /// them.
        /// </summary>
        protected void Start(float world = 0.5f, float player = 1f)
        {
            Load();
            PageSetting("EnemyWorldRatio").SetValue(world);
            PageSetting("PlayerSpeedRatio").SetValue(player);
        }

        /// <summary>
        /// The chance is set before the enemy exists, and one frame is stepped after, so the
        /// enemy's roll at spawn uses it. A height above zero leaves the enemy airborne.
        /// </summary>
        protected Enemy Spawn(float chance, float height = 0f, float x = 0f)
        {
            Entry("EnemySpawnChance").BoxedValue = chance;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.transform.position = new Vector3(x, height, 0f);
            // A plain white material lets a test check the boosted tint and that white comes back
            // on restore.
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = Color.white };
            go.AddComponent<Rigidbody>();
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<Animator>();
            Enemy enemy = go.AddComponent<Enemy>();
            enemy.weapon = go.AddComponent<EnemyWeapon>();
            // Attacks come only when a test calls them.
            enemy.attackCooldown = 1000f;
            go.AddComponent<EnemyIdentifier>();
            EngineDriver.Step(Frame);
            return enemy;
        }

        /// <summary>
        /// Null when the enemy has no boost component.
        /// </summary>
        private protected static SandevistanEnemyBoost Boost(Component c) => c.GetComponent<SandevistanEnemyBoost>();

        /// <summary>
        /// Uses the Unity object's bool conversion, so a missing or destroyed boost counts as
        /// false.
        /// </summary>
        protected static bool Boosted(Component c) => Boost(c);

        /// <summary>
        /// Real seconds after which each condition first holds (NaN if it never does in the time given), to
        /// a frame or two: clocks are read by frames.
        /// </summary>
        protected static float[] FirstTimes(float seconds, params Func<bool>[] conditions)
        {
            // NaN marks a condition that has not held yet; each slot records only the first frame
            // its condition holds.
            float[] at = conditions.Select(_ => float.NaN).ToArray();
            // Unscaled time is real time, so the world's slow motion does not stretch the
            // measurement.
            float start = Time.unscaledTime;
            while (Time.unscaledTime - start < seconds)
            {
                EngineDriver.Step(Frame);
                for (int i = 0; i < at.Length; i++)
                    if (float.IsNaN(at[i]) && conditions[i]()) at[i] = Time.unscaledTime - start;
            }
            return at;
        }

        protected static void AssertNear(float[] expected, float[] actual, float tolerance = 0.05f)
        {
            // The default tolerance of 0.05 s is three frames at 60 per second.
            for (int i = 0; i < expected.Length; i++) Assert.InRange(actual[i], expected[i] - tolerance, expected[i] + tolerance);
        }
    }

    public sealed class EnemyFeatureTests : EnemyLevelTest
    {
        [Fact]
        public void EachSpawnRollsOnceAgainstTheChanceAndTheSwitchTurnsEveryBoostOff()
        {
            Start();
            Enemy always = Spawn(1f), never = Spawn(0f);
            Entry("EnemySpawnChance").BoxedValue = 1f;
            Press();
            Assert.True(Boosted(always));
            Assert.False(Boosted(never));
            Press();
            // One frame passes after deactivation before the boost is checked as gone.
            EngineDriver.Step(Frame);
            Assert.False(Boosted(always));

            // The rolls are kept: a changed chance designates no one again.
            Entry("EnemySpawnChance").BoxedValue = 0f;
            Press();
            Assert.True(Boosted(always));
            Assert.False(Boosted(never));
            Press();
            Entry("EnemySandevistanEnabled").BoxedValue = false;
            Press();
            Assert.False(Boosted(always));
            Assert.False(Boosted(Spawn(1f)));
            Assert.Empty(EngineDriver.Exceptions);
        }

        [Fact]
        public void ADesignatedEnemyIsBoostedWhileActiveAndRestoredOnDeactivationOrDestruction()
        {
            Start();
            Enemy fast = Spawn(1f), slow = Spawn(0f, 0f, 10f);
            var target = new GameObject("Waypoint").transform;
            target.position = new Vector3(0f, 0f, 1000f);
            fast.target = slow.target = target;
            var agent = fast.GetComponent<NavMeshAgent>();
            Press();
            EngineDriver.Step(Frame);
            Assert.Equal(2f, Boost(fast).Factor);
            Assert.Equal(new[] { 20f, 720f, 160f, 2f }, new[] { agent.speed, agent.angularSpeed, agent.acceleration, fast.GetComponent<Animator>().speed });
            Assert.Equal(new Color(1f, 0.03f, 0.58f, 1f), fast.GetComponent<MeshRenderer>().sharedMaterial.color);
            // One trail for the one boosted enemy.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<TrailRenderer>());

            // Both walk on the world's clock; the boosted one covers twice the ground per real second.
            EngineDriver.Run(1f);
            float f = fast.transform.position.z, s = slow.transform.position.z;
            EngineDriver.Run(1f);
            Assert.Equal(10f, fast.transform.position.z - f, 1);
            // The world runs at 0.5, so the plain enemy's base speed of 10 covers 5 per real
            // second and the boosted one covers 10.
            Assert.Equal(5f, slow.transform.position.z - s, 1);

            // The game's new base motion becomes the base; one that spawns now is boosted too.
            fast.SetSpeed(1.5f);
            Enemy late = Spawn(1f);
            EngineDriver.Step(Frame);
            // SetSpeed(1.5) makes 15 the new base, so the boosted speed becomes 30. The late spawn
            // starts from the base of 10 and is boosted to 20.
            Assert.Equal(30f, agent.speed);
            Assert.Equal(20f, late.GetComponent<NavMeshAgent>().speed);
            UnityEngine.Object.Destroy(late.gameObject);
            // Two frames give the destruction time to take the late enemy's trail with it, leaving
            // only the first enemy's trail.
            EngineDriver.Run(2 * Frame);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<TrailRenderer>());

            Press();
            EngineDriver.Step(Frame);
            // Deactivation restores the game's latest base (10 × 1.5 = 15, and 540, 60, 1.5)
            // rather than the values seen at spawn.
            Assert.Equal(new[] { 15f, 540f, 60f, 1.5f }, new[] { agent.speed, agent.angularSpeed, agent.acceleration, fast.GetComponent<Animator>().speed });
            Assert.Equal(Color.white, fast.GetComponent<MeshRenderer>().sharedMaterial.color);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<TrailRenderer>());
            Assert.False(Boosted(fast));
            Assert.Empty(EngineDriver.Exceptions);
        }

        [Fact]
        public void BoostedEnemyCodeTimesWaitsInvokesAndMovesOnItsOwnClock()
        {
            Start();
            Enemy fast = Spawn(1f), slow = Spawn(0f, 0f, 10f);
            Press();
            EngineDriver.Step(Frame);
            float clock = fast.clock, fixedClock = fast.fixedClock, worldClock = slow.clock, worldFixed = slow.fixedClock;
            EngineDriver.Run(1f);
            Assert.Equal(1f, fast.clock - clock, 2);
            Assert.Equal(1f, fast.fixedClock - fixedClock, 1);
            Assert.Equal(0.5f, slow.clock - worldClock, 2);
            Assert.Equal(0.5f, slow.fixedClock - worldFixed, 1);
            Assert.InRange(Boost(fast).Now - fast.lastFixedTime, 0f, 0.05f);
            Assert.Equal(Time.fixedTime, slow.lastFixedTime);
            Assert.Equal(new[] { 1f, 1f }, new[] { fast.seenAnimatorSpeed, slow.seenAnimatorSpeed });

            // Time.time, the invoked shot (0.5 s wind-up) and the TimeSince cooldown (1 s).
            fast.attackCooldown = slow.attackCooldown = 1f;
            fast.Attack();
            slow.Attack();
            Assert.Equal(Boost(fast).Now, fast.lastAttackTime);
            Assert.Equal(Time.time, slow.lastAttackTime);
            // The boosted clock runs at one per real second and the plain one at half. So the 0.5
            // s wind-up ends after 0.5 and 1 real seconds, and the 1 s cooldown allows a second
            // attack after 1 and 2 real seconds.
            AssertNear(new[] { 0.5f, 1f, 1f, 2f }, FirstTimes(2.2f, () => fast.weapon.shots == 1, () => slow.weapon.shots == 1, () => fast.attacks == 2, () => slow.attacks == 2));

            // AddForce and velocity in unboosted units, the stagger's WaitForSeconds on the enemy's clock.
            fast.GetHurt(0f, Vector3.forward * 10f);
            slow.GetHurt(0f, Vector3.forward * 10f);
            AssertNear(new[] { 0.5f, 1f }, FirstTimes(1.2f, () => !fast.staggered, () => !slow.staggered));
            Assert.Equal(new[] { 20f, 10f, 10f, 10f }, new[] { fast.GetComponent<Rigidbody>().velocity.z, fast.seenVelocity.z, slow.GetComponent<Rigidbody>().velocity.z, slow.seenVelocity.z });
            Assert.Empty(EngineDriver.Exceptions);
        }

        [Fact]
        public void ABoostedWeaponProjectileInheritsTheBoostAndAPlayerBulletNeverDoes()
        {
            Start();
            // The plain enemy stands 50 units away, past the 12-unit range, so its projectile
            // can't inherit the boost as a stray.
            Enemy fast = Spawn(1f), slow = Spawn(0f, 0f, 50f);
            Press();
            fast.weapon.Fire();
            slow.weapon.Fire();
            Projectile bullet = Shot(fast.transform.position, true);
            Projectile boosted = fast.weapon.lastProjectile, plain = slow.weapon.lastProjectile;
            Assert.True(Boosted(boosted));
            Assert.False(Boosted(plain));
            Assert.False(Boosted(bullet));
            float b = boosted.transform.position.z, p = plain.transform.position.z;
            EngineDriver.Run(1f);
            // The boosted projectile covers twice the plain one's distance in the same real
            // second.
            Assert.Equal(20f, boosted.transform.position.z - b, 0);
            Assert.Equal(10f, plain.transform.position.z - p, 0);
        }

        internal static Projectile Shot(Vector3 position, bool playerBullet)
        {
            var go = new GameObject("Shot");
            go.transform.position = position;
            // Gravity is off so the projectile moves only along its launch direction; the frame
            // step lets it start and pick up any boost.
            go.AddComponent<Rigidbody>().useGravity = false;
            Projectile shot = go.AddComponent<Projectile>();
            shot.playerBullet = playerBullet;
            EngineDriver.Step(Frame);
            return shot;
        }
    }

    public sealed class EnemyRuleTests : EnemyLevelTest
    {
        [Fact]
        public void FactorIsTheEnemyRateAgainstTheWorldRatioAndAccelerationScalesByItsSquare()
        {
            Start(0.25f, 0.5f);
            Entry("EnemyPlayerClockMultiplier").BoxedValue = 2f;
            Enemy enemy = Spawn(1f);
            var agent = enemy.GetComponent<NavMeshAgent>();
            Press();
            EngineDriver.Step(Frame);
            Assert.Equal(1f, Boost(enemy).Rate);
            Assert.Equal(4f, Boost(enemy).Factor);
            Assert.Equal(new[] { 40f, 40f * 16f }, new[] { agent.speed, agent.acceleration });

            // A pause stops the enemy's clock and its agent.
            float now = Boost(enemy).Now;
            // With the time scale at zero, the boosted clock must not advance and the agent must
            // stand still.
            Time.timeScale = 0f;
            EngineDriver.Run(0.5f);
            Assert.Equal(now, Boost(enemy).Now);
            Assert.Equal(0f, agent.speed);
        }

        [Fact]
        public void ExtraGravityActsOnlyOnAnAirborneBoostedEnemyWithoutCustomGravity()
        {
            // Activation comes before the spawns, so each enemy is boosted as it appears. The
            // boosted airborne enemy gains four times the plain one's downward speed, which is
            // factor 2 squared. The grounded enemy gains none. The enemy with CustomGravity gains
            // the ratio shown, 40 / 9.81 of the plain one's.
            Start();
            Press();
            Enemy flying = Spawn(1f, 100f), walking = Spawn(1f), plain = Spawn(0f, 100f), custom = Spawn(1f, 100f);
            custom.gameObject.AddComponent<CustomGravity>();
            EngineDriver.Step(Frame);
            Enemy[] all = { flying, walking, plain, custom };
            float[] before = all.Select(e => e.GetComponent<Rigidbody>().velocity.y).ToArray();
            EngineDriver.Run(1f);
            float[] dv = all.Select((e, i) => e.GetComponent<Rigidbody>().velocity.y - before[i]).ToArray();
            Assert.True(dv[2] < 0f);
            Assert.Equal(4f, dv[0] / dv[2], 3);
            Assert.Equal(0f, dv[1]);
            Assert.Equal(40f / 9.81f, dv[3] / dv[2], 3);
        }

        [Fact]
        public void TimeSinceFieldsAreRebasedToTheWorldClockOnRestore()
        {
            // The field is reset by the attack while the boost runs, and 0.5 real seconds pass on
            // a clock running at one per real second. After restore it must still read 0.5, so the
            // elapsed time survives the move of its base to the world clock.
            Start();
            Enemy enemy = Spawn(1f);
            FieldInfo field = typeof(Enemy).GetField("sinceAttack", BindingFlags.Instance | BindingFlags.NonPublic);
            Press();
            EngineDriver.Run(1f);
            enemy.Attack();
            EngineDriver.Run(0.5f);
            Press();
            Assert.Equal(0.5f, (TimeSince)field.GetValue(enemy), 1);
        }

        [Fact]
        public void AHitCancelsThePendingInvokeOnABoostedAndAnUnboostedEnemy()
        {
            // Both hits land 0.2 s into the 0.5 s wind-up, which is before either shot. In the
            // next 1.5 s neither fires, boosted or not.
            Start();
            Enemy fast = Spawn(1f), slow = Spawn(0f);
            Press();
            fast.Attack();
            slow.Attack();
            EngineDriver.Run(0.2f);
            fast.GetHurt(0f, Vector3.zero);
            slow.GetHurt(0f, Vector3.zero);
            EngineDriver.Run(1.5f);
            Assert.Equal(new[] { 0, 0 }, new[] { fast.weapon.shots, slow.weapon.shots });
        }

        [Fact]
        public void NestedEnemyScopesEachRunOnTheirOwnBoostAndGiveTheOuterOneBack()
        {
            // Each enemy targets the other, so one enemy's attack runs the other's hurt code
            // inside its own scope. The victim records its own clock: world time for the plain
            // one, boost time for the boosted one. No scope is left open afterwards. The bodies
            // then move at 10 and 5, twice apart by the factor.
            Start();
            Enemy fast = Spawn(1f), slow = Spawn(0f, 0f, 10f);
            Press();
            EngineDriver.Run(0.5f);
            fast.target = slow.transform;
            slow.target = fast.transform;
            fast.Attack();
            Assert.Equal(Time.time, slow.lastHurtTime);
            Assert.Equal(Boost(fast).Now, fast.lastAttackTime);
            slow.Attack();
            Assert.Equal(Boost(fast).Now, fast.lastHurtTime);
            Assert.Equal(Time.time, slow.lastAttackTime);
            Assert.Null(SandevistanEnemyBoost.CurrentBoost);
            EngineDriver.Run(0.1f);
            Assert.Equal(new[] { 10f, 5f }, new[] { fast.GetComponent<Rigidbody>().velocity.z, slow.GetComponent<Rigidbody>().velocity.z });
        }

        [Theory]
        [InlineData(11.9f, false, true)]
        [InlineData(12.1f, false, false)]
        [InlineData(1f, true, false)]
        public void AStrayProjectileInheritsFromABoostedEnemyWithin12UnitsUnlessItIsThePlayerBullet(float distance, bool playerBullet, bool boosted)
        {
            Start();
            Enemy enemy = Spawn(1f);
            Press();
            Assert.Equal(boosted, Boosted(EnemyFeatureTests.Shot(enemy.transform.position + Vector3.right * distance, playerBullet)));
        }
    }
}
