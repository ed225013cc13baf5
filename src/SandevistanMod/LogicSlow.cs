using BoplFixedMath;
using HarmonyLib;

namespace SandevistanMod;

/// <summary>
/// Slowed players' logic runs on the share of simulation ticks that OthersSpeed gives, spread
/// evenly: 0.12 runs about one tick in eight.
/// </summary>
internal static class LogicSlow
{
    // fraction of a tick owed to slowed players; a whole one lets their tick run
    private static Fix owed;
    private static bool runs = true;

    public static void Apply(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Updater), nameof(Updater.TickSimulation)),
            prefix: new HarmonyMethod(typeof(LogicSlow), nameof(BeginTick)));
    }

    /// <summary>
    /// Decided once before the tick's slimes update, so every slowed player runs the same ticks.
    /// </summary>
    private static void BeginTick()
    {
        // the presses replayed by the tick that ran are spent
        if (runs) InputForce.ClearLatches();
        // a freeze frame advances nothing, so it owes nothing either
        if (GameTime.IsTimeStopped()) return;
        if (!Sandevistan.Any)
        {
            owed = Fix.Zero;
            runs = true;
            return;
        }
        owed += Tuning.OthersSpeed;
        runs = owed >= Fix.One;
        if (runs) owed -= Fix.One;
    }

    public static bool TickRuns() => runs;
}
