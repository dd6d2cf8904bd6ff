// Stand-in for S1API's phone apps (S1API.PhoneApp, S1API.Phone, S1API.Internal.*): an app gets a panel and a home-screen icon on the game's phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace S1API.Internal.Abstraction
{
    public abstract class Registerable
    {
        protected virtual void OnCreated() { }
    }
}

namespace S1API.PhoneApp
{
    public abstract class PhoneApp : Internal.Abstraction.Registerable
    {
        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected abstract void OnCreatedUI(GameObject container);
        protected virtual void OnPhoneClosed() { }

        /// <summary>The app's panel under the phone's AppsCanvas (inactive until the icon is pressed).</summary>
        private GameObject Container;

        /// <summary>Creates the app on the phone: its panel (built by the app) and its icon on the home screen.</summary>
        internal void Install(Il2CppScheduleOne.UI.Phone.Phone phone, Transform appIcons)
        {
            OnCreated();
            Container = new GameObject(AppName, typeof(RectTransform));
            Container.transform.SetParent(phone.transform.Find("phone/AppsCanvas"), false);
            var rt = (RectTransform)Container.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            OnCreatedUI(Container);
            Container.SetActive(false);

            var icon = new GameObject(AppName, typeof(RectTransform));
            icon.transform.SetParent(appIcons, false);
            var image = icon.AddComponent<Image>();
            image.sprite = Internal.Utils.ImageUtils.LoadImage(Path.Combine(MelonLoader.Utils.MelonEnvironment.ModsDirectory, IconFileName));
            var button = icon.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => Container.SetActive(true));
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<Text>();
            label.transform.SetParent(icon.transform, false);
            label.text = IconLabel;
            MelonLogger.Msg($"Phone app '{AppTitle}' installed.");
        }

        internal void PhoneClosed() => OnPhoneClosed();
    }
}

namespace S1API.Phone
{
    public static class PhoneApps
    {
        /// <summary>Creates every concrete PhoneApp of the loaded mods on the game's phone; closing the phone reaches each app.</summary>
        internal static void InstallAll()
        {
            var phone = PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance;
            var home = PlayerSingleton<HomeScreen>.Instance;
            if (!phone || !home) return;
            var types = MelonBase.RegisteredMelons.Select(m => m.MelonAssembly.Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(PhoneApp.PhoneApp)) && !t.IsAbstract);
            var apps = new List<PhoneApp.PhoneApp>();
            foreach (var type in types)
            {
                try
                {
                    var app = (PhoneApp.PhoneApp)Activator.CreateInstance(type, true);
                    app.Install(phone, home.transform.Find("AppIcons"));
                    apps.Add(app);
                }
                catch (Exception e) { MelonLogger.Error($"Failed to create phone app {type.Name}: {e}"); }
            }
            phone.onPhoneClosed += () => { foreach (var app in apps) app.PhoneClosed(); };
        }
    }
}
