/*
 * Gives chosen enemies their own faster clock while the player's time effect is active, plus two
 * coroutine waits that count down on the player's clocks. DesignateEnemyOnSpawn rolls a random
 * chance once per enemy and stores the result on a SandevistanEnemyDesignation component.
 * ApplyDesignatedBoost then adds a SandevistanEnemyBoost when the plugin is active. Each boost
 * records the enemy's base motion and swaps in tinted material copies with a trail. Each frame it
 * scales the navigation agent, animator and extra gravity by Factor. Restore, called from
 * OnDestroy or ClearAll, puts everything back and rebases TimeSince stamps. All live boosts share
 * the static Active list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using System.Runtime.CompilerServices;
using UnityEngine.AI;

namespace UltrakillSandevistan
{
    /// <summary>
    /// A coroutine wait driven by the player's clock: each keepWaiting poll subtracts
    /// SandevistanPlugin.PlayerDeltaTime instead of the scaled frame time. Negative deltas are
    /// clamped to zero so the wait never grows back, and a zero or negative duration ends on the
    /// first poll.
    /// </summary>
    internal sealed class PlayerWaitForSeconds : CustomYieldInstruction
    {
        private float _remaining;
        public PlayerWaitForSeconds(float seconds) => _remaining = Mathf.Max(0f, seconds);
        /// <summary>
        /// Example: a 1 second wait with a player delta of 0.02 per poll ends after 50 polls,
        /// however Time.timeScale is set.
        /// </summary>
        public override bool keepWaiting { get { _remaining -= Mathf.Max(0f, SandevistanPlugin.PlayerDeltaTime); return _remaining > 0f; } }
    }

    /// <summary>
    /// Same countdown as PlayerWaitForSeconds, but driven by the weapon delta
    /// SandevistanPlugin.PlayerWeaponDeltaTime.
    /// </summary>
    internal sealed class PlayerWeaponWaitForSeconds : CustomYieldInstruction
    {
        private float _remaining;
        public PlayerWeaponWaitForSeconds(float seconds) => _remaining = Mathf.Max(0f, seconds);
        public override bool keepWaiting { get { _remaining -= Mathf.Max(0f, SandevistanPlugin.PlayerWeaponDeltaTime); return _remaining > 0f; } }
    }

    /// <summary>
    /// The high execution order runs this Update after scripts with lower order in the same frame.
    /// Its writes to agent and animator speed therefore come after theirs.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class SandevistanEnemyBoost : MonoBehaviour
    {
        /// <summary>
        /// Shared static state; in this code only ClearAll touches these three, resetting them to
        /// null and zero.
        /// </summary>
        internal static float CurrentFactor;
        internal static float CurrentRate;
        internal static SandevistanEnemyBoost CurrentBoost;
        /// <summary>
        /// Registry of live boosts: Awake adds each one, OnDestroy removes it, and
        /// FindNearestEnemyBoost and ClearAll iterate it.
        /// </summary>
        private static readonly List<SandevistanEnemyBoost> Active = new List<SandevistanEnemyBoost>();
        private static readonly System.Security.Cryptography.RandomNumberGenerator SpawnEntropy = System.Security.Cryptography.RandomNumberGenerator.Create();
        /// <summary>
        /// One four-byte buffer, refilled for every spawn roll.
        /// </summary>
        private static readonly byte[] SpawnEntropyBytes = new byte[4];

        private NavMeshAgent _agent;
        private Animator _animator;
        private Enemy _enemy;
        private CustomGravity _customGravity;
        private Rigidbody[] _gravityBodies;
        /// <summary>
        /// Unscaled motion values, multiplied by Factor in Update and written back by Restore; the
        /// animator base defaults to 1 when there is no animator.
        /// </summary>
        private float _baseSpeed, _baseAngularSpeed, _baseAcceleration, _baseAnimatorSpeed = 1f;
        private bool _captured;
        private bool _visualApplied;
        /// <summary>
        /// This enemy's private clock: it starts at Time.time and advances by unscaled frame time
        /// times Rate.
        /// </summary>
        private float _time;
        private float _nextDiagnosticAt;
        private TrailRenderer _trail;
        private GameObject _trailRoot;
        private Material _trailMaterial;
        private Transform _trailAnchor;
        private Vector3 _trailAnchorOffset;
        private readonly List<RendererVisualState> _rendererVisuals = new List<RendererVisualState>();

        /// <summary>
        /// Keeps each renderer's original and tinted material arrays, so RestoreVisualMarker can
        /// swap back only the slots that still hold the tinted copies.
        /// </summary>
        private sealed class RendererVisualState
        {
            internal Renderer Renderer;
            internal Material[] OriginalMaterials;
            internal Material[] BoostedMaterials;
        }

        /// <summary>
        /// Rate is 1 (real time) while the plugin is inactive and 0 while the game is paused;
        /// otherwise it is the player's delta factor times EnemyPlayerClockMultiplier. Example: a
        /// factor of 0.5 and a multiplier of 2 give a rate of 1.
        /// </summary>
        internal float Rate => SandevistanPlugin.IsActive ? (Time.timeScale <= 0.0001f ? 0f : SandevistanPlugin.PlayerDeltaFactor * SandevistanPlugin.EnemyPlayerClockMultiplier) : 1f;
        internal float Now => _time;
        internal float Elapsed(TimeSince timeSince) => _time - timeSince.time;
        /// <summary>
        /// These measure a TimeSince on the enemy clock: FromSeconds(2) at _time 10 stamps 8, and
        /// Elapsed on it returns 2 until the clock moves.
        /// </summary>
        internal TimeSince FromSeconds(float seconds) => new TimeSince { time = _time - seconds };
        internal float Factor
        {
            get
            {
                float worldTimeRatio = SandevistanPlugin.WorldTimeRatio;
                // Factor is the enemy rate relative to the slowed world. Example: world ratio 0.25
                // and Rate 1 give 4, so the enemy moves four times faster than its surroundings. A
                // ratio at or below 0.0001 yields 1 instead of dividing by nearly zero.
                return worldTimeRatio > 0.0001f ? Rate / worldTimeRatio : 1f;
            }
        }

        /// <summary>
        /// AddComponent runs Awake at once, so base values are captured before any scaling.
        /// ApplyDesignatedBoost can log _agent and _rendererVisuals right after adding the
        /// component.
        /// </summary>
        private void Awake()
        {
            _time = Time.time;
            _enemy = GetComponent<Enemy>();
            _customGravity = GetComponentInChildren<CustomGravity>(true);
            _gravityBodies = GetComponentsInChildren<Rigidbody>(true);
            _agent = GetComponent<NavMeshAgent>();
            if (_agent != null) { _baseSpeed = _agent.speed; _baseAngularSpeed = _agent.angularSpeed; _baseAcceleration = _agent.acceleration; }
            _animator = GetComponentInChildren<Animator>();
            if (_animator != null) _baseAnimatorSpeed = _animator.speed;
            _captured = true;
            ApplyVisualMarker();
            CreateTrail();
            if (!Active.Contains(this)) Active.Add(this);
        }

        private void Update()
        {
            if (!_captured) return;

            if (_trailRoot != null)
            {
                // The trail object is unparented, so it is moved each frame to the anchor point;
                // the stored offset is in anchor-local space and follows that transform's
                // rotation.
                _trailRoot.transform.position = _trailAnchor != null
                    ? _trailAnchor.TransformPoint(_trailAnchorOffset)
                    : transform.position;
                _trailRoot.transform.localScale = Vector3.one;
            }

            // Unscaled time is used so Time.timeScale is not applied twice; Rate alone carries the
            // scaling.
            _time += Time.unscaledDeltaTime * Rate;
            float factor = Factor;
            if (_agent != null)
            {
                _agent.speed = _baseSpeed * factor;
                _agent.angularSpeed = _baseAngularSpeed * factor;
                // Acceleration is distance per time squared, so it scales by factor squared. At
                // factor 2, speed doubles and acceleration quadruples, so the agent follows the
                // same speed-up curve in half the time.
                _agent.acceleration = _baseAcceleration * factor * factor;
            }
            if (_animator != null) _animator.speed = _baseAnimatorSpeed * factor;
            if (SandevistanPlugin.DebugLogging && Time.unscaledTime >= _nextDiagnosticAt)
            {
                // Diagnostics are throttled to one line per 0.5 unscaled seconds per enemy.
                _nextDiagnosticAt = Time.unscaledTime + 0.5f;
                Rigidbody body = GetComponent<Rigidbody>();
                SandevistanPlugin.LogDebug($"Enemy boost tick: {name} rate={Rate:0.00} factor={factor:0.00} agent={(_agent != null ? $"{_agent.speed:0.00}/{_baseSpeed:0.00} vel={_agent.velocity.magnitude:0.00} desired={_agent.desiredVelocity.magnitude:0.00} accel={_agent.acceleration:0.00}/{_baseAcceleration:0.00} updatePos={_agent.updatePosition}" : "none")} animator={(_animator != null ? $"{_animator.speed:0.00}/{_baseAnimatorSpeed:0.00}" : "none")} rb={(body != null ? body.velocity.magnitude.ToString("0.00") : "none")}");
            }
        }

        private void FixedUpdate()
        {
            // Keep the global world clock unchanged; only this enemy's gravity is sped up.
            // ULTRAKILL's own CustomGravity components handle arena/fake-gravity cases. Falling itself is native engine gravity, so apply only the extra portion beyond Time.fixedDeltaTime scaling.
            if (!_captured || !SandevistanPlugin.IsActive || (_customGravity != null && _customGravity.isActiveAndEnabled) || (_enemy != null && _enemy.grounded)) return;
            float factor = Factor;
            // Gravity is an acceleration, so the total should be factor squared times normal; the
            // engine already applies one unit. Example: factor 2 gives extra 3, adding 3g on top
            // of native gravity. At factor 1 or below nothing is added, so slowed enemies never
            // get upward force.
            float extra = factor * factor - 1f;
            if (extra <= 0.0001f) return;
            foreach (Rigidbody body in _gravityBodies)
            {
                // Kinematic bodies and bodies without gravity are left alone; so are entries
                // destroyed since Awake collected them.
                if (body == null || body.isKinematic || !body.useGravity) continue;
                body.AddForce(Physics.gravity * extra, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Reads the current agent and animator values, so whatever they hold at the call becomes
        /// the base that Update scales and Restore writes back.
        /// </summary>
        internal void RecaptureBaseMotion()
        {
            if (_agent != null) { _baseSpeed = _agent.speed; _baseAngularSpeed = _agent.angularSpeed; _baseAcceleration = _agent.acceleration; }
            if (_animator != null) _baseAnimatorSpeed = _animator.speed;
        }

        private void OnDestroy() { Restore(); Active.Remove(this); }
        /// <summary>
        /// The _captured guard makes a second call do nothing. ClearAll calls Restore and then
        /// Destroy, whose OnDestroy calls it again.
        /// </summary>
        private void Restore()
        {
            if (!_captured) return;
            if (_agent != null) { _agent.speed = _baseSpeed; _agent.angularSpeed = _baseAngularSpeed; _agent.acceleration = _baseAcceleration; }
            if (_animator != null) _animator.speed = _baseAnimatorSpeed;
            // Runs before _captured is cleared, while _time still holds the enemy clock it rebases
            // from.
            RebaseTimeSinceFields();
            RestoreVisualMarker();
            if (_trailRoot != null) { Destroy(_trailRoot); _trailRoot = null; _trail = null; }
            if (_trailMaterial != null) { Destroy(_trailMaterial); _trailMaterial = null; }
            _captured = false;
        }

        private void CreateTrail()
        {
            // Tries shaders in order. If none is found there is no trail, and _trailMaterial stays
            // null for Restore.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Standard");
            if (shader == null) return;
            // Queue 3000 is the transparent queue, so the additive trail draws after opaque
            // geometry.
            _trailMaterial = new Material(shader) { name = "SandevistanEnemyTrail", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3000 };

            // Use the enemy's own mesh bounds rather than its transform origin.
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            bool initializedBounds = false;
            Renderer mainRenderer = null;
            // Only active mesh and skinned mesh renderers count. The first becomes the anchor, and
            // their combined bounds give the trail's centre and height.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(false))
            {
                if (renderer == null || renderer is TrailRenderer) continue;
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                if (mainRenderer == null) mainRenderer = renderer;
                if (!initializedBounds) { bounds = renderer.bounds; initializedBounds = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            _trailAnchor = mainRenderer != null ? mainRenderer.transform : transform;
            _trailAnchorOffset = _trailAnchor.InverseTransformPoint(initializedBounds ? bounds.center : transform.position);

            // Trail size follows the enemy's height. Example: a 2-unit-tall enemy gets a 0.24
            // start width and a vertex every 0.08 units; with no renderer, height falls back to 1.
            float height = initializedBounds ? bounds.size.y : 1f;
            float baseWidth = Mathf.Max(0.001f, height * 0.12f);

            _trailRoot = new GameObject("SandevistanEnemyTrail");
            // Kept in world space with unit scale, so the enemy's hierarchy scale does not distort
            // the trail; Update repositions it.
            _trailRoot.transform.SetParent(null, false);
            _trailRoot.transform.localScale = Vector3.one;
            _trailRoot.transform.position = initializedBounds ? bounds.center : transform.position;
            _trail = _trailRoot.AddComponent<TrailRenderer>();
            _trail.sharedMaterial = _trailMaterial;
            _trail.alignment = LineAlignment.View;
            _trail.time = 0.45f;
            _trail.minVertexDistance = Mathf.Max(0.001f, height * 0.04f);
            _trail.startWidth = baseWidth;
            _trail.endWidth = 0f;
            _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trail.receiveShadows = false;
            // Not auto-destroyed; Restore destroys the trail object and its material explicitly.
            _trail.autodestruct = false;
            _trail.emitting = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.03f, 0.58f), 0f),
                    new GradientColorKey(new Color(0.62f, 0.04f, 1f), 0.52f),
                    new GradientColorKey(new Color(1f, 0.05f, 0.08f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.65f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            _trail.colorGradient = gradient;
        }

        /// <summary>
        /// Includes inactive renderers. Each material is copied, so materials shared with other
        /// enemies keep their colours. Null slots stay null in the replacement array.
        /// </summary>
        private void ApplyVisualMarker()
        {
            if (_visualApplied) return;
            Color tint = new Color(1f, 0.03f, 0.58f, 1f);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material[] originals = renderer.sharedMaterials;
                Material[] replacements = new Material[originals.Length];
                for (int i = 0; i < originals.Length; i++)
                {
                    Material source = originals[i];
                    if (source == null) continue;
                    Material boosted = new Material(source) { name = source.name + "_SandevistanEnemy", hideFlags = HideFlags.HideAndDontSave };
                    if (boosted.HasProperty("_Color")) boosted.SetColor("_Color", tint);
                    if (boosted.HasProperty("_BaseColor")) boosted.SetColor("_BaseColor", tint);
                    if (boosted.HasProperty("_EmissionColor"))
                    {
                        // Emission is set brighter than the tint, and the emission keyword is
                        // turned on so the shader uses it.
                        boosted.SetColor("_EmissionColor", tint * 1.8f);
                        boosted.EnableKeyword("_EMISSION");
                    }
                    replacements[i] = boosted;
                }
                _rendererVisuals.Add(new RendererVisualState { Renderer = renderer, OriginalMaterials = originals, BoostedMaterials = replacements });
                renderer.sharedMaterials = replacements;
            }
            _visualApplied = true;
        }

        /// <summary>
        /// A slot reverts only if it still holds this boost's copy, so materials other code
        /// assigned since then are kept. All copies are destroyed afterwards either way.
        /// </summary>
        private void RestoreVisualMarker()
        {
            if (!_visualApplied) return;
            foreach (RendererVisualState state in _rendererVisuals)
            {
                if (state.Renderer != null)
                {
                    Material[] current = state.Renderer.sharedMaterials;
                    for (int i = 0; i < current.Length; i++)
                        if (i < state.BoostedMaterials.Length && i < state.OriginalMaterials.Length && current[i] == state.BoostedMaterials[i])
                            current[i] = state.OriginalMaterials[i];
                    state.Renderer.sharedMaterials = current;
                }
                foreach (Material material in state.BoostedMaterials) if (material != null) Destroy(material);
            }
            _rendererVisuals.Clear();
            _visualApplied = false;
        }

        private void RebaseTimeSinceFields()
        {
            // Adding Time.time minus the enemy clock to every stamp keeps each stamp the same
            // distance from Time.time as it was from _time. Example: _time 100, Time.time 90,
            // stamp 98 (2 seconds ago) becomes 88, still 2 seconds ago.
            float delta = Time.time - _time;
            if (Mathf.Abs(delta) <= 0.0001f) return;
            foreach (Component component in GetComponents<Component>()) ShiftTimeSinceFields(component, delta);
        }

        /// <summary>
        /// Shifts every TimeSince field of the component by delta; the player's clocks use it too.
        /// </summary>
        internal static void ShiftTimeSinceFields(Component component, float delta)
        {
            // Walks from the concrete type up to MonoBehaviour, exclusive. DeclaredOnly visits
            // each declared field once, private ones included, and each shifted value is written
            // back with SetValue.
            for (Type t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.FieldType == typeof(TimeSince)) { TimeSince value = (TimeSince)field.GetValue(component); value.time += delta; field.SetValue(component, value); }
        }

        /// <summary>
        /// Finds the boost that owns an arbitrary object. A Component is looked up through its
        /// parents; otherwise the object's instance fields are scanned, base types included, for a
        /// Component whose parents carry a boost. The first match wins, fields that throw on read
        /// are skipped, and null is returned while the plugin is inactive.
        /// </summary>
        internal static SandevistanEnemyBoost BoostForExecutionInstance(object instance)
        {
            if (instance == null || !SandevistanPlugin.IsActive) return null;
            Component direct = instance as Component;
            if (direct != null) return direct.GetComponentInParent<SandevistanEnemyBoost>();
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsStatic) continue;
                    object value;
                    try { value = field.GetValue(instance); } catch (Exception) { continue; }
                    Component component = value as Component;
                    if (component == null) continue;
                    SandevistanEnemyBoost boost = component.GetComponentInParent<SandevistanEnemyBoost>();
                    if (boost != null) return boost;
                }
            }
            return null;
        }

        internal static float FactorFor(Component component)
        {
            // Returns 0, not Factor's neutral 1, when there is no boost or the plugin is inactive,
            // so no boost stays distinguishable from normal speed.
            if (component == null || !SandevistanPlugin.IsActive) return 0f;
            SandevistanEnemyBoost boost = component.GetComponentInParent<SandevistanEnemyBoost>();
            return boost != null ? boost.Factor : 0f;
        }

        internal static float RateFor(Component component)
        {
            if (component == null || !SandevistanPlugin.IsActive) return 0f;
            SandevistanEnemyBoost boost = component.GetComponentInParent<SandevistanEnemyBoost>();
            return boost != null ? boost.Rate : 0f;
        }

        internal static void DesignateEnemyOnSpawn(Enemy enemy)
        {
            if (enemy == null) return;
            SandevistanEnemyDesignation designation = enemy.GetComponent<SandevistanEnemyDesignation>();
            // The chance is rolled only when the designation is first added, so later calls keep
            // the same outcome for this enemy.
            if (designation == null)
            {
                designation = enemy.gameObject.AddComponent<SandevistanEnemyDesignation>();
                float roll = NextEntropyUnitInterval();
                // Rolls lie in [0,1), so chance 0.25 selects about a quarter of enemies, and a
                // chance of 0 never selects.
                designation.IsSandevistan = roll < Mathf.Clamp01(SandevistanPlugin.EnemySpawnChance);
                SandevistanPlugin.LogDebug($"Enemy Sandevistan spawn designation: {enemy.name} roll={roll:0.000000} chance={SandevistanPlugin.EnemySpawnChance:0.00} selected={designation.IsSandevistan}");
            }
            ApplyDesignatedBoost(enemy);
        }

        private static float NextEntropyUnitInterval()
        {
            SpawnEntropy.GetBytes(SpawnEntropyBytes);
            // Dividing a random 32-bit unsigned value by 2^32 maps it into [0,1).
            return (float)(BitConverter.ToUInt32(SpawnEntropyBytes, 0) / 4294967296.0);
        }

        internal static void ApplyDesignatedBoost(Enemy enemy)
        {
            // Nothing is added for dead or inactive enemies, while the feature is off, or when the
            // enemy already has a boost.
            if (!SandevistanPlugin.IsActive || !SandevistanPlugin.EnemySandevistanEnabled || enemy == null || !enemy.gameObject.activeInHierarchy || enemy.health <= 0f) return;
            SandevistanEnemyDesignation designation = enemy.GetComponent<SandevistanEnemyDesignation>();
            if (designation == null || !designation.IsSandevistan || enemy.GetComponent<SandevistanEnemyBoost>() != null) return;
            SandevistanEnemyBoost boost = enemy.gameObject.AddComponent<SandevistanEnemyBoost>();
            SandevistanPlugin.LogDebug($"Enemy Sandevistan: {enemy.name} factor={boost.Factor:0.00} agent={boost._agent != null} animator={boost._animator != null} rigidbodies={enemy.GetComponentsInChildren<Rigidbody>(true).Length} markedRenderers={boost._rendererVisuals.Count} persistentSpawnDesignation=True");
            SandevistanPlugin.LogInfo($"Sandevistan: designated enemy activates Sandevistan -> {enemy.name}");
        }

        internal static void RefreshDesignatedEnemies()
        {
            if (!SandevistanPlugin.IsActive) return;
            // Rescans every loaded Enemy. Enemies never given a designation are skipped, because
            // no roll happens here.
            foreach (Enemy enemy in UnityEngine.Object.FindObjectsOfType<Enemy>()) ApplyDesignatedBoost(enemy);
        }

        internal static SandevistanEnemyBoost FindNearestEnemyBoost(Vector3 position, float maxDistance)
        {
            SandevistanEnemyBoost best = null;
            // Squared distances avoid square roots. An enemy exactly at maxDistance still counts,
            // and on equal distances the later entry in Active wins.
            float bestDistance = maxDistance * maxDistance;
            foreach (SandevistanEnemyBoost boost in Active)
            {
                if (boost == null || boost.GetComponent<Enemy>() == null) continue;
                float distance = (boost.transform.position - position).sqrMagnitude;
                if (distance > bestDistance) continue;
                best = boost; bestDistance = distance;
            }
            return best;
        }

        internal static void ClearAll()
        {
            // Restore runs immediately because Destroy takes effect later. The later OnDestroy
            // then finds _captured false and only removes the entry from the already-cleared list.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                SandevistanEnemyBoost boost = Active[i];
                if (boost != null) { boost.Restore(); Destroy(boost); }
            }
            Active.Clear();
            CurrentBoost = null;
            CurrentFactor = 0f;
            CurrentRate = 0f;
        }
    }

    /// <summary>
    /// Persists the enemy spawn Sandevistan designation so
    /// ApplyDesignatedBoost can re-run without re-rolling the chance.
    /// </summary>
    internal sealed class SandevistanEnemyDesignation : MonoBehaviour
    {
        /// <summary>
        /// Set once when DesignateEnemyOnSpawn adds the component; ApplyDesignatedBoost adds a
        /// boost only when it is true.
        /// </summary>
        internal bool IsSandevistan;
    }
}
