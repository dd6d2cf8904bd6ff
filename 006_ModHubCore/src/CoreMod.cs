using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ModHub.Core.PhoneApi;
#if SHARED_SOURCE_FALLBACK
using S1API.Input;
#endif
using S1API.Items;

namespace ModHub.Core
{
    public sealed class CoreMod : MelonMod
    {
        private readonly Dictionary<string, IModule> _modules = new(StringComparer.OrdinalIgnoreCase);
        private MelonPreferences_Category _coreCat;

        internal static CoreMod Instance { get; private set; }
        internal IPhoneApi PhoneApi { get; private set; }

        public override void OnInitializeMelon()
        {
            Instance = this;
            _coreCat = MelonPreferences.CreateCategory("mymods_core", "ModHub Core");
            var bridge = new CoreBridge(this);
            PhoneApi = new global::ModHub.Core.PhoneApi.PhoneApi(bridge, bridge);
            ModHubCore.CoreInstance = this;
            ModHubCore.FlushPendingIntoCore();
            ModHubCoreSettings.Register();
            MelonLogger.Msg("[ModHub Core] v2.0.0 initialized.");
        }

        public override void OnUpdate()
        {
            PhoneAppEntry.PollKeyBind();
            foreach (var m in _modules.Values)
                if (m.Enabled)
                    m.OnUpdate();
        }

        internal bool TryRegisterExternal(IModule module) => TryRegister(module);

        internal bool TryRegisterInternal(IModule module) => TryRegister(module);

        private bool TryRegister(IModule module)
        {
            if (module == null)
                return false;

            if (string.IsNullOrWhiteSpace(module.Id))
            {
                MelonLogger.Warning("[ModHub Core] Module rejected: empty Id.");
                return false;
            }

            if (_modules.ContainsKey(module.Id))
            {
                MelonLogger.Warning("[ModHub Core] Module id already exists: " + module.Id);
                return false;
            }

            _modules[module.Id] = module;

            var cat = GetOrCreateModuleCategory(module.Id, module.Name);
            module.BindPrefs(cat);
            module.LoadState(cat);

            var sb = new SettingsBuilder(cat, module.Id);
            module.DefineSettings(sb);
            sb.BindAll();

            MelonPreferences.Save();

            MelonLogger.Msg($"[ModHub Core] Module registered: {module.Name} ({module.Id})");
            return true;
        }

        private static MelonPreferences_Category GetOrCreateModuleCategory(string moduleId, string moduleName)
        {
            var key = MakeSafeKey(moduleId);
            return MelonPreferences.CreateCategory("mymods_mod_" + key, moduleName);
        }

        private static string MakeSafeKey(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "unknown";

            s = s.Trim().ToLowerInvariant();
            return new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        internal IEnumerable<IModule> EnumerateModules() => _modules.Values;

        internal bool TryGetModule(string id, out IModule module) =>
            _modules.TryGetValue(id, out module);

        internal bool Toggle(string id)
        {
            if (!_modules.TryGetValue(id, out var m))
                return false;

            return SetEnabled(id, !m.Enabled);
        }

        internal bool SetEnabled(string id, bool enabled)
        {
            if (!_modules.TryGetValue(id, out var m))
                return false;

            if (enabled) m.Enable();
            else m.Disable();

            var cat = GetOrCreateModuleCategory(m.Id, m.Name);
            m.SaveState(cat);
            MelonPreferences.Save();

            return true;
        }

        internal bool IsEnabled(string id) =>
            _modules.TryGetValue(id, out var m) && m.Enabled;

        internal object GetSettingValue(string moduleId, string settingId)
        {
            return GetSettingValue(moduleId, settingId, out var value) ? value : null;
        }

        internal bool GetSettingValue(string moduleId, string settingId, out object value)
        {
            value = null;

            if (!_modules.TryGetValue(moduleId, out var m))
                return false;

            var setting = m.Settings.FirstOrDefault(x => string.Equals(x.Id, settingId, StringComparison.OrdinalIgnoreCase));
            if (setting == null)
                return false;

            value = setting.BoxedValue;
            return true;
        }

        internal bool SetSettingValue(string moduleId, string settingId, object newValue)
        {
            if (!_modules.TryGetValue(moduleId, out var m))
                return false;

            var setting = m.Settings.FirstOrDefault(x => string.Equals(x.Id, settingId, StringComparison.OrdinalIgnoreCase));
            if (setting == null)
                return false;

            try
            {
                setting.BoxedValue = newValue;
                MelonPreferences.Save();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
