// Stand-in for the game Bopl Battle: players and their inputs, the slime that plays each one and its collision.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class InputProfile
{
    public bool left_IS_DOWN;
    public bool right_IS_DOWN;
    public bool jumpButton_IS_DOWN;
    public bool jumpButton_DOWN_THIS_FRAME;
    public bool abilityButton1_IS_DOWN;
    public bool abilityButton1_DOWN_THIS_FRAME;
    public bool abilityButton2_IS_DOWN;
    public bool abilityButton2_DOWN_THIS_FRAME;
    public bool abilityButton3_IS_DOWN;
    public bool abilityButton3_DOWN_THIS_FRAME;

    // a press lasts one tick: the tick that read it consumes it
    internal void ClearEdges() => jumpButton_DOWN_THIS_FRAME = abilityButton1_DOWN_THIS_FRAME =
        abilityButton2_DOWN_THIS_FRAME = abilityButton3_DOWN_THIS_FRAME = false;
}

public class Player
{
    public int Id;
    public bool IsAlive = true;
    public InputProfile Inputs = new InputProfile();

    /// <summary>The press of the ability in list slot 0, 1 or 2.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AbilityButtonDownThisFrame(int slot) =>
        slot == 0 ? Inputs.abilityButton1_DOWN_THIS_FRAME : slot == 1 ? Inputs.abilityButton2_DOWN_THIS_FRAME : slot == 2 && Inputs.abilityButton3_DOWN_THIS_FRAME;
}

public class PlayerHandler : MonoBehaviour
{
    private static PlayerHandler instance;

    public readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance ? instance : (instance = FindObjectOfType<PlayerHandler>());

    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}

public enum CauseOfDeath { None }

public class SlimeController : MonoBehaviour
{
    public int playerNumber;
    public Fix moveSpeed = (Fix)6L;
    public Fix jumpStrength = (Fix)12L;
    private List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    private Fix[] abilityCooldownTimers = new Fix[0];
    private bool isInAbility;
    private Fix abilityTimeLeft;
    private SpriteRenderer spriteRen;
    private BoplBody body;

    public bool IsDestroyed => this == null;

    private void Awake()
    {
        // a slime is drawn, moved and hit through components on its own object
        spriteRen = GetComponent<SpriteRenderer>() ?? gameObject.AddComponent<SpriteRenderer>();
        body = GetComponent<BoplBody>() ?? gameObject.AddComponent<BoplBody>();
        if (GetComponent<PlayerCollision>() == null)
        {
            gameObject.AddComponent<PlayerCollision>();
        }
    }

    public int GetPlayerId() => playerNumber;

    public Material GetPlayerMaterial() => spriteRen.sharedMaterial;

    public PlayerCollision GetActivePlayerCollision() => GetComponent<PlayerCollision>();

    /// <summary>Equips an ability; its timer starts at 0, so it is ready one cooldown into the round.</summary>
    public void AddAbility(GameObject prefab)
    {
        abilities.Add(Instantiate(prefab, transform).GetComponent<AbilityMonoBehaviour>());
        Array.Resize(ref abilityCooldownTimers, abilities.Count);
    }

    /// <summary>One tick of the slime's logic: timers, then input to move, jump or cast a ready ability.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OldUpdate()
    {
        PlayerHandler handler = PlayerHandler.Get();
        Player player = handler != null ? handler.GetPlayer(playerNumber) : null;
        if (player == null || !player.IsAlive)
        {
            return;
        }
        Fix dt = Updater.simDeltaTime;
        for (int i = 0; i < abilityCooldownTimers.Length; i++)
        {
            abilityCooldownTimers[i] += dt;
        }
        if (isInAbility)
        {
            abilityTimeLeft -= dt;
            isInAbility = abilityTimeLeft > Fix.Zero;
            return;
        }
        InputProfile input = player.Inputs;
        body.velocity.x = (input.right_IS_DOWN ? moveSpeed : Fix.Zero) - (input.left_IS_DOWN ? moveSpeed : Fix.Zero);
        if (input.jumpButton_DOWN_THIS_FRAME && body.grounded)
        {
            body.velocity.y = jumpStrength;
        }
        for (int i = 0; i < abilities.Count; i++)
        {
            var ability = abilities[i] as InstantAbility;
            if (ability == null || !player.AbilityButtonDownThisFrame(i) || abilityCooldownTimers[i] < ability.GetCooldown() || !ability.IsCastable(player))
            {
                continue;
            }
            abilityCooldownTimers[i] = Fix.Zero;
            abilityTimeLeft = ability.duration;
            isInAbility = abilityTimeLeft > Fix.Zero;
            ability.EnterAbility(new PlayerInfo { slimeController = this, AbilityButtonUsedIndex012 = i });
            break;
        }
    }
}

public class PlayerCollision : MonoBehaviour
{
    public bool IsDestroyed => this == null;

    /// <summary>Ends the player: marked dead, the slime removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void killPlayer(int idOfKiller, bool isExplosion, bool playSound, CauseOfDeath causeOfDeath)
    {
        PlayerHandler handler = PlayerHandler.Get();
        Player player = handler != null ? handler.GetPlayer(GetComponent<SlimeController>().GetPlayerId()) : null;
        if (player != null)
        {
            player.IsAlive = false;
        }
        Destroy(gameObject);
    }
}
