using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ThornClient.Core.ConfigurableElements;
using UnityEngine;

namespace UltrakillSandevistan
{
    /// <summary>
    /// The start of the plug-in and the owner of its clocks. The low execution order runs the
    /// toggle and the clocks before the game's scripts read them in the same frame.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(-10000)]
    public sealed class SandevistanPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.example.ultrakill.sandevistan";
        public const string PluginName = "Sandevistan";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Game types whose code the weapon clock rewrite goes onto. Missing ones are skipped.
        /// </summary>
        private static readonly string[] WeaponTypes = { "Revolver" };

        /// <summary>
        /// Game types whose code runs on a boosted enemy's clock: the enemies, their weapons and projectiles.
        /// </summary>
        private static readonly string[] EnemyTypes = { "Enemy", "EnemyWeapon", "Projectile" };

        private static ManualLogSource _log;
        private static SandevistanPlugin _instance;
        private static float _playerTime;
        private static float _playerFixedTime;
        private static float _gameTimeScale = 1f;
        private static float _activatedAt;
        private static bool _exhausted;
        private static ConfigEntry<float> _spawnChance;
        private static ConfigEntry<bool> _enemyEnabled;
        private static ConfigEntry<float> _enemyClockMultiplier;
        private ConfigEntry<float> _jumpScale, _wallJumpScale, _gravityScale;
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private Harmony _harmony;
        private TemporalCameraFilter _filter;

        public static bool IsActive { get; private set; }

        /// <summary>
        /// The reserve from 0 (empty) to 1 (full).
        /// </summary>
        public static float Energy { get; private set; } = 1f;

        private static SandevistanSettingsModule Page => SandevistanSettingsModule.Instance;

        /// <summary>
        /// The player's rate against real time: the Player time ratio while active, 0 while the
        /// game is paused.
        /// </summary>
        public static float PlayerDeltaFactor =>
            Time.timeScale <= 0.0001f ? 0f : IsActive ? Page.PlayerSpeedRatio.Value : Time.timeScale;

        public static float WorldTimeRatio => IsActive ? Page.EnemyWorldRatio.Value : 1f;

        /// <summary>
        /// Player units to world units: at player ratio 0.95 and world ratio 0.01 a player speed
        /// of 1 is stored as 95, which the slowed physics steps turn back into 0.95 per real second.
        /// </summary>
        public static float PlayerToWorldSpeedFactor =>
            IsActive && Page.EnemyWorldRatio.Value > 0.0001f ? Page.PlayerSpeedRatio.Value / Page.EnemyWorldRatio.Value : 1f;

        public static float EnemyPlayerClockMultiplier => _enemyClockMultiplier != null ? _enemyClockMultiplier.Value : 1f;

        public static float EnemySpawnChance => _spawnChance != null ? _spawnChance.Value : 0f;

        public static bool EnemySandevistanEnabled => _enemyEnabled != null && _enemyEnabled.Value;

        public static bool DebugLogging => Page != null && Page.DebugLog.Value;

        public static MonoBehaviour CoroutineRunner => _instance;

        /// <summary>
        /// Inside a fixed step the engine's deltaTime is the fixed step, and so is the player's.
        /// </summary>
        public static float PlayerDeltaTime =>
            !IsActive ? Time.deltaTime : Time.inFixedTimeStep ? PlayerFixedDeltaTime : Time.unscaledDeltaTime * PlayerDeltaFactor;

        /// <summary>
        /// Fixed steps come at the world's pace, so each one carries the player's share of real
        /// time: the unscaled fixed step times the player's rate.
        /// </summary>
        public static float PlayerFixedDeltaTime =>
            IsActive ? Time.fixedUnscaledDeltaTime * PlayerDeltaFactor : Time.fixedDeltaTime;

        public static float PlayerTimeScale => IsActive ? PlayerDeltaFactor : Time.timeScale;

        public static float PlayerTime => IsActive ? _playerTime : Time.time;

        public static float PlayerFixedTime => IsActive ? _playerFixedTime : Time.fixedTime;

        // Weapons and the armament keep the player's rate on a clock of their own getters, so
        // the weapon rewrites can be told apart from the movement's.
        public static float PlayerWeaponDeltaTime => PlayerDeltaTime;

        public static float PlayerWeaponFixedDeltaTime => PlayerFixedDeltaTime;

        public static float PlayerWeaponTimeScale => PlayerTimeScale;

        public static float PlayerWeaponTime => PlayerTime;

        public static float PlayerWeaponFixedTime => PlayerFixedTime;

        public static void LogInfo(string message) => _log?.LogInfo(message);

        public static void LogDebug(string message)
        {
            if (DebugLogging) _log?.LogDebug(message);
        }

