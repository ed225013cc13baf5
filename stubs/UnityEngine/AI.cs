// Stand-in for the Unity engine: UnityEngine.AI's NavMeshAgent. No navigation mesh: the agent keeps the
// motion values the code reads and writes.
namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;

        public float angularSpeed { get; set; } = 120f;

        public float acceleration { get; set; } = 8f;

        public Vector3 velocity { get; set; }

        public Vector3 desiredVelocity { get; set; }

        public bool updatePosition { get; set; } = true;
    }
}
