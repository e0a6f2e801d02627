/*
 * Runs the plugin end to end in one process. Each test's constructor points the config folder at a
 * fresh temporary directory and captures the console. The test then loads the plugin as the mod
 * loader would and checks the registries, the .cfg file, the log text, or the spirit damage and
 * push force of one hit. Dispose restores the console and deletes the directory. Registries,
 * Harmony patches and the synchronization flag are static, so whatever one test leaves behind is
 * seen by later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Xunit;

// The plugin, its registries and the console are shared by the whole process, so the tests of
// this one class run one after another.
public class MonkArmorTests : IDisposable
{
    private const string Guid = "org.bepinex.plugins.bid.monkarmor";
    private readonly string configPath = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter console = new StringWriter();
    private readonly TextWriter stdout = Console.Out;

    public MonkArmorTests()
    {
        // Set before any Load, since the plugin base class reads it in its constructor to place
        // the .cfg file.
        Paths.ConfigPath = configPath;
        Console.SetOut(console);
    }

    public void Dispose()
    {
        Console.SetOut(stdout);
        Directory.Delete(configPath, true);
    }

    /// <summary>Loads the plugin as the mod loader does, then raises the game's prefabs.</summary>
    private static GameObject Load()
    {
        var host = new GameObject("BepInEx_Manager");
        foreach (var type in typeof(SetEffect_MonkArmor).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
            host.AddComponent(type);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        return host;
    }

    private static Material MaterialOf(GameObject prefab) => prefab.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial;

    /// <summary>
    /// The pairs these tests assert match the unarmed level times the damage and pushback settings:
    /// level 10 with 2 and 3 gives 20 and 30.
    /// </summary>
    private static (float spirit, float push) Hit(Skills.SkillType skill, float unarmedLevel)
    {
        // A new player on each call, so a level set by an earlier hit or test never carries over.
        Player.m_localPlayer = new Player();
        Player.m_localPlayer.GetSkills().SetSkillLevel(Skills.SkillType.Unarmed, unarmedLevel);
        var hit = new HitData();
        ScriptableObject.CreateInstance<SetEffect_MonkArmor>().ModifyAttack(skill, ref hit);
        return (hit.m_damage.m_spirit, hit.m_pushForce);
    }

    [Fact]
    public void LoadingRegistersTheNineItemsWithTheirWorkbenchRecipes()
    {
        Load();

        var items = ItemManager.Instance.Items.ToDictionary(i => i.ItemPrefab.name, i => i.ItemPrefab);
        var recipes = ItemManager.Instance.Recipes.ToDictionary(r => r.Recipe.name, r => r.Recipe);
        // The registries outlive a test and the stub refuses a name that is already registered, so
        // repeated loads keep these counts at nine.
        Assert.Equal(9, items.Count);
        Assert.Equal(9, recipes.Count);
        Assert.All(recipes.Values, r => Assert.Equal("piece_workbench", r.m_craftingStation.name));
        // Formats each requirement as name, amount, slash, amount per level, as in "LinenThread
        // 10/10".
        string Costs(string recipe) => string.Join(", ", recipes[recipe].m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}/{r.m_amountPerLevel}"));
        Assert.Equal("LinenThread 10/10, Coins 200/200, AmberPearl 2/2, FineWood 1/1", Costs("MonkRobe"));
        Assert.Equal("LinenThread 10/10, Coins 200/200, DeerHide 5/5, Silver 2/2", Costs("MonkPants"));
        Assert.Equal("LinenThread 10/10, Coins 200/200, LoxPelt 2/2, Silver 2/2", Costs("MonkHood"));
        Assert.Equal(Costs("MonkRobe"), Costs("MonkRobeDoubleAxe"));

        var alter = items["MonkRobeAlter"];
        Assert.Equal("$item_monk_robedoubleaxe", alter.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The alternative robe reuses the double-axe robe's display name and has no emission map.
        Assert.Null(MaterialOf(alter).GetTexture("_EmissionMap"));
        var styles = new[] { "Sword", "Bow", "Helmet", "Shield", "Viking" }.Select(s => items["MonkRobe" + s]).ToList();
        foreach (var style in styles)
        {
            // MonkRobeSword lowers to monkrobesword and becomes $item_monk_robesword.
            Assert.Equal("$item_" + style.name.ToLowerInvariant().Replace("monkrobe", "monk_robe"), style.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.True(MaterialOf(style).IsKeywordEnabled("_EMISSION"));
            Assert.Same(recipes[style.name].m_item, style.GetComponent<ItemDrop>());
        }
        // The five styles plus the alternative robe need six different icons, while only the five
        // styles carry emission maps, each one different.
        Assert.Equal(6, styles.Append(alter).Select(s => s.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]).Where(i => i != null).Distinct().Count());
        Assert.Equal(5, styles.Select(s => MaterialOf(s).GetTexture("_EmissionMap")).Where(t => t != null).Distinct().Count());
    }

    [Fact]
    public void AMissingBundleIsReportedAndNothingIsRegistered()
    {
        var harmony = new Harmony("tests");
        // The prefix replaces the bundle loader with one that yields null, so the plugin sees a
        // missing bundle.
        harmony.Patch(AccessTools.Method(typeof(AssetUtils), nameof(AssetUtils.LoadAssetBundleFromResources)),
            prefix: new HarmonyMethod(typeof(MonkArmorTests), nameof(NoBundle)));
        try
        {
            Load();
        }
        finally
        {
            // Unpatched in finally so the null bundle never reaches other tests.
            harmony.UnpatchSelf();
        }

        Assert.Contains("Error loading assetbundle monkarmor", console.ToString());
        Assert.DoesNotContain("monk robe item added", console.ToString());
        // The test expects no settings file when loading stops early.
        Assert.False(File.Exists(Path.Combine(configPath, Guid + ".cfg")));
    }

    private static bool NoBundle(ref AssetBundle __result)
    {
        // Returning false makes Harmony skip the original method and keep this result.
        __result = null;
        return false;
    }

    /// <summary>
    /// Empty bodies that serve only as patches whose owners the last test checks.
    /// </summary>
    private static void Prefix()
    {
    }

    private static void Postfix()
    {
    }

    [Fact]
    public void TheSettingsAreWrittenToTheCfgFileAndReadBack()
    {
        var cfg = Path.Combine(configPath, Guid + ".cfg");
        Load();
        var text = File.ReadAllText(cfg);
        Assert.StartsWith("[Server config]", text);
        // The line break makes the match exact, so a value such as 1.5 would not pass.
        Assert.Contains("MonkSetEffectDamageModifier = 1\n", text);
        Assert.Contains("MonkSetEffectPushbackModifier = 1\n", text);

        // Editing the file and loading again makes a new plugin read the value back; at level 10
        // that halves the push force to 5.
        File.WriteAllText(cfg, text.Replace("MonkSetEffectPushbackModifier = 1", "MonkSetEffectPushbackModifier = 0.5"));
        Load();
        Assert.Equal((10f, 5f), Hit(Skills.SkillType.Unarmed, 10));
    }

    [Fact]
    public void TheServersValuesReplaceTheAdminOnlySettingsAndTheSyncIsLogged()
    {
        var host = Load();
        var config = host.GetComponent<BaseUnityPlugin>().Config;
        // The second sync names only pushback, so damage stays at the 2 set by the first.
        SynchronizationManager.Synchronize(config, new Dictionary<string, string> { ["MonkSetEffectDamageModifier"] = "2" });
        SynchronizationManager.Synchronize(config, new Dictionary<string, string> { ["MonkSetEffectPushbackModifier"] = "3" });

        Assert.Equal((20f, 30f), Hit(Skills.SkillType.Unarmed, 10));
        var log = console.ToString();
        var initial = log.IndexOf("Initial Config sync event received");
        Assert.True(initial >= 0);
        // Searching after the initial message shows that a later, non-initial sync was logged as
        // well.
        Assert.Contains("\n[Message:Jotunn] Config sync event received", log.Substring(initial));
    }

    [Fact]
    public void TheSetEffectStrengthensUnarmedHitsOnly()
    {
        // Written before loading so that binding reads 1.5; pushback is absent and keeps its
        // default of 1, giving 30 and 20 at level 20.
        File.WriteAllText(Path.Combine(configPath, Guid + ".cfg"), "[Server config]\nMonkSetEffectDamageModifier = 1.5\n");
        Load();

        Assert.Equal((30f, 20f), Hit(Skills.SkillType.Unarmed, 20));
        Assert.Equal((0f, 0f), Hit(Skills.SkillType.Swords, 20));
    }

    [Fact]
    public void DestroyingThePluginRemovesOnlyItsOwnPatches()
    {
        var method = AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillLevel));
        var other = new Harmony("tests");
        other.Patch(method, prefix: new HarmonyMethod(typeof(MonkArmorTests), nameof(Prefix)));
        // One postfix under the plugin's own id and one prefix under another id, so the test can
        // tell whose patches Destroy removes.
        new Harmony(Guid).Patch(method, postfix: new HarmonyMethod(typeof(MonkArmorTests), nameof(Postfix)));
        var host = Load();
        try
        {
            UnityEngine.Object.Destroy(host);
            var patches = Harmony.GetPatchInfo(method);
            Assert.Empty(patches.Postfixes);
            Assert.Equal("tests", Assert.Single(patches.Prefixes).owner);
        }
        finally
        {
            // The other owner's prefix is removed here so it does not outlive the test.
            other.UnpatchSelf();
        }
    }
}
