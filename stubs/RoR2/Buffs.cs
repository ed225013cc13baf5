// Stand-in for Risk of Rain 2: buffs that a body holds for a time and that change its speed, and stuns.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class BuffDef : ScriptableObject
    {
    }

    public static partial class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef CloakSpeed;
            public static BuffDef Slow80;

            static Buffs()
            {
                Create();
                // The engine's reset destroys every object, these included.
                EngineDriver.Resetting += Create;
            }

            private static void Create()
            {
                CloakSpeed = ScriptableObject.CreateInstance<BuffDef>();
                CloakSpeed.name = "bdCloakSpeed";
                Slow80 = ScriptableObject.CreateInstance<BuffDef>();
                Slow80.name = "bdSlow80";
            }
        }
    }

    public partial class CharacterBody
    {
        private readonly Dictionary<BuffDef, float> timedBuffs = new Dictionary<BuffDef, float>();

        public bool HasBuff(BuffDef buffDef) => buffDef != null && timedBuffs.ContainsKey(buffDef);

        /// <summary>Gives the buff for the duration; one already running keeps the longer time.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            timedBuffs[buffDef] = HasBuff(buffDef) ? Mathf.Max(timedBuffs[buffDef], duration) : duration;
            RecalculateStats();
        }

        /// <summary>CloakSpeed adds 40 % to the move speed, Slow80 takes 80 % from it.</summary>
        private float BuffMoveSpeedFactor() =>
            (HasBuff(RoR2Content.Buffs.CloakSpeed) ? 1.4f : 1f) * (HasBuff(RoR2Content.Buffs.Slow80) ? 0.2f : 1f);

        private void FixedUpdate()
        {
            bool expired = false;
            foreach (BuffDef buff in new List<BuffDef>(timedBuffs.Keys))
            {
                timedBuffs[buff] -= Time.fixedDeltaTime;
                if (timedBuffs[buff] <= 0f)
                {
                    timedBuffs.Remove(buff);
                    expired = true;
                }
            }
            if (expired)
            {
                RecalculateStats();
            }
        }
    }

    /// <summary>Puts its body into a stun for a time when hit hard enough, or when told to.</summary>
    public partial class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;

        /// <summary>Seconds of stun left.</summary>
        public float stunTimer { get; private set; }

        public void SetStun(float duration) => stunTimer = Mathf.Max(stunTimer, duration);

        private void FixedUpdate() => stunTimer = Mathf.Max(0f, stunTimer - Time.fixedDeltaTime);
    }
}
