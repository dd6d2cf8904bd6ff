// Stand-in for the game's HUD notifications (Il2CppScheduleOne.UI.NotificationsManager): keeps what was shown.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public partial class NotificationsManager : Singleton<NotificationsManager>
    {
        public sealed class Entry
        {
            public string Title, Subtitle;
            public Sprite Icon;
            public float Duration, ShownAt;
        }

        /// <summary>Every notification shown, oldest first.</summary>
        public readonly List<Entry> Shown = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Shown.Add(new Entry { Title = title, Subtitle = subtitle, Icon = icon, Duration = duration, ShownAt = Time.time });
            Debug.Log($"[HUD] {title}: {subtitle}");
        }
    }
}

namespace GameStandIn
{
    public static partial class World
    {
        [GameStandIn.WorldBuilder("Persistent")]
        private static void BuildNotifications() => Create<Il2CppScheduleOne.UI.NotificationsManager>("NotificationsManager", Persistent.transform);
    }
}
