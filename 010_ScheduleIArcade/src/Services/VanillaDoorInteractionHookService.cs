/*
 * Installs Harmony postfixes on four game methods: StaticDoor.Interacted,
 * InteractableObject.StartInteract, NPCSummonMenu.Open and DoorKnocker.Knock. Each postfix
 * forwards the instance to the matching Notify method of the entrance service held in a static
 * field. Initialize patches each method separately, so one failure skips only that hook. Dispose
 * clears the static field first, so postfixes still in place do nothing, and then removes this
 * Harmony instance's patches.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.UI;
using MelonLoader;

namespace ScheduleIArcade.Services;

/// <summary>
/// Harmony postfixes on the game's door, interactable, NPC summon menu and door knocker that pass
/// each vanilla signal on to ArcadeEntranceService.
/// </summary>
internal sealed class VanillaDoorInteractionHookService : IDisposable
{
    private const string HarmonyId = "PelleRio.ScheduleIArcade.VanillaDoorHooks";
    /// <summary>Static because the postfixes are static; the newest service receives the signals.</summary>
    private static ArcadeEntranceService? _activeEntrance;

    private readonly Harmony _harmony = new(HarmonyId);
    private bool _patched;

    public VanillaDoorInteractionHookService(ArcadeEntranceService entrance)
    {
        _activeEntrance = entrance;
    }

    public void Initialize()
    {
        // Repeat calls return once any hook is installed; if none were, a later call tries all
        // four again.
        if (_patched) return;

        int installed = 0;
        installed += Patch(typeof(StaticDoor), nameof(StaticDoor.Interacted), nameof(StaticDoorInteractedPostfix));
        installed += Patch(typeof(InteractableObject), nameof(InteractableObject.StartInteract), nameof(InteractableStartedPostfix));
        installed += Patch(typeof(NPCSummonMenu), nameof(NPCSummonMenu.Open), nameof(SummonMenuOpenedPostfix));
        installed += Patch(typeof(DoorKnocker), nameof(DoorKnocker.Knock), nameof(DoorKnockerPostfix));
        // One successful hook is enough to mark the service patched, so Dispose later unpatches
        // it.
        _patched = installed > 0;
        MelonLogger.Msg($"Installed {installed}/4 vanilla Arcade door hooks.");
    }

    private int Patch(Type type, string methodName, string postfixName)
    {
        try
        {
            // Looks up instance methods, public or not. GetMethod throws AmbiguousMatchException
            // when the name is overloaded, and the catch below turns that into a warning and a 0.
            var target = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var postfix = typeof(VanillaDoorInteractionHookService).GetMethod(postfixName, BindingFlags.Static | BindingFlags.NonPublic);
            if (target == null || postfix == null)
            {
                MelonLogger.Warning($"Arcade door hook: {type.Name}.{methodName} was not found.");
                return 0;
            }

            // Postfixes run after the original method returns, so the game's own handling has
            // already happened when the entrance is notified.
            _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            return 1;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"Arcade door hook could not patch {type.Name}.{methodName}: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Harmony fills __instance with the object whose method was called.
    /// </summary>
    private static void StaticDoorInteractedPostfix(StaticDoor __instance) =>
        _activeEntrance?.NotifyVanillaStaticDoorInteracted(__instance);

    private static void InteractableStartedPostfix(InteractableObject __instance) =>
        _activeEntrance?.NotifyVanillaInteractableStarted(__instance);

    private static void SummonMenuOpenedPostfix(NPCSummonMenu __instance) =>
        _activeEntrance?.NotifyNpcSummonMenuOpened(__instance);

    private static void DoorKnockerPostfix(DoorKnocker __instance) =>
        _activeEntrance?.NotifyVanillaDoorKnockerUsed(__instance);

    public void Dispose()
    {
        // Cleared before unpatching, so signals raised during or after teardown reach no service.
        _activeEntrance = null;
        if (!_patched) return;
        // UnpatchSelf removes only patches owned by this instance's Harmony id, and any exception
        // is ignored so disposal always finishes.
        try { _harmony.UnpatchSelf(); }
        catch { }
        _patched = false;
    }
}
