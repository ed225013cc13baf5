// Stand-in for the generated hook assembly of Risk of Rain 2: On.RoR2.EquipmentSlot.PerformEquipmentAction.
// The first hook added detours the game's method (through Harmony); each hook runs in front of those added
// before it, and the innermost orig is the game's own method.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace On.RoR2
{
    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);

        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);

        private static readonly List<hook_PerformEquipmentAction> hooks = new List<hook_PerformEquipmentAction>();
        private static orig_PerformEquipmentAction game;

        static EquipmentSlot()
        {
            EngineDriver.Resetting += hooks.Clear;
        }

        public static event hook_PerformEquipmentAction PerformEquipmentAction
        {
            add
            {
                if (game == null)
                {
                    var harmony = new Harmony("MMHOOK_RoR2");
                    var target = AccessTools.Method(typeof(global::RoR2.EquipmentSlot), "PerformEquipmentAction");
                    // Original becomes an unpatched copy of the game's method, called as the innermost orig.
                    harmony.CreateReversePatcher(target, new HarmonyMethod(AccessTools.Method(typeof(EquipmentSlot), nameof(Original)))).Patch();
                    game = Original;
                    harmony.Patch(target, new HarmonyMethod(AccessTools.Method(typeof(EquipmentSlot), nameof(Prefix))));
                }
                hooks.Add(value);
            }
            remove => hooks.Remove(value);
        }

        private static bool Original(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef) => throw new System.NotImplementedException();

        private static bool Prefix(global::RoR2.EquipmentSlot __instance, global::RoR2.EquipmentDef equipmentDef, ref bool __result)
        {
            orig_PerformEquipmentAction next = game;
            foreach (hook_PerformEquipmentAction hook in hooks)
            {
                orig_PerformEquipmentAction inner = next;
                next = (self, def) => hook(inner, self, def);
            }
            __result = next(__instance, equipmentDef);
            return false;
        }
    }
}
