/*
 * Defines the Sandevistan options as Thorn settings in named groups and keeps them in step with
 * the BepInEx configuration in both directions. The constructor publishes the instance through
 * Instance, creates each group, and registers each setting through Register, which subscribes it
 * so that any change is forwarded to SandevistanPlugin.ApplyThornSetting under its key. In the
 * other direction, SyncAllFromBepInEx and SyncFromBepInEx read config values and route them
 * through SetSetting, which finds the property by key and turns colour text into a Color first.
 * Both sync methods do nothing until the constructor has run and set Instance.
 */
using System;
using ThornClient.Core;
using ThornClient.Core.ConfigurableElements;
using UnityEngine;

namespace UltrakillSandevistan
{
    public sealed class SandevistanSettingsModule : Module
    {
        /// <summary>
        /// Assigned by the constructor, and the static sync helpers return without work while it is
        /// null; building a second module replaces the reference.
        /// </summary>
        public static SandevistanSettingsModule Instance { get; private set; }

        /// <summary>
        /// Each property below is assigned once in the constructor, and its C# name is also its
        /// key, because Register is passed nameof(property); SettingKeys and SetSetting use the
        /// same strings.
        /// </summary>
        public Setting<KeyCode> ToggleKey { get; private set; }
        public Setting<bool> VisualsEnabled { get; private set; }
        public Setting<bool> AfterimagesEnabled { get; private set; }
        public Setting<bool> WorldEffectsEnabled { get; private set; }
        public Setting<bool> TemporalFilterEnabled { get; private set; }
        public Setting<bool> HudEnabled { get; private set; }

        public Setting<float> EnemyWorldRatio { get; private set; }
        public Setting<float> PlayerSpeedRatio { get; private set; }
        public Setting<float> CapacitySeconds { get; private set; }
        public Setting<float> RechargeSeconds { get; private set; }
        public Setting<float> SampleInterval { get; private set; }
        public Setting<float> AfterimageLifetime { get; private set; }
        public Setting<int> AfterimageCount { get; private set; }
        public Setting<float> AfterimageSpacing { get; private set; }
        public Setting<float> AfterimageOpacity { get; private set; }
        public Setting<float> TrailIntensity { get; private set; }
        public Setting<float> FadeExponent { get; private set; }
        public Setting<float> AfterimageOffsetX { get; private set; }
        public Setting<float> AfterimageOffsetY { get; private set; }
        public Setting<float> AfterimageOffsetZ { get; private set; }
        public Setting<float> AfterimagePitch { get; private set; }
        public Setting<float> AfterimageYaw { get; private set; }
        public Setting<float> AfterimageRoll { get; private set; }
        public Setting<float> AfterimageScale { get; private set; }
        public Setting<Color> TrailColor1 { get; private set; }
        public Setting<Color> TrailColor2 { get; private set; }
        public Setting<Color> TrailColor3 { get; private set; }
        public Setting<Color> TrailColor4 { get; private set; }
        public Setting<float> SfxVolume { get; private set; }
        public Setting<float> ActivationFlashIntensity { get; private set; }
        public Setting<float> CameraFov { get; private set; }
        public Setting<int> VisualQuality { get; private set; }
        public Setting<float> TemporalFilterStrength { get; private set; }
        public Setting<float> CameraClearance { get; private set; }
        public Setting<Color> TemporalFilterColor { get; private set; }
        public Setting<Color> WorldAmbientColor { get; private set; }
        public Setting<Color> ActivationFlashColor { get; private set; }
        public Setting<Color> HudAccentColor { get; private set; }
        public Setting<bool> DebugLog { get; private set; }

        public override string[] Tags
        {
            // A new array is built on every read, so a caller that edits the result does not
            // change later reads.
            get { return new[] { "sandevistan", "sandy", "cyberpunk", "time slow", "afterimage", "trail", "visuals" }; }
        }

