namespace UltrakillSandevistan
{
    using System;
    using System.Reflection;

    using HarmonyLib;

    using UnityEngine;

    /// <summary>
    /// Scales the player's jump power, wall-jump power and gravity by the configured
    /// multipliers, restoring the original values after each call.
    /// </summary>
    public static class NewMovementPatch
    {
        public static float JumpPowerScale = 1f;

        public static float WallJumpPowerScale = 1f;

        public static float GravityScale = 1f;

        /// <summary>
        /// Null when the field is absent. Install then skips the gravity hook, because GravityPatch
        /// reads this field without a null check.
        /// </summary>
        internal static readonly FieldInfo GravityField = AccessTools.Field(typeof(CustomGravity), "_gravity");

        public static void Configure(
            float jumpPowerScale,
            float wallJumpPowerScale,
            float gravityScale)
        {
            // NaN, infinite, zero or negative scales become 1 (no change); 1.5 stays 1.5.
            JumpPowerScale = SanitizeScale(jumpPowerScale);
            WallJumpPowerScale = SanitizeScale(wallJumpPowerScale);
            GravityScale = SanitizeScale(gravityScale);
        }

        /// <summary>
        /// Installs the jump and wall-jump hooks manually; the gravity hook is only
        /// installed when the gravity field could be found.
        /// </summary>
        public static int Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return 0;
            }

            // Counts only the hooks actually applied, from 0 to 3.
            int installed = 0;

            var jump = AccessTools.Method(typeof(NewMovement), "Jump");
            if (jump != null)
            {
                harmony.Patch(
                    jump,
                    prefix: new HarmonyMethod(typeof(JumpPatch), nameof(JumpPatch.Prefix)),
                    finalizer: new HarmonyMethod(typeof(JumpPatch), nameof(JumpPatch.Finalizer)));
                installed++;
            }

            var wallJump = AccessTools.Method(typeof(NewMovement), "WallJump");
            if (wallJump != null)
            {
                harmony.Patch(
                    wallJump,
                    prefix: new HarmonyMethod(typeof(WallJumpPatch), nameof(WallJumpPatch.Prefix)),
                    finalizer: new HarmonyMethod(typeof(WallJumpPatch), nameof(WallJumpPatch.Finalizer)));
                installed++;
            }

            if (GravityField != null)
            {
                // The gravity hook is installed only after the field lookup succeeded.
                var fixedUpdate = AccessTools.Method(typeof(CustomGravity), "FixedUpdate");
                if (fixedUpdate != null)
                {
                    harmony.Patch(
                        fixedUpdate,
                        prefix: new HarmonyMethod(typeof(GravityPatch), nameof(GravityPatch.Prefix)),
                        finalizer: new HarmonyMethod(typeof(GravityPatch), nameof(GravityPatch.Finalizer)));
                    installed++;
                }
            }

            return installed;
        }

        private static float SanitizeScale(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 1f : value;
        }

        /// <summary>
        /// Scales the existing jump power and restores it afterwards.
        /// A thrown exception cannot leave the shared movement state at the
        /// temporary multiplier.
        /// </summary>
        public static class JumpPatch
        {
            [HarmonyPrefix]
            public static void Prefix(NewMovement __instance, out float __state)
            {
                // Runs on every jump, before any scaling and even when the scale is 1.
                SandevistanGroundState.NotifyJump();

                if (SandevistanPlugin.DebugLogging)
                {
                    SandevistanPlugin.LogDebug(
                        "Jump executed: " + SandevistanGroundState.DescribeJumpState() +
                        " jumpPower=" + __instance.jumpPower.ToString("0.000") +
                        " scale=" + JumpPowerScale.ToString("0.000") +
                        " ts=" + Time.timeScale.ToString("0.00000") +
                        " | " + SandevistanPlayerVelocityScaler.DescribeState());
                }

                // Saved every time so the finalizer writes back exactly this value; any change the
                // original method makes to jumpPower is overwritten.
                __state = __instance.jumpPower;

                // The scale fields are public and can be set without Configure, so non-positive
                // values are checked again here; a scale near 1 skips the write.
                if (JumpPowerScale > 0f && !Mathf.Approximately(JumpPowerScale, 1f))
                {
                    // Example: jumpPower 10 with scale 1.5 reads as 15 during the call.
                    __instance.jumpPower = __state * JumpPowerScale;
                }
            }

            /// <summary>
            /// Harmony finalizers must have this exact <c>__state</c> parameter name;
            /// returning the exception preserves it unchanged.
            /// </summary>
            [HarmonyFinalizer]
            public static Exception Finalizer(NewMovement __instance, float __state, Exception __exception)
            {
                // Runs even when Jump throws; returning the exception lets it propagate unchanged.
                __instance.jumpPower = __state;
                return __exception;
            }
        }

        /// <summary>
        /// Wall jumping has the same lifetime contract as regular jumping: scale once,
        /// run the original method, then restore the serialized value unconditionally.
        /// </summary>
        public static class WallJumpPatch
        {
            [HarmonyPrefix]
            public static void Prefix(NewMovement __instance, out float __state)
            {
                __state = __instance.wallJumpPower;

                // Same checks as the jump prefix.
                if (WallJumpPowerScale > 0f && !Mathf.Approximately(WallJumpPowerScale, 1f))
                {
                    __instance.wallJumpPower = __state * WallJumpPowerScale;
                }
            }

            /// <summary>
            /// Harmony finalizers must have this exact <c>__state</c> parameter name;
            /// returning the exception preserves it unchanged.
            /// </summary>
            [HarmonyFinalizer]
            public static Exception Finalizer(NewMovement __instance, float __state, Exception __exception)
            {
                __instance.wallJumpPower = __state;
                return __exception;
            }
        }

        public static class GravityPatch
        {
            [HarmonyPrefix]
            public static void Prefix(CustomGravity __instance, out Vector3 __state)
            {
                // Captured before the player check, so the finalizer writes back the current value
                // for every CustomGravity, player or not.
                __state = (Vector3)GravityField.GetValue(__instance);

                if (GravityScale <= 0f || Mathf.Approximately(GravityScale, 1f))
                {
                    return;
                }

                // Only player gravity is modified; other objects retain vanilla behavior.
                NewMovement movement = __instance.GetComponent<NewMovement>();
                if (movement == null)
                {
                    return;
                }

                // Scales the live field; without the restore each FixedUpdate would compound it.
                // Example: (0,-20,0) at 0.5 gives (0,-10,0) for one tick.
                GravityField.SetValue(__instance, __state * GravityScale);
            }

            [HarmonyFinalizer]
            public static Exception Finalizer(CustomGravity __instance, Vector3 __state, Exception __exception)
            {
                GravityField.SetValue(__instance, __state);
                return __exception;
            }
        }
    }
}
