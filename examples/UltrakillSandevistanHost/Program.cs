// Example host for UltrakillSandevistan.dll: plays the loader's and the game's part. It builds a level
// with the player, the main camera and two rockets, loads the plug-in through the loader stand-in, uses
// the settings page as a player would, presses Y and drives frames until the energy runs out. Then two
// enemies with weapons, one designated for its own Sandevistan, inactive and active.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ThornClient.Core;
using UltrakillSandevistan;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Read by Measure before and after each run to turn changes into per-real-second rates.
    /// </summary>
    private static NewMovement player;
    private static Revolver revolver;
    private static HookArm hookArm;
    private static Speedometer speedometer;
    private static Grenade ridden, other;
    private static SourceBhop bhop;

    private static void Main()
    {
        // The temporary root is deleted at the end of Main.
        string root = Path.Combine(Path.GetTempPath(), "UltrakillSandevistanHost-" + Guid.NewGuid().ToString("N"));
        Paths.SetRoot(root);
        BepInEx.Logging.Logger.Listener = line => Console.WriteLine("  log " + line);
        // The driver is reset before any object is created.
        EngineDriver.Reset();

        // The level: the player with its weapon, arm, hook and speedometer, the main camera, rockets.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        var body = new GameObject("Player");
        body.AddComponent<Rigidbody>();
        body.AddComponent<CustomGravity>();
        player = body.AddComponent<NewMovement>();
        player.platformer = body.AddComponent<PlatformerMovement>();
        // The player moves along +x, so Measure reads only x changes for its speed.
        player.movementDirection = Vector3.right;
        revolver = body.AddComponent<Revolver>();
        // With shootHeld true the revolver keeps firing, and Measure counts revolver.shots.
        revolver.shootHeld = true;
        hookArm = body.AddComponent<HookArm>();
        hookArm.player = player;
        // With hooked true the hook keeps pulling, so pullTime grows and Measure can compare its
        // rate.
        hookArm.hooked = true;
        speedometer = new GameObject("Speedometer").AddComponent<Speedometer>();
        // Only the first rocket has playerRiding set, so Measure compares a ridden rocket with one
        // that is not.
        ridden = Rocket("Ridden rocket", true);
        other = Rocket("Other rocket", false);
        var timeController = new GameObject("TimeController").AddComponent<TimeController>();
        bhop = new GameObject("Bhop").AddComponent<SourceBhop>();

        // The two other mods are loaded before the plug-in, so it hooks them.
        Console.WriteLine("Other mods loaded: " + typeof(The_Timestopper.Timestopper).Assembly.GetName().Name);
        Console.WriteLine("Loading UltrakillSandevistan.dll:");
        // Single throws unless exactly one plug-in loads; the cast then gives access to its
        // Config.
        var plugin = (SandevistanPlugin)Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "UltrakillSandevistan.dll")).Single();
        // One 60 Hz frame runs after the load, before the settings page is looked up.
        EngineDriver.Step(1f / 60f);

        // The settings page, as a player uses it, and the config file edited elsewhere.
        Module page = Module.All.Single(m => m.Name == "Sandevistan");
        page.Settings.Single(s => s.Key == "CapacitySeconds").SetValue(6f);
        page.Settings.Single(s => s.Key == "TemporalFilterColor").SetValue(new Color(1f, 0.1f, 0.4f));
        // The config file is read back to check that the page's change was saved as
        // "CapacitySeconds = 6".
        string saved = File.ReadAllText(plugin.Config.ConfigFilePath);
        Console.WriteLine($"Page set CapacitySeconds 6 and the filter colour: config {Entry(plugin, "Energy", "CapacitySeconds")} / {Entry(plugin, "Visual effects", "TemporalFilterColor")}, file saved: {saved.Contains("CapacitySeconds = 6")}");
        SetEntry(plugin, "Visual effects", "TemporalFilterStrength", 0.4f);
        SetEntry(plugin, "Afterimage trail", "TrailColor1", "not a colour");
        Console.WriteLine($"Config edited: page TemporalFilterStrength {Value(page, "TemporalFilterStrength")}, TrailColor1 'not a colour' -> {Value(page, "TrailColor1")} (its default)");

        // The jump and gravity scales from their entries, put back after each call.
        SetEntry(plugin, "Movement", "JumpPowerScale", 1.5f);
        SetEntry(plugin, "Movement", "GravityScale", 0.5f);
        // The jump happens with JumpPowerScale 1.5 and GravityScale 0.5 set; after one 0.02 s step
        // the line prints the vertical speed and jumpPower.
        player.Jump();
        EngineDriver.Step(0.02f);
        Console.WriteLine($"Jump at scale 1.5: vertical speed {player.rb.velocity.y:0.0} after one step (jumpPower {player.jumpPower}, gravity 0.5 x -40); jumpPower back to {player.jumpPower}");
        // Three seconds pass before the first measurement.
        EngineDriver.Run(3f);

        // A 2 s baseline with the ability off, to set against the active run.
        Measure("Inactive", 2f);
        // An invoke scheduled before activation stays on the world's clock: let the gun get ready first.
        revolver.shootHeld = false;
        // 0.6 s with the trigger released, then held again, before Y is pressed.
        EngineDriver.Run(0.6f);
        revolver.shootHeld = true;
        Console.WriteLine("Pressing Y:");
        // Y is pressed and one frame lets it take effect before the 4 s active measurement.
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Measure("Active", 4f);
        player.Dodge();
        // The dodge is timed in unscaled time, so the printout gives real seconds.
        float dodgeStart = Time.unscaledTime;
        // Steps at 60 Hz until player.dodging clears.
        while (player.dodging)
        {
            EngineDriver.Step(1f / 60f);
        }
        Console.WriteLine($"A 0.5 s dodge (WaitForSeconds in the player's coroutine) lasts {Time.unscaledTime - dodgeStart:0.00} real s");

        // Silently returns Time.timeScale right after the write, showing what the game's 0.5
        // leaves in place.
        Console.WriteLine($"The game writes Time.timeScale = 0.5 while active: now {Silently(() => timeController.SlowDown(0.5f)):0.###}");
        Console.WriteLine($"Time-stop mod's player clock while active: {The_Timestopper.Timestopper.playerDeltaTime:0.00000} (ours {SandevistanPlugin.PlayerDeltaTime:0.00000}, world {Time.deltaTime:0.00000})");
        int frames = 0;
        // At most 2000 frames, about 33.3 s at 60 Hz; frames / 60 gives the seconds printed.
        while (SandevistanPlugin.IsActive && frames++ < 2000)
        {
            EngineDriver.Step(1f / 60f);
        }
        Console.WriteLine($"Energy ran out after {frames / 60f:0.00} s more: active {SandevistanPlugin.IsActive}, timeScale {Time.timeScale} (the game's last write), energy {SandevistanPlugin.Energy:P0}, filter {Filter()}");
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Console.WriteLine($"Y with an empty reserve: active {SandevistanPlugin.IsActive}");
        // Time is restored, then 8 s run before Y is pressed again.
        timeController.RestoreTime();
        EngineDriver.Run(8f);
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Console.WriteLine($"Refilled after 8 s, Y: active {SandevistanPlugin.IsActive}; the time-stop mod stops time:");
        // The state and timeScale are printed while the time-stop mod has time stopped, then time
        // is started again.
        The_Timestopper.Timestopper.StopTime();
        Console.WriteLine($"  active {SandevistanPlugin.IsActive}, timeScale {Time.timeScale}");
        The_Timestopper.Timestopper.StartTime();
        Enemies(plugin);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Two enemies walk to a far waypoint and attack every second with a weapon: the first spawns with
    /// EnemySpawnChance 1, the second with 0. Inactive, active (with their projectiles), then deactivated.
    /// </summary>
    private static void Enemies(BaseUnityPlugin plugin)
    {
        Console.WriteLine("Enemies: the first spawns with EnemySpawnChance 1, the second with 0; both walk to a far waypoint and attack every second:");
        // A waypoint 100000 away keeps both enemies walking through every measurement.
        var waypoint = new GameObject("Waypoint").transform;
        waypoint.position = new Vector3(0f, 0f, 100000f);
        // The spawn chance is set before each spawn, and one frame runs while it still holds: 1
        // for the first enemy, 0 for the second.
        SetEntry(plugin, "Enemies", "EnemySpawnChance", 1f);
        Enemy designated = SpawnEnemy("Designated enemy", new Vector3(5f, 0f, 0f), waypoint);
        EngineDriver.Step(1f / 60f);
        SetEntry(plugin, "Enemies", "EnemySpawnChance", 0f);
        Enemy plain = SpawnEnemy("Plain enemy", new Vector3(-5f, 0f, 0f), waypoint);
        EngineDriver.Step(1f / 60f);
        // One second passes before the first measurement.
        EngineDriver.Run(1f);
        MeasureEnemies("Inactive", 2f, designated, plain);
        Console.WriteLine("Pressing Y:");
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Run(0.5f);
        MeasureEnemies("Active", 2f, designated, plain);
        // Each enemy's latest projectile is taken and then measured over 2 s; dividing by 2 gives
        // a per-second rate.
        Projectile fast = designated.weapon.lastProjectile, slow = plain.weapon.lastProjectile;
        Vector3 f = fast.transform.position, s = slow.transform.position;
        EngineDriver.Run(2f);
        Console.WriteLine($"  projectiles per real second: {designated.name}'s latest (boosted {Boosted(fast)}) {(fast.transform.position - f).magnitude / 2f:0.00}, {plain.name}'s (boosted {Boosted(slow)}) {(slow.transform.position - s).magnitude / 2f:0.00}");
        Console.WriteLine("Pressing Y:");
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        var agent = designated.GetComponent<UnityEngine.AI.NavMeshAgent>();
        // The private sinceAttack is read through reflection and cast to float for the printout.
        var sinceAttack = (TimeSince)typeof(Enemy).GetField("sinceAttack", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(designated);
        Console.WriteLine($"Restored: {designated.name} boosted {Boosted(designated)}, agent speed {agent.speed} / angular {agent.angularSpeed} / acceleration {agent.acceleration}, animator {designated.GetComponentInChildren<Animator>().speed}, colour {designated.GetComponent<MeshRenderer>().sharedMaterial.color}, trails {UnityEngine.Object.FindObjectsOfType<TrailRenderer>().Length}, its attack TimeSince on the world clock {(float)sinceAttack:0.00} s");
        // With EnemySandevistanEnabled off, the next Y is pressed and the first enemy's boost is
        // printed.
        SetEntry(plugin, "Enemies", "EnemySandevistanEnabled", false);
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Console.WriteLine($"EnemySandevistanEnabled off, Y: active {SandevistanPlugin.IsActive}, {designated.name} boosted {Boosted(designated)}");
    }

    private static Enemy SpawnEnemy(string name, Vector3 position, Transform waypoint)
    {
        // The capsule primitive brings its own MeshRenderer. A white material is given so the
        // printed colour shows any change.
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        go.name = name;
        go.transform.position = position;
        go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = Color.white };
        go.AddComponent<Rigidbody>();
        go.AddComponent<UnityEngine.AI.NavMeshAgent>();
        go.AddComponent<Animator>();
        Enemy enemy = go.AddComponent<Enemy>();
        enemy.target = waypoint;
        enemy.weapon = go.AddComponent<EnemyWeapon>();
        go.AddComponent<EnemyIdentifier>();
        return enemy;
    }

    /// <summary>
    /// Position and clock are captured before the run; each difference divided by seconds gives a
    /// rate per real second.
    /// </summary>
    private static void MeasureEnemies(string label, float seconds, params Enemy[] enemies)
    {
        Vector3[] start = enemies.Select(e => e.transform.position).ToArray();
        float[] clocks = enemies.Select(e => e.clock).ToArray();
        EngineDriver.Run(seconds);
        Console.WriteLine($"{label}: timeScale {Time.timeScale:0.###}, player clock x{SandevistanPlugin.PlayerDeltaFactor:0.###} of real time");
        for (int i = 0; i < enemies.Length; i++)
        {
            Enemy e = enemies[i];
            var agent = e.GetComponent<UnityEngine.AI.NavMeshAgent>();
            Console.WriteLine($"  {e.name}: boosted {Boosted(e)}, its clock {(e.clock - clocks[i]) / seconds:0.000} s per real s, agent speed {agent.speed:0.##} / acceleration {agent.acceleration:0.##}, animator {e.GetComponentInChildren<Animator>().speed:0.##}, moves {(e.transform.position - start[i]).magnitude / seconds:0.00} per real s, colour {e.GetComponent<MeshRenderer>().sharedMaterial.color}");
        }
    }

    // The boost is the plug-in's own (internal) component: the host finds it by name.
    private static bool Boosted(Component c) => c.GetComponents<Component>().Any(x => x.GetType().Name == "SandevistanEnemyBoost");

    /// <summary>
    /// The rocket has no gravity, so Measure reads its travel along z.
    /// </summary>
    private static Grenade Rocket(string name, bool riding)
    {
        var go = new GameObject(name);
        go.AddComponent<Rigidbody>().useGravity = false;
        Grenade rocket = go.AddComponent<Grenade>();
        rocket.playerRiding = riding;
        return rocket;
    }

    /// <summary>
    /// Snapshots taken before the run are subtracted afterwards and divided by seconds, so every
    /// figure is a rate per real second.
    /// </summary>
    private static void Measure(string label, float seconds)
    {
        Vector3 p = player.transform.position, r = ridden.transform.position, o = other.transform.position;
        int shots = revolver.shots, hops = bhop.updates;
        float antiHp = player.antiHp, pull = hookArm.pullTime, platformer = player.platformer.clock;
        EngineDriver.Run(seconds);
        Console.WriteLine($"{label}: timeScale {Time.timeScale:0.###}, clocks per frame player {SandevistanPlugin.PlayerDeltaTime:0.00000} / weapon {SandevistanPlugin.PlayerWeaponDeltaTime:0.00000} / world {Time.deltaTime:0.00000}");
        Console.WriteLine($"  per real second: player moves {(player.transform.position.x - p.x) / seconds:0.00}, ridden rocket {(ridden.transform.position.z - r.z) / seconds:0.00}, other rocket {(other.transform.position.z - o.z) / seconds:0.00}");
        Console.WriteLine($"  per real second: revolver shots {(revolver.shots - shots) / seconds:0.00}, hook pull {(hookArm.pullTime - pull) / seconds:0.000} s, anti-HP {(player.antiHp - antiHp) / seconds:0.000}, player's platformer clock {(player.platformer.clock - platformer) / seconds:0.000} s, bhop updates {(bhop.updates - hops) / seconds:0}");
        Console.WriteLine($"  speedometer {speedometer.speed:0.00}, stored velocity {player.rb.velocity.x:0.00}, energy {SandevistanPlugin.Energy:P0}, filter {Filter()}");
    }

    private static string Filter()
    {
        // Passing true to FindObjectsOfType includes inactive objects, so a hidden overlay reads
        // "hidden" instead of "missing".
        GameObject overlay = UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true).Select(m => m.gameObject).FirstOrDefault(g => g.name == "SandevistanWorldFilterOverlay");
        return overlay == null ? "missing" : overlay.activeSelf ? "shown " + overlay.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color") : "hidden";
    }

    private static float Silently(Action write)
    {
        write();
        return Time.timeScale;
    }

    /// <summary>
    /// Reads the current boxed value of one config entry by section and key.
    /// </summary>
    private static object Entry(BaseUnityPlugin plugin, string section, string key) => plugin.Config[new ConfigDefinition(section, key)].BoxedValue;

    /// <summary>
    /// Writes the entry through BoxedValue, the same path an edit to the config would take.
    /// </summary>
    private static void SetEntry(BaseUnityPlugin plugin, string section, string key, object value) =>
        plugin.Config[new ConfigDefinition(section, key)].BoxedValue = value;

    /// <summary>
    /// Reads the settings page's value for one key; Single throws unless exactly one setting has
    /// that key.
    /// </summary>
    private static object Value(Module page, string key) => page.Settings.Single(s => s.Key == key).BoxedValue;
}
