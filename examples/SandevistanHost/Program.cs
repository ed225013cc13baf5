// Example host for Sandevistan.dll: builds a run as the game would, loads the plug-in through the
// loader stand-in, presses its keys and prints what the ability changes, then has the local player use the
// equipment plug-in's equipment.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace SandevistanHost
{
    internal static class Program
    {
        /// <summary>
        /// Set up by BuildRun and read by Show and ShowEquipment after each driver run, so BuildRun
        /// has to come before any printout.
        /// </summary>
        private static CharacterBody player;
        private static CharacterBody monster;
        private static CharacterBody beetle;
        /// <summary>
        /// Only UseEquipment sets this, so ShowEquipment, which prints it, is only called from
        /// there.
        /// </summary>
        private static CharacterBody ally;
        private static Animator monsterAnimator;
        private static Camera sceneCam;
        private static AudioSource music;
        private static Rigidbody projectile;
        private static HoldoutZoneController zone;

        /// <summary>
        /// Each Show follows an EngineDriver.Run, so it prints the state after that many simulated
        /// seconds: 0.5 s after V, then 0.1 s after the skill, then another 6 s and another 5 s.
        /// </summary>
        private static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            // A GUID in N format (32 hex digits, no hyphens) gives each run a fresh temporary
            // root, so config and plug-in folders from earlier runs never reach this one.
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "SandevistanHost-" + Guid.NewGuid().ToString("N")));
            // Log lines are indented under the bracketed section headers so they stand apart from
            // the host's own printout.
            BepInEx.Logging.Logger.Listener = line => Console.WriteLine("  log " + line);
            BuildRun();
            PrepareEquipment();
            // RiskOfOptions.dll is loaded before Sandevistan.dll; UseEquipment later reads
            // RiskOfOptions.ModSettingsManager.Options[0].
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RiskOfOptions.dll"));
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Sandevistan.dll"));
            // Half a second of frames runs before the baseline, so "before" already shows the
            // loaded plug-ins at rest.
            EngineDriver.Run(0.5f);
            Show("before");

            EngineDriver.PressKey(KeyCode.V);
            EngineDriver.Run(0.5f);
            Show("V, 0.5 s in");
            // The skill is fired by hand while V's effect runs; Show reports the fireball's team
            // and speed, or "gone" once it has been destroyed.
            player.GetComponent<GenericSkill>().ExecuteIfReady();
            EngineDriver.Run(0.1f);
            Show("after the skill fired (parry)");
            EngineDriver.Run(6f);
            Show("ability ran out");
            EngineDriver.Run(5f);
            Show("cooldown over");

            // B is checked the same way as V: 0.5 s of frames after the press, then a printout.
            EngineDriver.PressKey(KeyCode.B);
            EngineDriver.Run(0.5f);
            Show("B, 0.5 s in");

            // Six more seconds run before the equipment is used, so UseEquipment starts from the
            // state at the end of that span.
            EngineDriver.Run(6f);
            UseEquipment();
        }

        /// <summary>The equipment plug-in's part: its config and icon are put in place before the load.</summary>
        private static void PrepareEquipment()
        {
            // The file lands under Paths.ConfigPath, which sits under the temporary root set in
            // Main, so it exists before the plug-ins load and nothing outside that root is
            // touched.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.larkfield.sandevistan.cfg"), "[Visuals]\nColor = Purple\n");
            // A placeholder picture: the PNG signature and a header giving 64x64.
            string icons = Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "Sandevistan", "icons")).FullName;
            // The file is placed under Paths.PluginPath in Sandevistan/icons; UseEquipment prints
            // the width and height of the equipment's icon texture.
            File.WriteAllBytes(Path.Combine(icons, "sandy_icon.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 64, 0, 0, 0, 64, 8, 6, 0, 0, 0 });
        }

        /// <summary>The local player is handed the registered equipment and uses it with an ally and two monsters near.</summary>
        private static void UseEquipment()
        {
            // The lookup is by the name SANDEVISTAN, so it only works once a loaded plug-in has
            // registered equipment under that name.
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex("SANDEVISTAN"));
            // Prints the localized name and description, the cooldown, the icon texture's size and
            // the value of the first registered options entry.
            Console.WriteLine($"[equipment] \"{Language.GetString(def.nameToken)}\": {Language.GetString(def.descriptionToken)} | cooldown {def.cooldown} | icon {def.pickupIconSprite.texture.width}x{def.pickupIconSprite.texture.height} | option {RiskOfOptions.ModSettingsManager.Options[0].Entry.BoxedValue}");
            // The slot is added only now, so every earlier printout ran without any equipment on
            // the player.
            var slot = player.gameObject.AddComponent<EquipmentSlot>();
            slot.equipmentIndex = def.equipmentIndex;
            // The ally stands 2 m from the player on the player's team. The Lemurian is 10 m away,
            // and the beetle about 13.4 m (the square root of 6² + 12² = 180).
            ally = Body("Ally", TeamIndex.Player, new Vector3(2f, 0f, 0f));
            // Only the two monsters get SetStateOnHurt, so only they show a stun timer. The
            // beetle's canBeStunned is false, which lets the two be compared.
            monster.gameObject.AddComponent<SetStateOnHurt>();
            beetle.gameObject.AddComponent<SetStateOnHurt>().canBeStunned = false;
            // The bool from ExecuteIfReady is printed, showing whether this use went through.
            Console.WriteLine("  used: " + slot.ExecuteIfReady());
            // used holds the time already run, so each Run covers only the gap to the next sample:
            // 0.1, 0.2, 0.2, 0.5, 2, 3.05 and 0.55 s.
            float used = 0f;
            foreach (float at in new[] { 0.1f, 0.3f, 0.5f, 1f, 3f, 6.05f, 6.6f })
            {
                EngineDriver.Run(at - used);
                used = at;
                ShowEquipment($"{at:0.00} s after use", slot);
            }
        }

        private static void ShowEquipment(string when, EquipmentSlot slot)
        {
            // Helper that prints move speed, CloakSpeed and Slow80 only when present, and a stun
            // timer only for bodies that have SetStateOnHurt.
            string Buffs(CharacterBody b) =>
                $"move {b.moveSpeed:0.00}{(b.HasBuff(RoR2Content.Buffs.CloakSpeed) ? " CloakSpeed" : "")}{(b.HasBuff(RoR2Content.Buffs.Slow80) ? " Slow80" : "")}" +
                (b.GetComponent<SetStateOnHurt>() ? $" stun {b.GetComponent<SetStateOnHurt>().stunTimer:0.0} s" : "");
            // Counts every scene object named SandevistanGhost, whoever created it.
            int ghosts = UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "SandevistanGhost");
            // The tint is the first image drawn this frame over exactly Screen.width by
            // Screen.height; when there is none, it prints "none".
            GUI.Drawn tint = GUI.DrawnThisFrame.FirstOrDefault(d => d.Image != null && d.Position.width == Screen.width && d.Position.height == Screen.height);
            // Streaks are the images drawn this frame with a height of exactly 4.
            int streaks = GUI.DrawnThisFrame.Count(d => d.Image != null && d.Position.height == 4f);
            Console.WriteLine($"[{when}]");
            Console.WriteLine($"  player {Buffs(player)} | ally {Buffs(ally)} | Lemurian {Buffs(monster)} | Beetle {Buffs(beetle)}");
            Console.WriteLine($"  ghosts {ghosts} | tint {(tint == null ? "none" : $"alpha {tint.Color.a:0.000} rgb ({tint.Color.r:0.0}, {tint.Color.g:0.0}, {tint.Color.b:0.0})")} | streaks {streaks} | cooldown {slot.cooldownTimer:0.0} s | GUI.color alpha {GUI.color.a:0.00}");
            // Exceptions the driver caught since the last printout are listed and then cleared, so
            // each one appears under the section in which it was thrown.
            EngineDriver.Exceptions.ForEach(e => Console.WriteLine("  exception " + e));
            EngineDriver.Exceptions.Clear();
        }

        private static void BuildRun()
        {
            // Server mode is on before the Run, NetworkUser and bodies are created.
            NetworkServer.active = true;
            new GameObject("Run").AddComponent<Run>();
            new GameObject("NetworkUser").AddComponent<NetworkUser>();

            // The player stands at the origin; the other bodies and the fireball are placed
            // relative to it.
            player = Body("Player", TeamIndex.Player, Vector3.zero);
            Transform model = player.modelLocator.modelTransform;
            // Gives the player's model two renderers, Torso and Legs, each a single triangle with
            // an 8x8 textured Standard material. SetParent with false keeps their local position
            // at the model.
            foreach (string part in new[] { "Torso", "Legs" })
            {
                var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } };
                mesh.triangles = new[] { 0, 1, 2 };
                var renderer = new GameObject(part).AddComponent<SkinnedMeshRenderer>();
                renderer.transform.SetParent(model, false);
                renderer.sharedMesh = mesh;
                renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(8, 8) } };
            }
            player.gameObject.AddComponent<SkillLocator>();
            // The skill holds up to two charges; Main fires it once through ExecuteIfReady.
            player.gameObject.AddComponent<GenericSkill>().maxStock = 2;
            // The local user's cached body is the player, so code that asks for the local user's
            // body gets this one.
            LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = player });

            // The scene camera carries the post-processing layer and the audio listener; Show
            // prints its field of view. The rig points that camera at the player.
            var camera = new GameObject("SceneCamera");
            sceneCam = camera.AddComponent<Camera>();
            camera.AddComponent<PostProcessLayer>();
            camera.AddComponent<AudioListener>();
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.sceneCam = sceneCam;
            rig.targetBody = player;

            monster = Body("Lemurian", TeamIndex.Monster, new Vector3(0f, 0f, 10f));
            monsterAnimator = monster.modelLocator.modelTransform.gameObject.AddComponent<Animator>();
            beetle = Body("Beetle", TeamIndex.Monster, new Vector3(6f, 0f, 12f));
            beetle.modelLocator.modelTransform.gameObject.AddComponent<Animator>();

            // A monster's fireball flying at the player: about 3 m away when V is pressed.
            var shot = new GameObject("Fireball");
            // It starts at z 13.5 facing back toward the origin, 3.5 m beyond the Lemurian at z 10
            // and on course for the player at z 0.
            shot.transform.position = new Vector3(0f, 0f, 13.5f);
            shot.transform.forward = Vector3.back;
            // The monster team on its filter is what Show prints as the shot's owner.
            shot.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            shot.AddComponent<ProjectileController>();
            projectile = shot.AddComponent<Rigidbody>();
            // With no gravity it flies level at the player's height.
            projectile.useGravity = false;
            shot.AddComponent<Collider>();
            // A 20 s lifetime means the shot is still there at the first printouts unless
            // something removes it.
            shot.AddComponent<ProjectileSimple>().lifetime = 20f;

            // Show reads the music's pitch and volume; the teleporter's zone charge is printed as
            // a percentage.
            music = new GameObject("Music").AddComponent<AudioSource>();
            var teleporter = new GameObject("Teleporter");
            zone = teleporter.AddComponent<HoldoutZoneController>();
            teleporter.AddComponent<TeleporterInteraction>();
        }

        /// <summary>
        /// Builds one body with health, team, state machine and a child model that the ModelLocator
        /// points to; callers reach the model through modelLocator.modelTransform.
        /// </summary>
        private static CharacterBody Body(string name, TeamIndex team, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<EntityStateMachine>();
            var model = new GameObject(name + "Model");
            model.transform.SetParent(go.transform, false);
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        private static void Show(string when)
        {
            int afterimages = UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "SandevistanAfterimage");
            // The Rigidbody is tested through Unity's overloaded bool, so a destroyed shot prints
            // "gone" instead of throwing.
            string shot = projectile
                ? projectile.GetComponent<TeamFilter>().teamIndex + " " + projectile.velocity.magnitude.ToString("0.0") + " m/s"
                : "gone";
            // The HUD text is the last thing drawn this frame, or empty when nothing was drawn.
            string hud = GUI.DrawnThisFrame.LastOrDefault()?.Text ?? "";
            Console.WriteLine($"[{when}]");
            Console.WriteLine($"  player move {player.moveSpeed:0.00} attack {player.attackSpeed:0.00} | monster move {monster.moveSpeed:0.00} animator {monsterAnimator.speed:0.00}");
            Console.WriteLine($"  fov {sceneCam.fieldOfView:0.0} | afterimages {afterimages} | audio pitch {music.pitch:0.00} volume {music.volume:0.00} listener {AudioListener.volume:0.00}");
            Console.WriteLine($"  projectile {shot} | teleporter charge {zone.charge:P2} | HUD \"{hud}\"");
            EngineDriver.Exceptions.ForEach(e => Console.WriteLine("  exception " + e));
            EngineDriver.Exceptions.Clear();
        }
    }
}
