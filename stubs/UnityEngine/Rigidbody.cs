// Stand-in for the Unity engine: Rigidbody and Physics.gravity. No physics engine: in each fixed step a
// body takes its forces and gravity into its velocity and its velocity moves its transform.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    public partial class Rigidbody : Component
    {
        private Vector3 pendingAcceleration;
        private Vector3 pendingVelocityChange;
        private Vector3 pendingAngularAcceleration;

        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public float drag { get; set; }

        public bool useGravity { get; set; } = true;

        public bool isKinematic { get; set; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z), ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    pendingAcceleration += force / mass;
                    break;
                case ForceMode.Acceleration:
                    pendingAcceleration += force;
                    break;
                case ForceMode.Impulse:
                    pendingVelocityChange += force / mass;
                    break;
                default:
                    pendingVelocityChange += force;
                    break;
            }
        }

        public void AddRelativeForce(Vector3 force) => AddRelativeForce(force, ForceMode.Force);

        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.TransformDirection(force), mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        /// <summary>
        /// The position is ignored here, so the force acts as if applied at the centre, unlike
        /// Unity, which also adds the torque that an off-centre point produces.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            bool perStep = mode == ForceMode.Force || mode == ForceMode.Acceleration;
            // Force and Impulse torque are divided by mass here; Unity divides by the body's
            // inertia tensor instead.
            Vector3 change = mode == ForceMode.Force || mode == ForceMode.Impulse ? torque / mass : torque;
            if (perStep)
            {
                pendingAngularAcceleration += change;
            }
            else
            {
                angularVelocity += change;
            }
        }

        public void AddRelativeTorque(Vector3 torque) => AddRelativeTorque(torque, ForceMode.Force);

        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.TransformDirection(torque), mode);

        /// <summary>One fixed step of the plain integration the stand-in does.</summary>
        internal void Integrate(float dt)
        {
            if (isKinematic)
            {
                pendingAcceleration = pendingVelocityChange = pendingAngularAcceleration = Vector3.zero;
                return;
            }
            Vector3 v = velocity + pendingVelocityChange + pendingAcceleration * dt;
            if (useGravity)
            {
                v += Physics.gravity * dt;
            }
            v *= Mathf.Clamp01(1f - drag * dt);
            velocity = v;
            // Angular velocity is only stored here and the transform never rotates, unlike Unity,
            // which turns the body.
            angularVelocity += pendingAngularAcceleration * dt;
            pendingAcceleration = pendingVelocityChange = pendingAngularAcceleration = Vector3.zero;
            transform.position += velocity * dt;
        }
    }
}
