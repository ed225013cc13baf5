/*
 * Patches the game's Speedometer.FixedUpdate so that each run is wrapped in
 * SandevistanPlayerVelocityScaler.BeginDisplayRead and EndDisplayRead.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace UltrakillSandevistan
{
    internal static class SpeedometerPatch
    {
        /// <summary>
        /// Returns how many methods were patched, which is 0 when the Harmony instance, the type or
        /// the method is missing.
        /// </summary>
        public static int Install(Harmony harmony)
        {
            if (harmony == null) return 0;
            Type type = AccessTools.TypeByName("Speedometer");
            if (type == null) return 0;
            MethodInfo update = AccessTools.Method(type, "FixedUpdate");
            if (update == null) return 0;
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(SpeedometerPatch), nameof(Prefix)), finalizer: new HarmonyMethod(typeof(SpeedometerPatch), nameof(Finalizer)));
            return 1;
        }

        public static void Prefix(out bool __state) { __state = SandevistanPlayerVelocityScaler.BeginDisplayRead(); }
        /// <summary>
        /// Harmony runs finalizers even when FixedUpdate throws, so EndDisplayRead always gets the
        /// prefix's result; returning __exception leaves that exception unchanged.
        /// </summary>
        public static Exception Finalizer(bool __state, Exception __exception) { SandevistanPlayerVelocityScaler.EndDisplayRead(__state); return __exception; }
    }
}
