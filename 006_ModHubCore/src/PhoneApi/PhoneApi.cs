/*
 * Gives the phone UI access to the core module registry. Queries go through the reader and the
 * adapter classes, which turn modules and settings into DTOs. Switching a module on or off and
 * reading or writing setting values are passed straight to the writer. The reader and writer come
 * in through the internal constructor and stay fixed for the life of the instance.
 */
using ModHub.Core.PhoneApi.Adapters;

namespace ModHub.Core.PhoneApi
{
    public sealed class PhoneApi : IPhoneApi
    {
        private readonly ICoreModuleReader _reader;
        private readonly ICoreModuleWriter _writer;

        internal PhoneApi(ICoreModuleReader reader, ICoreModuleWriter writer)
        {
            _reader = reader;
            _writer = writer;
        }

        public PhoneRegistryDto GetRegistry(bool includeSettings = true)
            => PhoneRegistryAdapter.Build(_reader, includeSettings);

        /// <summary>
        /// Asks for the registry with includeSettings false and returns only its module list.
        /// </summary>
        public IReadOnlyList<PhoneModuleDto> GetModules()
            => GetRegistry(includeSettings: false).Modules;

        public PhoneModuleDto? GetModule(string moduleId, bool includeSettings = true)
        {
            // An unknown module id gives null rather than an exception.
            if (!_reader.TryGetModule(moduleId, out var module))
                return null;

            return PhoneModuleAdapter.ToDto(module, includeSettings);
        }

        public IReadOnlyList<PhoneSettingDto> GetSettings(string moduleId)
        {
            // A missing module and a module whose Settings is null or empty both get the shared
            // empty array, so callers never receive null.
            if (!_reader.TryGetModule(moduleId, out var module))
                return Array.Empty<PhoneSettingDto>();

            if (module.Settings == null || module.Settings.Count == 0)
                return Array.Empty<PhoneSettingDto>();

            var list = new List<PhoneSettingDto>(module.Settings.Count);
            foreach (var setting in module.Settings)
                list.Add(PhoneSettingAdapter.ToDto(setting));

            return list;
        }

        public bool TrySetModuleEnabled(string moduleId, bool enabled)
            => _writer.TrySetEnabled(moduleId, enabled);

        public bool TrySetSettingValue(string moduleId, string settingId, object? value)
            => _writer.TrySetSettingValue(moduleId, settingId, value);

        /// <summary>
        /// This read goes through the writer, not the reader.
        /// </summary>
        public object? GetSettingValue(string moduleId, string settingId)
            => _writer.GetSettingValue(moduleId, settingId);
    }
}
