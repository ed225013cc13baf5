using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SandevistanMod
{
    // Finds the members that read ability buttons (Player.AbilityButton*
    // methods and InputProfile bool fields) and lets Sandevistan force
    // them to read as pressed while a player is under its effect.
    internal static class InputForce
    {
        /// <summary>
        /// Hold members are forced on every frame of a pulse. Edge members are forced only on its
        /// first frame, so a press registers once.
        /// </summary>
        internal enum Kind { Hold, Edge }

        // Player.AbilityButton<N>(int slot) methods returning bool
        internal static readonly List<MethodBase> PlayerMethods = new List<MethodBase>();

        // InputProfile bool ability fields; Edge members are only forced on
        // a pulse's first frame
        internal static readonly List<FieldHook> ProfileFields = new List<FieldHook>();

        // the jump button fields of InputProfile
        internal static FieldInfo JumpHold, JumpEdge;

        // one-frame input flags latched while a slowed player's tick is skipped
        internal static readonly List<FieldInfo> EdgeFields = new List<FieldInfo>();

        // per player, the edge flags seen during skipped ticks, replayed by
        // the next tick that runs
        private static readonly Dictionary<int, HashSet<FieldInfo>> latched =
            new Dictionary<int, HashSet<FieldInfo>>();

        /// <summary>
        /// Resolved once, when the class is first used, from the declared type of Player.Inputs.
        /// </summary>
        internal static readonly Type InputProfileType =
            AccessTools.Field(typeof(Player), "Inputs").FieldType;

        private static readonly FieldRef<Player, object> inputsRef =
            new FieldRef<Player, object>("Inputs");

        /// <summary>
        /// One forced ability field, with its zero-based slot as matched against Pulse.Slot and
        /// whether it is a Hold or an Edge flag.
        /// </summary>
        internal sealed class FieldHook
        {
            public FieldInfo Field;
            public int Slot;
            public Kind Kind;
        }

        internal sealed class Applied
        {
            public object Profile;
            /// <summary>
            /// Each written field paired with its value before the write, in write order. Restore
            /// puts these back.
            /// </summary>
            public List<KeyValuePair<FieldInfo, bool>> Old =
                new List<KeyValuePair<FieldInfo, bool>>();
        }

        // the player's InputProfile, or null when there is no handler or player
        private static object ProfileOf(int playerId)
        {
            PlayerHandler handler = PlayerHandler.Get();
            Player p = handler == null ? null : handler.GetPlayer(playerId);
            return p == null ? null : inputsRef.Invoke(p);
        }

        // reads this frame's Edge flags into the player's pending set
        public static void Latch(int playerId)
        {
            // There is nothing to latch when the scan found no pulse-like fields.
            if (EdgeFields.Count == 0) return;
            object pf = ProfileOf(playerId);
            if (pf == null) return;
            foreach (FieldInfo f in EdgeFields)
            {
                if ((bool)f.GetValue(pf))
                {
                    HashSet<FieldInfo> set;
                    // The set is created on the first press seen. A flag pressed on several
                    // skipped ticks is stored once and replayed once.
                    if (!latched.TryGetValue(playerId, out set)) latched[playerId] = set = new HashSet<FieldInfo>();
                    set.Add(f);
                }
            }
        }

        // forces this player's latched Edge flags for a single update.
        // Null unless something was latched.
        public static Applied Replay(int playerId)
        {
            HashSet<FieldInfo> set;
            if (!latched.TryGetValue(playerId, out set) || set.Count == 0) return null;
            object pf = ProfileOf(playerId);
            // With no profile to write to, the pending presses are dropped rather than kept for
            // later.
            if (pf == null) { set.Clear(); return null; }
            Applied a = new Applied { Profile = pf };
            foreach (FieldInfo f in set)
            {
                a.Old.Add(new KeyValuePair<FieldInfo, bool>(f, (bool)f.GetValue(pf)));
                f.SetValue(pf, true);
            }
            // Kept until the next tick begins (LogicSlow), so each latched press is replayed by
            // exactly one tick, for every slime of the player.
            return a;
        }

        public static void ClearLatches()
        {
            latched.Clear();
        }

        public static void Scan()
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo m in typeof(Player).GetMethods(F))
            {
                if (!m.Name.StartsWith("AbilityButton", StringComparison.OrdinalIgnoreCase)) continue;
                if (m.ReturnType != typeof(bool)) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 1 || ps[0].ParameterType != typeof(int)) continue;
                // Release-style names classify as null and are never patched.
                if (Classify(m.Name) == null) continue;
                PlayerMethods.Add(m);
                Plugin.Log.LogInfo("[input-scan] Player." + m.Name + "(int) -> " + Classify(m.Name));
            }

            // InputProfile ability fields ending in a slot digit
            List<FieldInfo> abilFields = new List<FieldInfo>();
            foreach (FieldInfo f in InputProfileType.GetFields(F))
            {
                if (f.FieldType != typeof(bool)) continue;
                if (f.Name.IndexOf("abil", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Only the last digit counts, so a name ending in 12 reads as slot 2.
                if (LastDigit(f.Name) < 0) continue;
                if (Classify(f.Name) == null) continue;
                abilFields.Add(f);
            }
            // If some field ends in 0, the digits are already zero-based. Otherwise they start at
            // 1 and are shifted down, so fields ending in 1 and 2 become slots 0 and 1.
            bool anyZero = abilFields.Any(f => LastDigit(f.Name) == 0);
            foreach (FieldInfo f in abilFields)
            {
                ProfileFields.Add(new FieldHook
                {
                    Field = f,
                    Slot = LastDigit(f.Name) - (anyZero ? 0 : 1),
                    Kind = (Kind)Classify(f.Name),
                });
                Plugin.Log.LogInfo("[input-scan] InputProfile." + f.Name + " -> slot " +
                    (LastDigit(f.Name) - (anyZero ? 0 : 1)) + " " + Classify(f.Name));
            }

            // Either may be null if the name is absent. Apply and HasJump check for that.
            JumpHold = InputProfileType.GetField("jumpButton_IS_DOWN", F);
            JumpEdge = InputProfileType.GetField("jumpButton_DOWN_THIS_FRAME", F);

            // Edge latch targets: any bool field that reads as a one-frame pulse
            foreach (FieldInfo f in InputProfileType.GetFields(F))
            {
                // Unlike Classify, this also matches "released", so release pulses are latched and
                // replayed too.
                string n = f.Name.ToLowerInvariant();
                if (f.FieldType != typeof(bool)) continue;
                if (n.Contains("this_frame") || n.Contains("thisframe") || n.Contains("pressed") || n.Contains("released"))
                {
                    EdgeFields.Add(f);
                    Plugin.Log.LogInfo("[input-scan] edge latch field " + f.Name);
                }
            }

            // This is a diagnostic dump only and changes no state.
            Plugin.Log.LogInfo("[input-scan] InputProfile type: " + InputProfileType.FullName);
            foreach (FieldInfo f in InputProfileType.GetFields(F))
                Plugin.Log.LogInfo("[input-scan]   field " + f.Name + " : " + f.FieldType.Name);
            foreach (MethodInfo m in typeof(Player).GetMethods(F))
            {
                if (m.Name.IndexOf("bility", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    m.Name.IndexOf("button", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    m.Name.IndexOf("input", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Plugin.Log.LogInfo("[input-scan]   Player." + m.ReturnType.Name + " " + m.Name + "(" +
                        string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name).ToArray()) + ")");
                }
            }
            foreach (MethodInfo m in typeof(SlimeController).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                Plugin.Log.LogInfo("[input-scan]   SlimeController." + m.Name);

            if (PlayerMethods.Count == 0 && ProfileFields.Count == 0)
                Plugin.Log.LogWarning("[input-scan] found no ability-button members on Player/InputProfile; " +
                    "psychosis casts will not fire. Send these log lines over.");
        }

        private static int LastDigit(string name)
        {
            for (int i = name.Length - 1; i >= 0; i--)
                if (char.IsDigit(name[i])) return name[i] - '0';
            return -1;
        }

        // null means the member must not be rewritten (release edges)
        internal static Kind? Classify(string name)
        {
            string n = name.ToLowerInvariant();
            // Order matters. Release and "up" names are rejected first, and pulse words are tested
            // before is_down, so is_down_this_frame is an Edge. A bare "down" also counts as an
            // Edge.
            if (n.Contains("release") || n.EndsWith("up") || n.Contains("_up")) return null;
            if (n.Contains("this_frame") || n.Contains("thisframe") || n.Contains("pressed") || n.Contains("began")) return Kind.Edge;
            if (n.Contains("is_down") || n.Contains("isdown") || n.Contains("held")) return Kind.Hold;
            if (n.Contains("down")) return Kind.Edge;
            return null;
        }

        // returns the previous field values so the caller can restore them
        public static Applied Apply(object profile, Pulse pulse)
        {
            Applied a = new Applied { Profile = profile };
            // A jump pulse forces only the jump fields and returns, leaving ability fields
            // untouched.
            if (pulse.Jump)
            {
                if (JumpHold != null)
                {
                    a.Old.Add(new KeyValuePair<FieldInfo, bool>(JumpHold, (bool)JumpHold.GetValue(profile)));
                    JumpHold.SetValue(profile, true);
                }
                if (JumpEdge != null && pulse.First)
                {
                    a.Old.Add(new KeyValuePair<FieldInfo, bool>(JumpEdge, (bool)JumpEdge.GetValue(profile)));
                    JumpEdge.SetValue(profile, true);
                }
                return a;
            }
            foreach (FieldHook h in ProfileFields)
            {
                if (h.Slot != pulse.Slot) continue;
                if (h.Kind == Kind.Edge && !pulse.First) continue;
                // The old value is recorded before the write so that Restore can undo it.
                a.Old.Add(new KeyValuePair<FieldInfo, bool>(h.Field, (bool)h.Field.GetValue(profile)));
                h.Field.SetValue(profile, true);
            }
            return a;
        }

        internal static bool HasJump { get { return JumpHold != null || JumpEdge != null; } }

        public static void Restore(Applied applied)
        {
            if (applied == null) return;
            // Writes back every recorded value, even if the game changed that field during the
            // update.
            foreach (KeyValuePair<FieldInfo, bool> kv in applied.Old)
                kv.Key.SetValue(applied.Profile, kv.Value);
        }
    }

    [HarmonyPatch]
    internal static class Patch_Player_AbilityButton
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return InputForce.PlayerMethods;
        }

        static void Postfix(Player __instance, int __0, ref bool __result, MethodBase __originalMethod)
        {
            // This only ever turns false into true. A real press passes through unchanged.
            if (__result || !Sandevistan.Any) return;
            Pulse pulse;
            if (!Sandevistan.TryGetPulse(__instance.Id, out pulse)) return;
            // __0 is the slot argument of the patched method.
            if (pulse.Slot != __0) return;
            InputForce.Kind? k = InputForce.Classify(__originalMethod.Name);
            if ((k == InputForce.Kind.Hold) ||
                (k == InputForce.Kind.Edge && pulse.First))
                __result = true;
        }
    }

    // While a player is under Sandevistan their InputProfile flags are
    // presented as pressed for the duration of SlimeController.OldUpdate;
    // the finalizer puts the previous values back afterwards
    [HarmonyPatch(typeof(SlimeController), "OldUpdate")]
    internal static class Patch_SlimeController_SandevistanInput
    {
        private static readonly FieldRef<Player, object> inputsRef =
            new FieldRef<Player, object>("Inputs");

        // runs first so skippedness is decided before any input is forced
        [HarmonyPriority(HarmonyLib.Priority.First)]
        static bool Prefix(SlimeController __instance, out InputForce.Applied __state)
        {
            __state = null;
            if (!Sandevistan.Any) return true;
            int id = __instance.GetPlayerId();
            // A slowed player gets no pulse forcing here, only the replay of latched presses.
            if (PlayerSlow.IsSlowedPlayer(id))
            {
                // while the slowed player's tick is skipped its slimes do not
                // tick either; edge inputs seen then are latched and replayed
                // by the next tick that runs
                bool runs = LogicSlow.TickRuns();
                // Returning false skips OldUpdate for this slime on this tick.
                if (!runs) { InputForce.Latch(id); return false; }
                // __state carries what was forced to the finalizer, which undoes it.
                __state = InputForce.Replay(id);
                return true;
            }
            // There is nothing to force if the scan found neither ability nor jump fields.
            if (InputForce.ProfileFields.Count == 0 && !InputForce.HasJump) return true;
            Pulse pulse;
            if (!Sandevistan.TryGetPulse(id, out pulse)) return true;
            PlayerHandler handler = PlayerHandler.Get();
            Player p = handler == null ? null : handler.GetPlayer(id);
            object profile = p == null ? null : inputsRef.Invoke(p);
            if (profile != null) __state = InputForce.Apply(profile, pulse);
            return true;
        }

        /// <summary>
        /// Finalizers run even when OldUpdate throws, so forced flags never outlive the update.
        /// Returning __exception lets the original exception propagate unchanged.
        /// </summary>
        static Exception Finalizer(InputForce.Applied __state, Exception __exception)
        {
            InputForce.Restore(__state);
            return __exception;
        }
    }
}
