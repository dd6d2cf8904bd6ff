// Stand-in for the game's doors: interactable object states, static doors of NPC buildings, door knockers and the NPC summon menu.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace Il2CppScheduleOne.Interaction
{
    public enum EInteractableState { Default, Invalid, Disabled, Label }

    public partial class InteractableObject
    {
        public EInteractableState State;

        public void SetInteractableState(EInteractableState state) => State = state;
    }
}

namespace Il2CppScheduleOne.Map
{
    public partial class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName;
    }
}

namespace Il2CppScheduleOne.Doors
{
    public partial class StaticDoor : MonoBehaviour
    {
        public NPCEnterableBuilding Building;
        public Transform AccessPoint;
        public Interaction.InteractableObject IntObj;
        public bool Usable = true;
        public bool CanKnock = true;

        private void Awake() { if (IntObj != null) IntObj.onInteractStart.AddListener(new System.Action(Interacted)); }

        /// <summary>The door was used: a locked NPC building door takes a knock.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted() { if (Usable && CanKnock) KnockCount++; }

        public int KnockCount;
    }

    public partial class DoorKnocker : MonoBehaviour
    {
        public int KnockCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Knock() => KnockCount++;
    }
}

namespace Il2CppScheduleOne.UI
{
    public partial class NPCSummonMenu : Singleton<NPCSummonMenu>
    {
        public Canvas Canvas;
        public RectTransform EntryContainer;
        public bool IsOpen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            IsOpen = true;
            if (Canvas != null) Canvas.enabled = true;
        }

        public void Close()
        {
            IsOpen = false;
            if (Canvas != null) Canvas.enabled = false;
        }
    }
}
