/*
 * Reads game buttons and applies Harmony patches through reflection, so it needs no compile-time
 * reference to the game's input or interaction types. GetButtonDown tries the S1API Controls
 * first, then a reflected GameInput method taking a ButtonCode enum value, and finally a raw Unity
 * key. GetButton skips the S1API step. ResolveInput fills the static cache on first use, and
 * FindTypes supplies every type lookup by scanning all loaded assemblies. The patch helpers return
 * how many methods were patched and log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using S1API.Input;

namespace ModHub.Core
{
    /// <summary>
    /// Central game compatibility layer — Il2Cpp-safe helpers and careful Harmony patch helpers.
    /// </summary>
    public static class GameCompat
    {
        /// <summary>
        /// Cache filled by ResolveInput. The four codes are boxed values of the game's ButtonCode
        /// enum. Each stays null when the type or the enum name was not found.
        /// </summary>
        private static Type _gameInputType;
        private static MethodInfo _getButtonDown;
        private static object _interactCode;
        private static object _reloadCode;
        private static object _escapeCode;
        private static object _backCode;
        /// <summary>
        /// Set to true before resolution starts, so a failed lookup is never retried. The cache
        /// then stays null and callers fall through to the keyboard key.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Safe GameInput.GetButtonDown for Il2Cpp (ButtonCode struct marshalling).
        /// Falls back to direct key check if GameInput is unavailable.
        /// </summary>
        public static bool GetButtonDown(string buttonName, KeyCode keyboardFallback)
        {
            // Any exception from S1API is swallowed, so a missing or failing API just moves on to
            // the reflection path.
            try
            {
                if (TryS1ApiButtonDown(buttonName))
                    return true;
            }
            catch { }

            ResolveInput();
            try
            {
                // The four known names use the cached codes. Any other name is parsed again
                // through FindButtonCode on every call.
                var code = buttonName switch
                {
                    "Interact" => _interactCode,
                    "Reload" => _reloadCode,
                    "Escape" => _escapeCode,
                    "Back" => _backCode,
                    _ => FindButtonCode(buttonName),
                };
                if (_getButtonDown != null && code != null)
                {
                    var result = _getButtonDown.Invoke(null, new[] { code });
                    // A false result does not return false. It falls through, so the keyboard key
                    // can still report the press.
                    if (result is bool b && b)
                        return true;
                }
            }
            catch { }

            // True only on the frame the key went down, which matches the GetButtonDown semantics
            // of the game path.
            return Input.GetKeyDown(keyboardFallback);
        }

        /// <summary>
        /// Il2Cpp-safe hold detection. Falls back to direct key check if unavailable.
        /// </summary>
        public static bool GetButton(string buttonName, KeyCode keyboardFallback)
        {
            ResolveInput();
            try
            {
                // Unlike GetButtonDown, the GetButton method is looked up again on every call and
                // is not cached.
                var method = FindGetButtonMethod(_gameInputType, "GetButton");
                var code = buttonName switch
                {
                    "Interact" => _interactCode,
                    "Reload" => _reloadCode,
                    "Escape" => _escapeCode,
                    "Back" => _backCode,
                    _ => FindButtonCode(buttonName),
                };
                if (method != null && code != null)
                {
                    var result = method.Invoke(null, new[] { code });
                    if (result is bool b && b) return true;
                }
            }
            catch { }
            return Input.GetKey(keyboardFallback);
        }

        /// <summary>
        /// Patch every declared method with the given name on the target type.
        /// </summary>
        public static int PatchIfFound(Harmony harmony, Type targetType, string methodName,
            Type patchType, string patchMethod, bool prefix = false)
        {
            // Returns 0 for a null Harmony instance or target type, and also when the patch
            // handler cannot be found.
            if (harmony == null || targetType == null) return 0;
            int count = 0;
            try
            {
                var patchHandler = AccessTools.Method(patchType, patchMethod);
                if (patchHandler == null) return 0;
                // DeclaredOnly skips inherited methods. Every declared overload with the name is
                // patched, so a type with two Exit overloads yields 2.
                foreach (var m in targetType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName) continue;
                    // Each method is patched in its own try block, so one failed overload does not
                    // stop the others from being patched.
                    try
                    {
                        if (prefix)
                            harmony.Patch(m, prefix: new HarmonyMethod(patchHandler));
                        else
                            harmony.Patch(m, postfix: new HarmonyMethod(patchHandler));
                        count++;
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning($"[GameCompat] Patch {targetType.Name}.{methodName} failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[GameCompat] {targetType.Name}.{methodName}: {ex.Message}");
            }
            return count;
        }

        public static int PatchGameInputExits(Harmony harmony, Type patchType, string prefixMethod)
        {
            int total = 0;
            // Patches every type named GameInput found in any loaded assembly. The handler is
            // applied as a prefix, so it runs before Exit.
            foreach (var t in FindTypes("GameInput"))
                total += PatchIfFound(harmony, t, "Exit", patchType, prefixMethod, prefix: true);
            return total;
        }

        public static int PatchStartInteract(Harmony harmony, Type patchType, string postfixMethod)
        {
            int total = 0;
            foreach (var t in FindTypes("InteractableObject"))
                total += PatchIfFound(harmony, t, "StartInteract", patchType, postfixMethod, prefix: false);
            return total;
        }

        public static int PatchLobbyChat(Harmony harmony, Type patchType, string postfixMethod)
        {
            int total = 0;
            // Both chat handler names are tried on each Lobby type, and their counts are added
            // together.
            foreach (var t in FindTypes("Lobby"))
            {
                total += PatchIfFound(harmony, t, "OnLobbyChatMessage", patchType, postfixMethod);
                total += PatchIfFound(harmony, t, "OnLobbyChatMsg", patchType, postfixMethod);
            }
            return total;
        }

        /// <summary>
        /// Breadth-first search, so the shallowest match wins. Matching is a case-insensitive
        /// substring test, and empty hints are skipped. With hints "close" and "exit", a child
        /// named "CloseButton" at depth 1 is returned before a deeper "ExitIcon".
        /// </summary>
        public static Transform FindDescendant(Transform root, params string[] nameHints)
        {
            if (root == null || nameHints == null || nameHints.Length == 0) return null;
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                var name = t.name ?? "";
                foreach (var hint in nameHints)
                    if (!string.IsNullOrEmpty(hint) && name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                        return t;
                for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
            }
            return null;
        }

        public static Transform FindChildContains(Transform root, string hint) =>
            FindDescendant(root, hint);

        private static void ResolveInput()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                // Takes the first GameInput type found. If none is found, every cached field stays
                // null.
                _gameInputType = FindTypes("GameInput").Count > 0 ? FindTypes("GameInput")[0] : null;
                if (_gameInputType == null) return;
                _getButtonDown = FindGetButtonMethod(_gameInputType, "GetButtonDown");
                _interactCode = FindButtonCode("Interact");
                _reloadCode = FindButtonCode("Reload");
                _escapeCode = FindButtonCode("Escape");
                _backCode = FindButtonCode("Back");
            }
            catch { }
        }

        private static bool TryS1ApiButtonDown(string buttonName)
        {
            // The nullable code lets an unknown name return false without calling Controls at all.
            var code = buttonName switch
            {
                "Interact" => (ButtonCode?)ButtonCode.Interact,
                "Reload" => (ButtonCode?)ButtonCode.Reload,
                "Escape" => (ButtonCode?)ButtonCode.Escape,
                "Back" => (ButtonCode?)ButtonCode.Back,
                _ => null,
            };
            return code.HasValue && Controls.GetButtonDown(code.Value);
        }

        /// <summary>
        /// Prefers the declared overload with exactly one parameter. If there is none, it takes the
        /// first declared method with that name, then any public static method with that name,
        /// including inherited ones.
        /// </summary>
        private static MethodInfo FindGetButtonMethod(Type gameInputType, string name)
        {
            if (gameInputType == null) return null;
            MethodInfo fallback = null;
            foreach (var m in gameInputType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name) continue;
                if (m.GetParameters().Length == 1) return m;
                fallback ??= m;
            }
            return fallback ?? gameInputType.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
        }

        private static object FindButtonCode(string name)
        {
            try
            {
                var gameInputType = _gameInputType ?? (FindTypes("GameInput").Count > 0 ? FindTypes("GameInput")[0] : null);
                if (gameInputType == null) return null;
                // The first lookup finds only public nested types. The second also includes
                // non-public ones.
                var nested = gameInputType.GetNestedType("ButtonCode") ?? gameInputType.GetNestedType("ButtonCode", BindingFlags.Public | BindingFlags.NonPublic);
                if (nested == null || !nested.IsEnum) return null;
                // Parsing ignores case, so "interact" matches Interact. An unknown name returns
                // null instead of throwing.
                try { return Enum.Parse(nested, name, ignoreCase: true); } catch { return null; }
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries four fixed namespace prefixes, then falls back to a scan of every type by simple
        /// name. Each assembly contributes at most one type, and duplicates are dropped.
        /// </summary>
        private static List<Type> FindTypes(string simpleName)
        {
            var result = new List<Type>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = asm.GetType("Il2CppScheduleOne." + simpleName, false); } catch { }
                if (t == null) try { t = asm.GetType("Il2CppScheduleOne.Networking." + simpleName, false); } catch { }
                if (t == null) try { t = asm.GetType("Il2CppScheduleOne.Interaction." + simpleName, false); } catch { }
                if (t == null) try { t = asm.GetType("ScheduleOne." + simpleName, false); } catch { }
                if (t == null)
                {
                    try
                    {
                        // GetTypes can throw for assemblies that fail to load. That exception is
                        // swallowed and the assembly is skipped.
                        foreach (var g in asm.GetTypes())
                            if (g.Name == simpleName) { t = g; break; }
                    }
                    catch { }
                }
                if (t != null && !result.Contains(t)) result.Add(t);
            }
            return result;
        }
    }
}
