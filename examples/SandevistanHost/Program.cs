// Example host for Sandevistan.dll: builds a run as the game would, loads the plug-in through the
// loader stand-in, presses its keys and prints what the ability changes.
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
        private static CharacterBody player;
        private static CharacterBody monster;
        private static Animator monsterAnimator;
        private static Camera sceneCam;
        private static AudioSource music;
        private static Rigidbody projectile;
        private static HoldoutZoneController zone;

        private static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "SandevistanHost-" + Guid.NewGuid().ToString("N")));
            BepInEx.Logging.Logger.Listener = line => Console.WriteLine("  log " + line);
            BuildRun();
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Sandevistan.dll"));
            EngineDriver.Run(0.5f);
            Show("before");

            EngineDriver.PressKey(KeyCode.V);
            EngineDriver.Run(0.5f);
            Show("V, 0.5 s in");
            player.GetComponent<GenericSkill>().ExecuteIfReady();
            EngineDriver.Run(0.1f);
            Show("after the skill fired (parry)");
            EngineDriver.Run(6f);
            Show("ability ran out");
            EngineDriver.Run(5f);
            Show("cooldown over");

            EngineDriver.PressKey(KeyCode.B);
            EngineDriver.Run(0.5f);
            Show("B, 0.5 s in");
        }

        private static void BuildRun()
        {
            NetworkServer.active = true;
            new GameObject("Run").AddComponent<Run>();
            new GameObject("NetworkUser").AddComponent<NetworkUser>();

            player = Body("Player", TeamIndex.Player, Vector3.zero);
            Transform model = player.modelLocator.modelTransform;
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
            player.gameObject.AddComponent<GenericSkill>().maxStock = 2;
            LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = player });

            var camera = new GameObject("SceneCamera");
            sceneCam = camera.AddComponent<Camera>();
            camera.AddComponent<PostProcessLayer>();
            camera.AddComponent<AudioListener>();
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.sceneCam = sceneCam;
            rig.targetBody = player;

            monster = Body("Lemurian", TeamIndex.Monster, new Vector3(0f, 0f, 10f));
            monsterAnimator = monster.modelLocator.modelTransform.gameObject.AddComponent<Animator>();
            Body("Beetle", TeamIndex.Monster, new Vector3(6f, 0f, 12f)).modelLocator.modelTransform.gameObject.AddComponent<Animator>();

            // A monster's fireball flying at the player: about 3 m away when V is pressed.
            var shot = new GameObject("Fireball");
            shot.transform.position = new Vector3(0f, 0f, 13.5f);
            shot.transform.forward = Vector3.back;
            shot.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            shot.AddComponent<ProjectileController>();
            projectile = shot.AddComponent<Rigidbody>();
            projectile.useGravity = false;
            shot.AddComponent<Collider>();
            shot.AddComponent<ProjectileSimple>().lifetime = 20f;

            music = new GameObject("Music").AddComponent<AudioSource>();
            var teleporter = new GameObject("Teleporter");
            zone = teleporter.AddComponent<HoldoutZoneController>();
            teleporter.AddComponent<TeleporterInteraction>();
        }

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
            string shot = projectile
                ? projectile.GetComponent<TeamFilter>().teamIndex + " " + projectile.velocity.magnitude.ToString("0.0") + " m/s"
                : "gone";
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
