// The start: does the host's part, as the mod loader and the game would, and no more.
// Arguments: the local player's unarmed level (20 when none is given), then Key=value settings
// that the server sends.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

var host = new GameObject("BepInEx_Manager");
// AddComponent sends Awake, so each plugin class found in the plugin's assembly starts here as
// BepInEx would start it.
foreach (var type in typeof(SetEffect_MonkArmor).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
    host.AddComponent(type);
// Raised after the plugins' Awake, so any handler added there runs now.
PrefabManager.RaiseVanillaPrefabsAvailable();

foreach (var item in ItemManager.Instance.Items)
{
    var shared = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    var material = item.ItemPrefab.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial;
    Console.WriteLine($"item {item.ItemPrefab.name}: {shared.m_name}, icon: {shared.m_icons[0] != null}, emission map: {material.GetTexture("_EmissionMap") != null}");
}
foreach (var recipe in ItemManager.Instance.Recipes.Select(r => r.Recipe))
    Console.WriteLine($"recipe {recipe.name} at {recipe.m_craftingStation.name}: " +
        string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} (+{r.m_amountPerLevel} a level)")));

Player.m_localPlayer = new Player();
// Parsed in the invariant culture, so a fractional level is written with a point, as 12.5.
Player.m_localPlayer.GetSkills().SetSkillLevel(Skills.SkillType.Unarmed, args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 20);
var setEffect = ScriptableObject.CreateInstance<SetEffect_MonkArmor>();
Hit(Skills.SkillType.Unarmed);
Hit(Skills.SkillType.Swords);
// Each later argument is split at its first '=' only, so a value may itself hold '='; an argument
// with no '=', or a repeated key, throws.
var serverValues = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
if (serverValues.Count > 0)
{
    // Only admin-only entries that the server names change; the second unarmed hit shows their
    // effect.
    SynchronizationManager.Synchronize(host.GetComponent<BaseUnityPlugin>().Config, serverValues);
    Hit(Skills.SkillType.Unarmed);
}

// Sends OnDestroy to the plugin components.
UnityEngine.Object.Destroy(host);

void Hit(Skills.SkillType skill)
{
    var hit = new HitData();
    Console.Write($"{skill} hit: spirit damage {hit.m_damage.m_spirit}, push force {hit.m_pushForce}");
    setEffect.ModifyAttack(skill, ref hit);
    Console.WriteLine($" -> spirit damage {hit.m_damage.m_spirit}, push force {hit.m_pushForce}");
}
