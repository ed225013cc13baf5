/*
 * Adds a timed ability for the first local player, started by one of two keys. While it runs, the
 * player's body is sped up and its skills recharge faster. Enemies, enemy projectiles and the
 * teleporter charge are slowed, sounds are lowered and low-pass filtered, the world is tinted
 * while the hero is drawn clean, and coloured afterimages trail the hero. Update drives each frame
 * and hands the active state to the nested Harmony patches through static fields, so the patches
 * can scale the game's own timers. Each change first stores the value it replaces in a dictionary,
 * list, struct or helper object, and a matching restore step writes it back when the ability ends
 * or the run is gone. World slowdown only applies on the host or in single player, so other
 * clients get only the local effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace Sandevistan
{
    /// <summary>
    /// Registers the component as a BepInEx plugin. The high DefaultExecutionOrder value makes
    /// Unity run its Update and LateUpdate after scripts with a lower order, so the field-of-view
    /// write in LateUpdate comes after theirs.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(32000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Awake also uses the GUID as the Harmony instance id, so UnpatchSelf in OnDestroy removes
        /// only the patches this instance applied.
        /// </summary>
        private const string PluginGuid = "com.ror2mods.sandevistan";
        private const string PluginName = "Sandevistan";
        private const string PluginVersion = "1.8.7";
        /// <summary>
        /// Limit on stored afterimage entries. Each spawn adds one entry per visible skinned
        /// renderer, and each entry holds two GameObjects, so a model with many renderers reaches
        /// the limit sooner; once it is reached, the oldest entry is destroyed before a new one is
        /// added.
        /// </summary>
        private const int MaximumAfterimages = 160;
        /// <summary>
        /// Seconds after a successful skill use by the active body during which
        /// ReflectNearbyProjectiles may make its sweep.
        /// </summary>
        private const float ParryWindowSeconds = 0.2f;
        /// <summary>
        /// Radius in world units of the sphere around the player body that is searched for enemy
        /// projectiles.
        /// </summary>
        private const float ParryRadius = 3.5f;
        /// <summary>
        /// Colour ramp for afterimages: orange at spawn, then purple, then blue, then green at
        /// expiry. The 0.9 alpha is scaled further by the fade.
        /// </summary>
        private static readonly Color OrangeTrailColor = new Color(1.000f, 0.340f, 0.025f, 0.90f);
        private static readonly Color PurpleTrailColor = new Color(0.780f, 0.100f, 1.000f, 0.90f);
        private static readonly Color BlueTrailColor = new Color(0.080f, 0.430f, 1.000f, 0.90f);
        private static readonly Color GreenTrailColor = new Color(0.100f, 1.000f, 0.240f, 0.90f);
        /// <summary>
        /// These scales are read by the static Harmony patches. Awake seeds them from config, and
        /// TryActivate rewrites them on each activation.
        /// </summary>
        private static float _activeEnemyTimeScale = 0.1f;
        private static float _activeProjectileTimeScale = 0.25f;
        private static float _activeTeleporterTimeScale = 0.65f;
        /// <summary>
        /// True only while the ability runs on the host or in single player. Every world-slowing
        /// patch, UpdateEnemyEffects and ReflectNearbyProjectiles check it first.
        /// </summary>
        private static bool _worldEffectsActive;
        /// <summary>
        /// Static copy of the active body, because the nested skill patch is static and cannot
        /// reach _activeBody.
        /// </summary>
        private static CharacterBody _activePlayerBody;
        /// <summary>
        /// Unscaled time up to which a reflection sweep may run. Zero means the window is closed.
        /// </summary>
        private static float _parryWindowUntil;
        /// <summary>
        /// Read by OnGUI to label the timer, and reset by EndAbility.
        /// </summary>
        private static bool _enhancedMode;

        private Harmony _harmony;
        private ConfigEntry<KeyCode> _activationKey;
        private ConfigEntry<KeyCode> _enhancedActivationKey;
        private ConfigEntry<float> _duration;
        private ConfigEntry<float> _cooldown;
        private ConfigEntry<float> _soloPlayerMultiplier;
        private ConfigEntry<float> _skillCooldownMultiplier;
        private ConfigEntry<float> _fieldOfViewIncreasePercent;
        private ConfigEntry<float> _coopStatMultiplier;
        private ConfigEntry<float> _enemyTimeScale;
        private ConfigEntry<float> _projectileTimeScaleEntry;
        private ConfigEntry<float> _teleporterTimeScaleEntry;
        private ConfigEntry<float> _soundPitch;
        private ConfigEntry<float> _soundVolume;
        private ConfigEntry<float> _soundLowPassCutoff;
        private ConfigEntry<float> _afterimageInterval;
        private ConfigEntry<float> _afterimageLifetime;

        /// <summary>
        /// Kept in spawn order, so index 0 is always the oldest entry and is the one removed when
        /// the limit is hit.
        /// </summary>
        private readonly List<Afterimage> _afterimages = new List<Afterimage>();
        /// <summary>
        /// Original base stats of each slowed enemy. If a body already has an entry, it has been
        /// scaled once and is not scaled again.
        /// </summary>
        private readonly Dictionary<CharacterBody, EnemyBodyState> _enemyBodies = new Dictionary<CharacterBody, EnemyBodyState>();
        /// <summary>
        /// Animator speeds from before slowing. Each pass sets the speed from this stored value, so
        /// repeated passes never compound the slowdown.
        /// </summary>
        private readonly Dictionary<Animator, float> _enemyAnimators = new Dictionary<Animator, float>();
        /// <summary>
        /// Pitch and volume of each touched audio source from before the change, used by
        /// RestoreAudioEffects.
        /// </summary>
        private readonly Dictionary<AudioSource, AudioSourceState> _audioSources = new Dictionary<AudioSource, AudioSourceState>();
        /// <summary>
        /// Low-pass filter state per GameObject, including whether the filter was added here and
        /// must be destroyed later.
        /// </summary>
        private readonly Dictionary<GameObject, AudioFilterState> _audioFilters = new Dictionary<GameObject, AudioFilterState>();

        private bool _active;
        /// <summary>
        /// Decided at activation from the number of network users, and picks the solo or coop stat
        /// multiplier.
        /// </summary>
        private bool _soloActivation;
        private bool _loggedEnemyCountForActivation;
        /// <summary>
        /// _activeUntil and _cooldownUntil are unscaled times, so the game's time scale does not
        /// change the duration or the cooldown.
        /// </summary>
        private float _activeUntil;
        private float _cooldownUntil;
        private float _nextAfterimageAt;
        /// <summary>
        /// Next unscaled time at which UpdateEnemyEffectsCore may scan, limiting enemy scans to one
        /// every 0.1 s.
        /// </summary>
        private float _nextEnemyAudioUpdate;
        /// <summary>
        /// Next unscaled time at which UpdateAudioEffects may rescan all audio sources, also every
        /// 0.1 s.
        /// </summary>
        private float _nextAudioUpdate;
        private CharacterBody _activeBody;
        /// <summary>
        /// Holds the stat deltas added to the player body, so EndAbility can subtract exactly those
        /// amounts.
        /// </summary>
        private BodyStatChange _bodyStatChange;
        /// <summary>
        /// Null when the Standard shader could not be found, which turns off afterimage spawning.
        /// </summary>
        private Shader _afterimageShader;
        /// <summary>
        /// Camera from the rig that follows the player. It stays set after the ability ends while
        /// the field of view is still easing back.
        /// </summary>
        private Camera _worldCamera;
        private Camera _heroCamera;
        private GameObject _heroCameraObject;
        private GameObject _worldVisualVolumeObject;
        private PostProcessProfile _worldVisualProfile;
        private PostProcessLayer _postProcessLayer;
        /// <summary>
        /// Volume layer mask of the post-process layer from before the hero layer was added to it.
        /// </summary>
        private LayerMask _originalVolumeLayers;
        private bool _originalWorldCameraMaskSaved;
        private int _originalWorldCameraMask;
        private bool _visualEffectActive;
        /// <summary>
        /// While this is set, LateUpdate keeps running the camera update, even after the ability
        /// ends, until the field of view has eased back.
        /// </summary>
        private bool _originalWorldCameraFovSaved;
        private float _originalWorldCameraFov;
        /// <summary>
        /// Last field of view this code wrote. If the camera's value differs from it, something
        /// else changed the field of view in the meantime.
        /// </summary>
        private float _lastAppliedWorldCameraFov;
        /// <summary>
        /// Ranges from 0 (normal field of view) to 1 (full increase).
        /// </summary>
        private float _fieldOfViewBlend;
        private AudioListener _audioListener;
        /// <summary>
        /// Global listener volume from before the ability, saved once per activation so that
        /// repeated writes do not compound.
        /// </summary>
        private float _originalAudioListenerVolume;
        private bool _originalAudioListenerVolumeSaved;
        private bool _loggedMissingAudioListener;
        /// <summary>
        /// Free render layer that holds the hero during the effect. -1 means no layer is in use.
        /// </summary>
        private int _heroRenderLayer = -1;
        /// <summary>
        /// Original layers of the hero renderers, which ClearMaskedWorldVisual writes back.
        /// </summary>
        private readonly List<LayerState> _playerRenderLayers = new List<LayerState>();

        /// <summary>
        /// Binds each config entry by section, key, default value and description. It clamps the
        /// world scales, finds the afterimage shader, applies the patches and seeds the static
        /// scales.
        /// </summary>
        private void Awake()
        {
            _activationKey = Config.Bind(
                "General",
                "ActivationKey",
                KeyCode.V,
                "Клавиша активации.");
            _enhancedActivationKey = Config.Bind(
                "General",
                "EnhancedActivationKey",
                KeyCode.B,
                "Клавиша активации режима с тройным замедлением.");
            _duration = Config.Bind(
                "General",
                "DurationSeconds",
                6f,
                "Длительность способности в реальном времени.");
            _cooldown = Config.Bind(
                "General",
                "CooldownSeconds",
                5f,
                "Перезарядка после окончания способности.");
            _soloPlayerMultiplier = Config.Bind(
                "Singleplayer",
                "PlayerSpeedMultiplier",
                1.15f,
                "Скорость движения и атаки локального игрока относительно обычного времени.");
            _skillCooldownMultiplier = Config.Bind(
                "General",
                "SkillCooldownMultiplier",
                2f,
                "Скорость перезарядки навыков локального игрока во время способности.");
            _fieldOfViewIncreasePercent = Config.Bind(
                "General",
                "FieldOfViewIncreasePercent",
                20f,
                "Увеличение поля зрения локальной камеры во время способности.");
            _coopStatMultiplier = Config.Bind(
                "Coop",
                "LocalStatMultiplier",
                1.15f,
                "Множитель скорости движения и атаки локального игрока в кооперативе.");
            _enemyTimeScale = Config.Bind(
                "World",
                "EnemyTimeScale",
                0.1f,
                "Множитель скорости состояний и движения врагов.");

            _projectileTimeScaleEntry = Config.Bind(
                "World",
                "EnemyProjectileTimeScale",
                0.25f,
                "Множитель скорости вражеских снарядов и ракет.");
            _teleporterTimeScaleEntry = Config.Bind(
                "World",
                "TeleporterChargeTimeScale",
                0.65f,
                "Множитель скорости зарядки телепорта.");
            _soundPitch = Config.Bind(
                "Audio",
                "GlobalSoundPitch",
                0.82f,
                "Множитель высоты Unity AudioSource во время способности.");
            _soundVolume = Config.Bind(
                "Audio",
                "GlobalSoundVolume",
                0.7f,
                "Множитель громкости Unity AudioSource во время способности.");
            _soundLowPassCutoff = Config.Bind(
                "Audio",
                "LowPassCutoffFrequency",
                1400f,
                "Частота среза общего фильтра низких частот во время способности.");
            _afterimageInterval = Config.Bind(
                "Visuals",
                "AfterimageIntervalSeconds",
                0.04f,
                "Интервал создания визуального следа.");
            _afterimageLifetime = Config.Bind(
                "Visuals",
                "AfterimageLifetimeSeconds",
                1.25f,
                "Время жизни одного силуэта.");
            // Clamps the three world scales to 0.1–1 and writes them back to config. A value of 0
            // becomes 0.1 and 2 becomes 1. Only the enhanced mode in TryActivate can go below 0.1.
            _enemyTimeScale.Value = Mathf.Clamp(_enemyTimeScale.Value, 0.1f, 1f);
            _projectileTimeScaleEntry.Value = Mathf.Clamp(_projectileTimeScaleEntry.Value, 0.1f, 1f);
            _teleporterTimeScaleEntry.Value = Mathf.Clamp(_teleporterTimeScaleEntry.Value, 0.1f, 1f);
            // If this lookup returns null, SpawnAfterimages returns early, so the ability still
            // works but draws no trail.
            _afterimageShader = Shader.Find("Standard");
            if (_afterimageShader == null)
            {
                Logger.LogError("Не найден шейдер Standard; цветные силуэты отключены.");
            }

            // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
            // patch classes below.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            // Until the first activation the patches are gated by _worldEffectsActive, so these
            // seeded values only matter once world effects start.
            _activeEnemyTimeScale = _enemyTimeScale.Value;
            _activeProjectileTimeScale = _projectileTimeScaleEntry.Value;
            _activeTeleporterTimeScale = _teleporterTimeScaleEntry.Value;
            Logger.LogInfo("Sandevistan загружен. Клавиша активации: " + _activationKey.Value);
        }

        /// <summary>
        /// The three effect updates run every frame before any early return. When their flags drop,
        /// they restore the state they changed.
        /// </summary>
        private void Update()
        {
            UpdateAfterimages();
            UpdateEnemyEffects();
            UpdateAudioEffects();

            // Outside a run, the ability ends without a cooldown and any pending cooldown is
            // cleared, so the next run starts ready.
            if (Run.instance == null)
            {
                if (_active)
                {
                    EndAbility(false);
                }
                _worldEffectsActive = false;
                _cooldownUntil = 0f;
                return;
            }

            if (_active)
            {
                // Ends with a cooldown if the body is gone or dead, if it is no longer the first
                // local user's body, for example after a respawn or a body swap, or if the time
                // has run out.
                if (_activeBody == null
                    || _activeBody.healthComponent == null
                    || !_activeBody.healthComponent.alive
                    || LocalUserManager.GetFirstLocalUser()?.cachedBody != _activeBody
                    || Time.unscaledTime >= _activeUntil)
                {
                    EndAbility(true);
                    return;
                }

                // The spawn interval has a floor of 0.01 s, so at most about 100 spawns per
                // second. The default of 0.04 s gives 25 spawns per second.
                if (Time.unscaledTime >= _nextAfterimageAt)
                {
                    SpawnAfterimages(_activeBody);
                    _nextAfterimageAt = Time.unscaledTime + Mathf.Max(0.01f, _afterimageInterval.Value);
                }
                AdvanceLocalSkillCooldowns();
                ReflectNearbyProjectiles();
                return;
            }

            // Keys are only read while the ability is inactive and off cooldown. If both keys go
            // down in the same frame, the normal key wins.
            if (Input.GetKeyDown(_activationKey.Value) && Time.unscaledTime >= _cooldownUntil)
            {
                TryActivate(false);
            }
            else if (Input.GetKeyDown(_enhancedActivationKey.Value) && Time.unscaledTime >= _cooldownUntil)
            {
                TryActivate(true);
            }
        }

        /// <summary>
        /// The camera update keeps running after the ability ends while a saved field of view
        /// remains, so the widened view eases back rather than snapping.
        /// </summary>
        private void LateUpdate()
        {
            if (_active || _originalWorldCameraFovSaved)
            {
                UpdateHeroOverlayCamera();
            }
        }

        /// <summary>
        /// Does nothing unless the first local user has a living cached body. It then records the
        /// body, applies the stat boost, sets up visuals and picks the world scales for this mode.
        /// </summary>
        private void TryActivate(bool enhancedMode)
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = user?.cachedBody;
            if (body == null || body.healthComponent == null || !body.healthComponent.alive)
            {
                return;
            }

            // A host with one client gives a count of 2, which is not solo. That case uses the
            // coop multiplier and slows the world only if this machine is the server.
            int playerCount = NetworkUser.readOnlyInstancesList.Count;
            _soloActivation = playerCount <= 1;
            _activeBody = body;
            _activePlayerBody = body;
            _enhancedMode = enhancedMode;
            _parryWindowUntil = 0f;

            // The multiplier is floored at 1, so a config value of 0.8 acts as 1 and cannot slow
            // the player.
            float multiplier = _soloActivation
                ? Mathf.Max(1f, _soloPlayerMultiplier.Value)
                : Mathf.Max(1f, _coopStatMultiplier.Value);
            // The deltas are computed from the body's current base stats at construction, before
            // Apply adds them.
            _bodyStatChange = new BodyStatChange(body, multiplier);
            _bodyStatChange.Apply();

            // Active before the visual is set up, so its first camera update eases the field of view up.
            _active = true;
            CreateMaskedWorldVisual(body);

            // Enhanced mode divides each scale by three, with a floor of 0.01. The enemy scale of
            // 0.1 becomes about 0.033, and the projectile scale of 0.25 becomes about 0.083.
            float enhancedMultiplier = enhancedMode ? 1f / 3f : 1f;
            _activeEnemyTimeScale = Mathf.Max(0.01f, _enemyTimeScale.Value * enhancedMultiplier);
            _activeProjectileTimeScale = Mathf.Max(0.01f, _projectileTimeScaleEntry.Value * enhancedMultiplier);
            _activeTeleporterTimeScale = Mathf.Max(0.01f, _teleporterTimeScaleEntry.Value * enhancedMultiplier);
            // A coop client that is not the server gets only the stat boost, skill recharge,
            // visuals and audio. Enemies, projectiles and the teleporter are left alone.
            _worldEffectsActive = NetworkServer.active || _soloActivation;

            // Lets UpdateEnemyEffectsCore log the enemy count once for this activation.
            _loggedEnemyCountForActivation = false;
            // Duration has a floor of 0.1 s of unscaled time. The first afterimage spawns on the
            // next active frame.
            _activeUntil = Time.unscaledTime + Mathf.Max(0.1f, _duration.Value);
            _nextAfterimageAt = Time.unscaledTime;
            Logger.LogInfo(_worldEffectsActive
                ? (enhancedMode ? "Усиленный Сандвистан x3 активирован. " : "Сандвистан активирован. ") + "Выборочное замедление мира включено. Скорость врагов: " + _activeEnemyTimeScale.ToString("0.00") + "."
                : "Сандвистан активирован: только локальное усиление игрока. Для замедления мира нужно быть хостом.");
        }

        /// <summary>
        /// Stats are restored first. Then the static flags are cleared so the patches stop scaling,
        /// and then the visual, enemy and audio changes are undone. Passing false means an abrupt
        /// end: no cooldown is set, and the field of view snaps back at once.
        /// </summary>
        private void EndAbility(bool startCooldown)
        {
            if (_bodyStatChange != null)
            {
                _bodyStatChange.Restore();
                _bodyStatChange = null;
            }

            _worldEffectsActive = false;
            _activePlayerBody = null;
            _parryWindowUntil = 0f;
            _enhancedMode = false;
            // A normal end passes false, which leaves the saved field of view in place so
            // LateUpdate can ease it back.
            ClearMaskedWorldVisual(!startCooldown);
            RestoreEnemyEffects();
            RestoreAudioEffects();

            _active = false;
            _activeBody = null;
            ClearAfterimages();
            if (startCooldown)
            {
                // The cooldown counts from the end of the ability. A negative config value acts as
                // 0.
                _cooldownUntil = Time.unscaledTime + Mathf.Max(0f, _cooldown.Value);
            }
        }

        /// <summary>
        /// Adds extra recharge time to each recharging skill of the active body, on top of the
        /// game's own progress.
        /// </summary>
        private void AdvanceLocalSkillCooldowns()
        {
            SkillLocator skillLocator = _activeBody != null ? _activeBody.skillLocator : null;
            GenericSkill[] skills = skillLocator != null ? skillLocator.AllSkills : null;
            if (skills == null)
            {
                return;
            }

            // With a multiplier of 2 at 60 fps, each frame adds 1/60 × 1 ≈ 0.0167 s, so
            // stopwatches advance at double speed. A multiplier of 1 or less gives 0, and the
            // method returns.
            float extraSeconds = Time.unscaledDeltaTime * Mathf.Max(0f, _skillCooldownMultiplier.Value - 1f);
            if (extraSeconds <= 0f)
            {
                return;
            }

            foreach (GenericSkill skill in skills)
            {
                // Skips skills whose cooldown is blocked and skills whose stock is already full.
                if (skill == null || skill.isCooldownBlocked || skill.stock >= skill.maxStock)
                {
                    continue;
                }

                float rechargeInterval = skill.GetFinalRechargeInterval();
                // Clamped to the recharge interval, so the stopwatch is never pushed past one full
                // charge.
                skill.rechargeStopwatch = Mathf.Min(rechargeInterval, skill.rechargeStopwatch + extraSeconds);
            }
        }

        /// <summary>
        /// Runs every active frame but only does work inside the parry window, with world effects
        /// on and the server active. It turns nearby enemy projectiles toward the nearest enemy and
        /// makes them the player's.
        /// </summary>
        private void ReflectNearbyProjectiles()
        {
            if (!_active
                || !_worldEffectsActive
                || _activeBody == null
                || Time.unscaledTime > _parryWindowUntil
                || !NetworkServer.active)
            {
                return;
            }

            // Matches all layers (~0) and includes trigger colliders, so projectiles whose
            // colliders are triggers are also found.
            Collider[] hits = Physics.OverlapSphere(
                _activeBody.transform.position,
                ParryRadius,
                ~0,
                QueryTriggerInteraction.Collide);
            // A projectile with several colliders is hit more than once. Add returns false on the
            // repeats, so each projectile is handled once.
            HashSet<RoR2.Projectile.ProjectileController> reflected = new HashSet<RoR2.Projectile.ProjectileController>();
            foreach (Collider hit in hits)
            {
                if (hit == null)
                {
                    continue;
                }
                RoR2.Projectile.ProjectileController projectile = hit.GetComponentInParent<RoR2.Projectile.ProjectileController>();
                if (projectile == null || !IsEnemyProjectile(projectile) || !reflected.Add(projectile) || projectile.teamFilter == null)
                {
                    continue;
                }

                Vector3 projectilePosition = projectile.transform.position;
                // Aims at the nearest living enemy. If there is no enemy, or the target sits on
                // the projectile, it reverses the current velocity, or else the facing direction.
                Transform target = FindNearestEnemyTransform(projectilePosition);
                Vector3 direction = target != null
                    ? target.position - projectilePosition
                    : Vector3.zero;
                Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
                if (rigidbody == null)
                {
                    rigidbody = projectile.GetComponentInChildren<Rigidbody>();
                }
                float speed = rigidbody != null ? rigidbody.velocity.magnitude : 0f;
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = rigidbody != null && rigidbody.velocity.sqrMagnitude > 0.001f
                        ? -rigidbody.velocity.normalized
                        : -projectile.transform.forward;
                }
                direction.Normalize();

                // After the team is switched to Player, IsEnemyProjectile returns false, so the
                // projectile slow-down patches stop acting on this projectile.
                projectile.transform.forward = direction;
                projectile.owner = _activeBody.gameObject;
                projectile.Networkowner = _activeBody.gameObject;
                projectile.teamFilter.teamIndex = TeamIndex.Player;

                // Speed is divided back out of the slow scale. With a scale of 0.25, a body speed
                // of 15 and desiredForwardSpeed of 20, speed = max(15, 5) = 15, restored = 60, and
                // the new speed is 60. It has a floor of 10.
                RoR2.Projectile.ProjectileSimple simple = projectile.GetComponent<RoR2.Projectile.ProjectileSimple>();
                if (simple != null)
                {
                    speed = Mathf.Max(speed, simple.desiredForwardSpeed * Mathf.Max(0.01f, _activeProjectileTimeScale));
                    float restoredSpeed = speed / Mathf.Max(0.01f, _activeProjectileTimeScale);
                    simple.desiredForwardSpeed = Mathf.Max(restoredSpeed, 10f);
                    if (rigidbody != null)
                    {
                        rigidbody.velocity = direction * simple.desiredForwardSpeed;
                    }
                }
                else if (rigidbody != null)
                {
                    // Projectiles without ProjectileSimple keep their current speed, with a floor
                    // of 10.
                    rigidbody.velocity = direction * Mathf.Max(speed, 10f);
                }

                // A homing missile has its private targetComponent read through Traverse and
                // pointed at the chosen enemy. This is skipped when no enemy was found.
                RoR2.Projectile.MissileController missile = projectile.GetComponent<RoR2.Projectile.MissileController>();
                if (missile != null && target != null)
                {
                    RoR2.Projectile.ProjectileTargetComponent targetComponent =
                        Traverse.Create(missile).Field("targetComponent").GetValue<RoR2.Projectile.ProjectileTargetComponent>();
                    if (targetComponent != null)
                    {
                        targetComponent.target = target;
                    }
                }
            }
            if (reflected.Count > 0)
            {
                Logger.LogInfo("Сандвистан: отражено снарядов: " + reflected.Count + ".");
            }
            // The window is closed after a single sweep, whether or not anything was reflected.
            // Each successful skill use therefore gives one sweep, made on the first frame it is
            // checked.
            _parryWindowUntil = 0f;
        }

        /// <summary>
        /// Linear scan over all character bodies, keeping the living Monster-team body with the
        /// smallest squared distance to the core position. Returns null when there is none.
        /// </summary>
        private static Transform FindNearestEnemyTransform(Vector3 origin)
        {
            CharacterBody nearest = null;
            float nearestSqrMagnitude = float.MaxValue;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (candidate == null
                    || !IsEnemy(candidate)
                    || candidate.healthComponent == null
                    || !candidate.healthComponent.alive)
                {
                    continue;
                }

                float distance = (candidate.corePosition - origin).sqrMagnitude;
                if (distance < nearestSqrMagnitude)
                {
                    nearestSqrMagnitude = distance;
                    nearest = candidate;
                }
            }

            return nearest != null ? nearest.coreTransform : null;
        }

        /// <summary>
        /// Called every frame. When world effects are off it restores, which does nothing once the
        /// dictionaries are empty.
        /// </summary>
        private void UpdateEnemyEffects()
        {
            if (!_worldEffectsActive)
            {
                RestoreEnemyEffects();
                return;
            }

            UpdateEnemyEffectsCore();
        }

        /// <summary>
        /// Finds the camera rig that follows the body and saves the field of view. It then moves
        /// the hero renderers to a free layer, hides that layer from the world camera, adds a
        /// global post-process volume for the world, and adds an overlay camera that draws only the
        /// hero.
        /// </summary>
        private void CreateMaskedWorldVisual(CharacterBody body)
        {
            CameraRigController rigController = null;
            foreach (CameraRigController candidate in CameraRigController.readOnlyInstancesList)
            {
                if (candidate != null && candidate.targetBody == body)
                {
                    rigController = candidate;
                    break;
                }
            }
            Transform modelTransform = body != null && body.modelLocator != null
                ? body.modelLocator.modelTransform
                : null;
            // Without a rig camera or a model, nothing is saved, so this activation has no
            // field-of-view change or tint.
            if (rigController == null || rigController.sceneCam == null || modelTransform == null)
            {
                Logger.LogWarning("Сандвистан: маскированный экранный эффект недоступен — не найдена камера или модель игрока.");
                return;
            }

            // The field of view is saved before the post-process checks, so the widening still
            // works when the tint cannot be set up.
            _worldCamera = rigController.sceneCam;

            _originalWorldCameraFov = _worldCamera.fieldOfView;
            _lastAppliedWorldCameraFov = _originalWorldCameraFov;
            _fieldOfViewBlend = 0f;
            _originalWorldCameraFovSaved = true;

            PostProcessLayer sourceLayer = _worldCamera.GetComponent<PostProcessLayer>();
            if (sourceLayer == null || !sourceLayer.enabled)
            {
                Logger.LogWarning("Сандвистан: экранный эффект отключён, так как на камере игрока нет активного PostProcessLayer.");
                return;
            }

            // Without a free layer the hero could not be separated from the world, so the tint is
            // skipped.
            int heroLayer = FindUnusedRenderLayer();
            if (heroLayer < 0)
            {
                Logger.LogWarning("Сандвистан: не найден свободный слой для чистого рендеринга модели игрока; экранный эффект отключён.");
                return;
            }

            _postProcessLayer = sourceLayer;
            _originalVolumeLayers = sourceLayer.volumeLayer;
            _heroRenderLayer = heroLayer;

            // The culling mask is saved before the hero layer bit is cleared from it, so
            // ClearMaskedWorldVisual can restore it.
            _originalWorldCameraMask = _worldCamera.cullingMask;
            _originalWorldCameraMaskSaved = true;

            // Includes inactive renderers, so parts enabled later during the ability are also on
            // the hero layer. Each original layer is recorded before it is overwritten.
            Renderer[] heroRenderers = modelTransform.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer heroRenderer in heroRenderers)
            {
                if (heroRenderer == null)
                {
                    continue;
                }

                _playerRenderLayers.Add(new LayerState(heroRenderer.gameObject, heroRenderer.gameObject.layer));
                heroRenderer.gameObject.layer = _heroRenderLayer;
            }

            // The world camera stops drawing the hero layer. The post-process layer also listens
            // to that layer, so the volume object placed on it grades the world camera's image.
            _worldCamera.cullingMask &= ~(1 << _heroRenderLayer);
            sourceLayer.volumeLayer = new LayerMask { value = sourceLayer.volumeLayer.value | (1 << _heroRenderLayer) };

            // The profile is created at runtime and owned here, and ClearMaskedWorldVisual
            // destroys it. Each setting needs overrideState set, or the value is not applied.
            _worldVisualProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
            ColorGrading grading = _worldVisualProfile.AddSettings<ColorGrading>();
            grading.colorFilter.overrideState = true;
            grading.colorFilter.value = new Color(0.94f, 1.000f, 0.78f, 1f);
            grading.saturation.overrideState = true;
            grading.saturation.value = -2f;
            grading.postExposure.overrideState = true;
            grading.postExposure.value = 0.45f;

            Vignette vignette = _worldVisualProfile.AddSettings<Vignette>();
            vignette.active = true;
            vignette.intensity.overrideState = true;
            vignette.intensity.value = 0.14f;
            vignette.smoothness.overrideState = true;
            vignette.smoothness.value = 0.8f;
            vignette.roundness.overrideState = true;
            vignette.roundness.value = 1f;
            vignette.color.overrideState = true;
            vignette.color.value = new Color(0.035f, 0.075f, 0.005f, 1f);

            MotionBlur motionBlur = _worldVisualProfile.AddSettings<MotionBlur>();
            motionBlur.shutterAngle.overrideState = true;
            motionBlur.shutterAngle.value = 150f;
            motionBlur.sampleCount.overrideState = true;
            motionBlur.sampleCount.value = 12;

            // The volume is global, with priority 1000 and full weight, so it ranks above volumes
            // of lower priority. It sits on the hero layer, so only post-process layers that
            // include that layer pick it up.
            _worldVisualVolumeObject = new GameObject("SandevistanWorldPostProcess");
            _worldVisualVolumeObject.layer = _heroRenderLayer;
            PostProcessVolume volume = _worldVisualVolumeObject.AddComponent<PostProcessVolume>();
            volume.isGlobal = true;
            volume.priority = 1000f;
            volume.weight = 1f;
            volume.sharedProfile = _worldVisualProfile;
            volume.targetLayer = _postProcessLayer;

            // The overlay camera renders only the hero layer, after the world camera (depth +0.1),
            // without clearing, so the hero is drawn over the graded image. It gets no
            // PostProcessLayer, so the hero is not tinted.
            _heroCameraObject = new GameObject("SandevistanHeroOverlayCamera");
            _heroCamera = _heroCameraObject.AddComponent<Camera>();
            _heroCamera.CopyFrom(_worldCamera);
            _heroCamera.clearFlags = CameraClearFlags.Nothing;
            _heroCamera.cullingMask = 1 << _heroRenderLayer;
            _heroCamera.depth = _worldCamera.depth + 0.1f;
            _heroCamera.useOcclusionCulling = false;
            _heroCamera.allowMSAA = false;
            _heroCamera.targetTexture = _worldCamera.targetTexture;

            _visualEffectActive = true;
            // Syncs the overlay camera at once, so it matches the world camera on the first frame.
            UpdateHeroOverlayCamera();
            Logger.LogInfo("Сандвистан: жёлто-лаймовая тонировка и размытие мира включены; герой рендерится чистым проходом.");
        }

        /// <summary>
        /// Marks the layers used by enabled renderers on active objects, then returns the highest
        /// unmarked layer from 31 down to 8, or -1. A layer used only by disabled or inactive
        /// renderers counts as free.
        /// </summary>
        private int FindUnusedRenderLayer()
        {
            bool[] usedLayers = new bool[32];
            Renderer[] renderers = FindObjectsOfType<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                {
                    usedLayers[renderer.gameObject.layer] = true;
                }
            }

            for (int layer = 31; layer >= 8; layer--)
            {
                if (!usedLayers[layer])
                {
                    return layer;
                }
            }

            return -1;
        }

        /// <summary>
        /// Eases the world camera's field of view toward the target and, while the visual is
        /// active, copies the world camera's pose and projection onto the overlay camera.
        /// </summary>
        private void UpdateHeroOverlayCamera()
        {
            if (_worldCamera == null)
            {
                return;
            }

            if (_originalWorldCameraFovSaved)
            {
                float currentWorldFov = _worldCamera.fieldOfView;
                // If the camera's field of view differs from the last value written here,
                // something else set it, so that value becomes the new base.
                if (!Mathf.Approximately(currentWorldFov, _lastAppliedWorldCameraFov))
                {
                    _originalWorldCameraFov = currentWorldFov;
                }

                // The blend moves at 1/0.3 per second, so it takes 0.3 s to go fully in or out.
                // With a base of 60° and 20%, the view is 66° at blend 0.5 and 72° at blend 1.
                _fieldOfViewBlend = Mathf.MoveTowards(
                    _fieldOfViewBlend,
                    _active ? 1f : 0f,
                    Time.unscaledDeltaTime / 0.3f);
                // The percent is clamped to 0–20, so 35 acts as 20 and a negative value gives no
                // change.
                float fieldOfViewIncrease = Mathf.Clamp(
                    _fieldOfViewIncreasePercent.Value,
                    0f,
                    20f) * 0.01f;
                float targetFovMultiplier = 1f + fieldOfViewIncrease;
                _lastAppliedWorldCameraFov = _originalWorldCameraFov
                    * (1f + (targetFovMultiplier - 1f) * _fieldOfViewBlend);
                _worldCamera.fieldOfView = _lastAppliedWorldCameraFov;
                // Once fully eased out after the end, the exact original value is written and the
                // saved flag is cleared. The camera reference is dropped only if no visual still
                // needs it.
                if (!_active && _fieldOfViewBlend <= 0f)
                {
                    _worldCamera.fieldOfView = _originalWorldCameraFov;
                    _lastAppliedWorldCameraFov = _originalWorldCameraFov;
                    _originalWorldCameraFovSaved = false;
                    if (!_visualEffectActive)
                    {
                        _worldCamera = null;
                    }
                }
            }

            // Only the field-of-view work above runs without an overlay camera.
            if (!_visualEffectActive || _heroCamera == null)
            {
                return;
            }

            Transform source = _worldCamera.transform;
            _heroCamera.transform.SetPositionAndRotation(source.position, source.rotation);
            _heroCamera.fieldOfView = _worldCamera.fieldOfView;
            _heroCamera.orthographic = _worldCamera.orthographic;
            _heroCamera.orthographicSize = _worldCamera.orthographicSize;
            _heroCamera.aspect = _worldCamera.aspect;
            _heroCamera.nearClipPlane = _worldCamera.nearClipPlane;
            _heroCamera.farClipPlane = _worldCamera.farClipPlane;
            _heroCamera.rect = _worldCamera.rect;
            _heroCamera.targetDisplay = _worldCamera.targetDisplay;
            _heroCamera.targetTexture = _worldCamera.targetTexture;
            // The matrices are copied as well, so the overlay camera matches the world camera's
            // view and projection exactly.
            _heroCamera.projectionMatrix = _worldCamera.projectionMatrix;
            _heroCamera.worldToCameraMatrix = _worldCamera.worldToCameraMatrix;
            _heroCamera.depth = _worldCamera.depth + 0.1f;
        }

        /// <summary>
        /// Undoes CreateMaskedWorldVisual: restores the mask, the volume layers and the renderer
        /// layers, and destroys the created objects. With restoreFovImmediately false, the
        /// field-of-view state is kept so LateUpdate can finish easing it back.
        /// </summary>
        private void ClearMaskedWorldVisual(bool restoreFovImmediately)
        {
            if (restoreFovImmediately && _originalWorldCameraFovSaved && _worldCamera != null)
            {
                _worldCamera.fieldOfView = _originalWorldCameraFov;
                _originalWorldCameraFovSaved = false;
            }

            // The mask and volume layers are restored while the references are still set, because
            // both are cleared further down.
            if (_originalWorldCameraMaskSaved && _worldCamera != null)
            {
                _worldCamera.cullingMask = _originalWorldCameraMask;
            }
            if (_postProcessLayer != null)
            {
                _postProcessLayer.volumeLayer = _originalVolumeLayers;
            }
            // Renderers destroyed during the ability are skipped. Their stored layer is simply
            // dropped.
            foreach (LayerState layerState in _playerRenderLayers)
            {
                if (layerState.GameObject != null)
                {
                    layerState.GameObject.layer = layerState.Layer;
                }
            }
            _playerRenderLayers.Clear();

            _visualEffectActive = false;
            if (_heroCameraObject != null)
            {
                Destroy(_heroCameraObject);
            }
            if (_worldVisualVolumeObject != null)
            {
                Destroy(_worldVisualVolumeObject);
            }
            if (_worldVisualProfile != null)
            {
                Destroy(_worldVisualProfile);
            }

            _heroCamera = null;
            _heroCameraObject = null;
            // The world camera reference is kept while the field of view is still easing back,
            // because UpdateHeroOverlayCamera needs it.
            if (restoreFovImmediately || !_originalWorldCameraFovSaved)
            {
                _worldCamera = null;
            }
            _postProcessLayer = null;
            _worldVisualVolumeObject = null;
            _worldVisualProfile = null;
            _originalWorldCameraMaskSaved = false;
            if (restoreFovImmediately)
            {
                _originalWorldCameraFovSaved = false;
            }
            _heroRenderLayer = -1;
        }

        /// <summary>
        /// Runs at most every 0.1 s. Each new Monster-team body is recorded and scaled once: a base
        /// move speed of 7 with a scale of 0.1 becomes 0.7, and RecalculateStats applies it.
        /// Animators are then set from their stored speeds.
        /// </summary>
        private void UpdateEnemyEffectsCore()
        {
            if (Time.unscaledTime < _nextEnemyAudioUpdate)
            {
                return;
            }
            _nextEnemyAudioUpdate = Time.unscaledTime + 0.1f;

            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || !IsEnemy(body))
                {
                    continue;
                }

                if (!_enemyBodies.ContainsKey(body))
                {
                    // The scale is captured when the body is first seen, and that body is not
                    // rescaled later in the same activation.
                    float appliedTimeScale = _activeEnemyTimeScale;
                    _enemyBodies.Add(body, new EnemyBodyState(
                        body.baseMoveSpeed,
                        body.baseAttackSpeed,
                        body.baseAcceleration));
                    body.baseMoveSpeed *= appliedTimeScale;
                    body.baseAttackSpeed *= appliedTimeScale;
                    body.baseAcceleration *= appliedTimeScale;
                    body.RecalculateStats();
                }

                if (body.modelLocator == null || body.modelLocator.modelTransform == null)
                {
                    continue;
                }

                // Includes inactive animators, so parts enabled later are also slowed.
                foreach (Animator animator in body.modelLocator.modelTransform.GetComponentsInChildren<Animator>(true))
                {
                    if (animator == null)
                    {
                        continue;
                    }

                    float baseSpeed;
                    if (!_enemyAnimators.TryGetValue(animator, out baseSpeed))
                    {
                        baseSpeed = animator.speed;
                        _enemyAnimators.Add(animator, baseSpeed);
                    }

                    animator.speed = baseSpeed * _activeEnemyTimeScale;
                }
            }
            if (!_loggedEnemyCountForActivation)
            {
                Logger.LogInfo("Sandevistan: обнаружено врагов для замедления: " + _enemyBodies.Count + ".");
                _loggedEnemyCountForActivation = true;
            }

            // A destroyed Unity object compares equal to null, but its reference stays in the
            // dictionary. Stale keys are gathered first and removed after the loop, because a
            // dictionary cannot be changed while it is being enumerated.
            List<CharacterBody> destroyedBodies = null;
            foreach (KeyValuePair<CharacterBody, EnemyBodyState> pair in _enemyBodies)
            {
                if (pair.Key == null)
                {
                    if (destroyedBodies == null)
                    {
                        destroyedBodies = new List<CharacterBody>();
                    }
                    destroyedBodies.Add(pair.Key);
                }
            }
            if (destroyedBodies != null)
            {
                foreach (CharacterBody body in destroyedBodies)
                {
                    _enemyBodies.Remove(body);
                }
            }

            List<Animator> destroyedAnimators = null;
            foreach (KeyValuePair<Animator, float> pair in _enemyAnimators)
            {
                if (pair.Key == null)
                {
                    if (destroyedAnimators == null)
                    {
                        destroyedAnimators = new List<Animator>();
                    }
                    destroyedAnimators.Add(pair.Key);
                }
            }
            if (destroyedAnimators != null)
            {
                foreach (Animator animator in destroyedAnimators)
                {
                    _enemyAnimators.Remove(animator);
                }
            }
        }

        /// <summary>
        /// Writes the stored originals back rather than dividing by the scale, so the result does
        /// not depend on which scale was used. Bodies and animators destroyed meanwhile are
        /// skipped.
        /// </summary>
        private void RestoreEnemyEffects()
        {
            foreach (KeyValuePair<CharacterBody, EnemyBodyState> pair in _enemyBodies)
            {
                if (pair.Key == null)
                {
                    continue;
                }

                pair.Key.baseMoveSpeed = pair.Value.BaseMoveSpeed;
                pair.Key.baseAttackSpeed = pair.Value.BaseAttackSpeed;
                pair.Key.baseAcceleration = pair.Value.BaseAcceleration;
                pair.Key.RecalculateStats();
            }

            _enemyBodies.Clear();

            foreach (KeyValuePair<Animator, float> pair in _enemyAnimators)
            {
                if (pair.Key != null)
                {
                    pair.Key.speed = pair.Value;
                }
            }

            _enemyAnimators.Clear();
        }

        /// <summary>
        /// Outside the ability it restores every frame. While active, it rescans every 0.1 s for
        /// all audio sources, including inactive ones, so sounds created during the ability are
        /// also caught.
        /// </summary>
        private void UpdateAudioEffects()
        {
            if (!_active)
            {
                RestoreAudioEffects();
                return;
            }

            if (Time.unscaledTime < _nextAudioUpdate)
            {
                return;
            }
            _nextAudioUpdate = Time.unscaledTime + 0.1f;

            AudioSource[] sources = FindObjectsOfType<AudioSource>(true);
            foreach (AudioSource source in sources)
            {
                if (source == null)
                {
                    continue;
                }

                AudioSourceState state;
                // A source's original pitch and volume are captured only on first sight, so
                // repeated passes scale from the same base.
                if (!_audioSources.TryGetValue(source, out state))
                {
                    state = new AudioSourceState(source.pitch, source.volume);
                    _audioSources.Add(source, state);
                }

                // Pitch is clamped to 0.5–1. With the default of 0.82, a source at pitch 1.2 plays
                // at 0.984.
                source.pitch = state.Pitch * Mathf.Clamp(_soundPitch.Value, 0.5f, 1f);
                if (source.ignoreListenerVolume)
                {
                    // Sources that respect listener volume are lowered once, by the listener below;
                    // these ones bypass it and are lowered here instead.
                    source.volume = state.Volume * Mathf.Clamp01(_soundVolume.Value);
                }
                // Runs for every source, but ApplyAudioLowPass keeps only one entry per
                // GameObject.
                ApplyAudioLowPass(source.gameObject);
            }
            // Orphaned entries are pruned after the pass, so the dictionaries do not fill with
            // destroyed sources.
            UpdateAudioListenerVolume();
            RemoveDestroyedAudioSources();
        }

        /// <summary>
        /// Keyed by GameObject, so several sources on one object share one filter entry. An
        /// existing filter is reused and its settings recorded; otherwise one is added and marked
        /// as created.
        /// </summary>
        private void ApplyAudioLowPass(GameObject sourceObject)
        {
            if (sourceObject == null)
            {
                return;
            }

            AudioFilterState state;
            if (!_audioFilters.TryGetValue(sourceObject, out state))
            {
                AudioLowPassFilter existingFilter = sourceObject.GetComponent<AudioLowPassFilter>();
                bool created = existingFilter == null;
                if (created)
                {
                    existingFilter = sourceObject.AddComponent<AudioLowPassFilter>();
                }

                state = new AudioFilterState(
                    existingFilter,
                    created,
                    existingFilter.enabled,
                    existingFilter.cutoffFrequency,
                    existingFilter.lowpassResonanceQ);
                _audioFilters.Add(sourceObject, state);
            }

            if (state.Filter != null)
            {
                state.Filter.enabled = true;
                // The cutoff is clamped to 500–5000 Hz. The default of 1400 Hz passes through
                // unchanged, and resonance is fixed at 1.
                state.Filter.cutoffFrequency = Mathf.Clamp(_soundLowPassCutoff.Value, 500f, 5000f);
                state.Filter.lowpassResonanceQ = 1f;
            }
        }

        /// <summary>
        /// AudioListener.volume is a single global value. The instance lookup only checks that a
        /// listener exists, preferring the one on the world camera.
        /// </summary>
        private void UpdateAudioListenerVolume()
        {
            if (_audioListener == null)
            {
                _audioListener = _worldCamera != null ? _worldCamera.GetComponent<AudioListener>() : FindObjectOfType<AudioListener>();
            }
            if (_audioListener == null)
            {
                if (!_loggedMissingAudioListener)
                {
                    Logger.LogWarning("Сандвистан: не найден AudioListener; фильтр низких частот недоступен.");
                    _loggedMissingAudioListener = true;
                }
                return;
            }

            // The original is saved once per activation, so the writes every 0.1 s stay at 1.0 ×
            // 0.7 = 0.7 rather than falling to 0.49.
            if (!_originalAudioListenerVolumeSaved)
            {
                _originalAudioListenerVolume = AudioListener.volume;
                _originalAudioListenerVolumeSaved = true;
            }
            AudioListener.volume = _originalAudioListenerVolume * Mathf.Clamp01(_soundVolume.Value);
        }

        /// <summary>
        /// Removes entries whose key Unity has destroyed. Keys are gathered first, because the
        /// dictionaries cannot be changed while they are being enumerated.
        /// </summary>
        private void RemoveDestroyedAudioSources()
        {
            List<AudioSource> destroyedSources = null;
            foreach (KeyValuePair<AudioSource, AudioSourceState> pair in _audioSources)
            {
                if (pair.Key == null)
                {
                    if (destroyedSources == null)
                    {
                        destroyedSources = new List<AudioSource>();
                    }
                    destroyedSources.Add(pair.Key);
                }
            }

            List<GameObject> destroyedFilters = null;
            foreach (KeyValuePair<GameObject, AudioFilterState> pair in _audioFilters)
            {
                if (pair.Key == null)
                {
                    if (destroyedFilters == null)
                    {
                        destroyedFilters = new List<GameObject>();
                    }
                    destroyedFilters.Add(pair.Key);
                }
            }
            if (destroyedFilters != null)
            {
                foreach (GameObject filterObject in destroyedFilters)
                {
                    _audioFilters.Remove(filterObject);
                }
            }

            if (destroyedSources != null)
            {
                foreach (AudioSource source in destroyedSources)
                {
                    _audioSources.Remove(source);
                }
            }
        }

        /// <summary>
        /// Restores pitch and volume. Filters added here are destroyed, while pre-existing filters
        /// get back their recorded enabled state, cutoff and resonance. The listener volume is
        /// restored, and the listener cache and the warning flag are reset for the next activation.
        /// </summary>
        private void RestoreAudioEffects()
        {
            foreach (KeyValuePair<AudioSource, AudioSourceState> pair in _audioSources)
            {
                if (pair.Key != null)
                {
                    pair.Key.pitch = pair.Value.Pitch;
                    pair.Key.volume = pair.Value.Volume;
                }
            }

            _audioSources.Clear();
            foreach (KeyValuePair<GameObject, AudioFilterState> filterPair in _audioFilters)
            {
                AudioFilterState state = filterPair.Value;
                if (state.Filter == null)
                {
                    continue;
                }

                if (state.Created)
                {
                    Destroy(state.Filter);
                }
                else
                {
                    state.Filter.enabled = state.Enabled;
                    state.Filter.cutoffFrequency = state.CutoffFrequency;
                    state.Filter.lowpassResonanceQ = state.Resonance;
                }
            }
            _audioFilters.Clear();

            if (_originalAudioListenerVolumeSaved)
            {
                AudioListener.volume = _originalAudioListenerVolume;
                _originalAudioListenerVolumeSaved = false;
            }
            _audioListener = null;
            _loggedMissingAudioListener = false;
        }

        /// <summary>
        /// Bakes the current pose of each visible skinned renderer into a new mesh. From it, the
        /// method builds a textured body copy and a slightly inflated glow shell, each with its own
        /// materials, and records both as one Afterimage entry.
        /// </summary>
        private void SpawnAfterimages(CharacterBody body)
        {
            if (_afterimageShader == null || body.modelLocator == null || body.modelLocator.modelTransform == null)
            {
                return;
            }

            // Without the includeInactive argument, only renderers on active objects are returned.
            SkinnedMeshRenderer[] sourceRenderers = body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer sourceRenderer in sourceRenderers)
            {
                if (sourceRenderer == null || !sourceRenderer.enabled || sourceRenderer.sharedMesh == null)
                {
                    continue;
                }

                Mesh mesh = new Mesh();
                mesh.name = "SandevistanAfterimageMesh";
                // BakeMesh captures the skinned pose at this instant, so the copy stays frozen
                // while the hero moves on.
                sourceRenderer.BakeMesh(mesh);
                Mesh outlineMesh = CreateOutlineMesh(mesh, 0.015f);
                GameObject afterimage = new GameObject("SandevistanAfterimage");
                // The layer is copied from the source. While the visual is active that is the hero
                // layer, so afterimages skip the world tint and are drawn by the overlay camera.
                afterimage.layer = sourceRenderer.gameObject.layer;
                afterimage.transform.SetPositionAndRotation(
                    sourceRenderer.transform.position,
                    sourceRenderer.transform.rotation);
                // The body copy is scaled by 1.005 and the shell by 1.015, placing both just
                // outside the model's surface.
                afterimage.transform.localScale = sourceRenderer.transform.lossyScale * 1.005f;
                afterimage.AddComponent<MeshFilter>().sharedMesh = mesh;

                MeshRenderer renderer = afterimage.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                GameObject outline = new GameObject("SandevistanAfterimageGlow");
                outline.layer = sourceRenderer.gameObject.layer;
                outline.transform.SetPositionAndRotation(
                    sourceRenderer.transform.position,
                    sourceRenderer.transform.rotation);
                outline.transform.localScale = sourceRenderer.transform.lossyScale * 1.015f;
                outline.AddComponent<MeshFilter>().sharedMesh = outlineMesh;
                MeshRenderer outlineRenderer = outline.AddComponent<MeshRenderer>();
                outlineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                outlineRenderer.receiveShadows = false;
                outlineRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                outlineRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                outlineRenderer.sortingOrder = 1;
                renderer.sortingOrder = 2;

                Material[] sourceMaterials = sourceRenderer.sharedMaterials;
                // At least one material slot is used even if the source has none. Empty or missing
                // slots get a null texture.
                int materialCount = Mathf.Max(1, sourceMaterials.Length);
                Material[] materials = new Material[materialCount];
                Material[] outlineMaterials = new Material[materialCount];
                for (int binding = 0; binding < materialCount; binding++)
                {
                    Texture mainTexture = sourceMaterials.Length > binding && sourceMaterials[binding] != null
                        ? sourceMaterials[binding].mainTexture
                        : null;
                    materials[binding] = CreateAfterimageMaterial(OrangeTrailColor, mainTexture, false);
                    outlineMaterials[binding] = CreateAfterimageMaterial(OrangeTrailColor, Texture2D.whiteTexture, true);
                }
                renderer.sharedMaterials = materials;
                outlineRenderer.sharedMaterials = outlineMaterials;

                // The oldest entry is dropped before the limit would be passed, so the list never
                // holds more than MaximumAfterimages entries.
                if (_afterimages.Count >= MaximumAfterimages)
                {
                    _afterimages[0].Destroy();
                    _afterimages.RemoveAt(0);
                }
                _afterimages.Add(new Afterimage(
                    afterimage,
                    outline,
                    mesh,
                    outlineMesh,
                    materials,
                    outlineMaterials,
                    Time.unscaledTime,
                    Mathf.Max(0.05f, _afterimageLifetime.Value)));
            }
        }

        /// <summary>
        /// Pushes each vertex outward along its normal. A vertex at (0,1,0) with normal (0,1,0) and
        /// thickness 0.015 moves to (0,1.015,0). Sub-mesh triangles are copied so the material
        /// slots still line up.
        /// </summary>
        private static Mesh CreateOutlineMesh(Mesh sourceMesh, float thickness)
        {
            Vector3[] vertices = sourceMesh.vertices;
            Vector3[] normals = sourceMesh.normals;
            // If the normal count does not match the vertex count, normals are recalculated on the
            // source mesh before use.
            if (normals.Length != vertices.Length)
            {
                sourceMesh.RecalculateNormals();
                normals = sourceMesh.normals;
            }
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                vertices[vertex] += normals[vertex] * thickness;
            }

            Mesh outlineMesh = new Mesh();
            outlineMesh.name = "SandevistanAfterimageOutlineMesh";
            outlineMesh.vertices = vertices;
            outlineMesh.normals = normals;
            outlineMesh.subMeshCount = sourceMesh.subMeshCount;
            for (int subMesh = 0; subMesh < sourceMesh.subMeshCount; subMesh++)
            {
                // Bounds are not computed per sub-mesh. They are computed once afterwards, over
                // the moved vertices.
                outlineMesh.SetTriangles(sourceMesh.GetTriangles(subMesh), subMesh, false);
            }
            outlineMesh.RecalculateBounds();
            return outlineMesh;
        }

        /// <summary>
        /// Configures a Standard-shader material for transparency with additive blending (SrcAlpha,
        /// One) and a queue of 3000. The shell culls front faces and writes depth, leaving a rim of
        /// back faces, while the body copy is two-sided without depth writes. Emission is set to
        /// 1.5× the colour for shells and 0.65× for bodies.
        /// </summary>
        private Material CreateAfterimageMaterial(Color color, Texture texture, bool outline)
        {
            Material material = new Material(_afterimageShader)
            {
                color = color,
                renderQueue = 3000,
                mainTexture = texture,
            };
            material.SetFloat("_Mode", 3f);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt("_ZWrite", outline ? 1 : 0);
            material.SetInt("_Cull", outline ? (int)UnityEngine.Rendering.CullMode.Front : (int)UnityEngine.Rendering.CullMode.Off);
            material.SetFloat("_Metallic", 0f);
            material.SetFloat("_Glossiness", 0f);
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(color.r, color.g, color.b, 1f) * (outline ? 1.5f : 0.65f));
            return material;
        }

        /// <summary>
        /// Walks backwards so entries can be removed during the loop. Entries that have expired, or
        /// whose objects were destroyed elsewhere, are released.
        /// </summary>
        private void UpdateAfterimages()
        {
            float now = Time.unscaledTime;
            for (int index = _afterimages.Count - 1; index >= 0; index--)
            {
                Afterimage afterimage = _afterimages[index];
                float remaining = afterimage.ExpiresAt - now;
                if (remaining <= 0f || afterimage.GameObject == null || afterimage.GlowObject == null)
                {
                    afterimage.Destroy();
                    _afterimages.RemoveAt(index);
                    continue;
                }

                float age = 1f - Mathf.Clamp01(remaining / afterimage.Lifetime);
                // One minus smoothstep of age. At half lifetime, age = 0.5 gives 0.5 × 0.5 × 2 =
                // 0.5, so the body alpha is 0.9 × 0.5 = 0.45, and the glow is 0.45 × 0.45 ≈ 0.2.
                float ease = 1f - age * age * (3f - 2f * age);
                Color trailColor = EvaluateTrailColor(age);
                SetMaterialColor(afterimage.Materials, trailColor, ease);
                SetMaterialColor(afterimage.GlowMaterials, trailColor, ease * 0.45f);
            }
        }

        /// <summary>
        /// Splits age into thirds and blends within each one. For example, age 0.25 gives
        /// Lerp(orange, purple, 0.75), and age 0.5 falls halfway between purple and blue.
        /// </summary>
        private static Color EvaluateTrailColor(float age)
        {
            if (age < 1f / 3f)
            {
                return Color.Lerp(OrangeTrailColor, PurpleTrailColor, age * 3f);
            }
            if (age < 2f / 3f)
            {
                return Color.Lerp(PurpleTrailColor, BlueTrailColor, (age - 1f / 3f) * 3f);
            }
            return Color.Lerp(BlueTrailColor, GreenTrailColor, (age - 2f / 3f) * 3f);
        }

        /// <summary>
        /// Only alpha is faded; RGB stays the ramp colour. Null materials are skipped.
        /// </summary>
        private static void SetMaterialColor(Material[] materials, Color color, float fade)
        {
            foreach (Material material in materials)
            {
                if (material != null)
                {
                    Color faded = color;
                    faded.a *= fade;
                    material.color = faded;
                }
            }
        }

        /// <summary>
        /// Releases every entry's objects, meshes and materials, then empties the list.
        /// </summary>
        private void ClearAfterimages()
        {
            foreach (Afterimage afterimage in _afterimages)
            {
                afterimage.Destroy();
            }
            _afterimages.Clear();
        }

        /// <summary>
        /// Draws a centred label 420 px wide at the top of the screen during a run. It shows the
        /// remaining time while active, the remaining cooldown, or a ready label. On a 1920-px-wide
        /// screen the label starts at x = 750.
        /// </summary>
        private void OnGUI()
        {
            if (Run.instance == null)
            {
                return;
            }

            string text;
            Color color;
            if (_active)
            {
                text = (_enhancedMode ? "САНДВИСТАН x3  " : "САНДВИСТАН  ") + Mathf.Max(0f, _activeUntil - Time.unscaledTime).ToString("0.0") + "с";
                color = new Color(1f, 0.12f, 0.22f, 0.95f);
            }
            else if (Time.unscaledTime < _cooldownUntil)
            {
                text = "Сандвистан: " + (_cooldownUntil - Time.unscaledTime).ToString("0.0") + "с";
                color = new Color(1f, 0.65f, 0.22f, 0.9f);
            }
            else
            {
                text = "Сандвистан";
                color = new Color(0.95f, 0.95f, 1f, 0.75f);
            }

            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 22,
                fontStyle = FontStyle.Bold
            };
            style.normal.textColor = color;
            GUI.Label(new Rect((Screen.width - 420f) * 0.5f, 24f, 420f, 34f), text, style);
        }

        /// <summary>
        /// Ends the ability without a cooldown, which restores all changes, then removes this
        /// instance's Harmony patches.
        /// </summary>
        private void OnDestroy()
        {
            EndAbility(false);
            ClearAfterimages();
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Scales the step time passed to enemy state machines. A fixed step of 0.02 at a scale of
        /// 0.1 becomes 0.002, so enemy states advance ten times slower.
        /// </summary>
        [HarmonyPatch(typeof(EntityStateMachine), "ManagedFixedUpdate")]
        private static class EnemyStateTimePatch
        {
            private static void Prefix(EntityStateMachine __instance, ref float deltaTime)
            {
                if (_worldEffectsActive && IsEnemy(__instance))
                {
                    deltaTime *= _activeEnemyTimeScale;
                }
            }
        }

        /// <summary>
        /// A true __result means the skill actually fired. That opens the parry window only when
        /// the skill belongs to the active body.
        /// </summary>
        [HarmonyPatch(typeof(GenericSkill), "ExecuteIfReady")]
        private static class SkillProjectileParryPatch
        {
            private static void Postfix(GenericSkill __instance, bool __result)
            {
                if (!__result || !_worldEffectsActive || _activePlayerBody == null)
                {
                    return;
                }
                if (__instance.GetComponentInParent<CharacterBody>() == _activePlayerBody)
                {
                    _parryWindowUntil = Time.unscaledTime + ParryWindowSeconds;
                }
            }
        }

        /// <summary>
        /// Scales any forward speed set on an enemy projectile. With a scale of 0.25, a speed of 80
        /// becomes 20.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Projectile.ProjectileSimple), "SetForwardSpeed")]
        private static class EnemyProjectileSpeedPatch
        {
            private static void Prefix(RoR2.Projectile.ProjectileSimple __instance, ref float speed)
            {
                if (_worldEffectsActive && IsEnemyProjectile(__instance))
                {
                    speed *= _activeProjectileTimeScale;
                }
            }
        }

        /// <summary>
        /// Before the original update runs, it pulls the lifetime and oscillation stopwatches back
        /// by (1 − scale) × deltaTime, with a floor of 0. At a scale of 0.25 and a step of 0.02,
        /// that is 0.015.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Projectile.ProjectileSimple), "FixedUpdate")]
        private static class EnemyProjectileLifetimePatch
        {
            private static void Prefix(RoR2.Projectile.ProjectileSimple __instance)
            {
                if (!_worldEffectsActive || !IsEnemyProjectile(__instance))
                {
                    return;
                }

                float extraTime = (1f - _activeProjectileTimeScale) * Time.deltaTime;
                Traverse traverse = Traverse.Create(__instance);
                traverse.Field("stopwatch").SetValue(Mathf.Max(0f, traverse.Field("stopwatch").GetValue<float>() - extraTime));
                traverse.Field("oscillationStopwatch").SetValue(Mathf.Max(0f, traverse.Field("oscillationStopwatch").GetValue<float>() - extraTime));
            }
        }

        /// <summary>
        /// Scales the missile's top speed and acceleration just for this update, and pulls its
        /// timer back like the other lifetime patches. The originals are carried in __state to the
        /// postfix.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Projectile.MissileController), "FixedUpdate")]
        private static class EnemyMissileTimePatch
        {
            private static void Prefix(RoR2.Projectile.MissileController __instance, out MissileState __state)
            {
                // The default state is all zeros, which tells the postfix this missile was not
                // touched.
                __state = default(MissileState);
                if (!_worldEffectsActive || !IsEnemyProjectile(__instance))
                {
                    return;
                }

                Traverse traverse = Traverse.Create(__instance);
                __state.MaxVelocity = traverse.Field("maxVelocity").GetValue<float>();
                __state.Acceleration = traverse.Field("acceleration").GetValue<float>();
                traverse.Field("maxVelocity").SetValue(__state.MaxVelocity * _activeProjectileTimeScale);
                traverse.Field("acceleration").SetValue(__state.Acceleration * _activeProjectileTimeScale);
                float timer = traverse.Field("timer").GetValue<float>();
                float extraTime = Time.deltaTime * (1f - _activeProjectileTimeScale);
                traverse.Field("timer").SetValue(Mathf.Max(0f, timer - extraTime));
            }

            /// <summary>
            /// Writes back the unscaled values, so the scaling never compounds across updates.
            /// </summary>
            private static void Postfix(RoR2.Projectile.MissileController __instance, MissileState __state)
            {
                if (__state.MaxVelocity <= 0f && __state.Acceleration <= 0f)
                {
                    return;
                }

                Traverse traverse = Traverse.Create(__instance);
                traverse.Field("maxVelocity").SetValue(__state.MaxVelocity);
                traverse.Field("acceleration").SetValue(__state.Acceleration);
            }

            private struct MissileState
            {
                public float MaxVelocity;
                public float Acceleration;
            }
        }

        /// <summary>
        /// Same stopwatch pull-back as above, using the fixed step. The after-impact stopwatch is
        /// only adjusted while the timerAfterImpact flag is true.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Projectile.ProjectileImpactExplosion), "FixedUpdate")]
        private static class EnemyProjectileExplosionLifetimePatch
        {
            private static void Prefix(RoR2.Projectile.ProjectileImpactExplosion __instance)
            {
                if (!_worldEffectsActive || !IsEnemyProjectile(__instance))
                {
                    return;
                }

                float extraTime = (1f - _activeProjectileTimeScale) * Time.fixedDeltaTime;
                Traverse traverse = Traverse.Create(__instance);
                traverse.Field("stopwatch").SetValue(Mathf.Max(0f, traverse.Field("stopwatch").GetValue<float>() - extraTime));
                if (traverse.Field("timerAfterImpact").GetValue<bool>())
                {
                    traverse.Field("stopwatchAfterImpact").SetValue(Mathf.Max(
                        0f,
                        traverse.Field("stopwatchAfterImpact").GetValue<float>() - extraTime));
                }
            }
        }

        /// <summary>
        /// Slows only the holdout zone that belongs to the current teleporter. Other holdout zones
        /// keep their normal charge rate.
        /// </summary>
        [HarmonyPatch(typeof(HoldoutZoneController), "DoUpdate")]
        private static class TeleporterChargeTimePatch
        {
            private static void Prefix(HoldoutZoneController __instance, ref float deltaTime)
            {
                TeleporterInteraction teleporter = TeleporterInteraction.instance;
                if (_worldEffectsActive && teleporter != null && teleporter.holdoutZoneController == __instance)
                {
                    deltaTime *= _activeTeleporterTimeScale;
                }
            }
        }

        /// <summary>
        /// A renderer's GameObject and its layer from before it was moved to the hero layer.
        /// </summary>
        private struct LayerState
        {
            public readonly GameObject GameObject;
            public readonly int Layer;

            public LayerState(GameObject gameObject, int layer)
            {
                GameObject = gameObject;
                Layer = layer;
            }
        }

        /// <summary>
        /// An enemy's base stats from before the slow scale, restored as absolute values.
        /// </summary>
        private struct EnemyBodyState
        {
            public readonly float BaseMoveSpeed;
            public readonly float BaseAttackSpeed;
            public readonly float BaseAcceleration;

            public EnemyBodyState(float baseMoveSpeed, float baseAttackSpeed, float baseAcceleration)
            {
                BaseMoveSpeed = baseMoveSpeed;
                BaseAttackSpeed = baseAttackSpeed;
                BaseAcceleration = baseAcceleration;
            }
        }

        /// <summary>
        /// A source's pitch and volume as first seen during this activation.
        /// </summary>
        private struct AudioSourceState
        {
            public readonly float Pitch;
            public readonly float Volume;

            public AudioSourceState(float pitch, float volume)
            {
                Pitch = pitch;
                Volume = volume;
            }
        }

        /// <summary>
        /// Created marks a filter added here, which restore destroys. Otherwise the filter's prior
        /// enabled state, cutoff and resonance are written back.
        /// </summary>
        private struct AudioFilterState
        {
            public readonly AudioLowPassFilter Filter;
            public readonly bool Created;
            public readonly bool Enabled;
            public readonly float CutoffFrequency;
            public readonly float Resonance;

            public AudioFilterState(
                AudioLowPassFilter filter,
                bool created,
                bool enabled,
                float cutoffFrequency,
                float resonance)
            {
                Filter = filter;
                Created = created;
                Enabled = enabled;
                CutoffFrequency = cutoffFrequency;
                Resonance = resonance;
            }
        }

        /// <summary>
        /// Stores additive deltas rather than absolute values. Restore subtracts them, so changes
        /// other code makes to the base stats meanwhile are kept. With a base move speed of 7 and a
        /// multiplier of 1.15, the delta is 1.05. The _applied flag stops double application or
        /// double removal.
        /// </summary>
        private sealed class BodyStatChange
        {
            private readonly CharacterBody _body;
            private readonly float _moveSpeedDelta;
            private readonly float _attackSpeedDelta;
            private readonly float _accelerationDelta;
            private bool _applied;

            public BodyStatChange(CharacterBody body, float multiplier)
            {
                _body = body;
                _moveSpeedDelta = body.baseMoveSpeed * (multiplier - 1f);
                _attackSpeedDelta = body.baseAttackSpeed * (multiplier - 1f);
                _accelerationDelta = body.baseAcceleration * (multiplier - 1f);
            }

            public void Apply()
            {
                if (_body == null || _applied)
                {
                    return;
                }
                _body.baseMoveSpeed += _moveSpeedDelta;
                _body.baseAttackSpeed += _attackSpeedDelta;
                _body.baseAcceleration += _accelerationDelta;
                _body.RecalculateStats();
                _applied = true;
            }

            public void Restore()
            {
                if (_body == null || !_applied)
                {
                    return;
                }
                _body.baseMoveSpeed -= _moveSpeedDelta;
                _body.baseAttackSpeed -= _attackSpeedDelta;
                _body.baseAcceleration -= _accelerationDelta;
                _body.RecalculateStats();
                _applied = false;
            }
        }

        /// <summary>
        /// Owns one afterimage's two objects, its meshes and its material arrays. ExpiresAt is the
        /// creation time plus the lifetime, both in unscaled time.
        /// </summary>
        private sealed class Afterimage
        {
            public readonly GameObject GameObject;
            public readonly GameObject GlowObject;
            public readonly Mesh Mesh;
            public readonly Mesh OutlineMesh;
            public readonly Material[] Materials;
            public readonly Material[] GlowMaterials;
            public readonly float ExpiresAt;
            public readonly float Lifetime;

            public Afterimage(
                GameObject gameObject,
                GameObject glowObject,
                Mesh mesh,
                Mesh outlineMesh,
                Material[] materials,
                Material[] glowMaterials,
                float createdAt,
                float lifetime)
            {
                GameObject = gameObject;
                GlowObject = glowObject;
                Mesh = mesh;
                OutlineMesh = outlineMesh;
                Materials = materials;
                GlowMaterials = glowMaterials;
                Lifetime = lifetime;
                ExpiresAt = createdAt + lifetime;
            }

            /// <summary>
            /// Destroys everything the entry created. The meshes and materials are separate assets,
            /// so they are destroyed explicitly along with the objects.
            /// </summary>
            public void Destroy()
            {
                if (GameObject != null)
                {
                    UnityEngine.Object.Destroy(GameObject);
                }
                if (GlowObject != null)
                {
                    UnityEngine.Object.Destroy(GlowObject);
                }
                if (Mesh != null)
                {
                    UnityEngine.Object.Destroy(Mesh);
                }
                if (OutlineMesh != null)
                {
                    UnityEngine.Object.Destroy(OutlineMesh);
                }
                foreach (Material material in Materials)
                {
                    if (material != null)
                    {
                        UnityEngine.Object.Destroy(material);
                    }
                }
                foreach (Material material in GlowMaterials)
                {
                    if (material != null)
                    {
                        UnityEngine.Object.Destroy(material);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a CharacterBody on the component or its parents and uses its team, otherwise a
        /// TeamComponent in the parents. Only the Monster team counts as an enemy.
        /// </summary>
        private static bool IsEnemy(Component component)
        {
            if (component == null)
            {
                return false;
            }

            CharacterBody body = component.GetComponent<CharacterBody>();
            if (body == null)
            {
                body = component.GetComponentInParent<CharacterBody>();
            }

            TeamComponent team = body != null ? body.teamComponent : component.GetComponentInParent<TeamComponent>();
            return team != null && team.teamIndex == TeamIndex.Monster;
        }

        /// <summary>
        /// Reads the TeamFilter on the same object, otherwise the one on a ProjectileController.
        /// Only Monster-team projectiles count, so a reflected projectile drops out.
        /// </summary>
        private static bool IsEnemyProjectile(Component component)
        {
            if (component == null)
            {
                return false;
            }
            TeamFilter teamFilter = component.GetComponent<TeamFilter>();
            if (teamFilter == null)
            {
                RoR2.Projectile.ProjectileController projectile = component.GetComponent<RoR2.Projectile.ProjectileController>();
                teamFilter = projectile != null ? projectile.teamFilter : null;
            }
            return teamFilter != null && teamFilter.teamIndex == TeamIndex.Monster;
        }
    }
}
