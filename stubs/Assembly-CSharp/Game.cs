// Stand-in for the game's run flow (part of the game's Assembly-CSharp): the game object with its item
// pool and presets, the main menu, the networking root, the character choice and the party. Only the
// members that the plugin and the host call, with plain behaviour.
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using UnityEngine;

namespace Burst2Flame
{
    public class Game : MonoBehaviour
    {
        public static Game Instance => FindObjectOfType<Game>();

        public bool RoguelikeModeActive { get; set; }

        public List<ItemInfo> Items { get; } = new List<ItemInfo>
        {
            new ItemInfo { Name = "Health Potion" },
            new WeaponInfo { Name = "Iron Sword", BaseDamage = 10f },
        };

        public List<CharacterPresetFile> CharacterPresetFiles { get; } = new List<CharacterPresetFile>
        {
            new CharacterPresetFile { PresetName = "Wanderer", PresetType = GameMode.roguelike, StartingAttribute = 5f },
            new CharacterPresetFile { PresetName = "Squire", PresetType = GameMode.solo, StartingAttribute = 4f },
        };

        public CharacterAttribute GetAttribute(string id) =>
            Character.AttributeIDs.Contains(id) ? new CharacterAttribute(id) : null;
    }
}

public class MainMenu : MonoBehaviour
{
    private bool _roguelikeChosen;
    private GameObject _run;

    public static MainMenu Instance => FindObjectOfType<MainMenu>();

    public void ChooseRoguelikeMode() => _roguelikeChosen = true;

    // Starts a run in the chosen mode: the networking manager, the game logic, the character choice
    // screen and the character menus. The menu itself stays alive through the run.
    public void StartSinglePlayer(bool loadSave)
    {
        Destroy(_run);
        Game.Instance.RoguelikeModeActive = _roguelikeChosen;
        _roguelikeChosen = false;

        _run = new GameObject("Run");
        _run.AddComponent<NetworkingManager>();
        _run.AddComponent<GameLogic>();
        _run.AddComponent<CharacterChoiceManager>();
        _run.AddComponent<CharacterMenusManager>();
    }

    private void Update()
    {
        // The menu's own frame work (input, animation) has no part in this stand-in.
    }
}

public class NetworkManager
{
    public Root Root { get; } = new Root();

    public int NetworkId { get; } = 1;
}

public class NetworkingManager : MonoBehaviour
{
    public static NetworkingManager Instance => FindObjectOfType<NetworkingManager>();

    public NetworkManager NetworkManager { get; } = new NetworkManager();
}

public class Root
{
    internal List<Character> Characters { get; } = new List<Character>();

    public Character CreateNewHumanCharacter(int slot) => new Character { CharacterType = CharacterType.Human };

    public void AddToCharacterList(Character character)
    {
        if (!Characters.Contains(character)) Characters.Add(character);
    }
}

public class GameLogic : MonoBehaviour
{
    public static GameLogic instance => FindObjectOfType<GameLogic>();

    public List<Character> ControlledCharacters { get; private set; } = new List<Character>();

    // The characters of the local player.
    public IEnumerable<Character> AllMyCharacters
    {
        get
        {
            NetworkManager network = NetworkingManager.Instance.NetworkManager;
            return network.Root.Characters.Where(c => c.OwnerID == network.NetworkId);
        }
    }

    public void AcceptCharacterChoices(bool isContinue, bool skipIntro) =>
        ControlledCharacters = AllMyCharacters.Where(c => c.SelectedForBattle).ToList();

    public Item CreateItem(ItemInfo info, Character owner, int itemLevel, int rarity, int seed,
        bool identified, bool fromShop, bool sendToNetwork) =>
        info is WeaponInfo
            ? new Weapon { Info = info, ItemLevel = itemLevel }
            : new Item { Info = info, ItemLevel = itemLevel };
}

public class CharacterChoiceManager : MonoBehaviour
{
    public static CharacterChoiceManager Instance => FindObjectOfType<CharacterChoiceManager>();

    public void RefreshCharacters()
    {
        // The choice screen reads the characters when it accepts; it has no view to redraw here.
    }
}

public static class RoguelikeManager
{
    // The party's highest level while a roguelike run is active, else 0.
    public static int RoguelikeBattleLevel =>
        Game.Instance != null && Game.Instance.RoguelikeModeActive && GameLogic.instance != null
            ? GameLogic.instance.ControlledCharacters.Where(c => !c.IsAI).Select(c => c.Level).DefaultIfEmpty(0).Max()
            : 0;
}
