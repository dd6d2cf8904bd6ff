/*
 * Base for modules that can be switched on and off. It holds an id, a name and a list of tracked
 * settings, and keeps the enabled flag in a MelonPreferences entry called "enabled". LoadState and
 * SaveState bind that entry on demand, so they work even when BindPrefs was not called first.
 * Every state change goes through Enable and Disable, which run the OnEnable and OnDisable hooks
 * only when the flag actually flips.
 */
using MelonLoader;

namespace ModHub.Core
{
    public abstract class ModuleBase : IModule
    {
        private readonly List<ISetting> _settings = new();
        private MelonPreferences_Entry<bool>? _enabledEntry;

        protected ModuleBase(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public bool Enabled { get; private set; }

        public IReadOnlyList<ISetting> Settings => _settings;

        public virtual void BindPrefs(MelonPreferences_Category cat)
        {
            // With a default of false, a module that has no saved value starts disabled on its
            // first LoadState.
            _enabledEntry = cat.CreateEntry("enabled", false, $"{Name} Enabled");
        }

        public virtual void LoadState(MelonPreferences_Category cat)
        {
            if (_enabledEntry == null) BindPrefs(cat);
            // Enabled starts false, so loading a false value into a fresh module makes Disable
            // return early, and OnDisable never runs.
            if (_enabledEntry!.Value) Enable();
            else Disable();
        }

        public virtual void SaveState(MelonPreferences_Category cat)
        {
            if (_enabledEntry == null) BindPrefs(cat);
            _enabledEntry!.Value = Enabled;
        }

        public void Enable()
        {
            // This guard makes repeated calls harmless: OnEnable fires only on a change from false
            // to true.
            if (Enabled) return;
            Enabled = true;
            OnEnable();
        }

        public void Disable()
        {
            if (!Enabled) return;
            Enabled = false;
            OnDisable();
        }

        public virtual void OnUpdate() { }

        public virtual void DefineSettings(SettingsBuilder builder) { }

        /// <summary>
        /// The Settings property exposes this list, so a setting appears there only if it is passed
        /// in here.
        /// </summary>
        protected void TrackSetting(ISetting setting) => _settings.Add(setting);

        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
}
