// Stand-in for Risk of Rain 2: equipment (definitions, the catalog, the slot that uses them) and the
// language lookup.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex
    {
        None = -1
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public Sprite pickupIconSprite;
        public float cooldown = 60f;
        public bool canDrop;
        public bool appearsInSinglePlayer;
        public bool appearsInMultiPlayer;
    }

    /// <summary>Where an item or equipment is shown on a character's model.</summary>
    public partial struct ItemDisplayRule
    {
    }

    /// <summary>The equipment the game knows; mods add theirs before the run.</summary>
    public static partial class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> defs = new List<EquipmentDef>();

        static EquipmentCatalog()
        {
            EngineDriver.Resetting += defs.Clear;
        }

        /// <summary>Gives the definition the next index.</summary>
        public static void Register(EquipmentDef def)
        {
            def.equipmentIndex = (EquipmentIndex)defs.Count;
            defs.Add(def);
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) =>
            index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        public static EquipmentIndex FindEquipmentIndex(string name) => (EquipmentIndex)defs.FindIndex(d => d.name == name);
    }

    /// <summary>The equipment a body holds and its cooldown.</summary>
    public partial class EquipmentSlot : MonoBehaviour
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public float cooldownTimer;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>What the game does when the player uses equipment: the action runs and, when it succeeds, the cooldown starts.</summary>
        public bool ExecuteIfReady()
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (def == null || cooldownTimer > 0f || !PerformEquipmentAction(def))
            {
                return false;
            }
            cooldownTimer = def.cooldown;
            return true;
        }

        /// <summary>The game's own action. The stand-in has no equipment of its own: any equipment the slot holds fires.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) => equipmentDef.equipmentIndex == equipmentIndex;

        private void FixedUpdate() => cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.fixedDeltaTime);
    }

    /// <summary>The game's text for each token.</summary>
    public static partial class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        static Language()
        {
            EngineDriver.Resetting += strings.Clear;
        }

        public static void SetString(string token, string text) => strings[token] = text;

        /// <summary>As the game does, a token without text is shown as itself.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }
}
