// Stand-in for the game's character creator (Il2CppScheduleOne.CharacterCreator) and clothing definitions.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Avatar.Player;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Clothing
{
    public partial class ClothingDefinition : ItemFramework.ItemDefinition
    {
    }
}

namespace Il2CppScheduleOne.Avatar.Player
{
    /// <summary>The look of a player: clothing by slot.</summary>
    public partial class PlayerAppearance : Il2CppSystem.Object
    {
        public readonly System.Collections.Generic.Dictionary<string, ClothingDefinition> Clothing = new();

        public PlayerAppearance Copy()
        {
            var copy = new PlayerAppearance();
            foreach (var kv in Clothing) copy.Clothing[kv.Key] = kv.Value;
            return copy;
        }
    }
}

namespace Il2CppScheduleOne.CharacterCreator
{
    public partial class CharacterCreatorState : Il2CppSystem.Object
    {
        public PlayerAppearance Appearance = new();
    }

    public partial class CharacterCreator : MonoBehaviour
    {
        public static CharacterCreator instance;
        public CharacterCreatorState _currentState;
        public CharacterCreatorInterface Interface;
        public bool IsOpen;

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Opens the creator on the local player's current look, with the camera taken over.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            var local = Player.Local;
            _currentState = new CharacterCreatorState { Appearance = local ? (local.CurrentAppearance ?? new PlayerAppearance()).Copy() : new PlayerAppearance() };
            IsOpen = true;
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            if (camera) { camera.OverrideFOV(60f, 0.2f); camera.OverrideTransform(transform.position, transform.rotation, 0.2f); }
            Interface.gameObject.SetActive(true);
            Interface.Open(_currentState);
        }
    }

    public partial class CharacterCreatorInterface : MonoBehaviour
    {
        public CharacterCreator _characterCreator;
        public CharacterCreatorClothingSelector _topSelector;
        public CharacterCreatorClothingSelector _bottomSelector;
        public CharacterCreatorClothingSelector _shoesSelector;
        public Button _nextButton;
        public Button _backButton;
        public Il2CppSystem.Collections.Generic.List<GameObject> _windows = new();
        public int _openWindowIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(CharacterCreatorState _startingAppearance)
        {
            _characterCreator._currentState = _startingAppearance;
            OpenWindow(_openWindowIndex);
        }

        public void OpenWindow(int index)
        {
            _openWindowIndex = index;
            for (int i = 0; i < _windows.Count; i++) _windows[i].SetActive(i == index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Next() { if (_openWindowIndex < _windows.Count - 1) OpenWindow(_openWindowIndex + 1); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Back() { if (_openWindowIndex > 0) OpenWindow(_openWindowIndex - 1); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            _characterCreator.IsOpen = false;
            gameObject.SetActive(false);
        }
    }

    public partial class CharacterCreatorClothingSelector : MonoBehaviour
    {
        public string Slot;
        public CharacterCreator Creator;
        public Il2CppSystem.Collections.Generic.Dictionary<Button, ClothingDefinition> buttonOptionMap = new();

        /// <summary>Adds an option button; clicking it puts the clothing (or none) into the creator's state.</summary>
        public Button AddOption(ClothingDefinition definition)
        {
            var button = GameStandIn.World.Create<Button>(definition ? definition.Name : "None", transform);
            buttonOptionMap.Add(button, definition);
            button.onClick.AddListener(() => Select(definition));
            return button;
        }

        public void Select(ClothingDefinition definition)
        {
            var state = Creator._currentState;
            if (state == null) return;
            if (definition) state.Appearance.Clothing[Slot] = definition;
            else state.Appearance.Clothing.Remove(Slot);
        }
    }
}