        public SandevistanSettingsModule()
            : base(
                "com.example.ultrakill.sandevistan.settings",
                "Sandevistan",
                "Configure Sandevistan's time effect, afterimage trail, camera effects, HUD, audio, and manual numeric trail values. Player physics keeps ULTRAKILL's defaults.",
                default(ModuleCategory),
                KeyCode.None,
                KeyCode.None,
                false,
                false)
        {
            // Set first so the static sync helpers can reach this module as soon as it has been
            // built.
            Instance = this;

            // Each group is created before its settings because every Register call takes the
            // group as its parent.
            var controls = CreateGroup("controls", "Controls", "Activation key. This only changes the input binding.");
            // Register<T> is named explicitly for key, bool and colour settings; numeric settings
            // pass min and max and so pick the float or int overload.
            ToggleKey = Register<KeyCode>(nameof(ToggleKey), "Activation key", "Key used to activate and deactivate Sandevistan.", KeyCode.Y, controls);

            var time = CreateGroup("time", "Time", "Controls the temporal ratios. World and player time are independent; player physics keeps ULTRAKILL's defaults.");
            // Numeric settings pass default, min and max in that order; here the default of 0.01
            // equals the minimum, so the default is already the lowest world speed the interface
            // offers.
            EnemyWorldRatio = Register(nameof(EnemyWorldRatio), "World time ratio", "How fast the world moves while Sandevistan is active. 0.01 is 1% speed.", 0.01f, 0.01f, 0.9f, time);
            PlayerSpeedRatio = Register(nameof(PlayerSpeedRatio), "Player time ratio", "Temporal rate used by the player's patched update methods.", 0.95f, 0.40f, 1.0f, time);

            var energy = CreateGroup("energy", "Energy", "Activation capacity and recharge timing.");
            // Capacity and recharge are separate settings in seconds, with defaults of 6 and 8.
            CapacitySeconds = Register(nameof(CapacitySeconds), "Capacity", "Maximum continuous activation time in seconds.", 6.0f, 1.0f, 60.0f, energy);
            RechargeSeconds = Register(nameof(RechargeSeconds), "Recharge duration", "Seconds required to fully recharge the energy reserve.", 8.0f, 1.0f, 120.0f, energy);

            var trail = CreateGroup("trail", "Afterimage trail", "Density, lifetime, fade, appearance, and colors of the player afterimages.");
            AfterimagesEnabled = Register<bool>(nameof(AfterimagesEnabled), "Enable afterimages", "Show or hide the player afterimage trail.", true, trail);
            SampleInterval = Register(nameof(SampleInterval), "Sample interval", "Real-time seconds between afterimage samples. Lower values create a denser trail.", 0.03f, 0.02f, 0.20f, trail);
            AfterimageLifetime = Register(nameof(AfterimageLifetime), "Lifetime", "How long each afterimage remains visible.", 0.50f, 0.08f, 1.50f, trail);
            // The int literals select the int overload, so this count is shown with no decimals
            // and a range of 1 to 96.
            AfterimageCount = Register(nameof(AfterimageCount), "Maximum afterimages", "Maximum number of simultaneous afterimages before older snapshots are reused.", 40, 1, 96, trail);
            AfterimageSpacing = Register(nameof(AfterimageSpacing), "Minimum spacing", "Minimum movement distance required before another snapshot is created.", 0.20f, 0.05f, 2.00f, trail);
            AfterimageOpacity = Register(nameof(AfterimageOpacity), "Opacity", "Maximum opacity of a newly created afterimage.", 0.90f, 0.00f, 1.00f, trail);
            TrailIntensity = Register(nameof(TrailIntensity), "Brightness", "Brightness multiplier for the afterimage colors.", 1.60f, 0.50f, 3.00f, trail);
            FadeExponent = Register(nameof(FadeExponent), "Fade curve", "Controls the fade curve. Higher values reduce opacity more quickly; lower values preserve opacity longer.", 2.00f, 0.50f, 4.00f, trail);
            AfterimageOffsetX = Register(nameof(AfterimageOffsetX), "Model offset X", "Manual local right/left offset of the whole afterimage model.", 0.00f, -5.00f, 5.00f, trail);
            AfterimageOffsetY = Register(nameof(AfterimageOffsetY), "Model offset Y", "Manual local up/down offset of the whole afterimage model.", 0.00f, -5.00f, 5.00f, trail);
            AfterimageOffsetZ = Register(nameof(AfterimageOffsetZ), "Model offset Z", "Manual local forward/back offset of the whole afterimage model.", 0.00f, -5.00f, 5.00f, trail);
            AfterimagePitch = Register(nameof(AfterimagePitch), "Model pitch", "Manual pitch rotation of the whole afterimage model in degrees.", 0.00f, -180.00f, 180.00f, trail);
            AfterimageYaw = Register(nameof(AfterimageYaw), "Model yaw", "Manual yaw rotation of the whole afterimage model in degrees.", 0.00f, -180.00f, 180.00f, trail);
            AfterimageRoll = Register(nameof(AfterimageRoll), "Model roll", "Manual roll rotation of the whole afterimage model in degrees.", 0.00f, -180.00f, 180.00f, trail);
            AfterimageScale = Register(nameof(AfterimageScale), "Model scale", "Manual uniform scale of the whole afterimage model.", 1.00f, 0.10f, 3.00f, trail);
            // Colour defaults are parsed from hex here, and the same hex strings appear again as
            // fallbacks in SetSetting, so changing a default means changing it in both places.
            TrailColor1 = Register<Color>(nameof(TrailColor1), "Gradient color 1", "First afterimage gradient color. Thorn shows a color picker; Configgy accepts hex such as #0AF2FF.", ParseColor("#0AF2FF"), trail);
            TrailColor2 = Register<Color>(nameof(TrailColor2), "Gradient color 2", "Second afterimage gradient color.", ParseColor("#0DFF9E"), trail);
            TrailColor3 = Register<Color>(nameof(TrailColor3), "Gradient color 3", "Third afterimage gradient color.", ParseColor("#1452FF"), trail);
            TrailColor4 = Register<Color>(nameof(TrailColor4), "Gradient color 4", "Final afterimage gradient color.", ParseColor("#3DFF52"), trail);

            var visuals = CreateGroup("visuals", "Visual effects", "Enable and tune the camera filter, world tint, and activation pulse.");
            VisualsEnabled = Register<bool>(nameof(VisualsEnabled), "Enable visual effects", "Master visual-effects switch. Does not affect time or gameplay physics.", true, visuals);
            WorldEffectsEnabled = Register<bool>(nameof(WorldEffectsEnabled), "Ambient world tint", "Enable the subtle color shift applied to the scene ambient lighting.", true, visuals);
            TemporalFilterEnabled = Register<bool>(nameof(TemporalFilterEnabled), "Temporal camera filter", "Enable the camera-space temporal perception overlay.", true, visuals);
            TemporalFilterStrength = Register(nameof(TemporalFilterStrength), "Filter strength", "Opacity/strength of the temporal camera filter. Set to zero for a very subtle filter.", 0.32f, 0.00f, 0.50f, visuals);
            TemporalFilterColor = Register<Color>(nameof(TemporalFilterColor), "Filter color", "Camera filter tint. Thorn shows a color picker; Configgy accepts hex.", ParseColor("#14AEEB"), visuals);
            WorldAmbientColor = Register<Color>(nameof(WorldAmbientColor), "World ambient color", "Base ambient-light tint.", ParseColor("#041A2B"), visuals);
            ActivationFlashIntensity = Register(nameof(ActivationFlashIntensity), "Activation flash", "Intensity of the short edge flash when activating or deactivating. Set to zero to disable it.", 0.55f, 0.00f, 1.00f, visuals);
            ActivationFlashColor = Register<Color>(nameof(ActivationFlashColor), "Flash color", "Activation/deactivation edge flash color.", ParseColor("#1FEFFF"), visuals);

            var cameraHud = CreateGroup("cameraHud", "Camera and HUD", "Camera FOV and the in-game Sandevistan status display.");
            CameraFov = Register(nameof(CameraFov), "FOV increase", "Temporary camera field-of-view increase in degrees. Set to zero to disable it.", 2.00f, 0.00f, 4.00f, cameraHud);
            CameraClearance = Register(nameof(CameraClearance), "Camera clearance", "Hide afterimage geometry when it overlaps the camera's immediate space.", 0.45f, 0.10f, 1.50f, cameraHud);
            HudEnabled = Register<bool>(nameof(HudEnabled), "Enable energy HUD", "Show or hide the Sandevistan energy indicator.", true, cameraHud);
            HudAccentColor = Register<Color>(nameof(HudAccentColor), "HUD accent color", "Main energy HUD accent color.", ParseColor("#33E8FF"), cameraHud);

            var audioDebug = CreateGroup("audioDebug", "Audio and diagnostics", "Sound volume, quality and troubleshooting options.");
            SfxVolume = Register(nameof(SfxVolume), "Sound volume", "Volume of activation, deactivation, and active-loop sounds.", 0.80f, 0.00f, 1.00f, audioDebug);
            // Like AfterimageCount, this takes the int overload and shows whole numbers only.
            VisualQuality = Register(nameof(VisualQuality), "Visual quality", "1 = low, 2 = balanced, 3 = high. This only changes trail density and snapshot count.", 2, 1, 3, audioDebug);
            DebugLog = Register<bool>(nameof(DebugLog), "Diagnostic logging", "Write additional diagnostic information to the BepInEx log.", false, audioDebug);
        }

