// Example host for SandevistanMod.dll: builds a Bopl Battle match as the game would (two slimes on
// platforms, ability lists, a projectile and an item in flight), loads the plug-in through the loader
// stand-in, has player one cast Sandevistan and prints what it changes until MaxTac's kill.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BoplFixedMath;
using UnityEngine;

namespace SandevistanModHost
{
    internal static class Program
    {
        /// <summary>
        /// The fixed step of 0.02 s gives 50 steps per second, so 755 steps are 15.1 s and frame n
        /// falls at 15.1 + n × 0.02.
        /// </summary>
        private const float Tick = 0.02f;
        /// <summary>
        /// The slime's private cooldown timers are read through reflection. GetField returns null
        /// if the field is missing, and then every Timers call fails.
        /// </summary>
        private static readonly FieldInfo TimersField = typeof(SlimeController).GetField("abilityCooldownTimers", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void Main()
        {
            // A GUID in N format gives each run its own temporary root for config and plug-in
            // folders.
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "SandevistanModHost-" + Guid.NewGuid().ToString("N")));
            // the input scan's member dump is long; its findings are printed
            BepInEx.Logging.Logger.Listener = line => { if (!line.Contains("[input-scan]   ")) Console.WriteLine(line); };

            // The updater, audio manager and player handler exist before the plug-in loads; Slime
            // adds each player to handler.players.
            new GameObject("Updater").AddComponent<Updater>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            var handler = new GameObject("PlayerHandler").AddComponent<PlayerHandler>();
            // Platform A spans x −20 to 20 at y 0, and Platform B spans 20 to 40 at y 2. Slime one
            // at x −5 stands on A and slime two at x 30 stands on B.
            Platform("Platform A", 0f, 0f, 20f);
            Platform("Platform B", 30f, 2f, 10f);

            // One 128x128 sprite at 100 pixels per unit serves as every icon.
            var icon = Sprite.Create(new Texture2D(128, 128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            var list = ScriptableObject.CreateInstance<NamedSpriteList>();
            list.name = "AbilityIcons";
            // The demo list holds the same entries as list, so the printout after the load shows
            // what happened to each.
            var demo = ScriptableObject.CreateInstance<NamedSpriteList>();
            demo.name = "AbilityIconsDemo";
            // The tuples give name, cooldown and duration in seconds, cast to Fix: Dash has a 1.5
            // s cooldown and lasts 0.2 s, while Invisibility (8 s) and Grenade (2.5 s) have zero
            // duration.
            foreach (var (name, cooldown, duration) in new[] { ("Dash", 1.5, 0.2), ("Invisibility", 8.0, 0.0), ("Grenade", 2.5, 0.0) })
            {
                var go = new GameObject(name);
                var ability = go.AddComponent<InstantAbility>();
                ability.SetCoolDown((Fix)cooldown);
                ability.duration = (Fix)duration;
                if (name == "Invisibility")
                {
                    go.AddComponent<Invisibility>();
                    ability.isInvisibilty = true;
                    ability.AudioOnCast = "invisible";
                }
                // The fourth argument is true only for Grenade, in both lists.
                list.sprites.Add(new NamedSprite(name, icon, go, name == "Grenade"));
                demo.sprites.Add(new NamedSprite(name, icon, go, name == "Grenade"));
            }
            var table = ScriptableObject.CreateInstance<LocalizationTable>();

            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "SandevistanMod.dll"));
            // Both list names and contents are printed after the load, and list is printed again
            // after the scene load at the end.
            Console.WriteLine($"lists: '{list.name}' = {Names(list)}; '{demo.name}' = {Names(demo)}");
            Console.WriteLine($"GetText: 'Sandevistan' -> '{table.GetText("Sandevistan", Language.DE)}', 'Dash' -> '{table.GetText("Dash", Language.DE)}'");

            // Abilities are taken from list by name, so Sandevistan is only found if list holds it
            // after the load.
            var one = Slime(handler, list, 1, -5f, 0f, "Dash", "Sandevistan", "Grenade");
            var two = Slime(handler, list, 2, 30f, 2f, "Dash", "Sandevistan", "Grenade");
            // First throws unless one of player one's ability children has a name starting with
            // Sandevistan.
            var sande = one.GetComponentsInChildren<InstantAbility>().First(a => a.name.StartsWith("Sandevistan"));
            Console.WriteLine($"player 1 equips {sande.name}, cooldown {sande.GetCooldown()} s from the round start");

