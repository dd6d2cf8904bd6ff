// Stand-in for the phone's messages app and its deal window selector (where a deal is accepted).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Messaging
{
    public partial class MSGConversation
    {
        public NPC sender;
        public MSGConversation(NPC sender) { this.sender = sender; }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public partial class MessagesApp : MonoBehaviour
    {
        public MSGConversation currentConversation;
        public DealWindowSelector DealWindowSelector;
    }

    /// <summary>Asks the player for the delivery window of an accepted deal and hands it to the callback.</summary>
    public partial class DealWindowSelector : MonoBehaviour
    {
        public bool IsOpen;
        public Il2CppSystem.Action<EDealWindow> callback;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsOpen(bool open) => SetIsOpen(open, null, null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsOpen(bool open, MSGConversation conversation, Il2CppSystem.Action<EDealWindow> callback)
        {
            IsOpen = open;
            this.callback = open ? callback : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ButtonClicked(EDealWindow window)
        {
            var cb = callback;
            SetIsOpen(false);
            cb?.Invoke(window);
        }
    }
}
