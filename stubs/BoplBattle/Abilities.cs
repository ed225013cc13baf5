// Stand-in for the game Bopl Battle: abilities, the ability lists, and the menus and managers the plug-in hooks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.Events;

public class AbilityMonoBehaviour : MonoBehaviour
{
    private Fix cooldown = Fix.One;

    /// <summary>How long the slime stays in the ability once cast; 0 for an instant one.</summary>
    public Fix duration;

    public bool IsDestroyed => this == null;

    public Fix GetCooldown() => cooldown;

    public void SetCoolDown(Fix seconds) => cooldown = seconds;
}

public class InstantAbility : AbilityMonoBehaviour
{
    public UnityEvent funcOnEnter = new UnityEvent();
    public GameObject EffectOnEnter;
    public string AudioOnCast = "";
    public bool isInvisibilty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCastable(Player player) => player != null && player.IsAlive;

    /// <summary>Fires the enter events and spawns the effect at the slime.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(PlayerInfo playerInfo)
    {
        funcOnEnter.Invoke();
        if (EffectOnEnter != null)
        {
            Instantiate(EffectOnEnter, playerInfo.slimeController.transform.position, Quaternion.identity);
        }
    }
}

public class Invisibility : MonoBehaviour
{
}

public class PlayerInfo
{
    public SlimeController slimeController;
    public int AbilityButtonUsedIndex012;
}

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name;
        this.sprite = sprite;
        this.associatedGameObject = associatedGameObject;
        this.isOffensiveAbility = isOffensiveAbility;
    }
}

public class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();

    public int IndexOf(string name) => sprites.FindIndex(s => s.name == name);
}

public class AbilityGrid : MonoBehaviour
{
    // the ability-select grid; the stand-in draws no menu
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class SteamManager : MonoBehaviour
{
    // the stand-in has no Steam to start
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public enum Language { EN, DE, FR, ES, JP }

public class LocalizationTable : ScriptableObject
{
    /// <summary>English text to its translations, indexed by Language.</summary>
    public readonly Dictionary<string, string[]> entries = new Dictionary<string, string[]>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText(string enText, Language lang) =>
        entries.TryGetValue(enText, out string[] texts) && (int)lang < texts.Length ? texts[(int)lang] : "MISSING: " + enText;
}
