using System.Reflection;
using UnityEngine;

namespace UltrakillSandevistan
{
    /// <summary>
    /// While active the player's rigidbody holds world units (player units times
    /// PlayerToWorldSpeedFactor), so the slowed physics steps still move the player at the player's
    /// rate. Player code sees player units: the outermost scope divides the velocity on entry and
    /// multiplies it back on exit.
    /// </summary>
    internal static class SandevistanPlayerVelocityScaler
    {
        private static int _depth;
        private static Rigidbody _scopeBody;
        private static float _scopeFactor = 1f;
        private static float _appliedFactor = 1f;

        public static bool HasPlayerCodeScope => _depth > 0;

        /// <summary>
        /// Returns whether a scope was opened, which the matching exit is handed back.
        /// </summary>
        public static bool EnterPlayerCode(object instance)
        {
            Component component = instance as Component;
            if (component == null) return false;
            if (_depth++ == 0)
            {
                // The factor the stored velocity is in: a changed ratio is taken at the next sync.
                _scopeFactor = _appliedFactor;
                _scopeBody = component.GetComponent<Rigidbody>();
                if (_scopeBody != null) _scopeBody.velocity /= _scopeFactor;
            }
            return true;
        }

        public static void ExitPlayerCode(bool entered, MethodBase method)
        {
            if (!entered || _depth == 0) return;
            if (--_depth > 0) return;
            // The factor of the entry is used again, so a round trip leaves world units as they were.
            if (_scopeBody != null) _scopeBody.velocity *= _scopeFactor;
            _scopeBody = null;
        }

        /// <summary>
        /// The speedometer reads the player's body in player units.
        /// </summary>
        public static bool BeginDisplayRead() => EnterPlayerCode(Object.FindObjectOfType<NewMovement>());

        public static void EndDisplayRead(bool entered) => ExitPlayerCode(entered, null);

        /// <summary>
        /// Called on activation, deactivation and each frame: converts the stored velocity when the
        /// factor in force changes.
        /// </summary>
        internal static void SyncWorldUnits()
        {
            float factor = SandevistanPlugin.PlayerToWorldSpeedFactor;
            if (factor == _appliedFactor) return;
            NewMovement player = Object.FindObjectOfType<NewMovement>();
            Rigidbody body = player != null ? player.GetComponent<Rigidbody>() : null;
            if (body != null) body.velocity *= factor / _appliedFactor;
            _appliedFactor = factor;
        }

        /// <summary>
        /// After a CustomGravity step: the player's own gravity is not player code and acts in world
        /// units, so the rest of the factor squared is added, as a boosted enemy adds its surplus
        /// (factor 4: 15 more times the gravity). Other bodies keep theirs.
        /// </summary>
        public static void AddPlayerGravitySurplus(CustomGravity __instance)
        {
            float extra = _appliedFactor * _appliedFactor - 1f;
            if (extra == 0f || NewMovementPatch.GravityField == null || __instance.GetComponent<NewMovement>() == null) return;
            __instance.GetComponent<Rigidbody>().AddForce((Vector3)NewMovementPatch.GravityField.GetValue(__instance) * extra, ForceMode.Acceleration);
        }

        internal static void Reset()
        {
            _depth = 0;
            _scopeBody = null;
            _appliedFactor = 1f;
        }

        /// <summary>
        /// Scales as Patches.BoostedAddForce does: impulse and velocity change act once and need
        /// one factor; force and acceleration act over slowed steps and need it squared.
        /// </summary>
        private static Vector3 Scale(Vector3 force, ForceMode mode)
        {
            float factor = _appliedFactor;
            return mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? force * factor : force * factor * factor;
        }

        public static void ApplyAddForce(Rigidbody body, Vector3 force, ForceMode mode) => body.AddForce(Scale(force, mode), mode);

        public static void ApplyAddForce(Rigidbody body, Vector3 force) => ApplyAddForce(body, force, ForceMode.Force);

        public static void ApplyAddForceAtPosition(Rigidbody body, Vector3 force, Vector3 position, ForceMode mode) => body.AddForceAtPosition(Scale(force, mode), position, mode);

        public static void ApplyAddForceAtPosition(Rigidbody body, Vector3 force, Vector3 position) => ApplyAddForceAtPosition(body, force, position, ForceMode.Force);

        public static void ApplyAddRelativeForce(Rigidbody body, Vector3 force, ForceMode mode) => body.AddRelativeForce(Scale(force, mode), mode);

        public static void ApplyAddRelativeForce(Rigidbody body, Vector3 force) => ApplyAddRelativeForce(body, force, ForceMode.Force);

        public static void ApplyAddTorque(Rigidbody body, Vector3 torque, ForceMode mode) => body.AddTorque(Scale(torque, mode), mode);

        public static void ApplyAddTorque(Rigidbody body, Vector3 torque) => ApplyAddTorque(body, torque, ForceMode.Force);

        public static void ApplyAddRelativeTorque(Rigidbody body, Vector3 torque, ForceMode mode) => body.AddRelativeTorque(Scale(torque, mode), mode);

        public static void ApplyAddRelativeTorque(Rigidbody body, Vector3 torque) => ApplyAddRelativeTorque(body, torque, ForceMode.Force);

        public static string DescribeState() =>
            $"playerScope={_depth} factor={SandevistanPlugin.PlayerToWorldSpeedFactor:0.###} applied={_appliedFactor:0.###}";
    }

    /// <summary>
    /// Counts the player's jumps and times the gap between them on the player's clock, for the jump
    /// diagnostics.
    /// </summary>
    internal static class SandevistanGroundState
    {
        private static int _jumps;
        private static float _lastJumpAt;
        private static float _gap;

        public static void NotifyJump()
        {
            _gap = SandevistanPlugin.PlayerTime - _lastJumpAt;
            _lastJumpAt = SandevistanPlugin.PlayerTime;
            _jumps++;
        }

        public static string DescribeJumpState() =>
            $"jump={_jumps} gap={_gap:0.000}s active={SandevistanPlugin.IsActive}";
    }
}
