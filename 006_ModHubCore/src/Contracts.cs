using MelonLoader;

namespace ModHub.Core
{
    /// <summary>
    /// A module another mod registers with Core: its state is kept in its own preferences category.
    /// </summary>
    public interface IModule
    {
        string Id { get; }
        string Name { get; }
        bool Enabled { get; }
        IReadOnlyList<ISetting> Settings { get; }

        void BindPrefs(MelonPreferences_Category cat);
        void LoadState(MelonPreferences_Category cat);
        void SaveState(MelonPreferences_Category cat);
        void DefineSettings(SettingsBuilder builder);
        void Enable();
        void Disable();
        void OnUpdate();
    }

    /// <summary>
    /// One setting of a module, typed by <see cref="ValueType"/> and read or written boxed.
    /// </summary>
    public interface ISetting
    {
        string Id { get; }
        string Key { get; }
        string DisplayName { get; }
        string Description { get; }
        Type ValueType { get; }
        object? Min { get; }
        object? Max { get; }
        object? BoxedValue { get; set; }
    }

    /// <summary>
    /// Read side of Core's module registry.
    /// </summary>
    internal interface ICoreModuleReader
    {
        bool TryGetModule(string id, out IModule module);
        IEnumerable<IModule> EnumerateModules();
    }

    /// <summary>
    /// Write side of Core's module registry (setting values are read through it as well).
    /// </summary>
    internal interface ICoreModuleWriter
    {
        bool TrySetEnabled(string moduleId, bool enabled);
        bool TrySetSettingValue(string moduleId, string settingId, object? value);
        object? GetSettingValue(string moduleId, string settingId);
    }

    /// <summary>
    /// Both sides of the registry over the running <see cref="CoreMod"/>.
    /// </summary>
    internal sealed class CoreBridge : ICoreModuleReader, ICoreModuleWriter
    {
        private readonly CoreMod _core;

        public CoreBridge(CoreMod core) => _core = core;

        public bool TryGetModule(string id, out IModule module)
        {
            module = null!;
            return !string.IsNullOrEmpty(id) && _core.TryGetModule(id, out module);
        }

        public IEnumerable<IModule> EnumerateModules() => _core.EnumerateModules();

        public bool TrySetEnabled(string moduleId, bool enabled) =>
            !string.IsNullOrEmpty(moduleId) && _core.SetEnabled(moduleId, enabled);

        public bool TrySetSettingValue(string moduleId, string settingId, object? value) =>
            !string.IsNullOrEmpty(moduleId) && _core.SetSettingValue(moduleId, settingId, value!);

        public object? GetSettingValue(string moduleId, string settingId) =>
            string.IsNullOrEmpty(moduleId) ? null : _core.GetSettingValue(moduleId, settingId);
    }
}

namespace ModHub.Core.PhoneApi
{
    /// <summary>
    /// What a phone app reads and changes in Core: modules and their settings as plain data.
    /// </summary>
    public interface IPhoneApi
    {
        PhoneRegistryDto GetRegistry(bool includeSettings = true);
        IReadOnlyList<PhoneModuleDto> GetModules();
        PhoneModuleDto? GetModule(string moduleId, bool includeSettings = true);
        IReadOnlyList<PhoneSettingDto> GetSettings(string moduleId);
        bool TrySetModuleEnabled(string moduleId, bool enabled);
        bool TrySetSettingValue(string moduleId, string settingId, object? value);
        object? GetSettingValue(string moduleId, string settingId);
    }

    public sealed class PhoneRegistryDto
    {
        public IReadOnlyList<PhoneModuleDto> Modules { get; init; } = Array.Empty<PhoneModuleDto>();
    }

    public sealed class PhoneModuleDto
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public bool Enabled { get; init; }
        /// <summary>Empty when the settings were not asked for.</summary>
        public IReadOnlyList<PhoneSettingDto> Settings { get; init; } = Array.Empty<PhoneSettingDto>();
    }

    public sealed class PhoneSettingDto
    {
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Description { get; init; } = "";
        public Type ValueType { get; init; } = typeof(object);
        public object? Value { get; init; }
        public object? Min { get; init; }
        public object? Max { get; init; }
    }
}