        private void Awake()
        {
            _instance = this;
            _log = Logger;
            Energy = 1f;
            new SandevistanSettingsModule();
            // One entry a page setting, in the page's own order, with the page's defaults.
            foreach (string key in SandevistanSettingsModule.SettingKeys)
                _entries[key] = BindPageSetting(key);
            _spawnChance = Config.Bind("Enemies", "EnemySpawnChance", 0.25f, "Chance that an enemy gets its own Sandevistan when it spawns (0 never, 1 always).");
            _enemyEnabled = Config.Bind("Enemies", "EnemySandevistanEnabled", true, "Designated enemies speed up while Sandevistan is active.");
            _enemyClockMultiplier = Config.Bind("Enemies", "EnemyPlayerClockMultiplier", 1f, "A boosted enemy's clock as a multiple of the player's.");
            _jumpScale = Config.Bind("Movement", "JumpPowerScale", 1f, "Multiplier on the player's jump power.");
            _wallJumpScale = Config.Bind("Movement", "WallJumpPowerScale", 1f, "Multiplier on the player's wall-jump power.");
            _gravityScale = Config.Bind("Movement", "GravityScale", 1f, "Multiplier on the player's custom gravity.");
            NewMovementPatch.Configure(_jumpScale.Value, _wallJumpScale.Value, _gravityScale.Value);
            SandevistanSettingsModule.SyncAllFromBepInEx();
            Config.SettingChanged += OnConfigChanged;
            int hooks = InstallHooks();
            EnsureFilter();
            LogInfo($"Sandevistan {PluginVersion} loaded: {hooks} hooks, {Patches.RewrittenTimeCalls} time reads and {Patches.RewrittenForceCalls} force calls rewritten, toggle key {Page.ToggleKey.Value}.");
        }

        private ConfigEntryBase BindPageSetting(string key)
        {
            var setting = (Setting)AccessTools.Property(typeof(SandevistanSettingsModule), key).GetValue(Page);
            string section = setting.Group.Name, text = setting.Description;
            switch (setting.BoxedValue)
            {
                case bool value: return Config.Bind(section, key, value, text);
                case int value: return Config.Bind(section, key, value, text);
                case float value: return Config.Bind(section, key, value, text);
                case KeyCode value: return Config.Bind(section, key, value, text);
                // Colours are kept as hex text, which the page reads back with its own fallback.
                case Color value: return Config.Bind(section, key, "#" + ColorUtility.ToHtmlStringRGBA(value), text);
                default: throw new NotSupportedException("Setting type of " + key);
            }
        }

        public static object GetConfigValue(string key) =>
            _instance != null && _instance._entries.TryGetValue(key, out ConfigEntryBase entry) ? entry.BoxedValue : null;

        /// <summary>
        /// Called by the page when the player changes a setting; the config file saves it.
        /// </summary>
        public static void ApplyThornSetting(string key, object value)
        {
            if (_instance == null || !_instance._entries.TryGetValue(key, out ConfigEntryBase entry)) return;
            entry.BoxedValue = value is Color color ? "#" + ColorUtility.ToHtmlStringRGBA(color) : value;
            LogDebug($"Setting {key} = {entry.BoxedValue}");
        }

        /// <summary>
        /// A value changed in the config (by the page or elsewhere) shows on the page; the
        /// movement scales are taken again.
        /// </summary>
        private void OnConfigChanged(object sender, SettingChangedEventArgs args)
        {
            string key = args.ChangedSetting.Definition.Key;
            if (_entries.ContainsKey(key)) SandevistanSettingsModule.SyncFromBepInEx(key, args.ChangedSetting.BoxedValue);
            else NewMovementPatch.Configure(_jumpScale.Value, _wallJumpScale.Value, _gravityScale.Value);
        }

