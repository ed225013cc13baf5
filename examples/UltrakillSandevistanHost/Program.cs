// Example host for UltrakillSandevistan.dll: plays the loader's and the game's part. It builds a level
// with the player, the main camera and two rockets, loads the plug-in through the loader stand-in, uses
// the settings page as a player would, presses Y and drives frames until the energy runs out.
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
    private static NewMovement player;
    private static Revolver revolver;
    private static HookArm hookArm;
    private static Speedometer speedometer;
    private static Grenade ridden, other;
    private static SourceBhop.BhopMovement bhop;

    private static void Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "UltrakillSandevistanHost-" + Guid.NewGuid().ToString("N"));
        Paths.SetRoot(root);
        BepInEx.Logging.Logger.Listener = line => Console.WriteLine("  log " + line);
        EngineDriver.Reset();

        // The level: the player with its weapon, arm, hook and speedometer, the main camera, rockets.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        var body = new GameObject("Player");
        body.AddComponent<Rigidbody>();
        body.AddComponent<CustomGravity>();
        player = body.AddComponent<NewMovement>();
        player.platformer = body.AddComponent<PlatformerMovement>();
        player.movementDirection = Vector3.right;
        revolver = body.AddComponent<Revolver>();
        revolver.shootHeld = true;
        hookArm = body.AddComponent<HookArm>();
        hookArm.player = player;
        hookArm.hooked = true;
        speedometer = new GameObject("Speedometer").AddComponent<Speedometer>();
        ridden = Rocket("Ridden rocket", true);
        other = Rocket("Other rocket", false);
        var timeController = new GameObject("TimeController").AddComponent<TimeController>();
        bhop = new GameObject("Bhop").AddComponent<SourceBhop.BhopMovement>();

        // The two other mods are loaded before the plug-in, so it hooks them.
        Console.WriteLine("Other mods loaded: " + typeof(The_Timestopper.Timestopper).Assembly.GetName().Name);
        Console.WriteLine("Loading UltrakillSandevistan.dll:");
        var plugin = (SandevistanPlugin)Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "UltrakillSandevistan.dll")).Single();
        EngineDriver.Step(1f / 60f);

        // The settings page, as a player uses it, and the config file edited elsewhere.
        Module page = Module.All.Single(m => m.Name == "Sandevistan");
        page.Settings.Single(s => s.Key == "CapacitySeconds").SetValue(6f);
        page.Settings.Single(s => s.Key == "TemporalFilterColor").SetValue(new Color(1f, 0.1f, 0.4f));
        string saved = File.ReadAllText(plugin.Config.ConfigFilePath);
        Console.WriteLine($"Page set CapacitySeconds 6 and the filter colour: config {Entry(plugin, "Energy", "CapacitySeconds")} / {Entry(plugin, "Visual effects", "TemporalFilterColor")}, file saved: {saved.Contains("CapacitySeconds = 6")}");
        SetEntry(plugin, "Visual effects", "TemporalFilterStrength", 0.4f);
        SetEntry(plugin, "Afterimage trail", "TrailColor1", "not a colour");
        Console.WriteLine($"Config edited: page TemporalFilterStrength {Value(page, "TemporalFilterStrength")}, TrailColor1 'not a colour' -> {Value(page, "TrailColor1")} (its default)");

        // The jump and gravity scales from their entries, put back after each call.
        SetEntry(plugin, "Movement", "JumpPowerScale", 1.5f);
        SetEntry(plugin, "Movement", "GravityScale", 0.5f);
        player.Jump();
        EngineDriver.Step(0.02f);
        Console.WriteLine($"Jump at scale 1.5: vertical speed {player.rb.velocity.y:0.0} after one step (jumpPower {player.jumpPower}, gravity 0.5 x -40); jumpPower back to {player.jumpPower}");
        EngineDriver.Run(3f);

        Measure("Inactive", 2f);
        // An invoke scheduled before activation stays on the world's clock: let the gun get ready first.
        revolver.shootHeld = false;
        EngineDriver.Run(0.6f);
        revolver.shootHeld = true;
        Console.WriteLine("Pressing Y:");
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Measure("Active", 4f);
        player.Dodge();
        float dodgeStart = Time.unscaledTime;
        while (player.dodging)
        {
            EngineDriver.Step(1f / 60f);
        }
        Console.WriteLine($"A 0.5 s dodge (WaitForSeconds in the player's coroutine) lasts {Time.unscaledTime - dodgeStart:0.00} real s");

        Console.WriteLine($"The game writes Time.timeScale = 0.5 while active: now {Silently(() => timeController.SlowDown(0.5f)):0.###}");
        Console.WriteLine($"Time-stop mod's player clock while active: {The_Timestopper.Timestopper.playerDeltaTime:0.00000} (ours {SandevistanPlugin.PlayerDeltaTime:0.00000}, world {Time.deltaTime:0.00000})");
        int frames = 0;
        while (SandevistanPlugin.IsActive && frames++ < 2000)
        {
            EngineDriver.Step(1f / 60f);
        }
        Console.WriteLine($"Energy ran out after {frames / 60f:0.00} s more: active {SandevistanPlugin.IsActive}, timeScale {Time.timeScale} (the game's last write), energy {SandevistanPlugin.Energy:P0}, filter {Filter()}");
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Console.WriteLine($"Y with an empty reserve: active {SandevistanPlugin.IsActive}");
        timeController.RestoreTime();
        EngineDriver.Run(8f);
        EngineDriver.PressKey(KeyCode.Y);
        EngineDriver.Step(1f / 60f);
        Console.WriteLine($"Refilled after 8 s, Y: active {SandevistanPlugin.IsActive}; the time-stop mod stops time:");
        The_Timestopper.Timestopper.StopTime();
        Console.WriteLine($"  active {SandevistanPlugin.IsActive}, timeScale {Time.timeScale}");
        Directory.Delete(root, true);
    }

    private static Grenade Rocket(string name, bool riding)
    {
        var go = new GameObject(name);
        go.AddComponent<Rigidbody>().useGravity = false;
        Grenade rocket = go.AddComponent<Grenade>();
        rocket.playerRiding = riding;
        return rocket;
    }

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
        GameObject overlay = UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true).Select(m => m.gameObject).FirstOrDefault(g => g.name == "SandevistanWorldFilterOverlay");
        return overlay == null ? "missing" : overlay.activeSelf ? "shown " + overlay.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color") : "hidden";
    }

    private static float Silently(Action write)
    {
        write();
        return Time.timeScale;
    }

    private static object Entry(BaseUnityPlugin plugin, string section, string key) => plugin.Config[new ConfigDefinition(section, key)].BoxedValue;

    private static void SetEntry(BaseUnityPlugin plugin, string section, string key, object value) =>
        plugin.Config[new ConfigDefinition(section, key)].BoxedValue = value;

    private static object Value(Module page, string key) => page.Settings.Single(s => s.Key == key).BoxedValue;
}
