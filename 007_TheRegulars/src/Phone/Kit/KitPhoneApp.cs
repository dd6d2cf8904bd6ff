using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace TheRegulars.Phone.Kit
{
    public enum KitOrientation { Horizontal, Vertical }

    /// <summary>One press of the game's back/exit; an app that handles it marks it used.</summary>
    public sealed class KitExitAction
    {
        public bool Used;
    }

    /// <summary>An app on the game's phone: an icon on the home screen and a panel it opens.</summary>
    public abstract class KitPhoneApp
    {
        protected abstract string AppName { get; }
        protected abstract string IconLabel { get; }
        protected abstract KitOrientation Orientation { get; }
        protected abstract Sprite IconSprite { get; }

        /// <summary>Builds the app's UI into its (empty) panel, once.</summary>
        protected abstract void OnCreatedUI(GameObject container);

        /// <summary>The panel is gone (the scene ended).</summary>
        protected abstract void OnDestroyed();

        internal GameObject Panel;
        private bool _open;

        internal string Name => AppName;

        protected bool IsOpen() => _open && Panel;

        /// <summary>Back/Esc while the app is open: by default it closes the app.</summary>
        internal virtual void Exit(KitExitAction exit)
        {
            if (exit == null || exit.Used || !IsOpen()) return;
            exit.Used = true;
            SetOpen(false);
        }

        internal void SetOpen(bool open)
        {
            if (!Panel) return;
            _open = open;
            Panel.SetActive(open);
        }

        internal void Created(GameObject panel)
        {
            Panel = panel;
            OnCreatedUI(panel);
        }

        internal void Destroyed()
        {
            _open = false;
            Panel = null;
            OnDestroyed();
        }
    }

    /// <summary>Finds every KitPhoneApp of this mod and puts it on the phone in each gameplay scene.</summary>
    public static class KitPhoneAppInstaller
    {
        private static readonly List<KitPhoneApp> Apps = new List<KitPhoneApp>();

        internal static IReadOnlyList<KitPhoneApp> Installed => Apps;

        public static void InstallIfNeeded()
        {
            if (Apps.Count > 0) return;
            foreach (var type in typeof(KitPhoneApp).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(KitPhoneApp).IsAssignableFrom(t)))
                Apps.Add((KitPhoneApp)Activator.CreateInstance(type, true));
            if (Apps.Count == 0) return;
            MelonLogger.Msg("[TheRegulars] Phone apps: " + string.Join(", ", Apps.Select(a => a.Name)));
        }
    }
}
