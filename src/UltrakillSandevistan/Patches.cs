/*
 * Rewrites game methods with Harmony so that, while the plugin's effect runs, player code reads
 * the plugin's player clocks, boosted enemy code reads per-enemy rates, and ridden rockets read
 * the player clock. Transpilers swap calls to Unity's Time getters, TimeSince conversions,
 * WaitForSeconds, Invoke, CancelInvoke and Rigidbody members for static replacements here whose
 * parameters match the original stack layout. Prefixes and postfixes set and restore shared static
 * state around patched methods: the player code scope, SandevistanEnemyBoost.CurrentBoost,
 * CurrentFactor and CurrentRate, and a rocket's saved speed. Invokes started as coroutines are
 * kept in one shared list so the redirected CancelInvoke can stop them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltrakillSandevistan
{
    /// <summary>
    /// Static entry points used as Harmony prefixes, postfixes, finalizers and transpilers.
    /// Parameter names such as __instance, __result, __state, __exception and __originalMethod
    /// follow Harmony's injection convention, so renaming them breaks the binding.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Counts instructions rewritten at patch time, not calls made at run time. Only some
        /// rewrites add to it: the boosted enemy rewrites and the weapon core's Time.time and
        /// Time.fixedTime swaps do not.
        /// </summary>
        internal static int RewrittenTimeCalls;
        /// <summary>
        /// Only the two AddForce overloads, with and without ForceMode, add to this. The
        /// AddForceAtPosition, relative and torque rewrites do not.
        /// </summary>
        internal static int RewrittenForceCalls;
        /// <summary>
        /// Counts fixedDeltaTime reads in the hook arm rewrite that were put back to the world
        /// clock. RewrittenTimeCalls was already bumped for them and is not lowered.
        /// </summary>
        internal static int PreservedHookArmAntiHpReads;

        /// <summary>
        /// Prefix with no return value, so the patched method still runs, after the plugin has
        /// deactivated.
        /// </summary>
        public static void BeforeTimestopperStopTime()
        {
            SandevistanPlugin.DeactivateBeforeExternalTimestopper();
        }

        /// <summary>
        /// Bool prefix. Returning false makes Harmony skip the original, so the patched update runs
        /// only while the effect is inactive.
        /// </summary>
        public static bool AllowSourceBhopUpdate()
        {
            return !SandevistanPlugin.IsActive;
        }

        /// <summary>
        /// Postfix. While the effect is active it replaces whatever the patched getter computed
        /// with the player delta; otherwise the original result stands.
        /// </summary>
        public static void OverrideTimestopperDeltaTime(ref float __result)
        {
            if (SandevistanPlugin.IsActive) __result = SandevistanPlugin.PlayerDeltaTime;
        }

        /// <summary>
        /// Same pattern as the delta override, for the fixed step.
        /// </summary>
        public static void OverrideTimestopperFixedDeltaTime(ref float __result)
        {
            if (SandevistanPlugin.IsActive) __result = SandevistanPlugin.PlayerFixedDeltaTime;
        }

        /// <summary>
        /// Same pattern, for the time scale.
        /// </summary>
        public static void OverrideTimestopperTimeScale(ref float __result)
        {
            if (SandevistanPlugin.IsActive) __result = SandevistanPlugin.PlayerTimeScale;
        }

        /// <summary>
        /// Harmony passes this __state value to the matching exit patch, so ExitPlayerCode can undo
        /// exactly what this entry did.
        /// </summary>
        public static void EnterPlayerVelocityScope(object __instance, out bool __state)
        {
            __state = SandevistanPlayerVelocityScaler.EnterPlayerCode(__instance);
        }

        /// <summary>
        /// Finalizer: Harmony runs it whether or not the original threw, so the player scope is
        /// left on every path. Returning __exception unchanged makes Harmony rethrow it; returning
        /// null would swallow it.
        /// </summary>
        public static Exception ExitPlayerVelocityScope(
            Exception __exception,
            bool __state,
            MethodBase __originalMethod)
        {
            SandevistanPlayerVelocityScaler.ExitPlayerCode(__state, __originalMethod);
            return __exception;
        }

        /// <summary>
        /// Transpiler that swaps Rigidbody force and torque calls for
        /// SandevistanPlayerVelocityScaler statics. An instance call leaves the body and then its
        /// arguments on the stack, which is the same layout as a static method taking the Rigidbody
        /// first, so no extra instructions are needed.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplacePlayerRigidbodyCalls(
            IEnumerable<CodeInstruction> instructions)
        {
            // Each overload is resolved by its exact parameter list. The overloads without
            // ForceMode are separate methods in IL and need their own entries.
            var addForce = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForce),
                new[] { typeof(Vector3), typeof(ForceMode) });
            var addForceAtPosition = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForceAtPosition),
                new[] { typeof(Vector3), typeof(Vector3), typeof(ForceMode) });
            var addRelativeForce = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddRelativeForce),
                new[] { typeof(Vector3), typeof(ForceMode) });
            var addTorque = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddTorque),
                new[] { typeof(Vector3), typeof(ForceMode) });
            var addRelativeTorque = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddRelativeTorque),
                new[] { typeof(Vector3), typeof(ForceMode) });
            var addForceDefault = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForce),
                new[] { typeof(Vector3) });
            var addForceAtPositionDefault = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForceAtPosition),
                new[] { typeof(Vector3), typeof(Vector3) });
            var addRelativeForceDefault = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddRelativeForce),
                new[] { typeof(Vector3) });
            var addTorqueDefault = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddTorque),
                new[] { typeof(Vector3) });
            var addRelativeTorqueDefault = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddRelativeTorque),
                new[] { typeof(Vector3) });

            // If a replacement does not resolve, its null guard below fails and the original call
            // is kept.
            var applyAddForce = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddForce),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(ForceMode) });
            var applyAddForceAtPosition = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddForceAtPosition),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(Vector3), typeof(ForceMode) });
            var applyAddRelativeForce = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddRelativeForce),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(ForceMode) });
            var applyAddTorque = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddTorque),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(ForceMode) });
            var applyAddRelativeTorque = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddRelativeTorque),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(ForceMode) });
            var applyAddForceDefault = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddForce),
                new[] { typeof(Rigidbody), typeof(Vector3) });
            var applyAddForceAtPositionDefault = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddForceAtPosition),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(Vector3) });
            var applyAddRelativeForceDefault = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddRelativeForce),
                new[] { typeof(Rigidbody), typeof(Vector3) });
            var applyAddTorqueDefault = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddTorque),
                new[] { typeof(Rigidbody), typeof(Vector3) });
            var applyAddRelativeTorqueDefault = AccessTools.Method(
                typeof(SandevistanPlayerVelocityScaler),
                nameof(SandevistanPlayerVelocityScaler.ApplyAddRelativeTorque),
                new[] { typeof(Rigidbody), typeof(Vector3) });

            // Each instruction is yielded once and only its opcode and operand change, so labels
            // and exception blocks stay in place.
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt)
                {
                    if (Equals(instruction.operand, addForce) && applyAddForce != null)
                    {
                        // The opcode becomes call because the replacement is static; callvirt is
                        // only for instance methods.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddForce;
                        RewrittenForceCalls++;
                    }
                    else if (Equals(instruction.operand, addForceAtPosition) && applyAddForceAtPosition != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddForceAtPosition;
                    }
                    else if (Equals(instruction.operand, addRelativeForce) && applyAddRelativeForce != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddRelativeForce;
                    }
                    else if (Equals(instruction.operand, addTorque) && applyAddTorque != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddTorque;
                    }
                    else if (Equals(instruction.operand, addRelativeTorque) && applyAddRelativeTorque != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddRelativeTorque;
                    }
                    else if (Equals(instruction.operand, addForceDefault) && applyAddForceDefault != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddForceDefault;
                        RewrittenForceCalls++;
                    }
                    else if (Equals(instruction.operand, addForceAtPositionDefault) && applyAddForceAtPositionDefault != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddForceAtPositionDefault;
                    }
                    else if (Equals(instruction.operand, addRelativeForceDefault) && applyAddRelativeForceDefault != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddRelativeForceDefault;
                    }
                    else if (Equals(instruction.operand, addTorqueDefault) && applyAddTorqueDefault != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddTorqueDefault;
                    }
                    else if (Equals(instruction.operand, addRelativeTorqueDefault) && applyAddRelativeTorqueDefault != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = applyAddRelativeTorqueDefault;
                    }
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Transpiler for player code on the player clock rather than the weapon clock.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplacePlayerTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReplacePlayerTimeReadsCore(instructions, false);
        }

        /// <summary>
        /// Maps delta, fixed delta and time scale reads to the player clock, or to the weapon clock
        /// when armamentClock is true. It also maps the same-named getters of an external type when
        /// that type is loaded, and maps the WaitForSeconds constructor to the player or weapon
        /// wait type.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplacePlayerTimeReadsCore(
            IEnumerable<CodeInstruction> instructions,
            bool armamentClock)
        {
            var deltaTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var fixedDeltaTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime));
            var timeScaleGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.timeScale));
            // These are null when the external type is absent. Equals(operand, null) is false for
            // any call operand, so those branches then match only Unity's getters.
            var externalDeltaTimeGetter = FindExternalTimeGetter("playerDeltaTime");
            var externalFixedDeltaTimeGetter = FindExternalTimeGetter("playerFixedDeltaTime");
            var externalTimeScaleGetter = FindExternalTimeGetter("playerTimeScale");
            var playerDeltaTimeGetter = AccessTools.PropertyGetter(
                typeof(SandevistanPlugin),
                armamentClock
                    ? nameof(SandevistanPlugin.PlayerWeaponDeltaTime)
                    : nameof(SandevistanPlugin.PlayerDeltaTime));
            var playerFixedDeltaTimeGetter = AccessTools.PropertyGetter(
                typeof(SandevistanPlugin),
                armamentClock
                    ? nameof(SandevistanPlugin.PlayerWeaponFixedDeltaTime)
                    : nameof(SandevistanPlugin.PlayerFixedDeltaTime));
            var playerTimeScaleGetter = AccessTools.PropertyGetter(
                typeof(SandevistanPlugin),
                armamentClock
                    ? nameof(SandevistanPlugin.PlayerWeaponTimeScale)
                    : nameof(SandevistanPlugin.PlayerTimeScale));
            var waitForSecondsConstructor = AccessTools.Constructor(
                typeof(WaitForSeconds),
                new[] { typeof(float) });
            // The replacement constructor also takes one float, so the newobj keeps the same stack
            // shape.
            var playerWaitForSecondsConstructor = AccessTools.Constructor(
                armamentClock ? typeof(PlayerWeaponWaitForSeconds) : typeof(PlayerWaitForSeconds),
                new[] { typeof(float) });

            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt)
                {
                    if ((Equals(instruction.operand, deltaTimeGetter) ||
                         Equals(instruction.operand, externalDeltaTimeGetter)) &&
                        playerDeltaTimeGetter != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = playerDeltaTimeGetter;
                        RewrittenTimeCalls++;
                    }
                    else if ((Equals(instruction.operand, fixedDeltaTimeGetter) ||
                              Equals(instruction.operand, externalFixedDeltaTimeGetter)) &&
                             playerFixedDeltaTimeGetter != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = playerFixedDeltaTimeGetter;
                        RewrittenTimeCalls++;
                    }
                    else if ((Equals(instruction.operand, timeScaleGetter) ||
                              Equals(instruction.operand, externalTimeScaleGetter)) &&
                             playerTimeScaleGetter != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = playerTimeScaleGetter;
                        RewrittenTimeCalls++;
                    }
                }
                else if (instruction.opcode == OpCodes.Newobj &&
                         Equals(instruction.operand, waitForSecondsConstructor) &&
                         playerWaitForSecondsConstructor != null)
                {
                    // Only the operand changes; the opcode stays newobj.
                    instruction.operand = playerWaitForSecondsConstructor;
                    RewrittenTimeCalls++;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Chooses by context: the player clock only while a player code scope is open, world time
        /// otherwise. A method patched this way reads the right clock for whichever caller reached
        /// it.
        /// </summary>
        public static float PlatformerDeltaTime =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? SandevistanPlugin.PlayerDeltaTime
                : Time.deltaTime;

        public static float PlatformerFixedDeltaTime =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? SandevistanPlugin.PlayerFixedDeltaTime
                : Time.fixedDeltaTime;

        public static float PlatformerTimeScale =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? SandevistanPlugin.PlayerTimeScale
                : Time.timeScale;

        public static float PlatformerAbsoluteTime =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? PlayerAbsoluteTime
                : Time.time;

        public static float PlatformerAbsoluteFixedTime =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? PlayerAbsoluteFixedTime
                : Time.fixedTime;

        /// <summary>
        /// Passes through the type's own implicit conversion when no player scope is open.
        /// </summary>
        public static float PlatformerTimeSinceElapsed(TimeSince timeSince) =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? PlayerTimeSinceElapsed(timeSince)
                : (float)timeSince;

        public static TimeSince PlatformerTimeSinceFromSeconds(float seconds) =>
            SandevistanPlayerVelocityScaler.HasPlayerCodeScope
                ? PlayerTimeSinceFromSeconds(seconds)
                : (TimeSince)seconds;

        /// <summary>
        /// Transpiler for platformer code. Every rewrite goes to the scope-checking Platformer
        /// members above, except Invoke and CancelInvoke. The replacements come from this class and
        /// Unity and are used without the null checks that the player transpiler applies.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplacePlatformerTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            var deltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var fixedDeltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime));
            var timeScale = AccessTools.PropertyGetter(typeof(Time), nameof(Time.timeScale));
            var absoluteTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.time));
            var absoluteFixedTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedTime));
            var platformerDelta = AccessTools.PropertyGetter(
                typeof(Patches), nameof(PlatformerDeltaTime));
            var platformerFixedDelta = AccessTools.PropertyGetter(
                typeof(Patches), nameof(PlatformerFixedDeltaTime));
            var platformerScale = AccessTools.PropertyGetter(
                typeof(Patches), nameof(PlatformerTimeScale));
            var platformerTime = AccessTools.PropertyGetter(
                typeof(Patches), nameof(PlatformerAbsoluteTime));
            var platformerFixedTime = AccessTools.PropertyGetter(
                typeof(Patches), nameof(PlatformerAbsoluteFixedTime));
            // The two op_Implicit overloads are told apart by parameter type: the first turns a
            // TimeSince into elapsed seconds, the second builds one from seconds.
            var timeSinceElapsed = AccessTools.Method(
                typeof(TimeSince), "op_Implicit", new[] { typeof(TimeSince) });
            var timeSinceFromSeconds = AccessTools.Method(
                typeof(TimeSince), "op_Implicit", new[] { typeof(float) });
            var platformerElapsed = AccessTools.Method(
                typeof(Patches), nameof(PlatformerTimeSinceElapsed));
            var platformerFromSeconds = AccessTools.Method(
                typeof(Patches), nameof(PlatformerTimeSinceFromSeconds));
            var invoke = AccessTools.Method(
                typeof(MonoBehaviour), nameof(MonoBehaviour.Invoke), new[] { typeof(string), typeof(float) });
            // InvokePlayer is static with the behaviour first, matching the stack of the instance
            // Invoke(string, float) call.
            var playerInvoke = AccessTools.Method(typeof(Patches), nameof(InvokePlayer));
            var waitForSeconds = AccessTools.Constructor(
                typeof(WaitForSeconds), new[] { typeof(float) });
            var playerWait = AccessTools.Constructor(
                typeof(PlayerWaitForSeconds), new[] { typeof(float) });

            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt)
                {
                    // This runs first and may change the operand to a CancelInvoke replacement.
                    // The chain below then matches none of its cases, so the redirect stands.
                    RedirectCancelInvoke(instruction);
                    if (Equals(instruction.operand, deltaTime))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerDelta;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, fixedDeltaTime))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerFixedDelta;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, timeScale))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerScale;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, absoluteTime))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerTime;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, absoluteFixedTime))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerFixedTime;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, timeSinceElapsed))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerElapsed;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, timeSinceFromSeconds))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = platformerFromSeconds;
                        RewrittenTimeCalls++;
                    }
                    else if (Equals(instruction.operand, invoke))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = playerInvoke;
                    }
                }
                else if (instruction.opcode == OpCodes.Newobj &&
                         Equals(instruction.operand, waitForSeconds))
                {
                    instruction.operand = playerWait;
                    RewrittenTimeCalls++;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Static replacement for MonoBehaviour.Invoke that waits on the player clock.
        /// </summary>
        public static void InvokePlayer(MonoBehaviour behaviour, string methodName, float time)
        {
            InvokePlayerCore(behaviour, methodName, time, false);
        }

        /// <summary>
        /// Same as InvokePlayer, but waits on the weapon clock.
        /// </summary>
        public static void InvokePlayerArmament(
            MonoBehaviour behaviour,
            string methodName,
            float time)
        {
            InvokePlayerCore(behaviour, methodName, time, true);
        }

        private static void InvokePlayerCore(
            MonoBehaviour behaviour,
            string methodName,
            float time,
            bool armamentClock)
        {
            // A null behaviour does nothing. While the effect is inactive, Unity's own Invoke is
            // used, and Unity's CancelInvoke still stops it because the cancel replacements call
            // that first.
            if (behaviour == null) return;
            if (!SandevistanPlugin.IsActive)
            {
                behaviour.Invoke(methodName, time);
                return;
            }

            // Listed with the enemy invokes, so a redirected CancelInvoke finds and stops it.
            var pending = new PendingEnemyInvoke
            {
                Behaviour = behaviour,
                Runner = SandevistanPlugin.CoroutineRunner != null
                    ? SandevistanPlugin.CoroutineRunner
                    : behaviour,
                MethodName = methodName
            };
            // The entry is added before StartCoroutine, which runs the routine up to its first
            // yield. Routine is assigned only after StartCoroutine returns, so it is briefly null;
            // the cancel paths check for that.
            PendingEnemyInvokes.Add(pending);
            pending.Routine = pending.Runner.StartCoroutine(InvokePlayerRoutine(
                behaviour, methodName, time, armamentClock, pending));
        }

        /// <summary>
        /// Player code's CancelInvoke also stops the invokes that InvokePlayer started as
        /// coroutines.
        /// </summary>
        private static void RedirectCancelInvoke(CodeInstruction instruction)
        {
            // Any CancelInvoke declared on MonoBehaviour matches by name. Operands that are not a
            // MethodInfo, such as constructors or fields, fail the type test and leave the
            // instruction unchanged.
            if (!(instruction.operand is MethodInfo method) || method.DeclaringType != typeof(MonoBehaviour) ||
                method.Name != nameof(MonoBehaviour.CancelInvoke))
                return;
            instruction.opcode = OpCodes.Call;
            // The zero-parameter overload goes to CancelAllEnemyInvokes and the string overload to
            // CancelEnemyInvoke. Both are static with the behaviour first, matching the instance
            // call's stack.
            instruction.operand = AccessTools.Method(typeof(Patches),
                method.GetParameters().Length == 0 ? nameof(CancelAllEnemyInvokes) : nameof(CancelEnemyInvoke));
        }

        /// <summary>
        /// Waits on the chosen clock, drops its own list entry, then calls the named method by
        /// reflection. A method that needs parameters is not found, because the lookup uses
        /// Type.EmptyTypes, and nothing is called.
        /// </summary>
        private static IEnumerator InvokePlayerRoutine(
            MonoBehaviour behaviour,
            string methodName,
            float time,
            bool armamentClock,
            PendingEnemyInvoke pending)
        {
            if (armamentClock)
                yield return new PlayerWeaponWaitForSeconds(time);
            else
                yield return new PlayerWaitForSeconds(time);
            // Removal comes before the null check, so a destroyed behaviour's entry does not stay
            // in the list.
            PendingEnemyInvokes.Remove(pending);
            // Unity's overloaded null check also treats a destroyed behaviour as null.
            if (behaviour == null) yield break;
            MethodInfo method = AccessTools.Method(
                behaviour.GetType(), methodName, Type.EmptyTypes);
            if (method != null) method.Invoke(behaviour, null);
        }

        public static float PlayerAbsoluteTime => SandevistanPlugin.PlayerTime;

        public static float PlayerAbsoluteFixedTime => SandevistanPlugin.PlayerFixedTime;

        public static float PlayerWeaponAbsoluteTime =>
            SandevistanPlugin.PlayerWeaponTime;

        public static float PlayerWeaponAbsoluteFixedTime =>
            SandevistanPlugin.PlayerWeaponFixedTime;

        /// <summary>
        /// A TimeSince holds a start stamp in time, and elapsed time is the player clock minus that
        /// stamp. Example: stamp 10.0 and PlayerTime 12.5 give 2.5. When inactive, the type's own
        /// conversion is used.
        /// </summary>
        public static float PlayerTimeSinceElapsed(TimeSince timeSince)
        {
            return SandevistanPlugin.IsActive
                ? SandevistanPlugin.PlayerTime - timeSince.time
                : (float)timeSince;
        }

        /// <summary>
        /// Sets the stamp so that elapsed time reads back as seconds right away. Example:
        /// PlayerTime 20 and seconds 3 give time 17, and elapsed is then 3. With seconds 0 the
        /// stamp is now.
        /// </summary>
        public static TimeSince PlayerTimeSinceFromSeconds(float seconds)
        {
            return SandevistanPlugin.IsActive
                ? new TimeSince { time = SandevistanPlugin.PlayerTime - seconds }
                : (TimeSince)seconds;
        }

        /// <summary>
        /// Weapon clock version of PlayerTimeSinceElapsed.
        /// </summary>
        public static float PlayerWeaponTimeSinceElapsed(TimeSince timeSince)
        {
            return SandevistanPlugin.IsActive
                ? SandevistanPlugin.PlayerWeaponTime - timeSince.time
                : (float)timeSince;
        }

        /// <summary>
        /// Weapon clock version of PlayerTimeSinceFromSeconds.
        /// </summary>
        public static TimeSince PlayerWeaponTimeSinceFromSeconds(float seconds)
        {
            return SandevistanPlugin.IsActive
                ? new TimeSince
                {
                    time = SandevistanPlugin.PlayerWeaponTime - seconds
                }
                : (TimeSince)seconds;
        }

        /// <summary>
        /// Transpiler for weapon code on the player clock.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplacePlayerWeaponTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReplacePlayerWeaponTimeReadsCore(instructions, false);
        }

        /// <summary>
        /// Transpiler for weapon code on the weapon clock.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplacePlayerArmamentTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReplacePlayerWeaponTimeReadsCore(instructions, true);
        }

        /// <summary>
        /// Chains two passes in one enumeration. The inner core already rewrites delta, fixed
        /// delta, scale and WaitForSeconds. This loop then handles Invoke, CancelInvoke, Time.time,
        /// Time.fixedTime and the TimeSince conversions. Operands the inner pass changed now point
        /// at plugin getters and match none of these checks.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplacePlayerWeaponTimeReadsCore(
            IEnumerable<CodeInstruction> instructions,
            bool armamentClock)
        {
            var invoke = AccessTools.Method(
                typeof(MonoBehaviour),
                nameof(MonoBehaviour.Invoke),
                new[] { typeof(string), typeof(float) });
            var playerInvoke = AccessTools.Method(
                typeof(Patches),
                armamentClock ? nameof(InvokePlayerArmament) : nameof(InvokePlayer));
            var timeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.time));
            var fixedTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedTime));
            var playerTimeGetter = AccessTools.PropertyGetter(
                typeof(Patches),
                armamentClock
                    ? nameof(PlayerWeaponAbsoluteTime)
                    : nameof(PlayerAbsoluteTime));
            var playerFixedTimeGetter = AccessTools.PropertyGetter(
                typeof(Patches),
                armamentClock
                    ? nameof(PlayerWeaponAbsoluteFixedTime)
                    : nameof(PlayerAbsoluteFixedTime));
            var timeSinceElapsed = AccessTools.Method(
                typeof(TimeSince), "op_Implicit", new[] { typeof(TimeSince) });
            var timeSinceFromSeconds = AccessTools.Method(
                typeof(TimeSince), "op_Implicit", new[] { typeof(float) });
            var playerTimeSinceElapsed = AccessTools.Method(
                typeof(Patches),
                armamentClock
                    ? nameof(PlayerWeaponTimeSinceElapsed)
                    : nameof(PlayerTimeSinceElapsed));
            var playerTimeSinceFromSeconds = AccessTools.Method(
                typeof(Patches),
                armamentClock
                    ? nameof(PlayerWeaponTimeSinceFromSeconds)
                    : nameof(PlayerTimeSinceFromSeconds));

            foreach (var instruction in ReplacePlayerTimeReadsCore(
                instructions, armamentClock))
            {
                if (instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt)
                {
                    RedirectCancelInvoke(instruction);
                    // After the Invoke swap nothing below could match, so the instruction is
                    // yielded at once.
                    if (Equals(instruction.operand, invoke) && playerInvoke != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = playerInvoke;
                        yield return instruction;
                        continue;
                    }

                }

                // Only call is tested here, because these getters and conversions are static and
                // are emitted with call. The absolute time swaps leave RewrittenTimeCalls
                // unchanged; the TimeSince swaps add to it.
                if (instruction.opcode == OpCodes.Call &&
                    Equals(instruction.operand, timeGetter))
                {
                    instruction.operand = playerTimeGetter;
                }
                else if (instruction.opcode == OpCodes.Call &&
                         Equals(instruction.operand, fixedTimeGetter))
                {
                    instruction.operand = playerFixedTimeGetter;
                }
                else if (instruction.opcode == OpCodes.Call &&
                         Equals(instruction.operand, timeSinceElapsed))
                {
                    instruction.operand = playerTimeSinceElapsed;
                    RewrittenTimeCalls++;
                }
                else if (instruction.opcode == OpCodes.Call &&
                         Equals(instruction.operand, timeSinceFromSeconds))
                {
                    instruction.operand = playerTimeSinceFromSeconds;
                    RewrittenTimeCalls++;
                }

                yield return instruction;
            }
        }

        public static IEnumerable<CodeInstruction> ReplaceHookArmFixedUpdateTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            // The original instruction list remains available while emitting
            // the rewritten instructions, which makes this locally scoped
            // semantic distinction straightforward and bounded.
            var original = new List<CodeInstruction>(instructions);
            // The armament rewrite runs on copies, so original still shows the untouched calls.
            // The two lists line up index by index because that rewrite only mutates instructions
            // and never inserts or removes any.
            var rewritten = new List<CodeInstruction>(
                ReplacePlayerArmamentTimeReads(original.ConvertAll(instruction => new CodeInstruction(instruction))));
            var fixedDeltaTimeGetter = AccessTools.PropertyGetter(
                typeof(Time), nameof(Time.fixedDeltaTime));

            // A read is kept on the world clock only if it is a fixedDeltaTime call and a
            // ForceAddAntiHP call follows within the lookahead.
            for (int index = 0; index < original.Count; index++)
            {
                if (!CallsHookArmFixedDelta(original[index], fixedDeltaTimeGetter) ||
                    !HookArmDeltaFeedsAntiHp(original, index))
                    continue;

                // Copying back both the opcode and the operand undoes the operand swap and any
                // callvirt-to-call change.
                rewritten[index].opcode = original[index].opcode;
                rewritten[index].operand = original[index].operand;
                PreservedHookArmAntiHpReads++;
            }

            return rewritten;
        }

        private static bool CallsHookArmFixedDelta(
            CodeInstruction instruction,
            MethodInfo fixedDeltaTimeGetter)
        {
            // Call and callvirt both count, matching the player time rewrite it undoes.
            return (instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt) &&
                   Equals(instruction.operand, fixedDeltaTimeGetter);
        }

        /// <summary>
        /// Positional check, not data flow. It scans the next 48 instructions for any call to
        /// NewMovement.ForceAddAntiHP, matched by type and name so any overload counts, without
        /// following branches. Example: a read at index 100 in a 120-instruction body gives limit
        /// min(120, 149) = 120, so indices 101 to 119 are scanned.
        /// </summary>
        private static bool HookArmDeltaFeedsAntiHp(
            List<CodeInstruction> instructions,
            int deltaIndex)
        {
            const int lookahead = 48;
            int limit = Math.Min(instructions.Count, deltaIndex + lookahead + 1);

            for (int index = deltaIndex + 1; index < limit; index++)
            {
                var instruction = instructions[index];
                if (instruction.opcode != OpCodes.Call &&
                    instruction.opcode != OpCodes.Callvirt)
                    continue;

                var method = instruction.operand as MethodBase;
                if (method != null &&
                    method.DeclaringType == typeof(NewMovement) &&
                    method.Name == nameof(NewMovement.ForceAddAntiHP))
                    return true;
            }

            return false;
        }

        public static void RecaptureEnemyBaseMotion(Enemy __instance)
        {
            // Enemies without a SandevistanEnemyBoost component are ignored.
            if (__instance == null) return;
            var boost = __instance.GetComponent<SandevistanEnemyBoost>();
            if (boost != null) boost.RecaptureBaseMotion();
        }

        public static void DesignateEnemyOnSpawn(EnemyIdentifier __instance)
        {
            if (__instance == null) return;
            // GetComponentInParent also checks the object itself. The result, which may be null,
            // is passed on unchanged.
            SandevistanEnemyBoost.DesignateEnemyOnSpawn(
                __instance.GetComponentInParent<Enemy>());
        }

        public static void ReassertSandevistanTime()
        {
            SandevistanPlugin.ReassertWorldTimeFromExternalWrite();
        }

        /// <summary>
        /// The player clock applies only while active and only to a grenade the player is riding.
        /// Every other grenade, and a null one, reads world time.
        /// </summary>
        public static float RocketDeltaTime(Grenade grenade)
        {
            return SandevistanPlugin.IsActive &&
                   grenade != null &&
                   grenade.playerRiding
                ? SandevistanPlugin.PlayerDeltaTime
                : Time.deltaTime;
        }

        public static float RocketFixedDeltaTime(Grenade grenade)
        {
            return SandevistanPlugin.IsActive &&
                   grenade != null &&
                   grenade.playerRiding
                ? SandevistanPlugin.PlayerFixedDeltaTime
                : Time.fixedDeltaTime;
        }

        /// <summary>
        /// The speed is saved unconditionally and scaled only while active and ridden. The postfix
        /// always restores the saved value, so the scaling lasts only for the patched call and
        /// never compounds across frames. Example: speed 100 and factor 0.5 give 50 during the call
        /// and 100 afterwards.
        /// </summary>
        public static void RiddenRocketSpeedPrefix(Grenade __instance, out float __state)
        {
            __state = __instance.rocketSpeed;
            if (!SandevistanPlugin.IsActive || !__instance.playerRiding) return;

            __instance.rocketSpeed *= SandevistanPlugin.PlayerToWorldSpeedFactor;
        }

        public static void RiddenRocketSpeedPostfix(Grenade __instance, float __state)
        {
            __instance.rocketSpeed = __state;
        }

        /// <summary>
        /// Only deltaTime and fixedDeltaTime reads are redirected, to helpers that take the grenade
        /// and pick its clock.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplaceRiddenRocketTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            var deltaTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var fixedDeltaTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime));
            var rocketDelta = AccessTools.Method(typeof(Patches), nameof(RocketDeltaTime));
            var rocketFixedDelta = AccessTools.Method(typeof(Patches), nameof(RocketFixedDeltaTime));

            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call &&
                    Equals(instruction.operand, deltaTimeGetter))
                {
                    // The patched method must be an instance method of Grenade: the added ldarg_0
                    // pushes `this` as the argument that RocketDeltaTime and RocketFixedDeltaTime
                    // need. Only `call` is matched because the Time getters are static and are
                    // emitted that way. This is the one rewrite here that adds instructions, so
                    // the stream grows by one instruction per match. A branch to the read lands on
                    // the added load, so the read's labels move to it.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    instruction.operand = rocketDelta;
                }
                else if (instruction.opcode == OpCodes.Call &&
                         Equals(instruction.operand, fixedDeltaTimeGetter))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    instruction.operand = rocketFixedDelta;
                }

                // The original read follows the added load and now calls the grenade-taking static
                // helper.
                yield return instruction;
            }
        }

        /// <summary>
        /// The values the enemy statics held before a scope, so nested enemy scopes restore the
        /// outer scope's boost on exit.
        /// </summary>
        internal sealed class EnemyScopeState
        {
            internal SandevistanEnemyBoost Boost;
            internal float Factor;
            internal float Rate;
        }

        /// <summary>
        /// This tracks an enemy or player invoke started as a coroutine, so CancelInvoke can find
        /// and stop it.
        /// </summary>
        private sealed class PendingEnemyInvoke
        {
            internal MonoBehaviour Behaviour;
            /// <summary>
            /// StopCoroutine must be called on the same MonoBehaviour that started the routine, so
            /// the runner is kept with the entry.
            /// </summary>
            internal MonoBehaviour Runner;
            internal Coroutine Routine;
            internal string MethodName;
            /// <summary>
            /// Time and Boost are set only by InvokeEnemy; player entries leave them at their
            /// defaults.
            /// </summary>
            internal float Time;
            internal SandevistanEnemyBoost Boost;
        }

        /// <summary>
        /// One list shared by player and enemy invokes. An entry leaves it when its routine
        /// finishes waiting or when a cancel stops it.
        /// </summary>
        private static readonly List<PendingEnemyInvoke> PendingEnemyInvokes =
            new List<PendingEnemyInvoke>();

        public static void EnterEnemyScope(object __instance, out EnemyScopeState __state)
        {
            __state = new EnemyScopeState
            {
                Boost = SandevistanEnemyBoost.CurrentBoost,
                Factor = SandevistanEnemyBoost.CurrentFactor,
                Rate = SandevistanEnemyBoost.CurrentRate
            };

            // An instance with no boost sets the boost to null and factor and rate to 0. The Enemy
            // getters then read world time inside this scope, even within an outer boosted scope.
            var resolved = SandevistanEnemyBoost.BoostForExecutionInstance(__instance);
            SandevistanEnemyBoost.CurrentBoost = resolved;
            SandevistanEnemyBoost.CurrentFactor = resolved != null ? resolved.Factor : 0f;
            SandevistanEnemyBoost.CurrentRate = resolved != null ? resolved.Rate : 0f;
        }

        /// <summary>
        /// Restores the outer values from the state that EnterEnemyScope saved; the statics depend
        /// on this receiving that same __state.
        /// </summary>
        public static void ExitEnemyScope(EnemyScopeState __state)
        {
            SandevistanEnemyBoost.CurrentBoost = __state.Boost;
            SandevistanEnemyBoost.CurrentFactor = __state.Factor;
            SandevistanEnemyBoost.CurrentRate = __state.Rate;
        }

        /// <summary>
        /// Gated on factor but scaled by rate. Example: unscaledDeltaTime 0.016 and rate 0.5 give
        /// 0.008. A factor of 0 or less falls back to Time.deltaTime.
        /// </summary>
        public static float EnemyDeltaTime =>
            SandevistanEnemyBoost.CurrentFactor > 0f
                ? Time.unscaledDeltaTime * SandevistanEnemyBoost.CurrentRate
                : Time.deltaTime;

        public static float EnemyFixedDeltaTime =>
            SandevistanEnemyBoost.CurrentFactor > 0f
                ? Time.fixedUnscaledDeltaTime * SandevistanEnemyBoost.CurrentRate
                : Time.fixedDeltaTime;

        /// <summary>
        /// Gated on the boost itself, not the factor, so a current boost supplies Now even when its
        /// factor is 0. Time.time and Time.fixedTime both map to the same Now.
        /// </summary>
        public static float EnemyAbsoluteTime =>
            SandevistanEnemyBoost.CurrentBoost != null
                ? SandevistanEnemyBoost.CurrentBoost.Now
                : Time.time;

        public static float EnemyAbsoluteFixedTime =>
            SandevistanEnemyBoost.CurrentBoost != null
                ? SandevistanEnemyBoost.CurrentBoost.Now
                : Time.fixedTime;

        public static float EnemyTimeSinceElapsed(TimeSince timeSince)
        {
            return SandevistanEnemyBoost.CurrentBoost != null
                ? SandevistanEnemyBoost.CurrentBoost.Elapsed(timeSince)
                : (float)timeSince;
        }

        public static TimeSince EnemyTimeSinceFromSeconds(float seconds)
        {
            return SandevistanEnemyBoost.CurrentBoost != null
                ? SandevistanEnemyBoost.CurrentBoost.FromSeconds(seconds)
                : (TimeSince)seconds;
        }

        /// <summary>
        /// Unity's Invoke is used when no boost is current or the effect is inactive. Otherwise the
        /// boost captured now travels with the entry, so later scope changes do not alter the wait.
        /// </summary>
        public static void InvokeEnemy(MonoBehaviour behaviour, string methodName, float time)
        {
            if (behaviour == null) return;

            var boost = SandevistanEnemyBoost.CurrentBoost;
            if (boost == null || !SandevistanPlugin.IsActive)
            {
                behaviour.Invoke(methodName, time);
                return;
            }

            MonoBehaviour runner = SandevistanPlugin.CoroutineRunner != null
                ? SandevistanPlugin.CoroutineRunner
                : behaviour;

            var pending = new PendingEnemyInvoke
            {
                Behaviour = behaviour,
                Runner = runner,
                MethodName = methodName,
                Time = time,
                Boost = boost
            };

            PendingEnemyInvokes.Add(pending);
            // If StartCoroutine throws, the entry is removed before rethrowing, so the list holds
            // no entry without a routine.
            try
            {
                pending.Routine = runner.StartCoroutine(InvokeEnemyRoutine(pending));
            }
            catch (Exception)
            {
                PendingEnemyInvokes.Remove(pending);
                throw;
            }
        }

        private static IEnumerator InvokeEnemyRoutine(PendingEnemyInvoke pending)
        {
            // Waits on the boost captured at invoke time, then removes the entry and calls the
            // method the same way as the player routine.
            yield return new EnemyWaitForSeconds(pending.Time, pending.Boost);

            PendingEnemyInvokes.Remove(pending);
            if (pending.Behaviour == null) yield break;

            var method = AccessTools.Method(
                pending.Behaviour.GetType(), pending.MethodName, Type.EmptyTypes);
            if (method != null) method.Invoke(pending.Behaviour, null);
        }

        /// <summary>
        /// Cancels Unity's own invokes first, covering those started while inactive or unboosted,
        /// then stops every matching coroutine entry, duplicates included. Walking backwards keeps
        /// RemoveAt from skipping entries.
        /// </summary>
        public static void CancelEnemyInvoke(MonoBehaviour behaviour, string methodName)
        {
            if (behaviour == null) return;

            behaviour.CancelInvoke(methodName);
            for (int index = PendingEnemyInvokes.Count - 1; index >= 0; index--)
            {
                var pending = PendingEnemyInvokes[index];
                if (pending.Behaviour != behaviour || pending.MethodName != methodName)
                    continue;

                if (pending.Runner != null && pending.Routine != null)
                    pending.Runner.StopCoroutine(pending.Routine);
                PendingEnemyInvokes.RemoveAt(index);
            }
        }

        /// <summary>
        /// Same as CancelEnemyInvoke, but matches every entry of the behaviour regardless of method
        /// name.
        /// </summary>
        public static void CancelAllEnemyInvokes(MonoBehaviour behaviour)
        {
            if (behaviour == null) return;

            behaviour.CancelInvoke();
            for (int index = PendingEnemyInvokes.Count - 1; index >= 0; index--)
            {
                var pending = PendingEnemyInvokes[index];
                if (pending.Behaviour != behaviour) continue;

                if (pending.Runner != null && pending.Routine != null)
                    pending.Runner.StopCoroutine(pending.Routine);
                PendingEnemyInvokes.RemoveAt(index);
            }
        }

        /// <summary>
        /// Paired with BoostedGetVelocity so that code reading back what it wrote sees its own
        /// value. Example: with factor 2, setting (10,0,0) stores (20,0,0), and reading returns
        /// (10,0,0). A factor of 0 passes through.
        /// </summary>
        public static void BoostedSetVelocity(Rigidbody body, Vector3 value)
        {
            float factor = SandevistanEnemyBoost.CurrentFactor;
            body.velocity = factor > 0f ? value * factor : value;
        }

        public static Vector3 BoostedGetVelocity(Rigidbody body)
        {
            float factor = SandevistanEnemyBoost.CurrentFactor;
            Vector3 value = body.velocity;
            return factor > 0f ? value / factor : value;
        }

        /// <summary>
        /// Divides the animator's speed by the factor, so a boosted animator reads as its unboosted
        /// value.
        /// </summary>
        public static float BoostedGetAnimatorSpeed(Animator animator)
        {
            float factor = SandevistanEnemyBoost.CurrentFactor;
            float value = animator.speed;
            return factor > 0f ? value / factor : value;
        }

        public static void BoostedAddForce(Rigidbody body, Vector3 force, ForceMode mode)
        {
            float factor = SandevistanEnemyBoost.CurrentFactor;
            if (factor > 0f)
            {
                // Impulse and VelocityChange scale once by the factor; Force and Acceleration
                // scale by its square. Example: with factor 2, an Impulse of 5 becomes 10 and a
                // Force of 5 becomes 20.
                force = mode == ForceMode.Impulse ||
                        mode == ForceMode.VelocityChange
                    ? force * factor
                    : force * factor * factor;
            }
            body.AddForce(force, mode);
        }

        public static void BoostedAddForce(Rigidbody body, Vector3 force)
        {
            // ForceMode.Force is Unity's default for AddForce(Vector3), so the one-argument
            // overload keeps its meaning.
            BoostedAddForce(body, force, ForceMode.Force);
        }

        /// <summary>
        /// Transpiler for boosted enemy code. It swaps time reads, Invoke, CancelInvoke, TimeSince
        /// conversions, velocity get and set, and two AddForce overloads for the scope-aware
        /// versions above. None of these swaps touch the counters.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplaceBoostedEnemyTimeReads(
            IEnumerable<CodeInstruction> instructions)
        {
            var deltaTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var fixedDeltaTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime));
            var timeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.time));
            var fixedTimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedTime));
            var enemyDelta = AccessTools.PropertyGetter(typeof(Patches), nameof(EnemyDeltaTime));
            var enemyFixedDelta = AccessTools.PropertyGetter(typeof(Patches), nameof(EnemyFixedDeltaTime));
            var enemyTime = AccessTools.PropertyGetter(typeof(Patches), nameof(EnemyAbsoluteTime));
            var enemyFixedTime = AccessTools.PropertyGetter(typeof(Patches), nameof(EnemyAbsoluteFixedTime));
            // The replacement setter is static and takes the Rigidbody and Vector3, matching the
            // stack of the instance setter call.
            var setVelocity = AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.velocity));
            var getVelocity = AccessTools.PropertyGetter(typeof(Rigidbody), nameof(Rigidbody.velocity));
            var boostedSet = AccessTools.Method(typeof(Patches), nameof(BoostedSetVelocity));
            var boostedGet = AccessTools.Method(typeof(Patches), nameof(BoostedGetVelocity));
            var addForce = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForce),
                new[] { typeof(Vector3), typeof(ForceMode) });
            var addForceDefault = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForce),
                new[] { typeof(Vector3) });
            var boostedForce = AccessTools.Method(
                typeof(Patches), nameof(BoostedAddForce),
                new[] { typeof(Rigidbody), typeof(Vector3), typeof(ForceMode) });
            var boostedForceDefault = AccessTools.Method(
                typeof(Patches), nameof(BoostedAddForce),
                new[] { typeof(Rigidbody), typeof(Vector3) });
            var invoke = AccessTools.Method(
                typeof(MonoBehaviour), nameof(MonoBehaviour.Invoke), new[] { typeof(string), typeof(float) });
            var enemyInvoke = AccessTools.Method(typeof(Patches), nameof(InvokeEnemy));
            var cancelInvoke = AccessTools.Method(
                typeof(MonoBehaviour), nameof(MonoBehaviour.CancelInvoke), new[] { typeof(string) });
            var cancelAllInvokes = AccessTools.Method(
                typeof(MonoBehaviour), nameof(MonoBehaviour.CancelInvoke), Type.EmptyTypes);
            var enemyCancelInvoke = AccessTools.Method(
                typeof(Patches), nameof(CancelEnemyInvoke));
            var enemyCancelAllInvokes = AccessTools.Method(
                typeof(Patches), nameof(CancelAllEnemyInvokes));
            var timeSinceElapsed = AccessTools.Method(
                typeof(TimeSince), "op_Implicit", new[] { typeof(TimeSince) });
            var timeSinceFromSeconds = AccessTools.Method(
                typeof(TimeSince), "op_Implicit", new[] { typeof(float) });
            var enemyTimeSinceElapsed = AccessTools.Method(
                typeof(Patches), nameof(EnemyTimeSinceElapsed));
            var enemyTimeSinceFromSeconds = AccessTools.Method(
                typeof(Patches), nameof(EnemyTimeSinceFromSeconds));
            var waitForSeconds = AccessTools.Constructor(
                typeof(WaitForSeconds), new[] { typeof(float) });
            // This is the single-float constructor with no boost argument, unlike the two-argument
            // form that InvokeEnemyRoutine uses.
            var enemyWaitForSeconds = AccessTools.Constructor(
                typeof(EnemyWaitForSeconds), new[] { typeof(float) });

            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt)
                {
                    if (Equals(instruction.operand, deltaTimeGetter))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyDelta;
                    }
                    else if (Equals(instruction.operand, fixedDeltaTimeGetter))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyFixedDelta;
                    }
                    else if (Equals(instruction.operand, timeGetter))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyTime;
                    }
                    else if (Equals(instruction.operand, fixedTimeGetter))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyFixedTime;
                    }
                    else if (Equals(instruction.operand, invoke))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyInvoke;
                    }
                    else if (Equals(instruction.operand, cancelInvoke))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyCancelInvoke;
                    }
                    else if (Equals(instruction.operand, cancelAllInvokes))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyCancelAllInvokes;
                    }
                    else if (Equals(instruction.operand, timeSinceElapsed))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyTimeSinceElapsed;
                    }
                    else if (Equals(instruction.operand, timeSinceFromSeconds))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = enemyTimeSinceFromSeconds;
                    }
                    else if (Equals(instruction.operand, setVelocity))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = boostedSet;
                    }
                    else if (Equals(instruction.operand, getVelocity))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = boostedGet;
                    }
                    else if (Equals(instruction.operand, addForce))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = boostedForce;
                    }
                    else if (Equals(instruction.operand, addForceDefault))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = boostedForceDefault;
                    }
                }
                else if (instruction.opcode == OpCodes.Newobj &&
                         Equals(instruction.operand, waitForSeconds))
                {
                    instruction.operand = enemyWaitForSeconds;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Runs the full enemy rewrite, then swaps Animator.speed reads as well. Writes to speed
        /// are left alone.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplaceBoostedEnemyAnimatorSpeedReads(
            IEnumerable<CodeInstruction> instructions)
        {
            var getAnimatorSpeed = AccessTools.PropertyGetter(
                typeof(Animator), nameof(Animator.speed));
            var boostedAnimatorSpeed = AccessTools.Method(
                typeof(Patches), nameof(BoostedGetAnimatorSpeed));
            foreach (var instruction in ReplaceBoostedEnemyTimeReads(instructions))
            {
                if ((instruction.opcode == OpCodes.Call ||
                     instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, getAnimatorSpeed))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = boostedAnimatorSpeed;
                }
                yield return instruction;
            }
        }

        public static void MarkEnemyProjectile(Projectile __instance)
        {
            if (__instance == null || !SandevistanPlugin.IsActive) return;
            // A projectile that already has a boost component is left alone, so it is never added
            // twice.
            if (__instance.GetComponent<SandevistanEnemyBoost>() != null) return;

            GameObject weapon = __instance.sourceWeapon;
            // The first route to a boost is a source weapon whose transform reports a positive
            // factor.
            bool fromBoostedEnemy = weapon != null &&
                                    SandevistanEnemyBoost.FactorFor(weapon.transform) > 0f;
            // The fallback, searching with 12 as the distance, is used only when the first route
            // fails and the projectile is not a player bullet. Example: no source weapon, not a
            // player bullet, and a boosted enemy 8 units away mark the projectile and log that
            // enemy's name.
            SandevistanEnemyBoost parent = !fromBoostedEnemy && !__instance.playerBullet
                ? SandevistanEnemyBoost.FindNearestEnemyBoost(__instance.transform.position, 12f)
                : null;

            if (!fromBoostedEnemy && parent == null) return;
            __instance.gameObject.AddComponent<SandevistanEnemyBoost>();
            SandevistanPlugin.LogDebug(
                "Enemy Sandevistan projectile inherited boost: " + __instance.name +
                (parent != null ? " from " + parent.name : " from sourceWeapon."));
        }

        /// <summary>
        /// Checks every loaded assembly, and the first one containing the type wins. GetType with
        /// false returns null instead of throwing when the type is absent. The result is null when
        /// no assembly has the type, and also when the property is missing.
        /// </summary>
        private static MethodInfo FindExternalTimeGetter(string propertyName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(
                    "The_Timestopper.Timestopper", false);
                if (type == null) continue;

                return AccessTools.PropertyGetter(type, propertyName);
            }

            return null;
        }
    }
}
