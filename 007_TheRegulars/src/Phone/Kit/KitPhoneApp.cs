using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using GamePhone = Il2CppScheduleOne.UI.Phone.Phone;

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
        internal string Label => IconLabel;
        internal Sprite Icon => IconSprite;

        protected bool IsOpen() => _open && Panel;

        /// <summary>Back/Esc while the app is open: by default it closes the app.</summary>
        internal virtual void Exit(KitExitAction exit)
        {
            if (exit == null || exit.Used || !IsOpen()) return;
            exit.Used = true;
            SetOpen(false);
        }

        /// <summary>Opens or closes the app panel; an open app stands upright in portrait, sideways in landscape.</summary>
        internal void SetOpen(bool open)
        {
            if (!Panel) return;
            _open = open;
            if (open) Panel.transform.localEulerAngles = new Vector3(0f, 0f, Orientation == KitOrientation.Vertical ? 0f : 90f);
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

    /// <summary>
    /// Finds every KitPhoneApp of this mod and, whenever the game's phone is there, puts each on it: a panel cloned
    /// from one of the phone's app panels (emptied) under its app canvas, and an icon on the home screen that opens it.
    /// The game's back/exit reaches the open app first.
    /// </summary>
    public static class KitPhoneAppInstaller
    {
        private static readonly List<KitPhoneApp> Apps = new List<KitPhoneApp>();
        private static object _watch;
        private static GamePhone _installedOn;
        private static bool _exitHooked;

        internal static IReadOnlyList<KitPhoneApp> Installed => Apps;

        public static void InstallIfNeeded()
        {
            if (Apps.Count == 0)
            {
                foreach (var type in typeof(KitPhoneApp).Assembly.GetTypes()
                    .Where(t => !t.IsAbstract && typeof(KitPhoneApp).IsAssignableFrom(t)))
                    Apps.Add((KitPhoneApp)Activator.CreateInstance(type, true));
            }
            if (Apps.Count == 0 || _watch != null) return;
            if (!_exitHooked)
            {
                GameInput.Exited += OnGameExit;
                _exitHooked = true;
            }
            _watch = MelonCoroutines.Start(Watch());
        }

        // Each frame: install on a phone that has none of our apps yet; tell the apps when their panel is gone.
        private static IEnumerator Watch()
        {
            while (true)
            {
                yield return null;
                try
                {
                    foreach (var app in Apps)
                        if ((object)app.Panel != null && !app.Panel) app.Destroyed();
                    var phone = PlayerSingleton<GamePhone>.InstanceExists ? PlayerSingleton<GamePhone>.Instance : null;
                    if (phone && phone != _installedOn && PlayerSingleton<HomeScreen>.InstanceExists)
                    {
                        _installedOn = phone;
                        foreach (var app in Apps) Install(app, phone, PlayerSingleton<HomeScreen>.Instance);
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Error("[TheRegulars] Installing the phone app failed: " + e);
                }
            }
        }

        private static void Install(KitPhoneApp app, GamePhone phone, HomeScreen home)
        {
            Transform canvas = phone.transform.Find("phone/AppsCanvas") ?? phone.transform;
            GameObject panel;
            if (canvas.childCount > 0)
            {
                // The clone is made inactive, so nothing of the other app wakes up in it; only the panel's look stays.
                var template = canvas.GetChild(0).gameObject;
                bool active = template.activeSelf;
                template.SetActive(false);
                panel = UnityEngine.Object.Instantiate(template, canvas);
                template.SetActive(active);
                for (int i = panel.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(panel.transform.GetChild(i).gameObject);
                foreach (var behaviour in panel.GetComponents<MonoBehaviour>())
                    if (!(behaviour is UnityEngine.EventSystems.UIBehaviour)) UnityEngine.Object.Destroy(behaviour);
            }
            else
            {
                panel = new GameObject(app.Name, typeof(RectTransform));
                panel.transform.SetParent(canvas, false);
            }
            panel.name = app.Name;
            var rt = panel.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            panel.SetActive(false);
            app.Created(panel);

            var icon = new GameObject(app.Name, typeof(RectTransform));
            icon.transform.SetParent(home.transform.Find("AppIcons") ?? home.transform, false);
            var image = icon.AddComponent<Image>();
            image.sprite = app.Icon;
            var button = icon.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(new Action(() => app.SetOpen(true)));
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(icon.transform, false);
            label.text = app.Label;
        }

        private static void OnGameExit()
        {
            var exit = new KitExitAction();
            foreach (var app in Apps)
            {
                try { app.Exit(exit); }
                catch (Exception e) { MelonLogger.Error("[TheRegulars] Phone app exit failed: " + e); }
            }
        }
    }
}
