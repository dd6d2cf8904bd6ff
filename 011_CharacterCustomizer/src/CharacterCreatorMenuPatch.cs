/*
 * Harmony postfixes adjust the game's character creator interface, but only when the command
 * framework was found at load. Awake writes a fixed rich-text header into the creator's title,
 * Open returns to the first window, and Back/Next keep the navigation buttons in step with the
 * open window index. When the creator was opened through Helper.OpenCharacterCreator
 * (Helper.IsManual), Open prunes the clothing selectors, and Back/Next step over window index 5 in
 * both directions. Close clears the manual flag and passes the final appearance to Helper's
 * closing coroutine, while Reset/ShutDown drop the cached title label.
 */
#region Namespaces

using HarmonyLib;
using Il2CppScheduleOne.CharacterCreator;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Clothing;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using MelonLoader;
using Object = Il2CppSystem.Object;
using Transform = UnityEngine.Transform;

#endregion

namespace CharacterCustomizer
{
    #region Character Creator UI Patch

    [HarmonyPatch]
    internal static class CharacterCreatorMenuPatch
    {
        #region Character Creator Interface Patch

        #region Text Colour

        /// <summary>
        /// TextMeshPro rich-text string written into the creator's title label.
        /// </summary>
        private const string HEADER_MESSAGE = "<i><b><color=#6400FF>Customize Appearance</color></b></i>";
        /// <summary>
        /// Cached by FindText on Awake and cleared by ShutDown, so a rebuilt menu looks up its own
        /// label.
        /// </summary>
        private static TextMeshProUGUI characterCreatorText;

        [HarmonyPatch(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Awake))]
        [HarmonyPostfix]
        private static void Awake(CharacterCreatorInterface __instance)
        {
            // Every postfix returns early when CustomCommandsFramework.dll was not found at load.
            if (!CharacterCustomizer.CommandsAvailable) return;

            FindText(__instance);

            UpdateText();
        }

        #endregion

        #region Prevent Opening Clothing Selectors

        /// <summary>
        /// Re-entrancy guards: SkipBack/SkipNext call Back/Next again, which runs these postfixes
        /// again, and the flag makes that nested run reset instead of skipping a second time.
        /// </summary>
        private static bool skipNextOnce, skipBackOnce;

