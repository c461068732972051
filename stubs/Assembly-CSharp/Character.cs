// Stand-in for the game's characters and items (part of the game's Assembly-CSharp). Only the members
// that the plugin and the host call, with plain rules: derived stats come from level and the five
// attributes, weapon damage from the weapon's item level, enemies from a per-level multiplier table.
using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using UnityEngine;

public enum CharacterType
{
    Human,
    AI
}

public enum GameMode
{
    solo,
    roguelike
}

public class CharacterAttribute
{
    public CharacterAttribute(string id)
    {
        ID = id;
    }

    public string ID { get; }
}

public class CharacterPresetFile
{
    public Guid Guid { get; } = Guid.NewGuid();

    public string PresetName { get; set; }

    public GameMode PresetType { get; set; }

    // The value each of the five attributes starts at.
    public float StartingAttribute { get; set; }
}

public class ItemInfo
{
    public string Name { get; set; }
}

public class WeaponInfo : ItemInfo
{
    public float BaseDamage { get; set; }
}

public class Item
{
    public ItemInfo Info { get; set; }

    public int ItemLevel { get; set; }
}

public class Weapon : Item
{
    // Grows by a fifth of the base damage an item level.
    public float Damage => ((WeaponInfo)Info).BaseDamage * (1f + 0.2f * (ItemLevel - 1));
}

public class PlayerMovement : MonoBehaviour
{
}

public class Character
{
    public const int StatPointsPerLevel = 3;

    public static readonly string[] AttributeIDs = { "Might", "Dexterity", "Intelligence", "Vitality", "Reflex" };

    // The enemy multiplier at levels 1 to 30, one node a level.
    private static readonly float[] HealthNodes = Nodes(1.25f);
    private static readonly float[] PowerNodes = Nodes(1.2f);

    private readonly Dictionary<string, float> _attributes = AttributeIDs.ToDictionary(id => id, id => 0f);

    public string CharacterName { get; set; }

    public string Guid { get; set; }

    public string CharacterPresetFileGuid { get; set; }

    public CharacterPresetFile CharacterPresetFile =>
        Game.Instance?.CharacterPresetFiles.FirstOrDefault(p => p.Guid.ToString() == CharacterPresetFileGuid);

    public bool IsRoguelikeCharacter { get; set; }

    public CharacterType CharacterType { get; set; }

    public bool IsAI => CharacterType == CharacterType.AI;

    public int TeamIndex { get; set; }

    public int OwnerID { get; set; }

    public int ControllerPlayerId { get; set; }

    public bool IsNetworkLoaded { get; set; }

    public bool SelectedForBattle { get; set; }

    public PlayerMovement PlayerMovement { get; private set; }

    public int Level { get; set; } = 1;

    // The experience earned in all; level L is reached at 50 x L x (L - 1), so a level takes 100 x
    // its number more than the one before.
    public float Experience { get; set; }

    // What is still needed for the next level.
    public float ExpForNextLevel => 50f * Level * (Level + 1) - Experience;

    public int UnspentStatPoints { get; set; }

    public List<Item> EquippedItems { get; } = new List<Item>();

    public bool IsUnarmed => !EquippedItems.OfType<Weapon>().Any();

    public float this[string attributeID] => GetAttributeValue(attributeID);

    public float MaxHealth => GetAttributeValue("MaxHealth");

    public float MaxMana => GetAttributeValue("MaxMana");

    public float AbilityPower => GetAttributeValue("AbilityPower");

    public float Might => GetAttributeValue("Might");

    public float Vitality => GetAttributeValue("Vitality");

    // Unarmed, a character hits for half its Might plus one.
    public float WeaponDamage
    {
        get
        {
            Weapon weapon = EquippedItems.OfType<Weapon>().FirstOrDefault();
            return weapon == null ? 1f + 0.5f * Might : weapon.Damage;
        }
    }

    public float GetAttributeValue(string attributeID)
    {
        switch (attributeID)
        {
            case "MaxHealth": return 80f + 20f * Level + 10f * _attributes["Vitality"];
            case "MaxMana": return 40f + 8f * Level + 6f * _attributes["Intelligence"];
            case "AbilityPower": return 2f * Level + 1.5f * _attributes["Intelligence"];
            case "Armor": return 3f * Level + 2f * _attributes["Might"];
            case "MagicArmor": return 3f * Level + 2f * _attributes["Reflex"];
            default: return _attributes.TryGetValue(attributeID, out float value) ? value : 0f;
        }
    }

    internal void RaiseAttribute(string attributeID, float amount) => _attributes[attributeID] += amount;

    // Takes the starting attributes from the character's preset.
    public void SetValues()
    {
        foreach (string id in AttributeIDs)
        {
            _attributes[id] = CharacterPresetFile?.StartingAttribute ?? 0f;
        }
    }

    public void CreatePlayerMovement(Transform spawnPoint, Transform parent, bool isLocal)
    {
        PlayerMovement = new GameObject(CharacterName).AddComponent<PlayerMovement>();
    }

    public void GiveExperience(float amount, bool shared)
    {
        Experience += amount;
        CheckNewLevel();
    }

    // Levels up while the experience covers the next level, granting stat points each level; a
    // human in a roguelike run then gets the roguelike level-up window.
    public void CheckNewLevel()
    {
        int before = Level;
        while (ExpForNextLevel <= 0f)
        {
            Level++;
            UnspentStatPoints += StatPointsPerLevel;
        }

        if (Level > before && !IsAI && Game.Instance != null && Game.Instance.RoguelikeModeActive)
        {
            LevelUpWindow.Open(this);
        }
    }

    public void EquipItem(Item item, bool playSound)
    {
        if (item is Weapon)
        {
            EquippedItems.RemoveAll(i => i is Weapon);
        }

        EquippedItems.Add(item);
    }

    public static float GetAIHealth(int level, float baseHealth, int playerCount, float difficulty,
        float healthMultiplier, float islandMultiplier, int tier, bool isBoss) =>
        baseHealth * LevelMultiplier(HealthNodes, level) * (1f + 0.5f * (playerCount - 1)) * difficulty
        * healthMultiplier * islandMultiplier * tier * (isBoss ? 3f : 1f);

    public static float GetAIPower(int level, float basePower, float difficulty, int playerCount,
        float powerMultiplier, float islandMultiplier, int tier, bool isBoss) =>
        basePower * LevelMultiplier(PowerNodes, level) * (1f + 0.25f * (playerCount - 1)) * difficulty
        * powerMultiplier * islandMultiplier * tier * (isBoss ? 2f : 1f);

    private static float[] Nodes(float growth) =>
        Enumerable.Range(0, 30).Select(i => (float)Math.Pow(growth, i)).ToArray();

    // Past the table, the roguelike branch carries the last two nodes on in a straight line; the
    // campaign keeps compounding at the table's last step.
    private static float LevelMultiplier(float[] nodes, int level)
    {
        if (level <= nodes.Length) return nodes[Math.Max(level, 1) - 1];

        float last = nodes[nodes.Length - 1];
        float previous = nodes[nodes.Length - 2];
        int past = level - nodes.Length;
        return Game.Instance != null && Game.Instance.RoguelikeModeActive
            ? last + (last - previous) * past
            : last * (float)Math.Pow(last / previous, past);
    }
}