            // round start: the ability is ready after one cooldown
            for (int i = 0; i < 755; i++) EngineDriver.Step(Tick);
            var players = new[] { (one, handler.GetPlayer(1)), (two, handler.GetPlayer(2)) };
            // The arrow (owner 2) starts at (25, 6) moving (8, 3) with gravity 0.2. The crate
            // (owner 0) starts at (8, 12) moving (−2, 6) with full gravity. Index 3 is the crate,
            // which is measured again at the end.
            var bodies = new Component[] { one, two, Body("Arrow", 2, 25f, 6f, 8f, 3f, 0.2f), Body("Crate", 0, 8f, 12f, -2f, 6f, 1f) };
            // The press flag is set once, so the cast is requested only on the first step.
            handler.GetPlayer(1).Inputs.abilityButton2_DOWN_THIS_FRAME = true;
            Console.WriteLine("t=15.1 player 1 presses Sandevistan; both players walk; an arrow and a crate are thrown");

            // ticks counts, per player, the frames in which any cooldown timer rose; last keeps
            // the previous copy of the timers.
            var ticks = new int[2];
            var last = new[] { Timers(one), Timers(two) };
            var path = new float[bodies.Length];
            bool killed = false;
            // 1800 frames are 36 s, taking t from 15.12 to 51.1.
            for (int frame = 1; frame <= 1800; frame++)
            {
                // both walk back and forth, turning every 1.5 s
                foreach (var (slime, player) in players)
                {
                    // frame / 75 flips every 75 frames (1.5 s): frames 1–74 walk right, 75–149
                    // walk left, and so on.
                    player.Inputs.right_IS_DOWN = frame / 75 % 2 == 0;
                    player.Inputs.left_IS_DOWN = !player.Inputs.right_IS_DOWN;
                }
                // Destroyed bodies give a zero position here and are skipped when the path is
                // summed.
                var before = bodies.Select(b => b ? b.transform.position : Vector3.zero).ToArray();
                // Grounded is sampled before the step, so a jump is a body that was grounded and
                // then has upward velocity.
                var grounded = players.Select(x => x.Item1 && x.Item1.GetComponent<BoplBody>().grounded).ToArray();
                EngineDriver.Step(Tick);
                float t = 15.1f + frame * Tick;
                for (int b = 0; b < bodies.Length; b++)
                    if (bodies[b]) path[b] += (bodies[b].transform.position - before[b]).magnitude;
                for (int p = 0; p < 2; p++)
                {
                    var slime = players[p].Item1;
                    // Unity's overloaded bool skips a slime that has been destroyed.
                    if (!slime) continue;
                    if (grounded[p] && slime.GetComponent<BoplBody>().velocity.y > Fix.Zero) Console.WriteLine($"t={t:F2} player {p + 1} jumps");
                    var now = Timers(slime);
                    // Zip pairs new and old timers; one rising timer is enough to count the frame.
                    if (now.Zip(last[p]).Any(x => x.First > x.Second)) ticks[p]++;
                    for (int i = 0; i < now.Length; i++)
                        if (now[i] < last[p][i]) Console.WriteLine($"t={t:F2} player {p + 1} casts slot {i} ({slime.GetComponentsInChildren<InstantAbility>()[i].name})");
                    last[p] = now;
                }
                // IsAlive is checked every frame; killed keeps the message to a single print.
                if (!killed && !players[0].Item2.IsAlive)
                {
                    killed = true;
                    // Index 1 of the timer array belongs to the second ability given, Sandevistan.
                    Console.WriteLine($"t={t:F2} player 1 killed by MaxTac; Sandevistan cooldown {sande.GetCooldown()} s, its timer {((Fix[])TimersField.GetValue(one))[1]}");
                }
                // Every 125 frames is 2.5 s, so dividing the summed path by 2.5 gives the average
                // speed. Ticks and path then start over.
                if (frame % 125 == 0)
                {
                    Console.WriteLine($"t={t:F1} " + string.Join("  ", Enumerable.Range(0, bodies.Length).Where(b => bodies[b]).Select(b =>
                        $"{bodies[b].name} {bodies[b].transform.position} {path[b] / 2.5f:F2}/s")) + $"  ticks run {ticks[0]}/{ticks[1]}  glitches {Played("Sandevistan_Glitch")}");
                    ticks = new int[2];
                    path = new float[bodies.Length];
                    foreach (var tr in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Where(r => r.name.StartsWith("MaxTacTrooper")))
                        Console.WriteLine($"      {tr.name} at {tr.transform.position}");
                }
            }