        /// <summary>
        /// Creates the setting under the given group and subscribes a handler that sends every new
        /// value, tagged with the same key, to SandevistanPlugin.ApplyThornSetting. The lambda
        /// captures key, so each setting reports its own name; the returned setting is what the
        /// constructor stores in the matching property.
        /// </summary>
        private Setting<T> Register<T>(string key, string name, string description, T defaultValue, SettingGroup parent)
        {
            var setting = CreateSetting(key, name, description, defaultValue, parent);
            setting.OnValueChanged += value => SandevistanPlugin.ApplyThornSetting(key, value);
            return setting;
        }

        /// <summary>
        /// Float overload that shows two decimals in the interface, for example 0.95, and holds
        /// the value between min and max.
        /// </summary>
        private Setting<float> Register(string key, string name, string description, float defaultValue, float min, float max, SettingGroup parent)
        {
            var setting = Register<float>(key, name, description, defaultValue, parent);
            setting.Hints = new InterfaceHints { Decimals = 2, Min = min, Max = max };
            return setting;
        }

        /// <summary>
        /// Same as the float overload but with integer bounds and Decimals set to 0;
        /// AfterimageCount and VisualQuality are the settings that use it.
        /// </summary>
        private Setting<int> Register(string key, string name, string description, int defaultValue, int min, int max, SettingGroup parent)
        {
            var setting = Register<int>(key, name, description, defaultValue, parent);
            setting.Hints = new InterfaceHints { Decimals = 0, Min = min, Max = max };
            return setting;
        }

