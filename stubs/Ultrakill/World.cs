// Stand-in for the game's code: enemies and the time controller that writes Time.timeScale.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public float health = 10f;
    public bool grounded = true;
}

public class EnemyIdentifier : MonoBehaviour
{
}

public class TimeController : MonoBehaviour
{
    public float timeScale = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowDown(float amount)
    {
        Time.timeScale = timeScale * amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestoreTime()
    {
        Time.timeScale = timeScale;
    }
}
