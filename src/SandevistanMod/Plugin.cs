using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SandevistanMod;

/// <summary>
/// Guid doubles as the Harmony id created in Awake.
/// </summary>
[BepInPlugin(Guid, "Sandevistan", "1.1.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.workshop.sandevistan";
    public const string AbilityName = "Sandevistan";

    internal static BepInEx.Logging.ManualLogSource Log;
    internal static string PluginDir;

    // --- Config: after a press, SECONDS OF DILATED TIME (all timing below is in perceived seconds, not player frames).
    internal static ConfigEntry<float> CleanSeconds;      // psychosis starts after this many seconds of stable Sandevistan
    internal static ConfigEntry<float> MaxTacSeconds;     // MaxTac arrives at this point; 0 disables MaxTac
    internal static ConfigEntry<float> OwnerSpeed;        // your movement multiplier while you are in Sandevistan
    internal static ConfigEntry<float> OthersSpeed;       // the world runs at 12%: players, projectiles, items, debris
    internal static ConfigEntry<float> CooldownSeconds;   // ability cooldown (15 s by default, starts at round start)
    internal static ConfigEntry<float> PulseGapMin;       // shortest gap between random presses during psychosis
    internal static ConfigEntry<float> PulseGapMax;
    internal static ConfigEntry<bool> SlowWorld;          // master switch for the non-owner slow-down

    private void Awake()
    {
        Log = Logger;
        PluginDir = Path.GetDirectoryName(Info.Location);

        CleanSeconds = Config.Bind("Tuning", "PsychosisAfterSeconds", 15f,
            "Seconds of stable Sandevistan before cyberpsychosis starts.");
        MaxTacSeconds = Config.Bind("Tuning", "MaxTacAfterSeconds", 30f,
            "Seconds after activation when MaxTac arrives and kills you. 0 = never.");
        OwnerSpeed = Config.Bind("Tuning", "YourSpeed", 1.7f, "Your movement speed multiplier.");
        OthersSpeed = Config.Bind("Tuning", "OthersTimeScale", 0.12f,
            "Everyone and everything that is not yours runs at this fraction of normal speed " +
            "(players, projectiles, items, debris).");
        CooldownSeconds = Config.Bind("Tuning", "CooldownSeconds", 15f,
            "Ability cooldown in seconds. The ability starts every round on this cooldown, and it is also " +
            "applied if you survive MaxTac (extra life).");
        PulseGapMin = Config.Bind("Psychosis", "PulseGapMin", 0.6f,
            "Shortest gap between random ability presses at the start of psychosis (seconds).");
        PulseGapMax = Config.Bind("Psychosis", "PulseGapMax", 1.8f,
            "Longest gap between random ability presses at the start of psychosis (seconds).");
        SlowWorld = Config.Bind("Tuning", "SlowWorld", true,
            "Slow time and gravity for every body that is not yours (projectiles, items, debris, other players' gravity) by the OthersSpeed factor.");

        // Register must run before EnsureRegistered below, which only builds and injects abilities
        // already added to the registry.
        InputForce.Scan();
        SandevistanAbility.Register();

        var harmony = new Harmony(Guid);
        PatchAll(harmony);
        LogicSlow.Apply(harmony);

        // ability lists of a new scene appear only after it loads, so registration is retried on every scene load
        SceneManager.sceneLoaded += (_, _) => AbilityRegistry.EnsureRegistered();
        AbilityRegistry.EnsureRegistered();
        Log.LogInfo("Sandevistan 1.1.0 loaded (player time-dilation build).");
    }

    /// <summary>
    /// Each patch class is applied on its own, so one that fails to patch is logged and skipped
    /// while the others still apply.
    /// </summary>
    private static void PatchAll(Harmony harmony)
    {
        // Only types that carry [HarmonyPatch] directly are picked up; inherited attributes are
        // ignored.
        var types = typeof(Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
        foreach (var type in types)
        {
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Log.LogError("Patch failed for " + type.Name + ": " + e.Message); }
        }
    }
}

// Typed field access by name (field names can drift between builds)
internal sealed class FieldRef<T, F>
{
    private readonly FieldInfo field;
    /// <summary>
    /// Throws when the field is not found. Used in static readonly fields, this surfaces as a
    /// TypeInitializationException on first use of the owning class.
    /// </summary>
    public FieldRef(string name)
    {
        field = AccessTools.Field(typeof(T), name);
        if (field == null)
            throw new MissingFieldException(typeof(T).Name, name);
    }
    /// <summary>
    /// The cast must match the field's real type; a boxed value type will not unbox to a different
    /// one.
    /// </summary>
    public F Invoke(T instance) => (F)field.GetValue(instance);
}