        /// <summary>
        /// Parses a hex string such as #0AF2FF with Unity's HTML colour parser and returns white
        /// when parsing fails.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            Color color;
            return ColorUtility.TryParseHtmlString(hex, out color) ? color : Color.white;
        }

        /// <summary>
        /// A Color value is returned as it is; any other value is turned into text and parsed, and
        /// null, blank or unparseable input returns fallback. For example the text #1452FF becomes
        /// that colour, while an empty string gives the key's default.
        /// </summary>
        private static Color ParseColor(object value, Color fallback)
        {
            if (value is Color)
            {
                return (Color)value;
            }

            string text = Convert.ToString(value);
            Color color;
            return String.IsNullOrWhiteSpace(text) || !ColorUtility.TryParseHtmlString(text, out color) ? fallback : color;
        }

        /// <summary>
        /// Lists the keys SyncAllFromBepInEx pulls from BepInEx; each entry has a matching case in
        /// SetSetting, and one without a case would make the sync throw. A new setting needs an
        /// entry here, a case in the switch and a Register call in the constructor.
        /// </summary>
        internal static readonly string[] SettingKeys =
        {
            "ToggleKey", "VisualsEnabled", "AfterimagesEnabled", "WorldEffectsEnabled", "TemporalFilterEnabled", "HudEnabled",
            "EnemyWorldRatio", "PlayerSpeedRatio", "CapacitySeconds", "RechargeSeconds", "SampleInterval",
            "AfterimageLifetime", "AfterimageCount", "AfterimageSpacing", "AfterimageOpacity", "TrailIntensity", "FadeExponent",
            "AfterimageOffsetX", "AfterimageOffsetY", "AfterimageOffsetZ", "AfterimagePitch", "AfterimageYaw", "AfterimageRoll", "AfterimageScale",
            "TrailColor1", "TrailColor2", "TrailColor3", "TrailColor4",
            "SfxVolume", "ActivationFlashIntensity", "CameraFov", "VisualQuality", "TemporalFilterStrength", "CameraClearance",
            "TemporalFilterColor", "WorldAmbientColor", "ActivationFlashColor", "HudAccentColor", "DebugLog"
        };

        /// <summary>
        /// Pulls the current BepInEx value for every listed key and pushes it into the matching
        /// setting; a key whose value comes back null is skipped, so that setting keeps its current
        /// value.
        /// </summary>
        internal static void SyncAllFromBepInEx()
        {
            if (Instance == null)
            {
                return;
            }

            foreach (string key in SettingKeys)
            {
                object value = SandevistanPlugin.GetConfigValue(key);
                if (value != null)
                {
                    // Keys are applied one by one in list order, so an exception from one SetValue
                    // leaves the keys after it unapplied.
                    Instance.SetSetting(key, value);
                }
            }
        }

        /// <summary>
        /// Single-key form for one changed BepInEx value; a null value or a missing Instance makes
        /// it a no-op, but an unknown key still throws from SetSetting.
        /// </summary>
        internal static void SyncFromBepInEx(string key, object value)
        {
            if (Instance != null && value != null)
            {
                Instance.SetSetting(key, value);
            }
        }

