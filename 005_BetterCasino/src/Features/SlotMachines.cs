using BetterCasino.Config;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Money;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace BetterCasino.Features;

/// <summary>
/// Gives the slot machines a wider bet ladder and a shortened read-out.
/// </summary>
public static class SlotMachines
{
    /// <summary>
    /// These are read as step/10 times each power of ten: 1, 2.5 and 5. Steps of 2.5 below 10 are
    /// skipped as fractional.
    /// </summary>
    private static readonly int[] Steps = { 10, 25, 50 };

    /// <summary>
    /// The game's own ladder is captured once. Null means no machine has woken yet.
    /// </summary>
    private static int[]? _nativeBets;
    /// <summary>
    /// Cached ladder. Any change to the four watched settings clears it.
    /// </summary>
    private static Il2CppStructArray<int>? _ladder;

    /// <summary>
    /// Wires up the toggle and the limit refresh.
    /// </summary>
    public static void Init()
    {
        Settings.Changed += entry =>
        {
            if (entry == Settings.SlotMachines || entry == Settings.FreePlay ||
                entry == Settings.SlotLowerLimit || entry == Settings.SlotUpperLimit)
                Rebuild();
        };
    }

    private static void Rebuild()
    {
        _ladder = null;
        // If no machine has woken yet, there is nothing to rebuild. The next Awake installs a
        // ladder from the current settings.
        if (_nativeBets == null) return;

        Install();
        foreach (var slotMachine in UnityEngine.Object.FindObjectsOfType<SlotMachine>())
        {
            // The new ladder may be shorter, so a stored index could point past its end.
            slotMachine.currentBetIndex =
                Math.Clamp(slotMachine.currentBetIndex, 0, SlotMachine.BetAmounts.Length - 1);

            if (Settings.SlotMachines.Value)
                UpdateLabel(slotMachine);
            else if (slotMachine.BetAmountLabel != null)
                slotMachine.BetAmountLabel.text = MoneyManager.FormatAmount(slotMachine.currentBetAmount);
        }
    }

    /// <summary>
    /// Installs the configured bet ladder once a machine has woken up.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SlotMachine), nameof(SlotMachine.Awake))]
    private static class AwakePatch
    {
        /// <summary>
        /// Every machine's Awake lands here. Only the first copies the native bets, and later ones
        /// reinstall the cached ladder.
        /// </summary>
        private static void Postfix() => Install();
    }

    /// <summary>
    /// Re-renders the read-out in the shortened form.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SlotMachine), nameof(SlotMachine.RpcLogic___SetBetIndex_2681120339))]
    private static class SetBetIndexPatch
    {
        private static void Postfix(SlotMachine __instance)
        {
            if (Settings.SlotMachines.Value) UpdateLabel(__instance);
        }
    }

    private static void Install()
    {
        if (_nativeBets == null)
        {
            var original = SlotMachine.BetAmounts;
            if (original == null || original.Length == 0) return;

            _nativeBets = original.ToArray();  // copies the IL2CPP array into a managed one
        }

        Il2CppStructArray<int> ladder;
        // With the feature off, the game's own bets are restored.
        if (!Settings.SlotMachines.Value) ladder = _nativeBets;
        else ladder = _ladder ??= BuildLadder();

        SlotMachine.BetAmounts = ladder;
    }

    /// <summary>
    /// Builds the ladder between the configured limits.
    /// The game's own bets are kept where they fall between them, and steps of 1, 2.5 and 5
    /// times each power of ten are added.
    /// </summary>
    private static Il2CppStructArray<int> BuildLadder()
    {
        var min = Settings.SlotLowerLimit.Value;
        var max = Settings.SlotUpperLimit.Value;

        // Both limits are always steps, even off the 1/2.5/5 pattern. SortedSet drops duplicates
        // and keeps the steps ascending.
        var bets = new SortedSet<int> { min, max };
        foreach (var b in _nativeBets!)
            if (b >= min && b <= max) bets.Add(b);

        // A long decade can't overflow when the upper limit is near int.MaxValue. For example, min
        // 5 and max 300 add 5, 10, 25, 50, 100 and 250, plus 300 and any native bet in range.
        for (long decade = 1; decade <= max; decade *= 10)
        {
            foreach (var step in Steps)
            {
                // skip steps that wouldn't be whole dollars
                if (decade * step % 10 != 0) continue;

                var b = decade * step / 10;
                if (b >= min && b <= max) bets.Add((int)b);
            }
        }

        // 0 sorts first, so free play becomes the lowest step, which is shown as "FREE".
        if (Settings.FreePlay.Value) bets.Add(0);

        var result = new int[bets.Count];
        bets.CopyTo(result);

        // result always has at least one entry, because both limits were added.
        Core.Log.Msg($"Slot bets: {FormatCompact(result[0])} to {FormatCompact(result[^1])} ({result.Length} steps).");
        return result;
    }

    /// <summary>
    /// Shows the bet in the shortened form, letting the label shrink to fit.
    /// </summary>
    private static void UpdateLabel(SlotMachine machine)
    {
        var label = machine.BetAmountLabel;
        if (label == null) return;

        // This runs only the first time. The size at that moment becomes the maximum and half of
        // it the minimum, so repeated calls never shrink the range further.
        if (!label.enableAutoSizing)
        {
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = label.fontSize * 0.5f;
            label.enableAutoSizing = true;
        }

        label.text = FormatCompact(machine.currentBetAmount);
    }

    /// <summary>
    /// Shortens an amount with SI suffixes.
    /// </summary>
    public static string FormatCompact(int amount) =>
        amount >= 1000000 ? $"${amount / 1e6f:0.##}M" :
        amount >= 1000 ? $"${amount / 1000f:0.#}k" :
        amount > 0 ? $"${amount}" : "FREE";
}
