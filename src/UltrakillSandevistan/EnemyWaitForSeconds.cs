namespace UltrakillSandevistan
{
    using UnityEngine;

    /// <summary>
    /// A small, allocation-light replacement for <see cref="WaitForSeconds" />.
    /// While the effect is active and a boost is attached, it counts down unscaled
    /// time multiplied by the boost's rate; otherwise it uses scaled Time.deltaTime.
    /// </summary>
    internal sealed class EnemyWaitForSeconds : CustomYieldInstruction
    {
        private readonly SandevistanEnemyBoost _boost;
        private float _remaining;

        public EnemyWaitForSeconds(float seconds)
            : this(seconds, SandevistanEnemyBoost.CurrentBoost)
        {
        }

        public EnemyWaitForSeconds(float seconds, SandevistanEnemyBoost boost)
        {
            // Negative durations become zero, so the first keepWaiting check ends the wait.
            _remaining = Mathf.Max(0f, seconds);
            _boost = boost;
        }

        public override bool keepWaiting
        {
            get
            {
                // Checked every frame, so toggling the effect mid-wait switches clocks; the boost
                // stays the one given at construction.
                float clock = _boost != null && SandevistanPlugin.IsActive
                    ? Time.unscaledDeltaTime * _boost.Rate
                    : Time.deltaTime;

                // A negative clock never adds time back. Example: Rate 2 at 0.016s unscaled
                // removes 0.032s.
                _remaining -= Mathf.Max(0f, clock);
                return _remaining > 0f;
            }
        }
    }
}
