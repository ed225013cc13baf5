/*
 * Registers a single-player equipment through R2API and hooks equipment activation. When it is
 * used, it speeds up the user and slows and stuns bodies on other teams for six seconds.
 * Activation sets the shared activeUntil timestamp and starts the afterimage coroutine. That
 * coroutine and OnGUI both read activeUntil, so they stop on their own once it passes. Both
 * effects take their color from the configured choice bound in Awake.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using R2API;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

namespace sandevistan;
public enum SandyColor { Green, Purple, Orange, Red, Blue, Pink, Yellow, Rainbow }
[BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.SoftDependency)]     // you cant just name a string "R2API.Items" and expect it to find dependency, you have to use the guid inside their PluginInfo.cs
[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]  // risk of options

[BepInPlugin("com.larkfield.sandevistan", "Sandevistan", "0.9.1")]
public class SandevistanPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake; the null-forgiving initializer only silences nullable warnings, so it
    /// must not be read before Awake binds it.
    /// </summary>
    ConfigEntry<SandyColor> colorChoice = null!;

    void Awake()
    {
        colorChoice = Config.Bind("Visuals", "Color", SandyColor.Green, "Color of the tint and afterimages");
        // The options menu is a soft dependency: its types are touched only when it is loaded.
        if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) AddColorOption();
        
        // LoadImage replaces this 2x2 texture's size and pixels, so the icon stays this blank 2x2
        // texture only when no picture is found.
        Texture2D sigil = new(2,2);
        // Searches every plugin subfolder but loads only the first match, and the file system
        // decides the order of matches.
        string[] imgs = System.IO.Directory.GetFiles(BepInEx.Paths.PluginPath, "sandy*.png*", System.IO.SearchOption.AllDirectories);
        foreach (var img in imgs)
            Logger.LogInfo("Sandevistan picture found: [" + img + "]"); 
            
        if (imgs.Length > 0)
            ImageConversion.LoadImage(sigil, System.IO.File.ReadAllBytes(imgs[0]));
        else Logger.LogWarning("Sandevistan picture not found");    

        // Define equip and give name
        var equip = ScriptableObject.CreateInstance<EquipmentDef>();
        equip.name                  = "SANDEVISTAN";
        equip.nameToken             = "SANDEVISTAN_NAME";
        equip.pickupToken           = "SANDEVISTAN_PICKUP";
        equip.descriptionToken      = "SANDEVISTAN_DESC";
        equip.loreToken             = "SANDEVISTAN_LORE";
        // Built after loading so the rect spans the loaded image's full size, with the pivot at
        // its center.
        equip.pickupIconSprite = Sprite.Create(sigil, new Rect(0, 0, sigil.width, sigil.height), new Vector2(0.5f, 0.5f));
        equip.cooldown              = 45f;
        equip.canDrop               = true;
        equip.appearsInSinglePlayer = true;
        equip.appearsInMultiPlayer  = false;
        LanguageAPI.Add("SANDEVISTAN_NAME",   "Sandevistan");
        LanguageAPI.Add("SANDEVISTAN_PICKUP", "Stop enemies in their tracks.");
        LanguageAPI.Add("SANDEVISTAN_DESC",   "Move fast while enemies are stopped for 6 seconds.");
        LanguageAPI.Add("SANDEVISTAN_LORE",   "Faster than the eye can follow.");
        
        // R2API Equipment Add
        var added = ItemAPI.Add(new CustomEquipment(equip, new ItemDisplayRuleDict(null)));
        Logger.LogInfo("Sandevistan equipment added: " + added);

        // Hook activation
        On.RoR2.EquipmentSlot.PerformEquipmentAction += (orig, self, used) =>
        {
            // Any other equipment goes to the game's own handler unchanged.
            if (used != equip) return orig(self, used);

            // Apply buffs and debuffs
            self.characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.CloakSpeed, 6f);
            foreach (var cb in RoR2.CharacterBody.readOnlyInstancesList)
            {
                // The user's own team is skipped, which also leaves the user itself untouched.
                if (cb.teamComponent.teamIndex == self.characterBody.teamComponent.teamIndex) continue;
                cb.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow80, 6f);

                var stun = cb.GetComponent<RoR2.SetStateOnHurt>();
                // Only bodies that have the component and allow stunning are stunned; the slow
                // above applies to every body on another team.
                if (stun && stun.canBeStunned) { stun.SetStun(6f); }
            }

            // Draw slowed screen effects
            activeUntil = Time.time + 6f;
            StartCoroutine(Afterimages(self.characterBody));
            // Returns without calling orig, so the game's own handling of this equipment is
            // skipped.
            return true;
        };
    }
    
    /// <summary>
    /// Keeping this call out of Awake's body means the options menu types are resolved only when
    /// this method runs, so Awake doesn't fail when that plugin is absent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddColorOption() => ModSettingsManager.AddOption(new ChoiceOption(colorChoice));

    private Color PickColor() { switch (colorChoice.Value) {
        case SandyColor.Purple: return new Color(0.6f, 0.1f, 1f);
        case SandyColor.Orange: return new Color(1f, 0.5f, 0f);
        case SandyColor.Red:    return Color.red;
        case SandyColor.Blue:   return new Color(0f, 0.4f, 1f);
        case SandyColor.Pink:   return new Color(1f, 0.2f, 0.7f);
        case SandyColor.Yellow: return Color.yellow;
        // The hue cycles every 1.25 seconds (1 / 0.8) and is read at each call, so afterimages
        // made at different moments differ in color.
        case SandyColor.Rainbow: return Color.HSVToRGB((Time.time * 0.8f) % 1f, 1f, 1f);
        // Covers Green and any value not listed above.
        default: return new Color(0f, 1f, 0.4f);
    } }
    
    // activation/informational/whatever neccesities
    private float activeUntil;

    private System.Collections.IEnumerator Afterimages(RoR2.CharacterBody user)
    {
        // Stops when the window ends or the body or its model is destroyed; Unity treats destroyed
        // objects as false here.
        while (Time.time < activeUntil && user && user.modelLocator && user.modelLocator.modelTransform)
        {
            var color = PickColor();
            color.a = 0.35f;
            foreach (var part in user.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = new Mesh();
                // Snapshots the current skinned pose into a new static mesh.
                part.BakeMesh(mesh);

                var ghost = new GameObject("SandevistanGhost");
                ghost.transform.SetPositionAndRotation(part.transform.position, part.transform.rotation);
                ghost.AddComponent<MeshFilter>().mesh = mesh;
                // One material is shared by every submesh of this ghost.
                var material = new Material(Shader.Find("Sprites/Default"));
                material.color = color;
                var materials = new Material[mesh.subMeshCount];
                for (int i = 0; i < materials.Length; i++) materials[i] = material;
                ghost.AddComponent<MeshRenderer>().materials = materials;
                // The mesh and material are separate assets that destroying the GameObject doesn't
                // free, so each gets its own delayed Destroy.
                Destroy(ghost, 0.5f);
                Destroy(mesh, 0.5f);
                Destroy(material, 0.5f);
            }
            // About twelve snapshots a second, each living 0.5 seconds, so roughly six overlap.
            yield return new WaitForSeconds(0.08f);
        } 
    }

    private void OnGUI()
    {
        // Draws only during the active window and while a run exists.
        if (Time.time >= activeUntil || !RoR2.Run.instance) return;

        // Restored at the end so later GUI drawing isn't tinted.
        var keep = GUI.color;

        // Goes from strong to faint over 0.4 seconds, then stays faint
        var tint = PickColor();
        // Seconds since activation, because activeUntil was set six seconds past it; at t = 0.2
        // the alpha is Lerp(0.5, 0.15, 0.5) = 0.325.
        float t = Time.time - (activeUntil - 6f);
        tint.a = 0.15f;
        if (t < 0.4f) tint.a = Mathf.Lerp(0.5f, 0.15f, t / 0.4f);
        GUI.color = tint;
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);

        // Streaks grow wider while fading out over 0.6 seconds
        if (t < 0.6f)
        {
            // Fades linearly; at t = 0.3 the alpha is 0.4.
            tint.a = 0.8f * (1 - t / 0.6f);
            GUI.color = tint;
            
            for (int i = 0; i < 14; i++)
            {
                float y = Screen.height * (i + 0.5f) / 14f;                // which row
                // (i*5)%7 runs 0,5,3,1,6,4,2 then repeats; for i = 1 the width goes from 0.25 ×
                // 0.3 = 0.075 of the screen at t = 0 toward 0.325 at t = 0.6.
                float w = Screen.width  * (0.1f + ((i * 5) % 7) * 0.03f)   // different width each
                          * ((t / 0.6f) + 0.3f);
                // Even rows start at the left edge and odd rows end at the right edge.
                float x = i % 2 == 0 ? 0f : Screen.width - w;              // alternate left/right
                GUI.DrawTexture(new Rect(x, y, w, 4f), Texture2D.whiteTexture);
            }
        }

        GUI.color = keep;
    }
}
