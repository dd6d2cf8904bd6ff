/*
 * Thin helpers that create a rounded, white-labelled button through UIFactory and attach the given
 * callback to its click event.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using S1API.UI;
using S1API.Phone;
using S1API.Internal.Utils;
using System;

namespace HylandPointCasino
{
    public static class UI
    {
        /// <summary>
        /// Uses a fixed 160 by 40 size, while BtnSized takes width and height from the caller. Both
        /// return the button's GameObject and discard the other parts of the factory's tuple.
        /// </summary>
        public static GameObject Btn(string name, string label, Transform parent, Action onClick, Color bgColor, int fontSize = 12)
        {
            var (btn, button, _) = UIFactory.RoundedButtonWithLabel(
                name, label, parent, bgColor, 160f, 40f, fontSize, Color.white);
            button.onClick.AddListener(() => onClick());
            return btn;
        }

        public static GameObject BtnSized(string name, string label, Transform parent,
            Action onClick, Color bgColor, float w, float h, int fontSize = 12)
        {
            var (btn, button, _) = UIFactory.RoundedButtonWithLabel(
                name, label, parent, bgColor, w, h, fontSize, Color.white);
            button.onClick.AddListener(() => onClick());
            return btn;
        }
    }
}
