// Stand-in for Risk of Rain 2: the camera rig, entity state machines and the teleporter's holdout zone.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>The rig that follows a body with the scene camera.</summary>
    public partial class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();

        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;

        public CharacterBody targetBody;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
    }

    /// <summary>Runs a body's current state; the stand-in's state is only its age.</summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        public float stateAge;

        private void FixedUpdate() => ManagedFixedUpdate(Time.fixedDeltaTime);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManagedFixedUpdate(float deltaTime)
        {
            stateAge += deltaTime;
        }
    }

    /// <summary>A zone that charges from 0 to 1 over its charge duration.</summary>
    public partial class HoldoutZoneController : MonoBehaviour
    {
        public float baseChargeDuration = 90f;
        public float charge;

        private void FixedUpdate() => DoUpdate(Time.fixedDeltaTime);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoUpdate(float deltaTime)
        {
            charge = Mathf.Min(1f, charge + deltaTime / baseChargeDuration);
        }
    }

    public partial class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