        /// <summary>
        /// Maps a key to its property and hands the raw value to the non-generic Setting.SetValue,
        /// which is left to convert non-colour values; colour keys are parsed here first.
        /// </summary>
        private void SetSetting(string key, object value)
        {
            switch (key)
            {
                case "ToggleKey": ((Setting)ToggleKey).SetValue(value); break;
                case "VisualsEnabled": ((Setting)VisualsEnabled).SetValue(value); break;
                case "AfterimagesEnabled": ((Setting)AfterimagesEnabled).SetValue(value); break;
                case "WorldEffectsEnabled": ((Setting)WorldEffectsEnabled).SetValue(value); break;
                case "TemporalFilterEnabled": ((Setting)TemporalFilterEnabled).SetValue(value); break;
                case "HudEnabled": ((Setting)HudEnabled).SetValue(value); break;
                case "EnemyWorldRatio": ((Setting)EnemyWorldRatio).SetValue(value); break;
                case "PlayerSpeedRatio": ((Setting)PlayerSpeedRatio).SetValue(value); break;
                case "CapacitySeconds": ((Setting)CapacitySeconds).SetValue(value); break;
                case "RechargeSeconds": ((Setting)RechargeSeconds).SetValue(value); break;
                case "SampleInterval": ((Setting)SampleInterval).SetValue(value); break;
                case "AfterimageLifetime": ((Setting)AfterimageLifetime).SetValue(value); break;
                case "AfterimageCount": ((Setting)AfterimageCount).SetValue(value); break;
                case "AfterimageSpacing": ((Setting)AfterimageSpacing).SetValue(value); break;
                case "AfterimageOpacity": ((Setting)AfterimageOpacity).SetValue(value); break;
                case "TrailIntensity": ((Setting)TrailIntensity).SetValue(value); break;
                case "FadeExponent": ((Setting)FadeExponent).SetValue(value); break;
                case "AfterimageOffsetX": ((Setting)AfterimageOffsetX).SetValue(value); break;
                case "AfterimageOffsetY": ((Setting)AfterimageOffsetY).SetValue(value); break;
                case "AfterimageOffsetZ": ((Setting)AfterimageOffsetZ).SetValue(value); break;
                case "AfterimagePitch": ((Setting)AfterimagePitch).SetValue(value); break;
                case "AfterimageYaw": ((Setting)AfterimageYaw).SetValue(value); break;
                case "AfterimageRoll": ((Setting)AfterimageRoll).SetValue(value); break;
                case "AfterimageScale": ((Setting)AfterimageScale).SetValue(value); break;
                // Colours may arrive as text from BepInEx, so they are parsed, and a blank or
                // unreadable string restores this colour's registration default instead of
                // failing.
                case "TrailColor1": ((Setting)TrailColor1).SetValue(ParseColor(value, ParseColor("#0AF2FF"))); break;
                case "TrailColor2": ((Setting)TrailColor2).SetValue(ParseColor(value, ParseColor("#0DFF9E"))); break;
                case "TrailColor3": ((Setting)TrailColor3).SetValue(ParseColor(value, ParseColor("#1452FF"))); break;
                case "TrailColor4": ((Setting)TrailColor4).SetValue(ParseColor(value, ParseColor("#3DFF52"))); break;
                case "SfxVolume": ((Setting)SfxVolume).SetValue(value); break;
                case "ActivationFlashIntensity": ((Setting)ActivationFlashIntensity).SetValue(value); break;
                case "CameraFov": ((Setting)CameraFov).SetValue(value); break;
                case "VisualQuality": ((Setting)VisualQuality).SetValue(value); break;
                case "TemporalFilterStrength": ((Setting)TemporalFilterStrength).SetValue(value); break;
                case "CameraClearance": ((Setting)CameraClearance).SetValue(value); break;
                case "TemporalFilterColor": ((Setting)TemporalFilterColor).SetValue(ParseColor(value, ParseColor("#14AEEB"))); break;
                case "WorldAmbientColor": ((Setting)WorldAmbientColor).SetValue(ParseColor(value, ParseColor("#041A2B"))); break;
                case "ActivationFlashColor": ((Setting)ActivationFlashColor).SetValue(ParseColor(value, ParseColor("#1FEFFF"))); break;
                case "HudAccentColor": ((Setting)HudAccentColor).SetValue(ParseColor(value, ParseColor("#33E8FF"))); break;
                case "DebugLog": ((Setting)DebugLog).SetValue(value); break;
                // An unknown key throws instead of being ignored, so a name in SettingKeys or from
                // BepInEx with no case here shows up at once.
                default: throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown Sandevistan setting.");
            }
        }
    }
}
