/*
 * Registers a set of monk armor items for Valheim through Jotunn when the plugin wakes. It binds
 * two server-synced multipliers, then loads an embedded asset bundle and builds a robe, five robe
 * variants cloned from one bundle prefab, pants and a hood, each with a workbench recipe. Last, it
 * applies Harmony patches. The static config entries are the state shared with the set effect,
 * which reads them on each unarmed attack. Nothing runs unless the bundle loads, and all assets
 * are taken from the bundle before it is unloaded.
 */
using BepInEx;
using System;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Jotunn.Utils;

namespace MonkArmor
{
    /// <summary>
    /// Jotunn's compatibility check requires clients and server to both run this mod with the same
    /// major and minor version, so with 0.2.2 any 0.2.x peer passes.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    internal class MonkArmor : BaseUnityPlugin
    {
        public const string PluginGUID = "org.bepinex.plugins.bid.monkarmor";
        public const string PluginName = "MonkArmor";
        public const string PluginVersion = "0.2.2";
        /// <summary>
        /// Harmony instance keyed by the plugin GUID; UnpatchSelf in OnDestroy removes only the
        /// patches made under this ID.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Static so SetEffect_MonkArmor can read them without a plugin reference; both stay null
        /// until CreateConfigValues runs in Awake, which is skipped when the bundle fails to load.
        /// </summary>
        public static ConfigEntry<float> MonkSetDamageSkillConfig;
        public static ConfigEntry<float> MonkSetPushForceConfig;

        private void Awake()
        {
            // Reads the bundle embedded as a resource in this assembly; on failure nothing is
            // registered, no config is bound and no patches are applied.
            AssetBundle monkArmorAssetBundle = AssetUtils.LoadAssetBundleFromResources("monkarmor");
            if (monkArmorAssetBundle == null)
            {
                print("Error loading assetbundle monkarmor");
                return;
            }
            // Bound before items and patches so the static entries are set by the time anything
            // can read them.
            CreateConfigValues();
            AddStatusEffects();
            AddCustomItemConversions();
            AddItemsWithConfigs();

            // Item setup sits in one try block. An exception in AddItems also skips AddCreatures
            // and AddPieces, is only logged as a warning, and Awake still goes on to hook the
            // event and patch.
            try
            {
                AddItems(monkArmorAssetBundle);
                AddCreatures(monkArmorAssetBundle);
                AddPieces(monkArmorAssetBundle);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Exception caught while adding custom creatures: {e}");
            }
            finally
            {
                // Unload(false) frees the bundle itself but keeps the prefabs already loaded from
                // it, which the registered items still reference; the finally block runs even when
                // setup throws.
                monkArmorAssetBundle.Unload(false);
            }

            // Deferred until vanilla prefabs exist; the handler unsubscribes itself, so it runs
            // once.
            PrefabManager.OnVanillaPrefabsAvailable += AddClonedItems;
            AddRecipes();
            // Patches every Harmony-annotated class in this assembly, after all items are
            // registered.
            harmony.PatchAll();
        }

        private void OnDestroy()
        {
            harmony.UnpatchSelf();
        }

        private void CreateConfigValues()
        {
            // Writes the config file each time an entry's value is set.
            Config.SaveOnConfigSet = true;
            // With IsAdminOnly, Jotunn syncs this value from the server and only admins may change
            // it; the default of 1 adds one spirit damage per unarmed skill level, so level 20
            // gives +20.
            MonkSetDamageSkillConfig = Config.Bind("Server config",
                "MonkSetEffectDamageModifier", 1f, new ConfigDescription("MonkSetEffect spirit damage + (unarmed skill * config value)", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Same scheme for push force: at unarmed level 30 and a value of 0.5, the set effect
            // adds 15 to the hit's push force.
            MonkSetPushForceConfig = Config.Bind("Server config",
                "MonkSetEffectPushbackModifier", 1f, new ConfigDescription("MonkSetEffect pushback force + (unarmed skill * config value)", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Only logs which kind of sync arrived; the set effect reads Value on every hit, so
            // synced numbers need no extra handling here.
            SynchronizationManager.OnConfigurationSynchronized += (obj, attr) =>
            {
                if (attr.InitialSynchronization)
                {
                    Jotunn.Logger.LogMessage("Initial Config sync event received");
                }
                else
                {
                    Jotunn.Logger.LogMessage("Config sync event received");
                }
            };
        }

        private void AddStatusEffects()
        {
        }

        private void AddCustomItemConversions()
        {
        }

        private void AddItemsWithConfigs()
        {
        }

        private void AddClonedItems()
        {
            // Unsubscribing inside the handler keeps it from running on any later firing of the
            // event.
            PrefabManager.OnVanillaPrefabsAvailable -= AddClonedItems;
        }

        /// <summary>
        /// Builds every item and recipe from the bundle. Each recipe is a Recipe ScriptableObject
        /// filled with mock references, which Jotunn swaps for the real workbench and resource
        /// prefabs because both fix-reference flags on CustomRecipe are true. The true flag on
        /// CustomItem does the same for mocks inside the item prefab.
        /// </summary>
        private void AddItems(AssetBundle monkArmorAssetBundle)
        {
            var monkRobe = monkArmorAssetBundle.LoadAsset<GameObject>("MonkRobe");
            var monkRobeitem = new CustomItem(monkRobe, true);
            ItemManager.Instance.AddItem(monkRobeitem);
            var monkRobeRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeRecipe.name = "MonkRobe";
            monkRobeRecipe.m_item = monkRobe.GetComponent<ItemDrop>();
            // The mock stands in for the vanilla workbench, which need not be loaded yet; Jotunn
            // resolves it later by this prefab name.
            monkRobeRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            // The third argument is Jotunn's recover flag, and m_amountPerLevel sets the extra
            // cost for each upgrade level.
            var monkRobeReq1 = MockRequirement.Create("LinenThread", 10, true);
            monkRobeReq1.m_amountPerLevel = 10;
            var monkRobeReq2 = MockRequirement.Create("Coins", 200, true);
            monkRobeReq2.m_amountPerLevel = 200;
            var monkRobeReq3 = MockRequirement.Create("Ruby", 2, true);
            monkRobeReq3.m_amountPerLevel = 2;
            var monkRobeReq4 = MockRequirement.Create("AmberPearl", 2, true);
            monkRobeReq4.m_amountPerLevel = 2;
            var monkRobeReq5 = MockRequirement.Create("FineWood", 1, true);
            monkRobeReq5.m_amountPerLevel = 1;
            // The robe's four requirements; this same list is reused unchanged for all five robe
            // variants below, so all six robes share one cost.
            List<Piece.Requirement> resources = new List<Piece.Requirement>
            {
                monkRobeReq1,
                monkRobeReq2,
                monkRobeReq4,
                monkRobeReq5
            };
            // ToArray copies the list into the array, so reassigning resources later leaves
            // this recipe's array as is.
            monkRobeRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeRecipeitem = new CustomRecipe(monkRobeRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeRecipeitem);
            ItemManager.Instance.GetRecipe("MonkRobe");
            print("monk robe item added");

            // Icons and emission textures are read as PNG files from the folder holding the plugin
            // DLL, so each file must sit next to it.
            FileInfo location = new FileInfo(Assembly.GetExecutingAssembly().Location);

            // This bundle prefab is edited in place and then serves as the template for the five
            // clones below; each clone overwrites the name and icon set here.
            var monkRobeDoubleAxe = monkArmorAssetBundle.LoadAsset<GameObject>("MonkRobeAlter");
            monkRobeDoubleAxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_monk_robedoubleaxe";
            var spritePath = location.DirectoryName + "/MonkRobeSpriteAxe.png";
            monkRobeDoubleAxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] =
                AssetUtils.LoadSpriteFromFile(spritePath);
            var monkRobeDoubleAxeitem = new CustomItem(monkRobeDoubleAxe, true);
            ItemManager.Instance.AddItem(monkRobeDoubleAxeitem);
            var monkRobeDoubleAxeRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeDoubleAxeRecipe.name = "MonkRobeDoubleAxe";
            monkRobeDoubleAxeRecipe.m_item = monkRobeDoubleAxe.GetComponent<ItemDrop>();
            monkRobeDoubleAxeRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            // ToArray copies the list but not the Requirement objects, so recipes share the same
            // instances. Changing monkRobeReq1's amount later would change every recipe holding
            // it, the pants and hood included.
            monkRobeDoubleAxeRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeDoubleAxeRecipeitem = new CustomRecipe(monkRobeDoubleAxeRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeDoubleAxeRecipeitem);
            print("monk robe double axe item added");

            // The clone takes over the double-axe variant's mesh, material and item data; only the
            // name, icon and emission are changed afterward.
            var monkRobeSword = PrefabManager.Instance.CreateClonedPrefab("MonkRobeSword", monkRobeDoubleAxe);
            monkRobeSword.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_monk_robesword";
            spritePath = location.DirectoryName + "/MonkRobeSpriteSword.png";
            monkRobeSword.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] =
                AssetUtils.LoadSpriteFromFile(spritePath);
            spritePath = location.DirectoryName + "/sword.png";
            Material[] newMats2 = new Material[1];
            // A new Material copies the shared one, so enabling emission here leaves the
            // double-axe robe and the other clones on the original material.
            newMats2[0] = new Material(monkRobeSword.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            // The _EMISSION keyword switches on the shader's emission path that _EmissionMap
            // feeds.
            newMats2[0].EnableKeyword("_EMISSION");
            newMats2[0].SetTexture("_EmissionMap", AssetUtils.LoadTexture(spritePath));
            // Assigning a one-element array leaves the renderer with this single material.
            // GetChild(0) needs the prefab's first child to contain a SkinnedMeshRenderer,
            // otherwise this line throws and the Awake catch handles it.
            monkRobeSword.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials = newMats2;
            var monkRobeSworditem = new CustomItem(monkRobeSword, true);
            ItemManager.Instance.AddItem(monkRobeSworditem);
            var monkRobeSwordRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeSwordRecipe.name = "MonkRobeSword";
            monkRobeSwordRecipe.m_item = monkRobeSword.GetComponent<ItemDrop>();
            monkRobeSwordRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            monkRobeSwordRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeSwordRecipeitem = new CustomRecipe(monkRobeSwordRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeSwordRecipeitem);
            print("monk robe sword item added");

            // The bow, helmet, shield and viking variants repeat the sword's steps exactly,
            // differing only in prefab name, localization token and their two PNG files.
            var monkRobeBow = PrefabManager.Instance.CreateClonedPrefab("MonkRobeBow", monkRobeDoubleAxe);
            monkRobeBow.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_monk_robebow";
            spritePath = location.DirectoryName + "/MonkRobeSpriteBow.png";
            monkRobeBow.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] =
                AssetUtils.LoadSpriteFromFile(spritePath);
            spritePath = location.DirectoryName + "/bow.png";
            newMats2 = new Material[1];
            newMats2[0] = new Material(monkRobeBow.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            newMats2[0].EnableKeyword("_EMISSION");
            newMats2[0].SetTexture("_EmissionMap", AssetUtils.LoadTexture(spritePath));
            monkRobeBow.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials = newMats2;
            var monkRobeBowitem = new CustomItem(monkRobeBow, true);
            ItemManager.Instance.AddItem(monkRobeBowitem);
            var monkRobeBowRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeBowRecipe.name = "MonkRobeBow";
            monkRobeBowRecipe.m_item = monkRobeBow.GetComponent<ItemDrop>();
            monkRobeBowRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            monkRobeBowRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeBowRecipeitem = new CustomRecipe(monkRobeBowRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeBowRecipeitem);
            print("monk robe bow item added");

            var monkRobeHelmet = PrefabManager.Instance.CreateClonedPrefab("MonkRobeHelmet", monkRobeDoubleAxe);
            monkRobeHelmet.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_monk_robehelmet";
            spritePath = location.DirectoryName + "/MonkRobeSpriteHelmet.png";
            monkRobeHelmet.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] =
                AssetUtils.LoadSpriteFromFile(spritePath);
            spritePath = location.DirectoryName + "/helmet.png";
            newMats2 = new Material[1];
            newMats2[0] = new Material(monkRobeHelmet.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            newMats2[0].EnableKeyword("_EMISSION");
            newMats2[0].SetTexture("_EmissionMap", AssetUtils.LoadTexture(spritePath));
            monkRobeHelmet.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials = newMats2;
            var monkRobeHelmetitem = new CustomItem(monkRobeHelmet, true);
            ItemManager.Instance.AddItem(monkRobeHelmetitem);
            var monkRobeHelmetRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeHelmetRecipe.name = "MonkRobeHelmet";
            monkRobeHelmetRecipe.m_item = monkRobeHelmet.GetComponent<ItemDrop>();
            monkRobeHelmetRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            monkRobeHelmetRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeHelmetRecipeitem = new CustomRecipe(monkRobeHelmetRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeHelmetRecipeitem);
            print("monk robe helmet item added");

            var monkRobeShield = PrefabManager.Instance.CreateClonedPrefab("MonkRobeShield", monkRobeDoubleAxe);
            monkRobeShield.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_monk_robeshield";
            spritePath = location.DirectoryName + "/MonkRobeSpriteShield.png";
            monkRobeShield.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] =
                AssetUtils.LoadSpriteFromFile(spritePath);
            spritePath = location.DirectoryName + "/shield.png";
            newMats2 = new Material[1];
            newMats2[0] = new Material(monkRobeShield.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            newMats2[0].EnableKeyword("_EMISSION");
            newMats2[0].SetTexture("_EmissionMap", AssetUtils.LoadTexture(spritePath));
            monkRobeShield.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials = newMats2;
            var monkRobeShielditem = new CustomItem(monkRobeShield, true);
            ItemManager.Instance.AddItem(monkRobeShielditem);
            var monkRobeShieldRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeShieldRecipe.name = "MonkRobeShield";
            monkRobeShieldRecipe.m_item = monkRobeShield.GetComponent<ItemDrop>();
            monkRobeShieldRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            monkRobeShieldRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeShieldRecipeitem = new CustomRecipe(monkRobeShieldRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeShieldRecipeitem);
            print("monk robe shield item added");

            var monkRobeViking = PrefabManager.Instance.CreateClonedPrefab("MonkRobeViking", monkRobeDoubleAxe);
            monkRobeViking.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_monk_robeviking";
            spritePath = location.DirectoryName + "/MonkRobeSpriteViking.png";
            monkRobeViking.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] =
                AssetUtils.LoadSpriteFromFile(spritePath);
            spritePath = location.DirectoryName + "/viking.png";
            newMats2 = new Material[1];
            newMats2[0] = new Material(monkRobeViking.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial);
            newMats2[0].EnableKeyword("_EMISSION");
            newMats2[0].SetTexture("_EmissionMap", AssetUtils.LoadTexture(spritePath));
            monkRobeViking.transform.GetChild(0).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials = newMats2;
            var monkRobeVikingitem = new CustomItem(monkRobeViking, true);
            ItemManager.Instance.AddItem(monkRobeVikingitem);
            var monkRobeVikingRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkRobeVikingRecipe.name = "MonkRobeViking";
            monkRobeVikingRecipe.m_item = monkRobeViking.GetComponent<ItemDrop>();
            monkRobeVikingRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            monkRobeVikingRecipe.m_resources = resources.ToArray();
            CustomRecipe monkRobeVikingRecipeitem = new CustomRecipe(monkRobeVikingRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeVikingRecipeitem);
            print("monk robe viking item added");

            // Pants and hood come straight from the bundle and get their own requirement lists,
            // each reusing the robe's LinenThread and Coins requirement objects.
            var monkPants = monkArmorAssetBundle.LoadAsset<GameObject>("MonkPants");
            var monkPantsitem = new CustomItem(monkPants, true);
            ItemManager.Instance.AddItem(monkPantsitem);
            var monkPantsRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkPantsRecipe.name = "MonkPants";
            monkPantsRecipe.m_item = monkPants.GetComponent<ItemDrop>();
            monkPantsRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            var monkPantsReq2 = MockRequirement.Create("DeerHide", 5, true);
            monkPantsReq2.m_amountPerLevel = 5;
            var monkPantsReq4 = MockRequirement.Create("Silver", 2, true);
            monkPantsReq4.m_amountPerLevel = 2;
            resources = new List<Piece.Requirement>
            {
                monkRobeReq1,
                monkRobeReq2,
                monkPantsReq2,
                monkPantsReq4
            };
            monkPantsRecipe.m_resources = resources.ToArray();
            // The robe's CustomRecipe variable is reused for the pants recipe; the robe recipe
            // stays registered because AddRecipe already holds it.
            monkRobeRecipeitem = new CustomRecipe(monkPantsRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeRecipeitem);
            print("monk pants item added");

            var monkHood = monkArmorAssetBundle.LoadAsset<GameObject>("MonkHood");
            var monkHoodItem = new CustomItem(monkHood, true);
            ItemManager.Instance.AddItem(monkHoodItem);
            var monkHoodRecipe = ScriptableObject.CreateInstance<Recipe>();
            monkHoodRecipe.name = "MonkHood";
            monkHoodRecipe.m_item = monkHood.GetComponent<ItemDrop>();
            monkHoodRecipe.m_craftingStation = Mock<CraftingStation>.Create("piece_workbench");
            var monkHoodReq2 = MockRequirement.Create("LoxPelt", 2, true);
            monkHoodReq2.m_amountPerLevel = 2;
            // The hood shares the Silver requirement object with the pants, alongside 2 LoxPelt.
            resources = new List<Piece.Requirement>
            {
                monkRobeReq1 ,
                monkRobeReq2,
                monkHoodReq2,
                monkPantsReq4
  };
            monkHoodRecipe.m_resources = resources.ToArray();
            monkRobeRecipeitem = new CustomRecipe(monkHoodRecipe, true, true);
            ItemManager.Instance.AddRecipe(monkRobeRecipeitem);
            print("monk hood item added");
        }

        private void AddCreatures(AssetBundle monkArmorAssetBundle)
        {
        }

        private void AddPieces(AssetBundle monkArmorAssetBundle)
        {
        }

        private void AddRecipes()
        {
        }

        public static void debug(string text, Vector3 pos)
        {
        }
    }
}
