/*
 * Static front door for other mods, covering module registration, toggles, setting access, the
 * phone API, VPS HTTP helpers and custom renderers for settings cards. Registrations made before
 * CoreInstance is set are queued under a lock. FlushPendingIntoCore hands them over once the core
 * exists, and later registrations go straight to the core. While CoreInstance is null, every
 * forwarding member returns false or null.
 */
using System;
using System.Collections.Generic;
using ModHub.Core.Networking;
using ModHub.Core.PhoneApi;

namespace ModHub.Core
{
    /// <summary>Optional custom UI for a mod's card in Core Settings.</summary>
    public delegate void CustomContentRenderer(UnityEngine.Transform contentParent, UnityEngine.Font font);
    /// <summary>Single entry point for external mods — no per-mod DLLs required.</summary>
    public static class ModHubCore
    {
        // Queue external modules registered before CoreMod initializes
        private static readonly System.Collections.Generic.List<IModule> Pending = new System.Collections.Generic.List<IModule>();
        /// <summary>
        /// Guards Pending and the CoreInstance check, so a registration cannot be queued after the
        /// flush has already taken its snapshot.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Set by CoreMod during initialization, just before it calls FlushPendingIntoCore. It is
        /// null until then.
        /// </summary>
        internal static CoreMod CoreInstance;

        public static bool RegisterModule(IModule module)
        {
            if (module == null) return false;

            lock (Gate)
            {
                if (CoreInstance == null)
                {
                    // CoreMod may not have initialized yet in MelonLoader load order.
                    Pending.Add(module);
                    // A return value of true here only means the module was queued. Id checks such
                    // as empty or duplicate ids run later and may still reject it.
                    return true;
                }
            }

            // Runs outside the lock, so registration work such as saving preferences does not hold
            // Gate.
            return CoreInstance.TryRegisterExternal(module);
        }

        public static bool RegisterModuleByInfo(
            string id,
            string name,
            System.Action onEnable,
            System.Action onDisable,
            System.Action onUpdate)
        {
            return RegisterModule(new DelegateModule(id, name, onEnable, onDisable, onUpdate));
        }

        /// <summary>
        /// Copies and clears the queue under the lock, then registers each module outside it.
        /// Rejected modules are only logged by the core and are dropped.
        /// </summary>
        internal static void FlushPendingIntoCore()
        {
            System.Collections.Generic.List<IModule> snapshot;
            lock (Gate)
            {
                if (CoreInstance == null || Pending.Count == 0) return;
                snapshot = new System.Collections.Generic.List<IModule>(Pending);
                Pending.Clear();
            }

            foreach (var m in snapshot)
                CoreInstance.TryRegisterExternal(m);
        }

        /// <summary>
        /// The null-conditional call with a fallback of false makes these calls no-ops before the
        /// core exists.
        /// </summary>
        public static bool Toggle(string id) => CoreInstance?.Toggle(id) ?? false;
        public static bool SetEnabled(string id, bool enabled) => CoreInstance?.SetEnabled(id, enabled) ?? false;
        public static bool IsEnabled(string id) => CoreInstance?.IsEnabled(id) ?? false;

        /// <summary>
        /// Returns null when the core, module or setting is missing, which looks the same as a
        /// setting whose value is null.
        /// </summary>
        public static object GetSettingValue(string moduleId, string settingId) =>
            CoreInstance?.GetSettingValue(moduleId, settingId);

        public static bool SetSettingValue(string moduleId, string settingId, object value) =>
            CoreInstance?.SetSettingValue(moduleId, settingId, value) ?? false;

        /// <summary>Public phone SDK handle.</summary>
        public static IPhoneApi PhoneApi => CoreInstance?.PhoneApi;

        /// <summary>Optional VPS HTTP helpers.</summary>
        public static System.Threading.Tasks.Task<ModHubVpsResult<TResponse>> VpsGetJsonAsync<TResponse>(string baseUrl, string relativePath, string bearerToken = null, System.Threading.CancellationToken cancellationToken = default) =>
            ModHubVpsClient.GetJsonAsync<TResponse>(baseUrl, relativePath, bearerToken, cancellationToken);

        public static System.Threading.Tasks.Task<ModHubVpsResult<TResponse>> VpsPostJsonAsync<TRequest, TResponse>(string baseUrl, string relativePath, TRequest payload, string bearerToken = null, System.Threading.CancellationToken cancellationToken = default) =>
            ModHubVpsClient.PostJsonAsync<TRequest, TResponse>(baseUrl, relativePath, payload, bearerToken, cancellationToken);

        public static System.Threading.Tasks.Task<ModHubVpsResult<TResponse>> VpsPutJsonAsync<TRequest, TResponse>(string baseUrl, string relativePath, TRequest payload, string bearerToken = null, System.Threading.CancellationToken cancellationToken = default) =>
            ModHubVpsClient.PutJsonAsync<TRequest, TResponse>(baseUrl, relativePath, payload, bearerToken, cancellationToken);

        // ─── Custom content for Core Settings cards (optional) ───
        private static readonly Dictionary<string, CustomContentRenderer> _customRenderers = new Dictionary<string, CustomContentRenderer>();

        /// <summary>
        /// Empty names and null renderers are ignored. A later registration under the same name
        /// replaces the earlier one. Keys are compared case-sensitively.
        /// </summary>
        public static void RegisterCustomContent(string modName, CustomContentRenderer renderer)
        {
            if (string.IsNullOrEmpty(modName) || renderer == null) return;
            _customRenderers[modName] = renderer;
        }

        internal static CustomContentRenderer GetCustomRenderer(string modName)
        {
            if (string.IsNullOrEmpty(modName)) return null;
            if (_customRenderers.TryGetValue(modName, out var r)) return r;
            // Fallback spellings are tried in order. For "HUB - Dispensary", the lookups are "HUB
            // - Dispensary", then "HUB.Dispensary", then "HUB-Dispensary".
            var alt = modName.Replace(" - ", ".");
            if (!string.IsNullOrEmpty(alt) && _customRenderers.TryGetValue(alt, out r)) return r;
            var noSpace = modName.Replace(" ", "");
            if (!string.IsNullOrEmpty(noSpace) && _customRenderers.TryGetValue(noSpace, out r)) return r;
            return null;
        }
    }
}