            // Lists each distinct clip name played by any AudioSource in the scene.
            Console.WriteLine("sounds: " + string.Join(", ", AudioPool().SelectMany(s => s.Played).Select(c => c.name).Distinct()));
            // player two casts it too; the level exit ends it, and the crate's slow-down with it
            handler.GetPlayer(2).Inputs.abilityButton2_DOWN_THIS_FRAME = true;
            // One step consumes the press flag before the crate is measured.
            EngineDriver.Step(Tick);
            Console.WriteLine($"player 2 casts Sandevistan: the crate covers {Covered(bodies[3], 1f):F2} in 1 s");
            // PreLevelLoad runs before the second 1 s measurement, so the two printed distances
            // can be compared.
            Updater.PreLevelLoad();
            Console.WriteLine($"level exit: the crate covers {Covered(bodies[3], 1f):F2} in 1 s");
            EngineDriver.LoadScene("Level 2");
            Console.WriteLine($"lists after the load: '{list.name}' = {Names(list)}");
        }

        /// <summary>
        /// Returns the straight-line distance over the span, not the path length, after running the
        /// given seconds at Tick.
        /// </summary>
        private static float Covered(Component body, float seconds)
        {
            var from = body.transform.position;
            EngineDriver.Run(seconds, Tick);
            return (body.transform.position - from).magnitude;
        }

        private static string Names(NamedSpriteList list) => string.Join(", ", list.sprites.Select(s => s.name));

        /// <summary>
        /// Clone is needed because the reflected value is the live array: without it, last and now
        /// could be the same array and never differ.
        /// </summary>
        private static Fix[] Timers(SlimeController slime) => (Fix[])((Fix[])TimersField.GetValue(slime)).Clone();

        private static IEnumerable<AudioSource> AudioPool() => UnityEngine.Object.FindObjectsOfType<AudioSource>();

        /// <summary>
        /// Sums, across every AudioSource, the played clips whose name matches.
        /// </summary>
        private static int Played(string clip) => AudioPool().Sum(s => s.Played.Count(c => c.name == clip));

        /// <summary>
        /// A 0.5 half-height with a corner radius of 0.25 gives each platform a thickness of 1; its
        /// top lies 0.5 above y.
        /// </summary>
        private static void Platform(string name, float x, float y, float halfWidth)
        {
            var rect = new GameObject(name).AddComponent<RoundedRect>();
            rect.transform.position = new Vector3(x, y, 0f);
            rect.halfWidth = (Fix)halfWidth;
            rect.halfHeight = (Fix)0.5;
            rect.radius = (Fix)0.25;
        }

        /// <summary>
        /// The sprite's pivot sits at its bottom centre, and the slime is placed 0.5 above
        /// platformY. The three colour properties are set green on one shared material.
        /// </summary>
        private static SlimeController Slime(PlayerHandler handler, NamedSpriteList list, int id, float x, float platformY, params string[] abilities)
        {
            var go = new GameObject("Slime " + id);
            go.transform.position = new Vector3(x, platformY + 0.5f, 0f);
            var ren = go.AddComponent<SpriteRenderer>();
            ren.sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0f), 100f);
            var mat = new Material(Shader.Find("Sprites/Default"));
            foreach (var property in new[] { "_ShadowColor", "_MainColor", "_ReflectionColour" }) mat.SetColor(property, Color.green);
            ren.sharedMaterial = mat;
            var slime = go.AddComponent<SlimeController>();
            // playerNumber and the handler's Player share the same id, which is how GetPlayer(1)
            // reaches slime one's inputs.
            slime.playerNumber = id;
            handler.players.Add(new Player { Id = id });
            foreach (var name in abilities) slime.AddAbility(list.sprites[list.IndexOf(name)].associatedGameObject);
            return slime;
        }

        /// <summary>
        /// Velocity and gravity scale are converted to Fix; owner is the player number that threw
        /// the body, or 0.
        /// </summary>
        private static BoplBody Body(string name, int owner, float x, float y, float vx, float vy, float gravity)
        {
            var body = new GameObject(name).AddComponent<BoplBody>();
            body.transform.position = new Vector3(x, y, 0f);
            body.ownerId = owner;
            body.velocity = new Vec2((Fix)vx, (Fix)vy);
            body.gravityScale = (Fix)gravity;
            return body;
        }
    }
}
