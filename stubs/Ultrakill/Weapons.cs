// Stand-in for the game's code: a weapon, the punching arm (armament), the hook arm, the rocket, an enemy
// weapon and its projectile. Plain bodies that read Time, TimeSince, Invoke and the Rigidbody as the game does.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Small behaviours that count shots and punches, gate them with timers and Invoke delays, add
/// anti-HP while the hook is attached, and set rocket and projectile velocity along their forward
/// axis on each physics step.
/// </summary>
public class Revolver : MonoBehaviour
{
    public bool shootHeld;
    public float fireDelay = 0.5f;
    public bool gunReady = true;
    public int shots;
    public float lastShotTime;
    public float charge;
    private TimeSince sinceShot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        charge = Mathf.Min(1f, charge + Time.deltaTime);
        if (shootHeld && gunReady && sinceShot >= fireDelay)
        {
            Shoot();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
        shots++;
        lastShotTime = Time.time;
        sinceShot = 0f;
        charge = 0f;
        gunReady = false;
        Invoke("ReadyGun", fireDelay);
    }

    /// <summary>A reload drops the pending ready and starts its wait again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reload()
    {
        CancelInvoke("ReadyGun");
        Invoke("ReadyGun", fireDelay);
    }

    private void ReadyGun() => gunReady = true;
}

public class Punch : MonoBehaviour
{
    public float cooldown;
    public bool punching;
    public int punches;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchStart()
    {
        if (cooldown > 0f)
        {
            return;
        }
        punches++;
        punching = true;
        cooldown = 0.5f;
        Invoke("PunchEnd", 0.25f);
    }

    private void PunchEnd() => punching = false;
}

public class HookArm : MonoBehaviour
{
    public NewMovement player;
    public bool hooked;
    public float antiHpPerSecond = 10f;
    public float pullTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!hooked || player == null)
        {
            return;
        }
        // Being pulled builds hard damage over time.
        player.ForceAddAntiHP(antiHpPerSecond * Time.fixedDeltaTime);
        pullTime += Time.fixedDeltaTime;
    }
}

public class Grenade : MonoBehaviour
{
    public bool rocket = true;
    public bool playerRiding;
    public float rocketSpeed = 100f;
    public float fuel = 10f;
    private Rigidbody rb;

    private void Awake() => rb = GetComponent<Rigidbody>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!rocket || rb == null)
        {
            return;
        }
        rb.velocity = transform.forward * rocketSpeed;
        fuel -= Time.fixedDeltaTime;
    }
}

public class EnemyWeapon : MonoBehaviour
{
    public int shots;
    public Projectile lastProjectile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        shots++;
        var go = new GameObject("Enemy projectile");
        go.transform.position = transform.position;
        go.transform.rotation = transform.rotation;
        go.AddComponent<Rigidbody>().useGravity = false;
        lastProjectile = go.AddComponent<Projectile>();
        lastProjectile.sourceWeapon = gameObject;
    }
}

public class Projectile : MonoBehaviour
{
    public GameObject sourceWeapon;
    public bool playerBullet;
    public float speed = 20f;
    public float lifetime = 10f;
    private Rigidbody rb;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => rb = GetComponent<Rigidbody>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f)
        {
            Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (rb != null)
        {
            rb.velocity = transform.forward * speed;
        }
    }
}
