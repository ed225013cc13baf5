// Test helper: builds a Bopl Battle match as the game would (a platform, two slimes, the ability list),
// starts SandevistanMod.dll through the loader stand-in, and resets the engine, loader, Harmony and the
// plug-in's statics between tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SandevistanMod.Tests;

/// <summary>
/// Each instance holds the engine objects of one match. The constructor resets every global first,
/// and Dispose resets them again, so a test written as "using var m = new Match()" starts and ends
/// with clean statics. The assembly turns off parallel tests because all of this state is static
/// and shared.
/// </summary>
internal sealed class Match : IDisposable
{
    /// <summary>
    /// Seconds per engine step, used by Run and Cast; the 0.6 s warm-up in the constructor is 30
    /// such steps.
    /// </summary>
    public const float Tick = 0.02f;
    /// <summary>
    /// Lets Get find a field whether it is public or not and static or instance, though Get reads
    /// it with a null target.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    public readonly PlayerHandler Handler;
    public readonly RoundedRect Ground;
    public readonly NamedSpriteList List;
    /// <summary>
    /// The slimes of players 1 and 2, standing at x = -5 and x = 5 on the ground.
    /// </summary>
    public readonly SlimeController One, Two;
    public readonly Sprite Icon;
    public readonly Dictionary<string, GameObject> Prefabs = new();
    /// <summary>
    /// Raised by the listener on the Invisibility template's funcOnEnter. It stays 0 when
    /// brokenTemplate left that template without an InstantAbility.
    /// </summary>
    public int TemplateEntered;

