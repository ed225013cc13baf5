// Stand-in for Risk of Rain 2: bodies with their health, model, skills and team.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster
    }

    public partial class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();

        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public float baseMoveSpeed = 7f;
        public float baseAttackSpeed = 1f;
        public float baseAcceleration = 80f;

        /// <summary>The centre of the body: its own transform unless set otherwise.</summary>
        public Transform coreTransform;

        public float moveSpeed { get; private set; }

        public float attackSpeed { get; private set; }

        public float acceleration { get; private set; }

        public Vector3 corePosition => coreTransform.position;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        private void Awake() => coreTransform = transform;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void Start() => RecalculateStats();

        /// <summary>Derives the live stats from the base values and the timed buffs (the stand-in has no items).</summary>
        public void RecalculateStats()
        {
            moveSpeed = baseMoveSpeed * BuffMoveSpeedFactor();
            attackSpeed = baseAttackSpeed;
            acceleration = baseAcceleration;
        }
    }

    public partial class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public bool alive => health > 0f;
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public partial class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public partial class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    /// <summary>The skills on the body's object.</summary>
    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill[] AllSkills => GetComponents<GenericSkill>();
    }

    /// <summary>A skill with stocks that recharge one at a time in fixed steps.</summary>
    public partial class GenericSkill : MonoBehaviour
    {
        public float baseRechargeInterval = 4f;
        public int maxStock = 1;
        public int stock = 1;
        public float rechargeStopwatch;
        public bool isCooldownBlocked;

        public float GetFinalRechargeInterval() => baseRechargeInterval;

        /// <summary>Fires the skill when a stock is left: spends it and returns true.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecuteIfReady()
        {
            if (stock <= 0)
            {
                return false;
            }
            stock--;
            return true;
        }

        private void FixedUpdate()
        {
            if (stock >= maxStock || isCooldownBlocked)
            {
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= GetFinalRechargeInterval())
            {
                rechargeStopwatch = 0f;
                stock++;
            }
        }
    }
}
