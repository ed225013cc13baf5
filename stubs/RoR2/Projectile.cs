// Stand-in for Risk of Rain 2: projectiles (RoR2.Projectile). Each moves through its object's
// Rigidbody and ages its private timers in fixed steps, as the game's projectiles do.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        /// <summary>The networked setter of owner.</summary>
        public GameObject Networkowner
        {
            get => owner;
            set => owner = value;
        }
    }

    /// <summary>Flies forward at desiredForwardSpeed until its lifetime runs out.</summary>
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f;
        public float lifetime = 5f;
        private float stopwatch;
        private float oscillationStopwatch;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            stopwatch += Time.deltaTime;
            oscillationStopwatch += Time.deltaTime;
            SetForwardSpeed(desiredForwardSpeed);
            if (stopwatch > lifetime)
            {
                Destroy(gameObject);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetForwardSpeed(float speed)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (body)
            {
                body.velocity = transform.forward * speed;
            }
        }
    }

    public partial class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    /// <summary>Turns toward its target (or keeps its heading), speeding up to maxVelocity, until deathTimer.</summary>
    public partial class MissileController : MonoBehaviour
    {
        public float deathTimer = 10f;
        private float maxVelocity = 25f;
        private float acceleration = 60f;
        private float timer;
        private ProjectileTargetComponent targetComponent;

        private void Awake() => targetComponent = GetComponent<ProjectileTargetComponent>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            timer += Time.fixedDeltaTime;
            Transform target = targetComponent ? targetComponent.target : null;
            Vector3 heading = target ? (target.position - transform.position).normalized : transform.forward;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body)
            {
                body.velocity = Vector3.ClampMagnitude(body.velocity + heading * (acceleration * Time.fixedDeltaTime), maxVelocity);
                if (body.velocity.sqrMagnitude > 0f)
                {
                    transform.forward = body.velocity;
                }
            }
            if (timer > deathTimer)
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>Explodes when its lifetime runs out, or lifetimeAfterImpact after it hits.</summary>
    public partial class ProjectileImpactExplosion : MonoBehaviour
    {
        public float lifetime = 5f;
        public float lifetimeAfterImpact = 1f;
        private float stopwatch;
        private float stopwatchAfterImpact;
        /// <summary>
        /// No code in this stub sets this flag, so only lifetime ends the projectile here, whereas
        /// in the game a hit sets it.
        /// </summary>
        private bool timerAfterImpact;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (timerAfterImpact)
            {
                stopwatchAfterImpact += Time.fixedDeltaTime;
            }
            if (stopwatch >= lifetime || (timerAfterImpact && stopwatchAfterImpact >= lifetimeAfterImpact))
            {
                // The stub only removes the object and no explosion happens, unlike the game's
                // class, which detonates before it is destroyed.
                Destroy(gameObject);
            }
        }
    }
}
