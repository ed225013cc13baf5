// Stand-in for the game's code: the player's movement, its custom gravity, the platformer movement, the
// speedometer and the TimeSince stamp. Plain bodies that read Time and the Rigidbody as the game does.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Seconds since a stamp on the game clock: reads as a float, and a float sets it.</summary>
public struct TimeSince
{
    public float time;

    public static implicit operator float(TimeSince ts) => Time.time - ts.time;

    public static implicit operator TimeSince(float ts) => new TimeSince { time = Time.time - ts };
}

public class NewMovement : MonoBehaviour
{
    public Rigidbody rb;
    public Vector3 movementDirection;
    public float walkSpeed = 10f;
    public float jumpPower = 20f;
    public float wallJumpPower = 15f;
    public float boostCharge = 300f;
    public float dodgeLength = 0.5f;
    public bool dodging;
    public bool grounded;
    public float antiHp;
    public PlatformerMovement platformer;

    private void Awake() => rb = GetComponent<Rigidbody>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // Stamina refills on the frame clock.
        boostCharge = Mathf.Min(300f, boostCharge + 70f * Time.deltaTime);
        if (platformer != null)
        {
            platformer.Tick();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        // The floor is y = 0; input sets the horizontal velocity, gravity keeps the vertical.
        Vector3 v = rb.velocity;
        grounded = transform.position.y <= 0f && v.y <= 0f;
        if (grounded)
        {
            transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
            v.y = 0f;
        }
        rb.velocity = new Vector3(movementDirection.x * walkSpeed, v.y, movementDirection.z * walkSpeed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        rb.velocity = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
        rb.AddForce(Vector3.up * jumpPower, ForceMode.VelocityChange);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WallJump()
    {
        rb.velocity = Vector3.zero;
        rb.AddForce(Vector3.up * wallJumpPower, ForceMode.VelocityChange);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge()
    {
        if (boostCharge < 100f)
        {
            return;
        }
        boostCharge -= 100f;
        StartCoroutine(DodgeRoutine());
    }

    private IEnumerator DodgeRoutine()
    {
        dodging = true;
        yield return new WaitForSeconds(dodgeLength);
        dodging = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceAddAntiHP(float amount)
    {
        antiHp = Mathf.Clamp(antiHp + amount, 0f, 99f);
    }
}

public class CustomGravity : MonoBehaviour
{
    [SerializeField]
    private Vector3 _gravity = new Vector3(0f, -40f, 0f);
    private Rigidbody rb;

    private void Awake()
    {
        // This gravity replaces the engine's on its body.
        rb = GetComponent<Rigidbody>();
        rb.useGravity = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        rb.AddForce(_gravity, ForceMode.Acceleration);
    }
}

public class PlatformerMovement : MonoBehaviour
{
    public float clock;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tick()
    {
        clock += Time.deltaTime;
    }
}

public class Speedometer : MonoBehaviour
{
    public float speed;
    private NewMovement player;

    private void Start() => player = FindObjectOfType<NewMovement>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (player != null)
        {
            speed = player.rb.velocity.magnitude;
        }
    }
}