    /// <summary>
    /// The order matters. Globals are reset before the new root is set. The config file is written
    /// before the plug-in loads, so it starts with these tunings. The templates and the list exist
    /// before the load, so the plug-in can extend the list. The slimes come after the load, so they
    /// can take the "Sandevistan" entry the plug-in adds.
    /// </summary>
    public Match(float psychosis = 1f, float maxTac = 2f, bool slowWorld = true, bool brokenTemplate = false)
    {
        Reset();
        // A fresh temporary root per match keeps config files from leaking between tests.
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "SandevistanModTests-" + Guid.NewGuid().ToString("N")));
        // bool.ToString gives "True", so the SlowWorld value is lower-cased to "true" or "false";
        // CooldownSeconds is always 0.5.
        File.WriteAllText(ConfigPath, $"[Tuning]\nPsychosisAfterSeconds = {psychosis}\nMaxTacAfterSeconds = {maxTac}\n" +
            $"CooldownSeconds = 0.5\nSlowWorld = {slowWorld.ToString().ToLower()}\n");
        // 64 by 64 pixels at 100 pixels per unit; the icon test expects a bad icon file to fall
        // back to exactly these numbers.
        Icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        new GameObject("Updater").AddComponent<Updater>();
        new GameObject("AudioManager").AddComponent<AudioManager>();
        Handler = new GameObject("PlayerHandler").AddComponent<PlayerHandler>();
        Ground = new GameObject("Ground").AddComponent<RoundedRect>();
        // The ground spans y from -0.5 to 0.5 around the origin, so a slime placed at y 0.5 with
        // its sprite pivot at the bottom stands on its top.
        Ground.halfWidth = (Fix)20L;
        Ground.halfHeight = (Fix)0.5;
        // Added in the order Dash, Invisibility, Grenade, which gives list indices 0, 1 and 2; the
        // entry the plug-in adds is then sprites[3].
        foreach (var name in new[] { "Dash", "Invisibility", "Grenade" })
        {
            var go = new GameObject(name);
            // With brokenTemplate, Invisibility gets no InstantAbility, which the failing-build
            // test relies on.
            if (name != "Invisibility" || !brokenTemplate)
                go.AddComponent<InstantAbility>().SetCoolDown((Fix)0.2);
            if (name == "Invisibility")
            {
                go.AddComponent<Invisibility>();
                // The null-conditional covers the broken template, which has no InstantAbility.
                go.GetComponent<InstantAbility>()?.funcOnEnter.AddListener(() => TemplateEntered++);
            }
            Prefabs[name] = go;
        }
        List = NewList("AbilityIcons");
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "SandevistanMod.dll"));
        // Each slime gets Dash, Sandevistan and Grenade in slots 0, 1 and 2. A name missing from
        // the list (IndexOf gives -1) is skipped, so after a failed build a slime has only two
        // abilities.
        One = Slime(1, -5f);
        Two = Slime(2, 5f);
        // every ability is ready after its cooldown from the round start
        Run(0.6f);
    }

    public static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);

    /// <summary>
    /// Every template becomes one NamedSprite that shares the single Icon; any prefab added to
    /// Prefabs later appears in lists made after that.
    /// </summary>
    public NamedSpriteList NewList(string name)
    {
        var list = ScriptableObject.CreateInstance<NamedSpriteList>();
        list.name = name;
        foreach (var p in Prefabs)
            list.sprites.Add(new NamedSprite(p.Key, Icon, p.Value, false));
        return list;
    }

    private SlimeController Slime(int id, float x)
    {
        var go = new GameObject("Slime " + id);
        go.transform.position = new Vector3(x, 0.5f, 0f);
        var ren = go.AddComponent<SpriteRenderer>();
        ren.sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0f), 100f);
        ren.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        ren.sharedMaterial.SetColor("_MainColor", Color.green);
        var slime = go.AddComponent<SlimeController>();
        slime.playerNumber = id;
        // Registering the Player with the handler is what lets P(id) find it through GetPlayer.
        Handler.players.Add(new Player { Id = id });
        foreach (var name in new[] { "Dash", "Sandevistan", "Grenade" })
            if (List.IndexOf(name) >= 0) slime.AddAbility(List.sprites[List.IndexOf(name)].associatedGameObject);
        return slime;
    }

    public Player P(int id) => Handler.GetPlayer(id);

    public SlimeController S(int id) => id == 1 ? One : Two;

    /// <summary>
    /// The search includes inactive children. Index 1 is the Sandevistan only when the slime was
    /// built with all three abilities in slot order.
    /// </summary>
    public InstantAbility Sande(int id) => S(id).GetComponentsInChildren<InstantAbility>(true)[1];

    /// <summary>
    /// Returns the slime's own array, so writing an element (as the psychosis test does) changes
    /// the slime's timers.
    /// </summary>
    public static Fix[] Timers(SlimeController s) => (Fix[])AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers").GetValue(s);

    public static T Get<T>(Type type, string field) => (T)type.GetField(field, Any).GetValue(null);

    public static void Run(float seconds) => EngineDriver.Run(seconds, Tick);

    /// <summary>
    /// Slots count from 0 and the field names from 1, so Press(id, 1) sets
    /// abilityButton2_DOWN_THIS_FRAME.
    /// </summary>
    public void Press(int id, int slot) => typeof(InputProfile).GetField($"abilityButton{slot + 1}_DOWN_THIS_FRAME").SetValue(P(id).Inputs, true);

    public void Walk(int id, bool right)
    {
        P(id).Inputs.right_IS_DOWN = right;
        P(id).Inputs.left_IS_DOWN = !right;
    }

    /// <summary>Presses the player's Sandevistan and ticks until it runs (a slowed player's press waits for its tick).</summary>
    public SandeState Cast(int id)
    {
        Press(id, 1);
        // Waits at most 20 steps (0.4 s); if the state never appears, Cast returns null.
        for (int i = 0; i < 20 && Sandevistan.Find(id) == null; i++) Run(Tick);
        return Sandevistan.Find(id);
    }

    public static BoplBody Body(int owner, float x, float y, float vx, float gravity)
    {
        var body = new GameObject("Body").AddComponent<BoplBody>();
        body.transform.position = new Vector3(x, y, 0f);
        body.ownerId = owner;
        // The vertical velocity always starts at zero; the floats go through double to build a
        // Fix.
        body.velocity = new Vec2((Fix)(double)vx, Fix.Zero);
        body.gravityScale = (Fix)(double)gravity;
        return body;
    }

    /// <summary>
    /// Counts every play of a clip named "Sandevistan_" plus the kind, across all audio sources in
    /// the scene.
    /// </summary>
    public static int Played(string kind) =>
        UnityEngine.Object.FindObjectsOfType<AudioSource>().Sum(s => s.Played.Count(c => c.name == "Sandevistan_" + kind));

    public static GameObject[] Named(string prefix) =>
        UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith(prefix)).ToArray();

    public void Dispose() => Reset();

    private static void Reset()
    {
        // Resets the engine, then the loader, then the plug-in's Harmony patches and the captured
        // log lines, then the statics below.
        EngineDriver.Reset();
        Chainloader.Reset();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        BepInEx.Logging.Logger.Lines.Clear();
        // the plug-in's statics: collections emptied, the rest back to their defaults
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => !t.Name.Contains('<') && !t.IsGenericTypeDefinition))
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
            {
                // A writable static goes back to its default: zero for a value type, null
                // otherwise. A readonly one can't be reassigned, so its object is emptied through
                // a parameterless Clear if it has one, and otherwise keeps its value.
                if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                else f.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
            }
    }
}
