/*
 * Harmony prefix on uGUI GraphicRaycaster.Raycast that skips the original while the location
 * picker is active or ShouldBlock reports the mouse over a mod window, so canvases get no hits
 * then. Each call is timed with Stopwatch. TargetMethod finds the overload taking PointerEventData
 * and an IL2CPP RaycastResult list; if it is missing, it logs every declared Raycast signature and
 * returns null.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.UI.MainMenu;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace QuadeMex
{
    /// <summary>
    /// Блокирует GraphicRaycaster.Raycast, пока мод UI перехватывает клики.
    /// </summary>
    public static class Patch_GraphicRaycaster_Raycast
    {
        private static double _totalTicks;
        private static long _callCount;
        /// <summary>
        /// Ticks convert to microseconds, e.g. 20 ticks per call at a Frequency of 10,000,000 gives
        /// 2µs; the average is 0 before any call.
        /// </summary>
        public static double AverageMicroseconds =>
            _callCount == 0 ? 0 : (_totalTicks / _callCount) * (1_000_000.0 / Stopwatch.Frequency);

        public static MethodBase TargetMethod()
        {
            var rrListType = typeof(Il2CppSystem.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>);
            var method = AccessTools.Method(typeof(UnityEngine.UI.GraphicRaycaster),
                                            "Raycast",
                                            new[] { typeof(UnityEngine.EventSystems.PointerEventData), rrListType },
                                            null);
            if (method == null)
            {
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(UnityEngine.UI.GraphicRaycaster)))
                {
                    if (m.Name != "Raycast") continue;
                    var ps = m.GetParameters();
                    string sig = string.Join(", ", ps.Select(p => p.ParameterType.FullName));
                    MelonLogger.Error($"    Raycast({sig}) [static={m.IsStatic}]");
                }
            }
            return method;
        }

        public static bool Prefix(UnityEngine.UI.GraphicRaycaster __instance)
        {
            long start = Stopwatch.GetTimestamp();

            // Пока активен world-pick overlay (LocationPickerUI) — блокируем любой GraphicRaycaster.
            // Иначе — по cached ShouldBlock (мышь над окном мода).
            if (InputBlockGate.ShouldBlockAllRaycasters)
            {
                long end = Stopwatch.GetTimestamp();
                _totalTicks += (end - start);
                _callCount++;
                // Returning false skips the original, so the caller's result list gets no hits.
                return false;
            }

            bool blockByGate = InputBlockGate.ShouldBlock;

            long endTime = Stopwatch.GetTimestamp();
            _totalTicks += (endTime - start);
            _callCount++;

            if (blockByGate) return false;

            return true;
        }
    }
}
