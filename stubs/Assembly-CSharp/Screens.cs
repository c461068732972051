// Stand-in for the game's character screen and roguelike level-up window (part of the game's
// Assembly-CSharp). No UI is drawn: each window keeps its stat rows as text, one row a stat.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class StatRow
{
    public string AttributeID { get; set; }

    public string Text { get; set; }

    internal static List<StatRow> Fill(Character character, params string[] ids) =>
        ids.Select(id => new StatRow
        {
            AttributeID = id,
            Text = (id == "WeaponDamage" ? character.WeaponDamage
                : id == "StatPoints" ? character.UnspentStatPoints
                : character[id]).ToString("0.#", CultureInfo.InvariantCulture),
        }).ToList();
}

public class CharacterMenusManager : MonoBehaviour
{
    private InventoryManager _inventory;

    public static CharacterMenusManager Instance => FindObjectOfType<CharacterMenusManager>();

    private void Awake()
    {
        var window = new GameObject("InventoryWindow");
        window.SetActive(false);
        window.transform.parent = transform;
        _inventory = window.AddComponent<InventoryManager>();
    }

    // Shows the character screen for the first character of the party.
    public void OpenCharacterMenu()
    {
        _inventory.gameObject.SetActive(true);
        _inventory.UpdateStatRows(GameLogic.instance.ControlledCharacters.First());
    }
}

public class InventoryManager : MonoBehaviour
{
    public List<StatRow> StatRows = new List<StatRow>();

    public static void AddStatToCharacter(Character character, CharacterAttribute attribute, int amount)
    {
        if (character.UnspentStatPoints < amount)
        {
            throw new System.InvalidOperationException($"{character.CharacterName} has no stat points to spend.");
        }

        character.UnspentStatPoints -= amount;
        character.RaiseAttribute(attribute.ID, amount);
    }

    public void Initialize(Character character) => UpdateStatRows(character);

    public void RefreshCharacter(Character character, bool keepTab) => UpdateStatRows(character);

    public void UpdateStatRows(Character character) =>
        StatRows = StatRow.Fill(character, "MaxHealth", "MaxMana", "AbilityPower", "Armor", "MagicArmor",
            "WeaponDamage", "Might", "Dexterity", "Intelligence", "Vitality", "Reflex", "StatPoints");
}

public class LevelUpWindow : MonoBehaviour
{
    public List<StatRow> StatRows = new List<StatRow>();

    public static void Open(Character character) =>
        new GameObject("LevelUpWindow").AddComponent<LevelUpWindow>().SetAttributeRows(character);

    public void SetAttributeRows(Character character) =>
        StatRows = StatRow.Fill(character, "MaxHealth", "MaxMana", "AbilityPower", "Armor", "MagicArmor",
            "Might", "Dexterity", "Intelligence", "Vitality", "Reflex", "StatPoints");
}
