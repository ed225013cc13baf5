// The equipment plug-in's features (sandevistan.SandevistanPlugin, started by the loader beside Plugin), each
// driven as the game would, then the rules they rest on.
using System;
using System.IO;
using System.Linq;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

namespace Sandevistan.Tests
{
    /// <summary>
    /// Each test runs inside its own Game, disposed at the end of its using block. The assertions
    /// read what the plug-in left in the catalog, on bodies, among scene objects and in what GUI
    /// drew this frame.
    /// </summary>
    public sealed class EquipmentTests
    {
        /// <summary>
        /// The lookup by the name SANDEVISTAN runs again on every read, so it is only read inside a
        /// Game, after the plug-in has loaded.
        /// </summary>
        private static EquipmentDef Def => EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex("SANDEVISTAN"));

        /// <summary>
        /// Afterimages are counted as every live GameObject named SandevistanGhost. Destroyed ones
        /// drop out of the search, which is how the tests see ghosts expire.
        /// </summary>
        private static GameObject[] Ghosts => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == "SandevistanGhost").ToArray();

        /// <summary>
        /// The tint is the one image drawn this frame whose rectangle is as tall as the screen.
        /// SingleOrDefault gives null when none was drawn and throws if two were.
        /// </summary>
        private static GUI.Drawn Tint => GUI.DrawnThisFrame.SingleOrDefault(d => d.Image != null && d.Position.height == Screen.height);

        /// <summary>
        /// Streaks are told apart from the tint by their fixed height of 4.
        /// </summary>
        private static GUI.Drawn[] Streaks => GUI.DrawnThisFrame.Where(d => d.Image != null && d.Position.height == 4f).ToArray();

        /// <summary>Hands the player the equipment (the registered one unless given) and uses it.</summary>
        private static EquipmentSlot Use(Game game, EquipmentDef def = null)
        {
            // A fresh slot is added to the player on each call, and the equipment index is set
            // before it fires.
            var slot = game.Player.gameObject.AddComponent<EquipmentSlot>();
            slot.equipmentIndex = (def ?? Def).equipmentIndex;
            // The test fails here at once if the slot refuses to fire, so the later assertions
            // never run against equipment that was not used.
            Assert.True(slot.ExecuteIfReady());
            return slot;
        }

        /// <summary>
        /// Writes a short image file: a fixed header, then width and height as four-byte integers
        /// with BitConverter's bytes reversed, which on a little-endian machine puts them in
        /// big-endian order. No pixel data follows, and the first test expects the loaded icon to
        /// report exactly these sizes.
        /// </summary>
        private static void Png(string path, int width, int height)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }
                .Concat(BitConverter.GetBytes(width).Reverse()).Concat(BitConverter.GetBytes(height).Reverse()).ToArray());
        }

        [Fact]
        public void Load_OffersTheColourTakesTheIconAndAddsTheEquipmentWithItsTexts()
        {
            // The icon is written before loading, in a Sandy folder under the plug-in path, so the
            // loader can find it when it adds the equipment.
            using (new Game(beforeLoad: () => Png(Path.Combine(BepInEx.Paths.PluginPath, "Sandy", "sandy_icon.png"), 64, 32)))
            {
                var option = ModSettingsManager.Options.Single();
                // Green is the value shown before anything is chosen. Choosing Red must then reach
                // the config file on disk.
                Assert.Equal("Green", option.Entry.BoxedValue.ToString());
                option.Choose("Red");
                Assert.Contains("Color = Red", File.ReadAllText(option.Entry.ConfigFile.ConfigFilePath));

                // The icon texture takes the 64 by 32 written by Png, which shows the file was
                // read rather than the 2 by 2 blank of the last test.
                Assert.Equal(new[] { 45f, 64f, 32f }, new[] { Def.cooldown, Def.pickupIconSprite.texture.width, Def.pickupIconSprite.texture.height });
                Assert.True(Def.canDrop && Def.appearsInSinglePlayer && !Def.appearsInMultiPlayer);
                // Each token goes through Language.GetString, so these are the texts the player
                // sees, not the token keys.
                Assert.Equal(new[] { "Sandevistan", "Stop enemies in their tracks.", "Move fast while enemies are stopped for 6 seconds.", "Faster than the eye can follow." },
                    new[] { Def.nameToken, Def.pickupToken, Def.descriptionToken, Def.loreToken }.Select(Language.GetString));
                Assert.Contains("Sandevistan picture found: [" + Path.Combine(BepInEx.Paths.PluginPath, "Sandy", "sandy_icon.png") + "]", Game.Log);
                Assert.Contains("Sandevistan equipment added: True", Game.Log);
            }

            // Without the options menu installed the colour is left to the config file.
            using (new Game(riskOfOptions: false))
            {
                Assert.Empty(ModSettingsManager.Options);
                Assert.Contains("Sandevistan equipment added: True", Game.Log);
            }
        }

        [Fact]
        public void Use_SpeedsTheUserAndSlowsAndStunsOtherTeamsForSixSeconds()
        {
            using (var game = new Game())
            {
                // There are three other bodies: an ally on the player's team, the game's monster
                // made stunnable, and a second monster that can't be stunned, so each rule on
                // targets is checked on its own.
                CharacterBody ally = Game.Body("Ally", TeamIndex.Player, Vector3.right);
                SetStateOnHurt stun = game.Monster.gameObject.AddComponent<SetStateOnHurt>();
                CharacterBody tough = Game.Body("Tough", TeamIndex.Monster, Vector3.left);
                tough.gameObject.AddComponent<SetStateOnHurt>().canBeStunned = false;
                EngineDriver.Step(1f / 60f);
                Use(game);

                Assert.True(game.Player.HasBuff(RoR2Content.Buffs.CloakSpeed));
                // Slow80 leaves a fifth of the base speed of 7: 7 × 0.2 = 1.4, compared to four
                // decimals.
                Assert.Equal(7f * 0.2f, game.Monster.moveSpeed, 4);
                // The unstunnable monster is still slowed; only its stun is withheld, so its
                // stunTimer stays 0 while the other's is 6.
                Assert.True(tough.HasBuff(RoR2Content.Buffs.Slow80));
                Assert.Equal(6f, stun.stunTimer);
                Assert.Equal(0f, tough.GetComponent<SetStateOnHurt>().stunTimer);
                // Bodies on the user's team are left alone: the ally keeps 7, and neither it nor
                // the user gets Slow80.
                Assert.Equal(7f, ally.moveSpeed);
                Assert.False(ally.HasBuff(RoR2Content.Buffs.Slow80) || game.Player.HasBuff(RoR2Content.Buffs.Slow80));
                // 6.05 s passes the six-second effect by a small margin, after which both speeds
                // are back at 7.
                EngineDriver.Run(6.05f);
                Assert.Equal(new[] { 7f, 7f }, new[] { game.Player.moveSpeed, game.Monster.moveSpeed });
            }
        }

        [Fact]
        public void Afterimages_GhostEachSkinnedPartUntilTheEffectOrTheModelIsGone()
        {
            using (var game = new Game(skinnedParts: 2))
            {
                // Three sub-meshes on the first skinned part give its ghost three material slots,
                // all holding the one material.
                game.Player.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.subMeshCount = 3;
                Use(game);
                GameObject first = Ghosts.First(g => g.GetComponent<MeshRenderer>().sharedMaterials.Length == 3);
                Mesh mesh = first.GetComponent<MeshFilter>().mesh;
                Material material = first.GetComponent<MeshRenderer>().sharedMaterials[0];
                Assert.Equal(new[] { material, material, material }, first.GetComponent<MeshRenderer>().sharedMaterials);
                Assert.Equal(new Color(0f, 1f, 0.4f, 0.35f), material.color);
                // Right after use there is one ghost per skinned part.
                Assert.Equal(2, Ghosts.Length);

                // By 0.49 s more ghosts have been added while the first are still alive. The range
                // 12 to 14 allows for where frame boundaries fall.
                EngineDriver.Run(0.49f);
                Assert.InRange(Ghosts.Length, 12, 14);
                EngineDriver.Run(0.02f);
                // At 0.51 s the first ghost is gone together with its mesh and material, and
                // destroyed Unity objects test false.
                Assert.False(first || mesh || material);
                // At about 6.01 s the effect has ended but the last ghosts are still alive; half a
                // second later none are left.
                EngineDriver.Run(5.5f);
                Assert.InRange(Ghosts.Length, 1, 14);
                EngineDriver.Run(0.5f);
                Assert.Empty(Ghosts);

                // This is a second slot (see Use), so the 45 s cooldown of the first slot does not
                // block this use.
                Use(game);
                // The model is gone: the loop ends rather than failing on it.
                game.Player.modelLocator.modelTransform = null;
                EngineDriver.Run(0.6f);
                Assert.Empty(Ghosts);
                // The empty list shows that no script threw while the model was missing.
                Assert.Empty(EngineDriver.Exceptions);
            }
        }

        [Fact]
        public void ScreenEffect_TintsAndStreaksDuringARunOnlyAndPutsGUIColorBack()
        {
            using (var game = new Game())
            {
                Use(game);
                // At 0.3 s the tint alpha is 0.5 − 0.35 × 0.3 / 0.4 = 0.2375, and the colour
                // without alpha is the default green.
                EngineDriver.Run(0.3f);
                Assert.Equal(new Color(0f, 1f, 0.4f), Tint.Color with { a = 1f });
                Assert.Equal(0.2375f, Tint.Color.a, 0.001f);
                GUI.Drawn[] streaks = Streaks;
                // Fourteen streaks are drawn at this point. The second one is a quarter of the
                // screen wide scaled by 0.8 and ends at the right edge.
                Assert.Equal(14, streaks.Length);
                Assert.Equal(0.4f, streaks[0].Color.a, 2);
                Assert.Equal(Screen.width * 0.25f * 0.8f, streaks[1].Position.width, 0);
                Assert.Equal(Screen.width, streaks[1].Position.xMax, 2);
                // GUI.color must be white again after the effect draws, so later GUI drawing is
                // not tinted.
                Assert.Equal(Color.white, GUI.color);
                // At 0.65 s the tint has settled at 0.15 and the streaks are gone.
                EngineDriver.Run(0.35f);
                Assert.Equal(0.15f, Tint.Color.a, 4);
                Assert.Empty(Streaks);

                // Destroying the Run stops the tint. A new Run brings it back within one frame,
                // because the effect is still inside its six seconds.
                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<Run>().gameObject);
                EngineDriver.Run(0.1f);
                Assert.Null(Tint);
                new GameObject("Run").AddComponent<Run>();
                EngineDriver.Step(1f / 60f);
                Assert.NotNull(Tint);
                // At about 6.07 s in all the effect is over and no image is drawn.
                EngineDriver.Run(5.3f);
                Assert.DoesNotContain(GUI.DrawnThisFrame, d => d.Image != null);
            }
        }

        [Fact]
        public void Rules_TheTintFallsFromHalfToFaintOverFourTenthsOfASecondThenStays()
        {
            using (var game = new Game())
            {
                Use(game);
                float start = Time.time;
                float last = 1f;
                while (Time.time - start < 1f)
                {
                    EngineDriver.Step(1f / 60f);
                    float t = Time.time - start;
                    // The expected alpha falls linearly from 0.5 to 0.15 over 0.4 s and then stays
                    // there; for example, t = 0.2 gives 0.5 − 0.175 = 0.325. Each step also checks
                    // that it never rises.
                    Assert.Equal(t < 0.4f ? 0.5f - 0.35f * t / 0.4f : 0.15f, Tint.Color.a, 0.001f);
                    Assert.True(Tint.Color.a <= last);
                    last = Tint.Color.a;
                }
            }
        }

        [Fact]
        public void Rules_TheChosenColourPaintsGhostsAndTintAndRainbowCyclesItsHue()
        {
            using (var game = new Game())
            {
                // Blue is (0, 0.4, 1); the ghost keeps its 0.35 alpha.
                ModSettingsManager.Options.Single().Choose("Blue");
                Use(game);
                EngineDriver.Step(1f / 60f);
                Assert.Equal(new Color(0f, 0.4f, 1f, 0.35f), Ghosts[0].GetComponent<MeshRenderer>().sharedMaterials[0].color);
                Assert.Equal(new Color(0f, 0.4f, 1f), Tint.Color with { a = 1f });

                // In Rainbow the tint's hue is expected to be Time.time × 0.8 modulo 1, so samples
                // 0.4 s apart move 0.32 round the hue circle (at 2.5 s the hue is 0), and the
                // three samples must all differ.
                ModSettingsManager.Options.Single().Choose("Rainbow");
                Color[] hues = Enumerable.Range(0, 3).Select(_ =>
                {
                    EngineDriver.Run(0.4f);
                    Assert.Equal(Color.HSVToRGB(Time.time * 0.8f % 1f, 1f, 1f), Tint.Color with { a = 1f });
                    return Tint.Color;
                }).ToArray();
                Assert.Equal(3, hues.Distinct().Count());
            }
        }

        [Fact]
        public void Rules_OtherEquipmentRunsTheGamesOwnAction()
        {
            using (var game = new Game())
            {
                // This equipment is not SANDEVISTAN; it is registered with a 20 s cooldown.
                EquipmentDef fuel = ScriptableObject.CreateInstance<EquipmentDef>();
                fuel.name = "Fuel";
                fuel.cooldown = 20f;
                EquipmentCatalog.Register(fuel);
                EquipmentSlot slot = Use(game, fuel);
                EngineDriver.Step(1f / 60f);
                // After one frame its slot shows the game's own cooldown of about 20 s, and none
                // of the Sandevistan effects appear.
                Assert.Equal(20f, slot.cooldownTimer, 1);
                Assert.False(game.Player.HasBuff(RoR2Content.Buffs.CloakSpeed) || game.Monster.HasBuff(RoR2Content.Buffs.Slow80));
                Assert.Empty(Ghosts);
                Assert.Null(Tint);
            }
        }

        [Fact]
        public void Rules_WithoutASandyPngTheIconIsTheBlankTextureAndAWarningIsLogged()
        {
            // The image sits in the plug-in folder but not under Sandy, so it is not picked up.
            using (new Game(beforeLoad: () => Png(Path.Combine(BepInEx.Paths.PluginPath, "icon.png"), 64, 64)))
            {
                Assert.Equal(new[] { 2, 2 }, new[] { Def.pickupIconSprite.texture.width, Def.pickupIconSprite.texture.height });
                Assert.Contains("[Warning:Sandevistan] Sandevistan picture not found", Game.Log);
                Assert.DoesNotContain("picture found", Game.Log);
            }
        }
    }
}
