// Stand-in for the game's code: enemies and the time controller that writes Time.timeScale. Plain bodies
// that read Time, TimeSince, WaitForSeconds, Invoke, the Rigidbody and the Animator as the game does.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Enemy : MonoBehaviour
{
    public float health = 10f;
    public bool grounded = true;
    public Transform target;
    public EnemyWeapon weapon;
    public float walkSpeed = 10f;
    public float turnSpeed = 360f;
    public float walkAcceleration = 40f;
    public float attackCooldown = 1f;
    public float windup = 0.5f;
    public float staggerTime = 0.5f;
    public bool staggered;
    public int attacks;
    public float clock;
    public float fixedClock;
    public float lastAttackTime;
    public float lastFixedTime;
    public float lastHurtTime;
    public float seenAnimatorSpeed;
    public Vector3 seenVelocity;
    private TimeSince sinceAttack;
    private NavMeshAgent nma;
    private Animator anim;
    private Rigidbody rb;

    private void Awake()
    {
        nma = GetComponent<NavMeshAgent>();
        anim = GetComponentInChildren<Animator>();
        rb = GetComponent<Rigidbody>();
    }

    private void Start() => SetSpeed(1f);

    /// <summary>The base motion for the difficulty and buffs: the agent's and the animator's speeds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpeed(float multiplier)
    {
        nma.speed = walkSpeed * multiplier;
        nma.angularSpeed = turnSpeed * multiplier;
        nma.acceleration = walkAcceleration * multiplier;
        if (anim != null)
        {
            anim.speed = multiplier;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        clock += Time.deltaTime;
        seenAnimatorSpeed = anim != null ? anim.speed : 0f;
        if (target != null && !staggered)
        {
            nma.SetDestination(target.position);
        }
        if (!staggered && sinceAttack >= attackCooldown)
        {
            Attack();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        // The floor is y = 0; a hit can throw the enemy up, gravity brings it back.
        fixedClock += Time.fixedDeltaTime;
        lastFixedTime = Time.fixedTime;
        Vector3 v = rb.velocity;
        seenVelocity = v;
        grounded = transform.position.y <= 0f && v.y <= 0f;
        if (grounded)
        {
            transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
            rb.velocity = new Vector3(v.x, 0f, v.z);
        }
    }

    /// <summary>A melee blow on an enemy target at once, then the weapon fires after the wind-up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack()
    {
        attacks++;
        sinceAttack = 0f;
        Enemy victim = target != null ? target.GetComponent<Enemy>() : null;
        if (victim != null)
        {
            victim.GetHurt(1f, transform.forward * 5f);
        }
        lastAttackTime = Time.time;
        Invoke("Shoot", windup);
    }

    private void Shoot()
    {
        if (weapon != null)
        {
            weapon.Fire();
        }
    }

    /// <summary>A hit knocks the enemy back, breaks its wind-up and staggers it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(float damage, Vector3 force)
    {
        health -= damage;
        lastHurtTime = Time.time;
        rb.AddForce(force, ForceMode.VelocityChange);
        CancelInvoke("Shoot");
        StartCoroutine(Stagger());
    }

    private IEnumerator Stagger()
    {
        staggered = true;
        yield return new WaitForSeconds(staggerTime);
        staggered = false;
    }
}

public class EnemyIdentifier : MonoBehaviour
{
    public Enemy enemy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => enemy = GetComponentInParent<Enemy>();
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
