using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace SandevistanMod;

internal static class Tuning
{
    /// <summary>
    /// Goes through double, so a float's binary error carries over: 0.12f becomes about
    /// 0.11999999731.
    /// </summary>
    internal static Fix F(float v) => (Fix)(double)v;
    /// <summary>
    /// These read the config on every access, so edited values take effect on the next use.
    /// </summary>
    public static Fix Clean => F(Plugin.CleanSeconds.Value);
    public static bool MaxTacEnabled => Plugin.MaxTacSeconds.Value > 0f;
    public static Fix MaxTacAt => F(Plugin.MaxTacSeconds.Value);
    public static Fix OwnerSpeed => F(Plugin.OwnerSpeed.Value);
    public static Fix OthersSpeed => F(Plugin.OthersSpeed.Value);
    public static Fix Cooldown => F(Plugin.CooldownSeconds.Value);

    public static readonly Fix MaxTacArrival = (Fix)3.2;      // seconds after MaxTac appears before it lands (fixed, no need to tune)
    public static readonly Fix LockedCooldown = (Fix)10000L;     // keeps the button locked while Sandevistan runs
}