        private int InstallHooks()
        {
            _harmony = new Harmony(PluginGuid);
            int count = 0;
            // The player's movement: velocity in player units, the player clock and scaled forces.
            // Coroutines take the clock and forces only: their instance is not the player.
            foreach (MethodBase method in GameMethods("NewMovement"))
            {
                bool coroutine = method.Name == "MoveNext";
                _harmony.Patch(method, prefix: coroutine ? null : Hook(nameof(Patches.EnterPlayerVelocityScope)),
                    finalizer: coroutine ? null : Hook(nameof(Patches.ExitPlayerVelocityScope)),
                    transpiler: Hook(nameof(Patches.ReplacePlayerTimeReads)));
                _harmony.Patch(method, transpiler: Hook(nameof(Patches.ReplacePlayerRigidbodyCalls)));
                count++;
            }
            count += PatchAll(WeaponTypes.SelectMany(GameMethods), transpiler: Hook(nameof(Patches.ReplacePlayerWeaponTimeReads)));
            count += PatchAll(GameMethods("Punch"), transpiler: Hook(nameof(Patches.ReplacePlayerArmamentTimeReads)));
            count += PatchAll(GameMethods("PlatformerMovement"), transpiler: Hook(nameof(Patches.ReplacePlatformerTimeReads)));
            count += PatchAll(GameMethods("HookArm", "FixedUpdate"), transpiler: Hook(nameof(Patches.ReplaceHookArmFixedUpdateTimeReads)));
            count += PatchAll(GameMethods("Grenade", "FixedUpdate"), Hook(nameof(Patches.RiddenRocketSpeedPrefix)),
                Hook(nameof(Patches.RiddenRocketSpeedPostfix)), Hook(nameof(Patches.ReplaceRiddenRocketTimeReads)));
            // Only the game's methods that write Time.timeScale are followed by the reassert.
            MethodInfo timeScaleSetter = AccessTools.PropertySetter(typeof(Time), nameof(Time.timeScale));
            count += PatchAll(GameMethods("TimeController").Where(m => PatchProcessor.ReadMethodBody(m).Any(i => Equals(i.Value, timeScaleSetter))),
                postfix: Hook(nameof(Patches.ReassertSandevistanTime)));
            count += NewMovementPatch.Install(_harmony);
            count += SpeedometerPatch.Install(_harmony);
            count += PatchAll(GameMethods("CustomGravity", "FixedUpdate"),
                postfix: new HarmonyMethod(typeof(SandevistanPlayerVelocityScaler), nameof(SandevistanPlayerVelocityScaler.AddPlayerGravitySurplus)));
            // Other mods' hooks go in only when those mods are loaded.
            count += PatchAll(GameMethods("The_Timestopper.Timestopper", "StopTime"), Hook(nameof(Patches.BeforeTimestopperStopTime)));
            count += PatchAll(GameMethods("The_Timestopper.Timestopper", "get_playerDeltaTime"), postfix: Hook(nameof(Patches.OverrideTimestopperDeltaTime)));
            count += PatchAll(GameMethods("The_Timestopper.Timestopper", "get_playerFixedDeltaTime"), postfix: Hook(nameof(Patches.OverrideTimestopperFixedDeltaTime)));
            count += PatchAll(GameMethods("The_Timestopper.Timestopper", "get_playerTimeScale"), postfix: Hook(nameof(Patches.OverrideTimestopperTimeScale)));
            count += PatchAll(GameMethods("SourceBhop", "Update"), Hook(nameof(Patches.AllowSourceBhopUpdate)));
            // Enemies: the roll at spawn, the base motion taken again after the game sets it, and their
            // code on the designated enemy's own clock (Animator.speed too where the code reads it). The scope
            // ends in a finalizer, so code that throws still gives the outer scope back.
            count += PatchAll(GameMethods("EnemyIdentifier", "Start"), postfix: Hook(nameof(Patches.DesignateEnemyOnSpawn)));
            count += PatchAll(GameMethods("Enemy", "SetSpeed"), postfix: Hook(nameof(Patches.RecaptureEnemyBaseMotion)));
            MethodInfo animatorSpeed = AccessTools.PropertyGetter(typeof(Animator), nameof(Animator.speed));
            foreach (MethodBase method in EnemyTypes.SelectMany(GameMethods).ToList())
            {
                bool readsAnimator = PatchProcessor.ReadMethodBody(method).Any(i => Equals(i.Value, animatorSpeed));
                _harmony.Patch(method, Hook(nameof(Patches.EnterEnemyScope)), finalizer: Hook(nameof(Patches.ExitEnemyScope)),
                    transpiler: Hook(readsAnimator ? nameof(Patches.ReplaceBoostedEnemyAnimatorSpeedReads) : nameof(Patches.ReplaceBoostedEnemyTimeReads)));
                count++;
            }
            count += PatchAll(GameMethods("Projectile", "Start"), postfix: Hook(nameof(Patches.MarkEnemyProjectile)));
            return count;
        }