        [HarmonyPatch(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Open))]
        [HarmonyPostfix]
        private static void Open(CharacterCreatorInterface __instance, ref CharacterCreatorState _startingAppearance)
        {
            if (!CharacterCustomizer.CommandsAvailable) return;

            if (Helper.IsManual)
            {
                RemoveClothing(__instance._topSelector);
                RemoveClothing(__instance._bottomSelector);
                RemoveClothing(__instance._shoesSelector);
            }

            // Forces the first window and its button state whichever window the game opened on;
            // Back is hidden because nothing comes before window 0.
            __instance.OpenWindow(0);
            __instance._nextButton?.gameObject.SetActive(true);
            __instance._backButton?.gameObject.SetActive(false);
        }

        [HarmonyPatch(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Back))]
        [HarmonyPostfix]
        private static void Back(CharacterCreatorInterface __instance)
        {
            if (!CharacterCustomizer.CommandsAvailable) return;

            if (Helper.IsManual)
                SkipBack(__instance);

            // After stepping back to window 0 there is nowhere further back, so Back is hidden;
            // Next is shown because a step back always leaves a window ahead.
            if (__instance._openWindowIndex == 0)
                __instance._backButton?.gameObject.SetActive(false);

            __instance._nextButton?.gameObject.SetActive(true);
        }

        [HarmonyPatch(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Next))]
        [HarmonyPostfix]
        private static void Next(CharacterCreatorInterface __instance)
        {
            if (!CharacterCustomizer.CommandsAvailable) return;

            if (Helper.IsManual)
                SkipNext(__instance);

            // With 7 windows, for example, reaching index 6 hides Next; Back is shown after any
            // forward step.
            if (__instance._openWindowIndex == __instance._windows.Count - 1)
                __instance._nextButton?.gameObject.SetActive(false);

            __instance._backButton?.gameObject.SetActive(true);
        }

        #endregion

        #region Close

        [HarmonyPatch(typeof(CharacterCreatorInterface), nameof(CharacterCreatorInterface.Close))]
        [HarmonyPostfix]
        private static void Close(CharacterCreatorInterface __instance)
        {
            // Cleared before the CommandsAvailable check, so a manual session never carries over
            // to the next time the game opens the creator itself.
            Helper.IsManual = false;

            if (!CharacterCustomizer.CommandsAvailable) return;

            CharacterCreatorState instance = __instance._characterCreator?._currentState;

            if (instance == null)
            {
                Logs.Log(
                    Logs.LogType.Error,
                    "Character creator state is null!",
                    5f,
                    color: System.ConsoleColor.White
                );

                return;
            }

            // The coroutine fades to black, applies this appearance to the local player and ends
            // the camera overrides.
            MelonCoroutines.Start(Helper.CloseOverlayEffect(instance.Appearance));
        }

        #endregion

        #endregion

        #region Helper Methods

        #region Prevent Opening Clothing Selectors

        /// <summary>
        /// Example: Back from window 6 lands on 5 with skipBackOnce false, so the flag is set and
        /// Back runs again to 4; that nested postfix sees index 4, takes the else branch and resets
        /// the flag.
        /// </summary>
        private static void SkipBack(CharacterCreatorInterface instance)
        {
            if (instance._openWindowIndex == 5 && !skipBackOnce)
            {
                skipBackOnce = true;
                instance.Back();
            }
            else
                skipBackOnce = false;
        }

        /// <summary>
        /// Mirrors SkipBack: landing on window 5 going forward triggers one extra Next, and the
        /// nested postfix resets skipNextOnce.
        /// </summary>
        private static void SkipNext(CharacterCreatorInterface instance)
        {
            if (instance._openWindowIndex == 5 && !skipNextOnce)
            {
                skipNextOnce = true;
                instance.Next();
            }
            else
                skipNextOnce = false;
        }

        #endregion

        #region Text Colour

        private static void FindText(CharacterCreatorInterface instance)
        {
            // Looks up the label by its hierarchy path first, then falls back to the first child
            // of the first child.
            Transform text = instance.transform.Find("Title Background/Title Label");

            if (!text)
                text = instance.transform.GetChild(0).GetChild(0);

            if (!text)
            {
                Logs.Log(Logs.LogType.Error, "Text transform is null!", 5f, color: System.ConsoleColor.White);

                return;
            }

            characterCreatorText = text.GetComponent<TextMeshProUGUI>();
        }

        private static void UpdateText()
        {
            TextMeshProUGUI instance = characterCreatorText;

            if (!instance)
            {
                Logs.Log(
                    Logs.LogType.Error,
                    "CharacterCreatorText is null!",
                    5f,
                    color: System.ConsoleColor.White
                );

                return;
            }

            if (instance.Equals((Object)HEADER_MESSAGE)) return;

            // Replaces whatever text the game put in the title.
            instance.text = HEADER_MESSAGE;
        }

        #endregion

        #region Prevent Opening Specific Clothing Selectors

        /// <summary>
        /// Walks the selector's button-to-definition map and invokes onClick for each button whose
        /// ClothingDefinition is null or destroyed (Unity's bool test); buttons that have a
        /// definition are left alone.
        /// </summary>
        private static void RemoveClothing(CharacterCreatorClothingSelector selector)
        {
            if (!selector)
            {
                Logs.Log(Logs.LogType.Error, "Clothing selector is null!", 5f, color: System.ConsoleColor.White);
                return;
            }

            Dictionary<UnityEngine.UI.Button, ClothingDefinition>.Enumerator buttonsToRemove =
                selector.buttonOptionMap.GetEnumerator();

            while (buttonsToRemove.MoveNext())
            {
                KeyValuePair<UnityEngine.UI.Button, ClothingDefinition> kvp = buttonsToRemove.Current;

                if (!kvp.Value)
                    kvp.Key?.onClick?.Invoke();
            }
        }

        #endregion

        #endregion

        #region Reset

        /// <summary>
        /// Called when the Menu scene initialises, so the next Awake looks up the label again.
        /// </summary>
        internal static void Reset()
        {
            ShutDown();
        }

        internal static void ShutDown()
        {
            characterCreatorText = null;
        }

        #endregion
    }

    #endregion
}
