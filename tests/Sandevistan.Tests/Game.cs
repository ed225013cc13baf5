// Test helper: builds a run as the game would, starts Sandevistan.dll through the loader stand-in and
// resets the engine, loader, Harmony and the plug-in's statics between tests.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sandevistan.Tests
{
    /// <summary>
    /// Sets up a fresh run for each test and tears it down again. The constructor first wipes the
    /// engine, the loader, every Harmony patch under the plug-in's id and the plug-in's mutable
    /// statics. It then builds the server-side run, its users, a player with skinned parts, a skill
    /// and a camera rig, and a monster ten units ahead. The plug-in DLL is loaded last, so it finds
    /// every object already in place, and one 60 Hz frame is stepped. The optional beforeLoad runs
    /// just before loading. Dispose repeats the same reset, and the assembly attribute keeps tests
    /// serial because all of this state is static.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        public const string Guid = "com.ror2mods.sandevistan";
        public readonly BaseUnityPlugin Plugin;
        public readonly CharacterBody Player;
        public readonly CharacterBody Monster;
        public readonly GenericSkill Skill;
        public readonly Camera Cam;
        public readonly AudioSource Audio;

        public Game(string config = null, int users = 1, int skinnedParts = 1, Action beforeLoad = null, bool riskOfOptions = true)
        {
            Reset();
            // Every Game gets its own temp root, so a config file written by one test is never
            // read by another. The config must be written after this call, because ConfigPath is
            // derived from Paths.
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "SandevistanTests-" + System.Guid.NewGuid().ToString("N")));
            if (config != null)
            {
                File.WriteAllText(ConfigPath, config);
            }
            // The server flag is raised before the run and the plug-in exist, so anything that
            // checks it during load sees a server.
            NetworkServer.active = true;
            new GameObject("Run").AddComponent<Run>();
            // The number of NetworkUser objects is how a test picks solo behaviour (1) or coop
            // behaviour (2 and more).
            for (int i = 0; i < users; i++)
            {
                new GameObject("User").AddComponent<NetworkUser>();
            }

            Player = Body("Player", TeamIndex.Player, Vector3.zero);
            for (int i = 0; i < skinnedParts; i++)
            {
                // Each part gets a one-triangle mesh and sits under the player's model transform,
                // so each part has real geometry to copy or move between layers.
                var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } };
                mesh.triangles = new[] { 0, 1, 2 };
                var part = new GameObject("Part").AddComponent<SkinnedMeshRenderer>();
                part.transform.SetParent(Player.modelLocator.modelTransform, false);
                part.sharedMesh = mesh;
            }
            Player.gameObject.AddComponent<SkillLocator>();
            Skill = Player.gameObject.AddComponent<GenericSkill>();
            // The first local user's cached body is the player; a test that swaps this body
            // simulates a body change.
            LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = Player });

            Cam = new GameObject("SceneCamera").AddComponent<Camera>();
            Cam.gameObject.AddComponent<PostProcessLayer>();
            Cam.gameObject.AddComponent<AudioListener>();
            var rig = new GameObject("Rig").AddComponent<CameraRigController>();
            rig.sceneCam = Cam;
            rig.targetBody = Player;

            Monster = Body("Monster", TeamIndex.Monster, new Vector3(0f, 0f, 10f));
            Audio = new GameObject("Audio").AddComponent<AudioSource>();
            beforeLoad?.Invoke();
            if (riskOfOptions)
            {
                // RiskOfOptions is loaded before the plug-in when asked for, so it is already
                // present when the plug-in loads.
                Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "RiskOfOptions.dll"));
            }
            // Single() throws, failing the constructor, if the DLL yields no Plugin or more than
            // one. The frame stepped afterwards lets start-up code run before the test body.
            Plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Sandevistan.dll")).OfType<Plugin>().Single();
            EngineDriver.Step(1f / 60f);
        }

        public static string ConfigPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

        /// <summary>
        /// The text of the last GUI draw this frame, or null when nothing was drawn, which tests
        /// read as the HUD being hidden.
        /// </summary>
        public static string Hud => GUI.DrawnThisFrame.LastOrDefault()?.Text;

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);

        public static int Afterimages => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "SandevistanAfterimage");

        public static CharacterBody Body(string name, TeamIndex team, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<EntityStateMachine>();
            var model = new GameObject(name + "Model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<Animator>();
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        /// <summary>A projectile of the team at the position, flying along forward.</summary>
        public static T Shot<T>(TeamIndex team, Vector3 position, Vector3 forward) where T : Component
        {
            var go = new GameObject("Shot");
            go.transform.position = position;
            go.transform.forward = forward;
            go.AddComponent<TeamFilter>().teamIndex = team;
            go.AddComponent<ProjectileController>();
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<Collider>();
            return go.AddComponent<T>();
        }

        public static void Press(KeyCode key, float seconds = 0.5f)
        {
            EngineDriver.PressKey(key);
            EngineDriver.Run(seconds);
        }

        /// <summary>
        /// Reads a non-public instance float by reflection. A missing field gives a
        /// NullReferenceException and a non-float field an InvalidCastException.
        /// </summary>
        public static float Private(object target, string field) =>
            (float)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        public void Dispose() => Reset();

        private static void Reset()
        {
            EngineDriver.Reset();
            Chainloader.Reset();
            // Removes only the patches owned by the plug-in's id; "tests" is just the id of the
            // calling instance.
            new Harmony("tests").UnpatchAll(Guid);
            // Every static field of Plugin that is neither readonly nor const goes back to its
            // type's default (0, false or null), so no activation, cooldown or cached object from
            // an earlier test survives.
            foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => !f.IsInitOnly && !f.IsLiteral))
            {
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            BepInEx.Logging.Logger.Lines.Clear();
        }
    }
}
