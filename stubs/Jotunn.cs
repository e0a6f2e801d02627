// Stand-in for Jotunn, the modding library: its logger, asset loading, item and recipe
// registries, prefab cloning and the server's config sync. The game's own prefabs are not here,
// so mocks are placeholders named after the vanilla prefab; the network version check is made by
// a game server and is only an attribute here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogMessage(object data) => Console.WriteLine($"[Message:Jotunn] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error:Jotunn] {data}");
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public static class MockRequirement
    {
        public static Piece.Requirement Create(string name, int amount = 1, bool recover = true) =>
            new Piece.Requirement { m_resItem = Entities.Mock<ItemDrop>.Create(name), m_amount = amount, m_recover = recover };
    }
}

namespace Jotunn.Entities
{
    public static class Mock<T> where T : Component
    {
        public static T Create(string name) => new GameObject(name).AddComponent<T>();
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) => ItemPrefab = itemPrefab;
        public GameObject ItemPrefab { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) => Recipe = recipe;
        public Recipe Recipe { get; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { ClientMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public static class AssetUtils
    {
        /// <summary>The calling assembly's resource whose name ends with the bundle's name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadAssetBundleFromResources(string bundleName)
        {
            var assembly = Assembly.GetCallingAssembly();
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            if (resource == null)
            {
                Logger.LogError($"AssetBundle {bundleName} not found in assembly manifest");
                return null;
            }
            using var stream = assembly.GetManifestResourceStream(resource);
            return AssetBundle.LoadFromStream(stream);
        }

        public static Texture2D LoadTexture(string texturePath)
        {
            if (!File.Exists(texturePath))
            {
                Logger.LogError($"Error, failed to load texture {texturePath}: file not found");
                return null;
            }
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(texturePath));
            return texture;
        }

        public static Sprite LoadSpriteFromFile(string spritePath)
        {
            var texture = LoadTexture(spritePath);
            return texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomRecipe> Recipes { get; } = new List<CustomRecipe>();

        /// <summary>An item whose prefab name is registered already is refused.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            Items.Add(customItem);
            return true;
        }

        /// <summary>A recipe whose name is registered already is refused.</summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (GetRecipe(customRecipe.Recipe.name) != null) return false;
            Recipes.Add(customRecipe);
            return true;
        }

        public CustomRecipe GetRecipe(string recipeName) => Recipes.FirstOrDefault(r => r.Recipe.name == recipeName);
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>For the host to call once the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, GameObject basePrefab)
        {
            var clone = UnityEngine.Object.Instantiate(basePrefab);
            clone.name = name;
            return clone;
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public static class SynchronizationManager
    {
        private static bool synchronized;

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>For the host to hand over the values that the server sent (setting name to
        /// value): each admin-only entry the server sent is set, the others are left.</summary>
        public static void Synchronize(ConfigFile config, IDictionary<string, string> serverValues)
        {
            foreach (var entry in config.entries.Where(e => serverValues.ContainsKey(e.key)
                         && e.description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)))
                entry.Text = serverValues[entry.key];
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = !synchronized });
            synchronized = true;
        }
    }
}
