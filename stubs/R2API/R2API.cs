// Stand-in for the mod library R2API: adds a mod's equipment to the game's catalog and its texts to the
// game's language lookup.
using RoR2;

namespace R2API
{
    /// <summary>Where the equipment is shown on each character's model.</summary>
    public class ItemDisplayRuleDict
    {
        public ItemDisplayRuleDict(params ItemDisplayRule[] defaultRules)
        {
        }
    }

    public class CustomEquipment
    {
        public CustomEquipment(EquipmentDef equipmentDef, ItemDisplayRuleDict itemDisplayRules)
        {
            EquipmentDef = equipmentDef;
        }

        public EquipmentDef EquipmentDef { get; }
    }

    public static class ItemAPI
    {
        /// <summary>Registers the equipment; false when it has no definition or name, or the name is taken.</summary>
        public static bool Add(CustomEquipment equipment)
        {
            EquipmentDef def = equipment?.EquipmentDef;
            if (def == null || string.IsNullOrEmpty(def.name) || EquipmentCatalog.FindEquipmentIndex(def.name) != EquipmentIndex.None)
            {
                return false;
            }
            EquipmentCatalog.Register(def);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.SetString(key, value);
    }
}
