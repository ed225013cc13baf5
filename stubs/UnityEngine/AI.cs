// Stand-in for the Unity engine: UnityEngine.AI's NavMeshAgent. No navigation mesh: the agent keeps the
// motion values the code reads and writes, and walks straight on the ground plane to its destination.
namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        // The engine moves agents once a frame after the scripts' updates, on the world's clock.
        static NavMeshAgent() => EngineDriver.BeforeGUI += () =>
        {
            foreach (NavMeshAgent agent in Object.FindObjectsOfType<NavMeshAgent>())
            {
                if (agent.isActiveAndEnabled && agent.hasPath && agent.updatePosition) agent.Move(Time.deltaTime);
            }
        };

        public float speed { get; set; } = 3.5f;

        public float angularSpeed { get; set; } = 120f;

        public float acceleration { get; set; } = 8f;

        public Vector3 velocity { get; set; }

        public Vector3 desiredVelocity { get; set; }

        public bool updatePosition { get; set; } = true;

        public Vector3 destination { get; set; }

        public bool hasPath { get; private set; }

        public float stoppingDistance { get; set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        /// <summary>Speeds up toward the destination by acceleration, turns by angularSpeed, never overshoots.</summary>
        private void Move(float dt)
        {
            Vector3 to = destination - transform.position;
            to.y = 0f;
            desiredVelocity = to.magnitude > stoppingDistance ? to.normalized * speed : Vector3.zero;
            velocity = Vector3.MoveTowards(velocity, desiredVelocity, acceleration * dt);
            if (velocity.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(velocity), angularSpeed * dt);
            }
            transform.position += Vector3.ClampMagnitude(velocity * dt, to.magnitude);
        }
    }
}
