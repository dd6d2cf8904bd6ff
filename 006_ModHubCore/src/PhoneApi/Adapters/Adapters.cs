/*
 * Converts the core's registered modules into plain transfer objects. The registry adapter walks
 * the reader's modules in enumeration order and converts each one with the module adapter. That
 * adapter copies the module's id, name and enabled flag, and converts each of its settings with
 * the setting adapter when settings are requested.
 */
namespace ModHub.Core.PhoneApi.Adapters
{
    internal static class PhoneRegistryAdapter
    {
        /// <summary>
        /// Every registered module, in registration order.
        /// </summary>
        public static PhoneRegistryDto Build(ICoreModuleReader reader, bool includeSettings)
        {
            var modules = new List<PhoneModuleDto>();
            foreach (var module in reader.EnumerateModules())
                modules.Add(PhoneModuleAdapter.ToDto(module, includeSettings));
            return new PhoneRegistryDto { Modules = modules };
        }
    }

    internal static class PhoneModuleAdapter
    {
        public static PhoneModuleDto ToDto(IModule module, bool includeSettings)
        {
            // Settings is never null. It stays empty when settings are not requested or the module
            // has none, so callers can read Count without checking for null.
            var settings = new List<PhoneSettingDto>();
            if (includeSettings && module.Settings != null)
                foreach (var setting in module.Settings)
                    settings.Add(PhoneSettingAdapter.ToDto(setting));

            return new PhoneModuleDto
            {
                Id = module.Id,
                Name = module.Name,
                Enabled = module.Enabled,
                Settings = settings,
            };
        }
    }

    internal static class PhoneSettingAdapter
    {
        /// <summary>
        /// Value is read from BoxedValue at conversion time. Min and Max pass through unchanged;
        /// the phone app treats a null limit as no limit.
        /// </summary>
        public static PhoneSettingDto ToDto(ISetting setting) => new()
        {
            Id = setting.Id,
            DisplayName = setting.DisplayName,
            Description = setting.Description,
            ValueType = setting.ValueType,
            Value = setting.BoxedValue,
            Min = setting.Min,
            Max = setting.Max,
        };
    }
}