        private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(Patches), name);

        private int PatchAll(IEnumerable<MethodBase> methods, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            int count = 0;
            foreach (MethodBase method in methods.ToList())
            {
                _harmony.Patch(method, prefix, postfix, transpiler);
                count++;
            }
            return count;
        }

        /// <summary>
        /// The methods with a body that a loaded type declares (or the one named), and the
        /// MoveNext of its coroutines; none when the type is not loaded.
        /// </summary>
        private static IEnumerable<MethodBase> GameMethods(string typeName, string methodName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) return Enumerable.Empty<MethodBase>();
            if (methodName != null) return new MethodBase[] { AccessTools.DeclaredMethod(type, methodName) }.Where(m => m != null);
            return AccessTools.GetDeclaredMethods(type).Where(m => !m.IsAbstract && !m.ContainsGenericParameters).Cast<MethodBase>()
                .Concat(type.GetNestedTypes(AccessTools.all).Where(t => typeof(IEnumerator).IsAssignableFrom(t)).Select(t => (MethodBase)AccessTools.Method(t, "MoveNext")));
        }

        private static IEnumerable<MethodBase> GameMethods(string typeName) => GameMethods(typeName, null);

        private void Update()
        {
            float real = Time.unscaledDeltaTime;
            if (Input.GetKeyDown(Page.ToggleKey.Value))
            {
                if (IsActive) Deactivate("toggled off");
                else Activate();
            }
            if (IsActive)
            {
                _playerTime += real * PlayerDeltaFactor;
                Energy = Mathf.Max(0f, Energy - real / Page.CapacitySeconds.Value);
                if (Energy <= 0f)
                {
                    // An empty reserve stays locked until it has refilled completely.
                    _exhausted = true;
                    Deactivate("energy empty");
                }
                else if (Time.timeScale > 0f)
                {
                    // Follows a changed World time ratio; a pause is left alone.
                    Time.timeScale = WorldTimeRatio;
                }
            }
            else
            {
                Energy = Mathf.Min(1f, Energy + real / Page.RechargeSeconds.Value);
                if (Energy >= 1f) _exhausted = false;
            }
            SandevistanPlayerVelocityScaler.SyncWorldUnits();
            EnsureFilter();
            if (_filter == null) return;
            _filter.SetTint(Page.TemporalFilterColor.Value);
            _filter.Configure(IsActive && Page.VisualsEnabled.Value && Page.TemporalFilterEnabled.Value, Page.TemporalFilterStrength.Value, Time.unscaledTime - _activatedAt);
        }

        private void FixedUpdate()
        {
            if (IsActive) _playerFixedTime += PlayerFixedDeltaTime;
        }

        private void EnsureFilter()
        {
            // The main camera can come later than the plug-in, or with a new scene.
            if (_filter == null && Camera.main != null) _filter = Camera.main.gameObject.AddComponent<TemporalCameraFilter>();
        }

        private static void Activate()
        {
            if (_exhausted || Energy <= 0f)
            {
                LogInfo($"Sandevistan needs energy ({Energy:P0}).");
                return;
            }
            _gameTimeScale = Time.timeScale;
            _playerTime = Time.time;
            _playerFixedTime = Time.fixedTime;
            _activatedAt = Time.unscaledTime;
            IsActive = true;
            Time.timeScale = WorldTimeRatio;
            SandevistanPlayerVelocityScaler.SyncWorldUnits();
            SandevistanEnemyBoost.RefreshDesignatedEnemies();
            LogInfo($"Sandevistan activated: world x{WorldTimeRatio:0.###}, player x{PlayerDeltaFactor:0.###}, energy {Energy:P0}.");
        }

        private static void Deactivate(string reason)
        {
            // Stamps taken on the player's clocks keep their elapsed time on the game's, as an
            // enemy's do when its boost ends (PlatformerMovement takes the player clock in player code).
            RebaseTimeSinceFields(WeaponTypes.Append("PlatformerMovement"), Time.time - PlayerTime);
            RebaseTimeSinceFields(new[] { "Punch" }, Time.time - PlayerWeaponTime);
            IsActive = false;
            SandevistanEnemyBoost.ClearAll();
            // The game gets back the time scale it last asked for.
            Time.timeScale = _gameTimeScale;
            SandevistanPlayerVelocityScaler.SyncWorldUnits();
            LogInfo($"Sandevistan deactivated ({reason}), energy {Energy:P0}.");
        }

        /// <summary>
        /// Shifts the TimeSince fields of the loaded types' components, switched off ones too, by delta.
        /// </summary>
        private static void RebaseTimeSinceFields(IEnumerable<string> typeNames, float delta)
        {
            foreach (Type type in typeNames.Select(AccessTools.TypeByName).Where(t => t != null))
                foreach (Component component in UnityEngine.Object.FindObjectsOfType(type, true))
                    SandevistanEnemyBoost.ShiftTimeSinceFields(component, delta);
        }

        public static void DeactivateBeforeExternalTimestopper()
        {
            if (IsActive) Deactivate("external time stop");
        }

        /// <summary>
        /// After the game writes Time.timeScale while active: its value is kept for deactivation
        /// and the world ratio is put back. A pause (0) stands.
        /// </summary>
        public static void ReassertWorldTimeFromExternalWrite()
        {
            if (!IsActive) return;
            _gameTimeScale = Time.timeScale;
            if (Time.timeScale > 0f) Time.timeScale = WorldTimeRatio;
        }

        private void OnDestroy()
        {
            if (IsActive) Deactivate("unloaded");
            Config.SettingChanged -= OnConfigChanged;
            _harmony?.UnpatchAll(PluginGuid);
            SandevistanPlayerVelocityScaler.Reset();
            if (_instance == this) _instance = null;
            Energy = 1f;
            _exhausted = false;
        }
    }
}
